/*
 * Drives the developer panel's plant page end to end and judges each result through Check, which
 * takes a condition and a message. The coroutine first scales the panels for a touch layout when
 * one is requested, then waits for a world snapshot and opens the Dev panel and the Plants
 * pull-out. It seeds, plants and grows a koa so the Look group has a real plant to show, then
 * compares the value labels, bar fills and sliders with VegetationRenderer.GrowthLookValues. It
 * then moves the Droop slider and exercises Reset and Keep. Each step waits for Settle before
 * reading the UI, because the panel updates only after its layout and bindings have run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using static Torlavex.World.SiteData;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator DevPlantsTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            var root = hud.InterfaceRoot;
            // Portrait touch layout.
            bool touch = LaunchArguments.Value("-touchLayout") != null;
            // Any -touchLayout value turns the touch path on; "tablet" picks the Tablet layout and
            // every other value picks Compact.
            if (touch)
            {
                InterfaceLayout.Force(LaunchArguments.Value("-touchLayout") == "tablet"
                    ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                // Dividing the window width by TouchPoints makes the panel exactly that many
                // points wide; a 1080-pixel window with a result of 360 gives a scale of 3.
                hud.Panel.scale = Screen.width / TouchPoints(LaunchArguments.Value("-touchLayout") == "tablet");
                // The overlay panels are companions of the main panel, so they need
                // exactly the same uniform scale.
                if (bootstrap.Director is { } overlayDirector)
                {
                    // Append adds the director's own main panel to its overlay panels, so one loop
                    // gives all of them the same scale.
                    foreach (var overlayPanel in overlayDirector.Interface.OverlayPanels
                        .Append(overlayDirector.Interface.Panel))
                    {
                        overlayPanel.scale = hud.Panel.scale;
                    }
                }
            }
            // A virtual mouse is added only when none is held, and it is made current so the
            // simulated clicks reach it; the keyboard is needed later for the Escape presses.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            // The second argument bounds the wait; without a world nothing later can be checked,
            // so the coroutine stops here.
            yield return WaitFor(() => view?.World != null, LevelColourPlantElevation);
            Check(view?.World != null, "world snapshot received");
            if (view?.World == null) yield break;
            yield return SetAnimalsFrozen(true, "dev plants");
            Debug.Log($"SelfTest: dev plants test on {site.siteId}, " +
                $"{(touch ? LaunchArguments.Value("-touchLayout") : "desktop")} layout, " +
                $"window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}.");
            // The desktop clicks the toggle only when the panel is shut, because a click on an
            // open panel would close it.
            if (touch) hud.OpenPhoneDeveloperForTest();
            else if (!hud.DevPanelOpen) yield return PlayerClick(root.Q<Button>(null, "dev-toggle"), "Dev");
            yield return Settle();
            Check(hud.DevPanelOpen, "the Dev panel opens");
            var animalsButton = hud.DevPanelElement.Q<Button>(className: "animals-toggle");
            var plantsButton = hud.DevPanelElement.Q<Button>(className: "plants-toggle");
            Check(plantsButton != null && plantsButton.text == "▶ Plants" && !string.IsNullOrEmpty(plantsButton.tooltip),
                "the Dev panel has a ▶ Plants entry with a tooltip");
            // Every later step goes through this button, so the test ends without it.
            if (plantsButton == null) yield break;
            // Animals and Plants stand side by side, equal halves of one row, and the
            // row the same width as the entries above it.
            Check(animalsButton != null && animalsButton.parent == plantsButton.parent &&
                plantsButton.parent.ClassListContains("dev-group-row"), "Animals and Plants stand in one row");
            // With no visible Animals button there is nothing to compare, and Plants is expected
            // to fill the row alone.
            if (animalsButton != null && Displayed(animalsButton))
            {
                var a = animalsButton.worldBound;
                var p = plantsButton.worldBound;
                // Widths may differ by ClickRiseRatio or by 1% of the Plants width, whichever is
                // larger: a 200-wide Plants button allows 2. Heights and tops must agree within
                // half a unit, and Plants must start right of Animals' right edge.
                Check(Mathf.Abs(a.width - p.width) <= Mathf.Max(ClickRiseRatio, 0.01f * p.width) &&
                    Mathf.Abs(a.height - p.height) <= 0.5f && Mathf.Abs(a.y - p.y) <= 0.5f &&
                    p.xMin > a.xMax, $"Animals and Plants split the row in half, at one height (Animals {a.width:0.0}×{a.height:0.0} at {a.x:0}, Plants {p.width:0.0}×{p.height:0.0} at {p.x:0})");
                var gameplayButton = hud.DevPanelElement.Q<Button>(className: "gameplay-toggle");
                // The row runs from Animals' left edge to Plants' right edge and must match the
                // Gameplay button's width within ClickRiseRatio.
                bool rowWide = gameplayButton != null &&
                    Mathf.Abs(gameplayButton.worldBound.width - (p.xMax - a.xMin)) <= ClickRiseRatio;
                Check(rowWide,
                    $"the row is as wide as the entries above it (Gameplay {gameplayButton?.worldBound.width:0.0}, the row {p.xMax - a.xMin:0.0})");
            }
            else Debug.Log("SelfTest: dev plants: this site has no animals, so Plants takes the whole row.");
            yield return Snapshot("plants-01-split-row");
            // The touch path sets the open flag directly instead of clicking.
            if (touch) hud.PlantsPanelOpen = true;
            else yield return PlayerClick(plantsButton, "▶ Plants");
            yield return Settle();
            Check(hud.PlantsPanelOpen && plantsButton.text == "▼ Plants",
                "▶ Plants opens its pull-out");
            // Item1 of the returned tuple is the pull-out element that all later queries search.
            var panel = hud.PullOutForTest("plants").Item1;
            if (panel == null) yield break;

            // The first group holds the tree controls, while gameplay keeps only its own commands.
            var treeActions = new[] { "plants-tree-kill", "plants-tree-fell",
                "plants-tree-decay" }.Select(testId => panel.Q<Button>(className: testId)?.text).ToList();
            Check(treeActions.SequenceEqual(
                new[] { "Kill tree", "Fell now", "Advance decay one class" }) &&
                panel.Q<Toggle>("decay-rate-x10") != null,
                "Plants holds the Trees group: Decay Rate ×10, " +
                string.Join(", ", treeActions));
            // The Gameplay pull-out must no longer hold the tree kill button or the ×10 toggle.
            var gameplayForTest = hud.PullOutForTest("gameplay").Item1;
            Check(gameplayForTest != null && gameplayForTest.Q<Button>(className: "plants-tree-kill") == null &&
                gameplayForTest.Q<Toggle>("decay-rate-x10") == null,
                "Gameplay holds no tree button and no Decay Rate ×10 any more");
            // The headings are read in tree order, so the sequence also checks that Trees comes
            // before Look.
            var sectionHeadings = panel.Query<Label>(className: "pull-out-heading").ToList()
                .Select(heading => heading.text).ToList();
            Check(sectionHeadings.SequenceEqual(new[] { "Trees", "Look" }),
                "the page has the Trees group, then Look (" + string.Join(", ", sectionHeadings) + ")");
            // Slider indices 0 to 3 match the x, y, z and w of the look vector used below, with
            // index 0 being Droop.
            var sliders = hud.LookSlidersForTest;
            Check(sliders.All(slider => slider != null && slider.lowValue == 0f && slider.highValue == 1f),
                "the Look group has four sliders from 0 to 1");
            var hints = panel.Query<Label>(className: "look-hint").ToList()
                .Select(label => label.text).ToList();
            // Each hint must name its range with the substrings ", 0 " and " to 1 ".
            Check(hints.Count == 4 && hints.All(hint => hint.Contains(", 0 ") && hint.Contains(" to 1 ")),
                $"each value has a hint that names its range ({hints.Count} hints)");
            // Nothing selected: the plant group says what to select, and the sliders are off.
            controller.ClearSelection();
            yield return Settle();
            // Item1 of LookLinesForTest is the title line, Item2 the state line, and Item3 the id
            // of the plant that holds the override, or null.
            Check(hud.LookLinesForTest.Item1 == "Plant: none. Select one plant: click its hex, or pick its row in the hex panel." &&
                sliders.All(slider => !slider.enabledSelf),
                $"with nothing selected the Look group says what to select and its sliders are off ({hud.LookLinesForTest.Item1})");

            // Without an open area there is nowhere to plant the koa.
            var area = OpenArea();
            Check(area != null, "found an open area for the koa");
            if (area == null) yield break;
            // Only companion species that pass SpeciesId.Valid are seeded. Six seeds of each
            // companion and of the koa are granted before anything is planted.
            var companions = new[] { "ilima", "pili" }.Where(id => controller.Catalog?.Get(id) != null).ToList();
            foreach (var species in companions.Append("acacia-koa"))
                controller.DevAction(new JObject {
                    ["type"] = "debug.seed", ["species"] = species, ["amount"] = 6 });
            yield return Wait(15f);

            // The ground covers go on a bare neighbouring hex, the koa in the centre.
            var neighbor = area.neighbors.Select(index => site.CellsByIndex.TryGetValue(index, out var next) ? next : null)
                .FirstOrDefault(c => c != null && SoilValue.BarePlantable(c) && !c.excluded &&
                    c.pasture == null && (c.infrastructure is not { Count: > 0 }) &&
                    (c.canopies is not { Count: > 0 }));
            if (neighbor == null)
                Debug.LogWarning($"SelfTest: dev plants: no hex beside {area.index} for the ground covers; the koa stays at stage 3.");
            else
            {
                // The neighbour is razed of everything first, then each companion goes on it at a
                // random placement.
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = neighbor.index, ["target"] = "all" });
                foreach (var species in companions)
                    controller.Submit(new JObject {
                        ["type"] = "plant", ["cell"] = neighbor.index, ["species"] = species, ["placement"] = "random" });
            }
            controller.Submit(new JObject {
                ["type"] = "plant", ["cell"] = area.index, ["species"] = "acacia-koa", ["placement"] = "centered" });
            yield return Wait(15f);
            // Four debug.grow actions, each limited to the koa's cell by "all": false, with a wait
            // after each so the server's update lands.
            for (int i = 0; i < 4; i++)
            {
                controller.DevAction(new JObject {
                    ["type"] = "debug.grow", ["all"] = false, ["cell"] = area.index });
                yield return Wait(15f);
            }
            // KoaCell is read twice, for the id and for the growth stage in the message; a null id
            // means no koa grew.
            var koaId = (string)KoaCell()?["id"];
            Check(koaId != null, $"the koa grows (stage {(int?)KoaCell()?["growth"]})");
            if (koaId == null) yield break;
            // Waits up to 45 for the drawn koa to exist, stop moving and finish fading in (Alpha
            // above 0.99), so its size and look are final.
            yield return WaitFor(() => { var p = view.PlantOf(koaId);
                return p != null && !p.Moving && p.Alpha > 0.99f; }, 45f);
            var koa = view.PlantOf(koaId);
            Check(koa != null && !koa.Moving, "the koa rests at its grown size");
            if (koa == null) yield break;
            // The extent is only logged and has no effect on any check.
            bool koaExtent = koa.Extent(out _, out var tall, out var radius);
            Debug.Log($"SelfTest: dev plants: the koa is drawn {tall:0.0} m tall " +
                $"with a crown radius of {radius:0.0} m (extent {koaExtent}).");
            yield return SelectKoa();
            yield return OpenPlantsPage();
            yield return Settle();
            // This vector is the reference for every later check of labels, bars, sliders and the
            // override's untouched values.
            var computed = VegetationRenderer.GrowthLookValues(koa.Look);
            var lookLines = hud.LookLinesForTest;
            // The group titles the plant with its species name, then its look.
            Check(lookLines.Item1.StartsWith($"Plant: Koa ({koaId})") &&
                lookLines.Item1.Contains(koa.Look.ToString()),
                $"the Look group names the selected koa and its look ({lookLines.Item1})");
            // Only value labels whose grandparent carries look-control are kept, so other
            // goats-value labels on the page are left out; each must equal its computed value
            // formatted to two places.
            var drawn = panel.Query<Label>(className: "goats-value").ToList()
                .Where(label => label.parent.parent.ClassListContains("look-control"))
                .Select(label => label.text).ToList();
            Check(drawn.SequenceEqual(Enumerable.Range(0, 4).Select(i => computed[i].ToString("0.00"))),
                $"each value shows the computed look ({string.Join(", ", drawn)}; computed {computed.x:0.00}, {computed.y:0.00}, {computed.z:0.00}, {computed.w:0.00})");
            // Two frames let layout run, so the fills' worldBound widths are current.
            yield return Frames(2);
            var fills = panel.Query<VisualElement>(className: "look-bar-fill").ToList();
            // A fill must be clamp01(value) of its track within one unit; 0.4 on a 250-wide track
            // must be 100 wide.
            Check(fills.Count == 4 && Enumerable.Range(0, 4).All(i => Mathf.Abs(
                fills[i].worldBound.width - Mathf.Clamp01(computed[i]) * fills[i].parent.worldBound.width) <= 1f),
                "each bar is as long as its computed value (" +
                string.Join(", ", fills.Select(
                    f => $"{f.worldBound.width:0}/{f.parent.worldBound.width:0}")) + ")");
            Check(sliders.All(s => s.enabledSelf) &&
                Enumerable.Range(0, 4).All(i => Mathf.Approximately(
                    sliders[i].value, Mathf.Clamp01(computed[i]))),
                "the sliders stand at the computed values (" +
                string.Join(", ", sliders.Select(s => s.value.ToString("0.00"))) + ")");
            Check(hud.LookLinesForTest.Item3 == null && !koa.LookOverridden, "no override yet");
            yield return Snapshot("plants-02-page");

            // Droop takes effect on the playing field, and is a view: nothing is sent
            // and the koa's record stays as it is.
            var droopSlider = sliders[0];
            // The pending count and the shown plant's JSON are taken before the drag and compared
            // after the wait, proving the override is kept on the client only.
            int pendingBefore = controller.Session.Pending.Count;
            string koaRecordBefore = ShownPlantJson();
            // Drag the droop toward its right end.
            if (touch) droopSlider.value = 1f;
            else
            {
                // The drag ends 6 units past the track's right end so the slider clamps at its
                // high value of 1; PanelToWindow turns panel points into the window positions that
                // Drag takes.
                yield return ScrollIntoView(droopSlider);
                var thumb = droopSlider.Q("unity-dragger");
                var track = droopSlider.Q("unity-tracker");
                // PointOn may return null, so the thumb's centre is the fallback.
                var from = InterfaceClick.PointOn(thumb) ?? thumb.worldBound.center;
                var to = new Vector2(track.worldBound.xMax + 6f, from.y);
                yield return Drag(PanelToWindow(droopSlider.panel, from),
                    PanelToWindow(droopSlider.panel, to), MouseButton.Left, false, null);
            }
            yield return Settle();
            Check(droopSlider.value > 0.98f,
                $"the Droop slider drags to its right end ({droopSlider.value:0.00})");
            // Item3 must name the koa and the renderer's droop must follow the slider within 0.03.
            Check(koa.LookOverridden &&
                hud.LookLinesForTest.Item3 == koaId &&
                Mathf.Abs(VegetationRenderer.LookOverride.x - droopSlider.value) < 0.03f,
                $"the koa draws the override (droop {VegetationRenderer.LookOverride.x:0.00}, override on {hud.LookLinesForTest.Item3})");
            Check(Mathf.Abs(VegetationRenderer.LookOverride.y - computed.y) < 0.03f &&
                Mathf.Abs(VegetationRenderer.LookOverride.z - computed.z) < 0.03f &&
                Mathf.Abs(VegetationRenderer.LookOverride.w - computed.w) < 0.03f,
                "the other three values stay at the computed look");
            // The droop label must contain an arrow, which shows the drawn value next to the
            // computed one.
            Check(hud.LookLinesForTest.Item2.StartsWith("Override on") &&
                panel.Q(className: "look-droop").Q<Label>(className: "goats-value").text.Contains("→"),
                $"the state line says the override is on and the number shows the drawn value ({hud.LookLinesForTest.Item2})");
            yield return Wait(3f);
            Check(controller.Session.Pending.Count == pendingBefore &&
                ShownPlantJson() == koaRecordBefore,
                "the override sends nothing to the server and changes nothing in the koa's record");
            // One still per end and middle.
            var extremes = new[] { (0f, "plants-03-droop-0"), (0.5f, "plants-04-droop-05"), (1f, "plants-05-droop-1") };
            // Each still sets Droop directly, checks the drawn value, and waits 0.4 s of real time
            // so the tree is redrawn before the capture; batch mode uses Snapshot, and a window
            // uses ScreenShot.
            for (int i = 0; i < extremes.Length; i++)
            {
                var (droop, name) = extremes[i];
                droopSlider.value = droop;
                yield return Settle();
                Check(Mathf.Abs(VegetationRenderer.LookOverride.x - droop) < 0.03f,
                    $"droop {droop:0.0} draws ({VegetationRenderer.LookOverride.x:0.00})");
                yield return new WaitForSecondsRealtime(0.4f);
                if (Application.isBatchMode) yield return Snapshot(name);
                else yield return ScreenShot(name);
            }
            yield return PlayerClick(hud.LookResetForTest, "Reset");
            yield return Settle();
            // Reset ends the override: the sliders show the computed look again and
            // the reset button idles.
            Check(!koa.LookOverridden && hud.LookLinesForTest.Item3 == null &&
                Mathf.Abs(droopSlider.value - Mathf.Clamp01(computed.x)) < 0.005f && !hud.LookResetForTest.enabledSelf,
                $"Reset ends the override and the sliders show the computed look again (droop {droopSlider.value:0.00}, Reset {(hud.LookResetForTest.enabledSelf ? "on" : "off")})");
            // Keep off: deselecting ends the override.
            droopSlider.value = 0f;
            yield return Settle();
            Check(koa.LookOverridden, "a slider turns the override on again");
            if (touch) controller.ClearSelection();
            else yield return Press(Key.Escape);      // the desktop's nothing-selected key.
            yield return Settle();
            Check(controller.Selection.Count == 0 && !koa.LookOverridden && hud.LookLinesForTest.Item3 == null,
                $"deselecting with Keep off ends the override ({controller.Selection.Count} hexes selected, override {(koa.LookOverridden ? "on" : "off")})");
            yield return SelectKoa();
            yield return Settle();
            // Keep is set on the toggle itself, and Droop is moved again so a fresh override
            // starts under Keep.
            hud.LookKeepForTest.value = true;
            droopSlider.value = 0f;
            yield return Settle();
            Check(koa.LookOverridden, "with Keep on, a slider turns the override on");
            // With Keep on, deselecting leaves the override on, and only Reset ends it.
            if (touch) controller.ClearSelection();
            else yield return Press(Key.Escape);      // the desktop's nothing-selected key.
            yield return Settle();
            // The title line must report "override kept" while nothing is selected.
            Check(controller.Selection.Count == 0 && koa.LookOverridden &&
                hud.LookLinesForTest.Item3 == koaId && hud.LookLinesForTest.Item1.Contains("override kept"),
                $"deselecting with Keep on keeps the override and says so ({hud.LookLinesForTest.Item1})");
            yield return PlayerClick(hud.LookResetForTest, "Reset");
            yield return Settle();
            Check(!koa.LookOverridden && hud.LookLinesForTest.Item3 == null, "Reset ends a kept override");
            // Keep is switched back off before the page closes.
            hud.LookKeepForTest.value = false;
            if (touch)
            {
                // The pull-out stands inside the window, nothing clipped at its edges.
                bool inWindow = panel.worldBound.xMin >= -0.5f && panel.worldBound.yMin >= -0.5f &&
                    panel.worldBound.xMax <= root.worldBound.xMax + 0.5f &&
                    panel.worldBound.yMax <= root.worldBound.yMax + 0.5f;
                Check(inWindow, $"the Plants pull-out stands inside the window on the touch layout ({panel.worldBound} in {root.worldBound})");
                yield return Snapshot("plants-06-touch");
            }
            // Closing the pull-out and waiting three frames leaves the panel shut when the
            // coroutine returns.
            hud.PlantsPanelOpen = false;
            yield return Frames(3);

            // The first koa in the area's hex, pre-existing or not.
            JObject KoaCell() => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, area.index))
                .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == "acacia-koa").Select(e => e.Item2).FirstOrDefault();
            string ShownPlantJson() => KoaCell()?.ToString(Newtonsoft.Json.Formatting.None);
            // Touch selects the hex and the koa straight away; a mouse frames the hex and clicks it.
            IEnumerator SelectKoa()
            {
                if (touch)
                {
                    controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace);
                    controller.SetPlantSelection(new[] { (string)KoaCell()?["id"] });
                    yield break;
                }
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(area.x, bootstrap.GroundY(area.x, area.z) + 3f, area.z), 26f, 0.75f, CloseLookDown);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Click(ScreenOf(area));
                yield return new WaitForSecondsRealtime(CloseLookDown);
                Check(controller.Selection.Count == 1 && controller.SelectedCell == area,
                    $"a click on the koa's hex selects it ({controller.Selection.Count} hexes selected)");
            }
            // The Plants pull-out open again over the selection.
            IEnumerator OpenPlantsPage()
            {
                if (!hud.PlantsPanelOpen) hud.PlantsPanelOpen = true;
                hud.ForceRefresh();
                yield return Frames(4);
            }
        }
    }
}
