/*
 * Drives the touch controls through a scripted run on a phone or tablet layout and records every
 * expected outcome through Check, stopping early with yield break whenever a step leaves nothing
 * valid to test next. The run picks a seed slot and six ground hexes, then covers selecting with
 * Add hexes, arming the slot as a planting tool, planting, choosing sizes from the Add hexes hold
 * menu, and five ways to end the tool. Sections share the controller, interface and camera taken
 * from bootstrap, and each starts from ResetControls or ArmSlot, so their order matters. On the
 * backyard site the tutorial is restarted and jumped to step 8 first, then to step 4 at the end to
 * check the tool there.
 */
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
        /// <summary>Add hexes, the slot tool, the size hold menu and the ways to end the tool
        /// on a touch layout (coroutine).</summary>
        private IEnumerator TouchToolTest(bool tablet)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            var layout = tablet ? "tablet" : "phone";
            // With a simulated device, the window is resized first and only then is the panel
            // scaled by Screen.width over the device width, so the scale is read from the new
            // size; a 1170-pixel screen over a 390-wide device gives scale 3.
            var device = InterfaceLayout.Simulated;
            if (device.HasValue) yield return WindowOfDevice(device.Value);
            if (device.HasValue) hud.Panel.scale = Screen.width / device.Value.Width;

            Debug.Log(string.Format(
                "SelfTest: touch tool test, {0} layout{1}, interface scale {2:0.00}, site {3}.",
                layout, device.HasValue ? " as " + device.Value.Name : "",
                hud.Panel.scale, bootstrap.siteId));
            // Ten frames let the resized layout settle before anything is measured.
            yield return Frames(10);

            var shot = 0;
            // The backyard has the tutorial: restart it and jump to step 8, the whole yard open.
            var tutorialRun = bootstrap.siteId == "backyard";
            // Each tutorial stage is gated: if developer actions are refused or step 8 is never
            // reached, the test ends, since later hex choices come from the whole yard.
            if (tutorialRun)
            {
                Check(controller.DeveloperToolsEnabled,
                    "the authority allows developer actions (the test jumps tutorial steps)");
                if (!controller.DeveloperToolsEnabled) yield break;
                hud.StartTutorialOver();
                yield return WaitFor(() => hud.CoachLine == "Starting the yard over…", 20);
                controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 8 });
                yield return WaitFor(() => controller.Tutorial?.Step == 8, 20);
                Check(controller.Tutorial?.Step == 8,
                    $"the tutorial is at step 8, the whole yard open (step {controller.Tutorial?.Step})");
                if (controller.Tutorial?.Step != 8) yield break;
                yield return WaitFor(() => hud.CoachLine != "Starting the yard over…", 5);
                Check(hud.CoachLine != "Starting the yard over…",
                    $"after Restart and the jump to step 8, Aunty moves on from the restart line ({hud.CoachLine})");
                // The refresh and ten frames make the interface show step 8 before
                // TutorialToolChecks inspects it.
                hud.ForceRefresh();
                yield return Frames(10);
                TutorialToolChecks($"{layout} at step 8", true);
            }

            var pouch = ViewModelNow().Pouch;
            // The slot named Challenger is preferred, else the first slot of kind plant; with
            // neither, the failed check ends the test.
            var slot = pouch.FirstOrDefault(v => v.Name == "Challenger")
                ?? pouch.FirstOrDefault(v => v.Species != null && !v.GroundCover);
            Check(slot != null, "a pouch slot holds a species");
            if (slot == null) yield break;
            var species = slot.Species;
            var entry = controller.Catalog.Get(species);
            // Thirty seeds are granted so planting never runs short; the check below only demands
            // ten.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 30 });
            yield return WaitFor(() => ViewModelNow().Pouch.FirstOrDefault(v => v.Species == species)?.Seeds >= 30, 10);

            // The slot is looked up again by species in a fresh view model, after the seeding, to
            // read its name and count.
            string slotName = ViewModelNow().Pouch.First(v => v.Species == species).Name;
            Check(ViewModelNow().Pouch.First(v => v.Species == species).Seeds >= 10,
                $"the {slotName} slot holds seeds for every step ({ViewModelNow().Pouch.First(v => v.Species == species).Seeds})");

            // In the tutorial the candidates are the yard's cell ids mapped to cells; otherwise
            // they are the site's project cells.
            var candidates = tutorialRun
                ? controller.Tutorial.Site.yard.Select(id => bootstrap.Site.CellsByIndex[id]).ToList()
                : bootstrap.Site.ProjectCells.ToList();
            // Candidates with WaterFraction under 0.25 are taken nearest the mean x,z first,
            // skipping any within 215 on x and 155 on z of one already chosen, until six are kept;
            // with a kept cell at (0,0), one at (200,100) is skipped and one at (220,0) is kept.
            var center = new Vector2(candidates.Average(c => c.x), candidates.Average(c => c.z));
            var chosen = new List<SiteData.Cell>();
            foreach (var cell in candidates.Where(c => c.plantable && !c.excluded)
                .OrderBy(c => (new Vector2(c.x, c.z) - center).sqrMagnitude))
            {
                if (chosen.Any(other => Mathf.Abs(other.x - cell.x) <= 215
                    && Mathf.Abs(other.z - cell.z) <= 155)) continue;
                chosen.Add(cell);
                if (chosen.Count == 6) break;
            }
            Check(chosen.Count == 6,
                $"found six hexes that take {species}, none beside another ({chosen.Count})");
            if (chosen.Count < 6) yield break;
            // The first hex serves the Add hexes and Brush steps, the third the final select, and
            // the last three are the planting targets; middle later aims the camera for the
            // off-map search.
            var hex = chosen[0];
            var hex2 = chosen[1];
            var hex3 = chosen[2];
            var planting = chosen.Skip(3).ToList();
            var middle = new Vector2(chosen.Average(c => c.x), chosen.Average(c => c.z));
            yield return LetFieldReset();
            Check(chosen.All(CellDisplayed),
                $"the six hexes show in the field, clear of the controls ({chosenState()})");

            // --- Add hexes: tap to turn on, tap to select ---
            string toolLine = $"Planting {slotName}: tap hexes";
            yield return ResetControls();
            // The plant count is taken before Add hexes is used so the later tap can prove nothing
            // was planted.
            int before = PlayerPlants();
            yield return TapInterface(FrameCell("frame-brush"), "Add hexes");
            Check(controller.BrushSelect && controller.BrushSize == 0,
                $"one tap on Add hexes turns it on at 1 hex (on {controller.BrushSelect}, size {controller.BrushSize})");
            yield return Tap(hex);
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(hex.index),
                $"with Add hexes on, a tap selects one hex ({string.Join(",", controller.Selection)})");
            yield return TapText("brush-on");

            yield return TapInterface(FrameCell("frame-brush"), "Add hexes again");
            Check(!controller.BrushSelect && controller.Selection.Count == 1,
                $"a second tap on Add hexes turns it off and keeps the selection (on {controller.BrushSelect}, {controller.Selection.Count} selected)");
            // With Add hexes off, a tap on the selected hex must deselect it; the weather hold
            // gives any delayed planting time to show before plants are counted.
            yield return Tap(hex);
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            Check(controller.Selection.Count == 0 && PlayerPlants() == before
                && controller.ActiveBrush == null,
                $"with Add hexes off, a tap on the selected hex deselects it and plants nothing ({controller.Selection.Count} selected, {before} → {PlayerPlants()} player plants)");
            yield return ResetControls();

            // --- The slot as a tool ---
            var sizeBefore = Element(v => v.ClassListContains("fr-frame-button")
                && v.ClassListContains("fr-plant"))?.worldBound.size ?? Vector2.zero;
            yield return TapInterface(FrameCell("frame-brush"), "Brush");
            // Two taps select and then deselect the hex, so the slot is tapped with nothing
            // selected.
            yield return Tap(hex);
            yield return Tap(hex);
            Check(controller.BrushSelect && controller.Selection.Count == 0,
                $"with Brush on, a second tap on the hex deselects it: nothing is selected ({controller.Selection.Count})");
            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), $"the {slotName} slot");
            // The refresh and five frames let the armed styling resolve before colours are read.
            hud.ForceRefresh();
            yield return Frames(5);
            Check(controller.ActiveBrush == Verb.Plant && controller.Species == species,
                $"with nothing selected, the slot stays on as a tool (tool {controller.ActiveBrush}, {controller.Species})");

            var slotElement = SlotElement();
            // The colour rule depends on Hud.Frame5: red must exceed blue by more than 0.2, or red
            // must be above 0.9 with blue below 0.6; a colour of (0.95, 0.7, 0.3) passes either
            // way, and the slot also needs the armed class and a visible ring.
            var lit = slotElement != null && slotElement.ClassListContains("fr-slot-armed")
                && (Hud.Frame5
                    ? slotElement.resolvedStyle.backgroundColor.r > slotElement.resolvedStyle.backgroundColor.b + 0.2f
                    : slotElement.resolvedStyle.backgroundColor.r > 0.9f
                        && slotElement.resolvedStyle.backgroundColor.b < 0.6f)
                && slotElement.Q(className: "fr-slot-ring") is VisualElement ring && Visible(ring);
            Check(lit,
                $"the slot is lit gold with a ring while it is on (class {slotElement?.ClassListContains("fr-slot-armed")}, colour {slotElement?.resolvedStyle.backgroundColor})");

            var sizeOn = Element(v => v.ClassListContains("fr-frame-button")
                && v.ClassListContains("fr-plant"))?.worldBound.size ?? Vector2.zero;
            Check(sizeBefore.x > 0f && Mathf.Abs(sizeOn.x - sizeBefore.x) < 0.5f
                && Mathf.Abs(sizeOn.y - sizeBefore.y) < 0.5f,
                $"the slot's contents keep their size while it is on ({sizeBefore} → {sizeOn}); before, the edge made the slot look smaller");
            Check(toolLineText() == toolLine,
                $"a line over the field says the tool is on and how to stop (\"{toolLineText()}\")");

            var line = Element(v => v.ClassListContains("fr-tool-line"))?.worldBound;
            // Frame cells that are not found drop out in the Where, so only the controls present
            // are tested against the tool line.
            var controls = new[] { "frame-brush", $"frame-slot-{slot.Index}", "frame-collect", "frame-raze" }
                .Select(id => FrameCell(id)?.worldBound)
                .Where(r => r.HasValue)
                .Select(r => r.Value)
                .ToList();
            var screen = hud.InterfaceRoot.worldBound;
            // The line must lie inside the interface root, allowing half a unit past the right and
            // bottom edges, and overlap none of those controls.
            Check(line is Rect box
                && box.xMin >= screen.xMin && box.xMax <= screen.xMax + 0.5f
                && box.yMin >= screen.yMin && box.yMax <= screen.yMax + 0.5f
                && controls.All(r => !r.Overlaps(box)),
                $"the tool line shows on the screen and covers no control (line {line}; controls {string.Join(", ", controls)})");
            Check(!controller.BrushSelect && BrushHexFilled() == false,
                $"while the tool is on, Add hexes is off, its hex an outline (on {controller.BrushSelect}, filled {BrushHexFilled()})");
            yield return TapText("slot-on");

            int slotBefore = PlayerPlants();
            // Each planting hex's count for the species is snapshotted so every hex must gain
            // exactly one plant and the total exactly three; the wait ends at three, and the hold
            // then catches any extra planting.
            var perHex = planting.ToDictionary(c => c.index, c => CountAt(c.index, species));
            foreach (var cell in planting) yield return Tap(cell);
            yield return WaitFor(() => PlayerPlants() >= slotBefore + 3, 15);
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            var planted = string.Join(", ",
                planting.Select(c => $"{c.index} {perHex[c.index]}→{CountAt(c.index, species)}"));
            Check(planting.All(c => CountAt(c.index, species) == perHex[c.index] + 1)
                && PlayerPlants() == slotBefore + 3,
                $"while the slot is on, three taps on three hexes plant exactly three seeds, one in each ({planted}; {slotBefore} → {PlayerPlants()} player plants)");
            Check(planting.All(c => CountAt(c.index, species) > 0),
                $"each of the three plants is {species}");
            yield return TapText("slot-on-planted");

            // A tap on Add hexes while the tool is on must end the tool and turn Add hexes on; the
            // next tap turns Add hexes back off before ToolEndedBy runs.
            yield return TapInterface(FrameCell("frame-brush"), "Add hexes while the tool is on");
            hud.ForceRefresh();
            yield return Frames(3);
            Check(controller.ActiveBrush == null && controller.BrushSelect,
                $"a tap on Add hexes ends the tool and turns Add hexes on (tool {controller.ActiveBrush}, on {controller.BrushSelect})");
            yield return TapInterface(FrameCell("frame-brush"), "Add hexes again");
            yield return ToolEndedBy("a tap on Add hexes, then one more");

            // --- Sizes from the Add hexes hold menu, then Off ---
            yield return ArmSlot("Add hexes held");
            // Button text brush-7 must give VerbBrushSize 1 and brush-19 size 2, and the hold menu
            // is opened afresh for each choice.
            var brushSizes = new (string choice, int size)[] { ("brush-7", 1), ("brush-19", 2) };
            foreach (var (choiceName, size) in brushSizes)
            {
                yield return HoldInterface(FrameCell("frame-brush"), "Add hexes", () => hud.HoldMenuShown);
                var choice = Element(v => v.enabledInHierarchy && v is Button button && button.text == choiceName);
                Check(choice != null,
                    $"holding Add hexes offers each size while the tool is on ({choiceName})");
                // When a choice is missing, PhoneCaptureReset is called instead of a tap, and the
                // size check that follows then fails.
                if (choice != null) yield return TapInterface(choice, choiceName);
                else bootstrap.Interface.PhoneCaptureReset();
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.ActiveBrush == Verb.Plant && controller.VerbBrushSize == size
                    && !controller.BrushSelect && BrushSizeShown() == BrushSizeExpected(size),
                    $"{choiceName} in the hold menu sets the tool's size and keeps the tool on (tool {controller.ActiveBrush}, size {controller.VerbBrushSize}, Add hexes {controller.BrushSelect}, shows \"{BrushSizeShown()}\")");
            }

            yield return HoldInterface(FrameCell("frame-brush"), "Add hexes", () => hud.HoldMenuShown);
            // Off is found the same way as the sizes and must end the tool.
            var off = Element(v => v.enabledInHierarchy && v is Button button && button.text == "Off");
            Check(off != null, "holding Add hexes offers Off while the tool is on");
            if (off != null) yield return TapInterface(off, "Off");
            else bootstrap.Interface.PhoneCaptureReset();
            yield return ToolEndedBy("Off in the Add hexes menu");

            // --- × on the tool line ---
            yield return ArmSlot("the tool line");
            var toolOff = FrameCell("frame-tool-off");
            // The tool line's × must measure at least 42.5 wide and 39.5 high.
            Check(toolOff != null && toolOff.worldBound.width >= 42.5f && toolOff.worldBound.height >= 39.5f,
                $"the tool line's × is finger-sized ({toolOff?.worldBound})");
            yield return TapText("line-x");
            if (toolOff != null) yield return TapInterface(toolOff, "× on the tool line");
            yield return ToolEndedBy("× on the tool line");

            // --- A tap that misses every cell ends the tool ---
            yield return ArmSlot("off the map");
            // Up to twelve cells with some project share and Ocean under 0.2, nearest the middle
            // of the six, are framed in turn; for each, a grid at interior twelfths across and
            // tenths down is scanned for the first point clear of controls that hits no cell, so
            // col 6, row 5 on a 1200×1000 screen tests (600, 500).
            Vector2? offMap = null;
            foreach (var cell in bootstrap.Site.cells
                .Where(c => c.plantable && !c.excluded)
                .OrderBy(c => (new Vector2(c.x, c.z) - middle).sqrMagnitude).Take(12))
            {
                camera.Frame(SiteFrame.ToUnity(cell.x,
                    bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), 220f, 0.9f, 0f);
                yield return Frames(10);
                for (int row = 1; row < 10 && !offMap.HasValue; row++)
                for (int col = 1; col < 12 && !offMap.HasValue; col++)
                {
                    var point = new Vector2(Screen.width * col / 12f, Screen.height * row / 10f);
                    if (ClearOfControls(point)
                        && controller.CellAt(FixedCanvas.Pointer(point)) == null)
                        offMap = point;
                }
                if (offMap.HasValue) break;
            }
            Check(offMap.HasValue, "found a point off the map on the screen");
            if (offMap.HasValue)
            {
                Vector2 water = offMap.Value;
                yield return InterfaceTap(water);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.ActiveBrush == null,
                    $"a tap off the map ends the tool (tool {controller.ActiveBrush}; {WorldTapDiagnostics(water)})");
                // The tool is stopped whatever the check found, so a failure here cannot leave it
                // armed for the next section.
                controller.StopBrush();
            }
            yield return LetFieldReset();
            yield return ToolEndedBy("a tap off the map");

            // --- A second tap on the slot ends the tool ---
            yield return ArmSlot("the slot again");
            // A second tap on the armed slot must turn the tool off.
            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), $"the {slotName} slot again");
            yield return ToolEndedBy($"the {slotName} slot again");

            // With no tool on, a tap on the third hex must select it and bring up the Plant
            // display, which TouchDeselect then clears.
            yield return Tap(hex3);
            hud.ForceRefresh();
            yield return Frames(5);
            Check(controller.Selection.Contains(hex3.index) && hud.PlantDisplayShown,
                $"a tap selects {hex3.index} and the Plant display shows ({controller.Selection.Count} selected)");
            yield return TouchDeselect("× on the Plant display (deselect)");
            Check(controller.Selection.Count == 0 && controller.ActiveBrush == null
                && !controller.BrushSelect,
                $"deselect clears the selection ({controller.Selection.Count} selected)");
            yield return ResetControls();

            if (tutorialRun)
            {
                // Jumping back to step 4 checks that Add hexes is unlocked, takes input, and has
                // neither a pulse nor a directive edge there.
                controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 4 });
                yield return WaitFor(() => controller.Tutorial?.Step == 4, 20);
                hud.ForceRefresh();
                yield return Frames(10);
                var addHexes = hud.InterfaceRoot.Q("frame-brush");
                Check(controller.Tutorial?.Step == 4 && addHexes != null
                    && LockHolder(addHexes) == null && addHexes.enabledInHierarchy
                    && !Pulsing(addHexes) && !DirectiveEdge(addHexes),
                    $"at step 4 Add hexes is open and not highlighted (step {controller.Tutorial?.Step}, locked {LockHolder(addHexes) != null}, takes input {addHexes?.enabledInHierarchy}, {(addHexes != null ? EdgeText(addHexes) : "no button")})");
                TutorialToolChecks($"{layout} at step 4", true);
                var startCell = bootstrap.Site.CellsByIndex[controller.Tutorial.Site.startHex];
                // The camera is framed on the start hex at 70, closer than the 220 used in the
                // off-map search, and given thirty frames to settle.
                camera.Frame(SiteFrame.ToUnity(startCell.x,
                    bootstrap.GroundY(startCell.x, startCell.z) + 4f, startCell.z), 70f, 0.9f, 0f);
                yield return Frames(30);
                yield return ArmSlot("step 4");
                Check(toolLineText() == toolLine,
                    $"at step 4 the tool line shows too (\"{toolLineText()}\")");
                yield return TapText("step4-slot-on");

                yield return TapInterface(FrameCell("frame-tool-off"), "× on the tool line at step 4");
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.ActiveBrush == null && toolLineText() == null,
                    $"at step 4 × on the tool line ends the tool (tool {controller.ActiveBrush})");
                // The tool is stopped if × failed to end it, so the start-hex tap below tests a
                // tap with no tool on.
                if (controller.ActiveBrush != null) controller.StopBrush();

                var beforeStep4 = PlayerPlants();
                yield return Tap(startCell);
                yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
                // After the tool ends, a tap on the start hex must add no plant and show none.
                Check(PlayerPlants() == beforeStep4 && !PlantShown(),
                    $"at step 4, after the tool ends, a tap on the start hex plants nothing ({beforeStep4} → {PlayerPlants()})");
                yield return ResetControls();
            }

            // The test's own helpers.
            // Frames the six hexes again and lets the view settle.
            IEnumerator LetFieldReset()
            {
                var span = chosen.Max(c => (new Vector2(c.x, c.z) - middle).magnitude);
                camera.Frame(SiteFrame.ToUnity(middle.x, bootstrap.GroundY(middle.x, middle.y) + 4f, middle.y), Mathf.Max(60f, span * 2.2f), 0.9f, 0f);
                yield return Frames(10);
            }
            bool CellDisplayed(SiteData.Cell c) => ScreenOf(c) is var p && p.x > 0f && p.y > 0f && p.x < Screen.width && p.y < Screen.height && !hud.InterfaceAt(p);
            string chosenState() => string.Join(", ", chosen.Select(c => $"{c.index} at {ScreenOf(c)}{(CellDisplayed(c) ? "" : " hidden")}"));
            IEnumerable<(string Kind, JObject Plant)> PlantsAt(string index) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, index));
            int PlayerPlants() => bootstrap.Site.ProjectCells.Sum(c => PlantsAt(c.index).Count(e => (bool?)e.Plant["preExisting"] != true));
            int CountAt(string index, string kind) => PlantsAt(index).Count(e => (string)e.Plant["species"] == kind);
            // A numbered shot of the window.
            IEnumerator TapText(string name) => WindowShot($"touch-tool-{layout}-{++shot:00}-{name}");
            VisualElement SlotElement() => FrameCell($"frame-slot-{slot.Index}");
            string toolLineText() => Element(v => v.ClassListContains("fr-tool-line")) is { } toolLineBox
                ? toolLineBox.Q<Label>()?.text ?? (toolLineBox as TextElement)?.text : null;
            bool ClearOfControls(Vector2 point) => !hud.InterfaceAt(point);
            bool PlantShown() => hud.PlantDisplayShown;
            // Turns the slot on as a tool.
            IEnumerator ArmSlot(string before)
            {
                yield return TapInterface(SlotElement(), $"the {slotName} slot, after {before}");
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.ActiveBrush == Verb.Plant, $"after {before}, a tap on the {slotName} slot turns it on as a tool (tool {controller.ActiveBrush})");
            }
            IEnumerator ToolEndedBy(string how)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.ActiveBrush == null && toolLineText() == null,
                    $"{how} ends the tool and its line (tool {controller.ActiveBrush}, line \"{toolLineText()}\")");
            }
        }
    }
}
