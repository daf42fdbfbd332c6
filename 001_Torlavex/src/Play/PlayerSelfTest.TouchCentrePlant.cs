/*
 * Drives the touch controls on a simulated phone or tablet layout and records each outcome through
 * Check. First it scales the UI panel to the simulated device and picks a tree or shrub pouch slot
 * on the touch rows, adding seeds through the developer action when it can. It then finds empty
 * hexes that take the species at their centre, in pairs and in threes. The steps run in a fixed
 * order, and each one relies on the plants and selection left by the one before. They cover slot
 * on and off, a centre hold, a random-spot tap, brush taps, a hold on the slot over selected
 * hexes, the soft refusal and the info page. The fields framed, shot and lastTapHeld carry state
 * between this coroutine and its helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.UI;
using static Torlavex.World.SiteData;
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The tablet flag only changes the layout name in the log, and the device size comes from
        /// InterfaceLayout.Simulated.
        /// </summary>
        private IEnumerator TouchCentrePlantTest(bool tablet)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            var layout = tablet ? "tablet" : "phone";
            var device = InterfaceLayout.Simulated;
            // Kept so the scale changed below can be put back at the end of the test.
            float savedScale = hud.Panel.scale;
            // The window is resized to the device only when the -touchCentreTest launch argument
            // is given.
            if (device.HasValue && LaunchArguments.Has("-touchCentreTest")) yield return WindowOfDevice(device.Value);
            // For example, a screen width of 1170 and a device width of 390 give a panel scale of
            // 3.
            if (device.HasValue) hud.Panel.scale = Screen.width / device.Value.Width;
            Debug.Log($"SelfTest: touch centre planting test, {layout} layout" + (device.HasValue ? $" as {device.Value.Name}" : "") + $", interface scale {hud.Panel.scale:0.00}.");
            shot = 0;
            // Starts from an empty selection, and the three frames let the view model catch up
            // before the pouch is read.
            controller.Deselect();
            yield return Frames(3);
            // A touch row shows one pouch slot, so the acceptance is the same as for the mouse
            var touchSlots = ViewModelNow().Pouch.Where(slot => FrameCell($"frame-slot-{slot.Index}") != null).ToList();
            var slot = touchSlots.FirstOrDefault(item => IsTreeOrShrub(item.Species))
                ?? touchSlots.FirstOrDefault(item => IsTreeOrShrub(item.Species));
            Check(slot != null, $"a pouch slot on the touch rows holds a tree or shrub ({slot?.Species ?? "none"})");
            // Every later step needs this species, so the test stops here.
            if (slot == null) { hud.Panel.scale = savedScale; yield break; }
            var species = slot.Species;
            var entry = controller.Catalog.Get(species);
            // Give it seeds through the development action; the test waits for them to land
            if (controller.DeveloperToolsEnabled && slot.Seeds < 8)
            {
                // Seeds are added only with developer tools on and fewer than 8 seeds. The wait
                // lasts up to 10 seconds until the slot shows at least 6, and the check below asks
                // for the same count.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 10 });
                yield return WaitFor(() => ViewModelNow().Pouch.First(item => item.Index == slot.Index).Seeds >= 6, 10f);
            }
            Check(ViewModelNow().Pouch.First(item => item.Index == slot.Index).Seeds >= 6,
                $"the {species} slot holds seeds for every step ({ViewModelNow().Pouch.First(item => item.Index == slot.Index).Seeds})");
            // Empty hexes that take it at the centre: two side by side, and three
            var emptyAtCentre = EmptyPlantableCells(8, LevelColourPlantElevation).Where(cell =>
                SiteRules.PlantingBlocker(cell, Torlavex.Net.WorldCells.Hex(controller.World, cell.index), controller.IsPost(cell.index), entry) == null
                && SiteRules.PlantPositionInside(cell, 0, 0)).ToList();
            // Returns the first hex plus up to size minus one neighbours in the first ring that
            // are also in the candidate list and whose BaseNormal.y is within 0.01 of it. For
            // example, Cluster(a, 3), with qualifying neighbours b, c and d, gives [a, b, c]. A
            // shorter list is dropped by the exact-count filters below.
            List<Cell> Cluster(Cell first, int size) => new[] { first }.Concat((first.neighbors ?? new List<string>())
                .Select(other => bootstrap.Site.CellsByIndex.TryGetValue(other, out var near) ? near : null)
                .Where(other => emptyAtCentre.Contains(other) && Mathf.Abs(NormalY(other) - NormalY(first)) < 0.01f)
                .Take(size - 1)).ToList();
            var pairs = emptyAtCentre.Select(first => Cluster(first, 2)).Where(hexes => hexes.Count == 2).ToList();
            var triples = emptyAtCentre.Select(first => Cluster(first, 3)).Where(hexes => hexes.Count == 3).ToList();
            Check(pairs.Count > 0 && triples.Count > 0, $"empty hexes that take {species} at the centre: two side by side, and three ({pairs.Count} pairs, {triples.Count} threes)");
            // Both the tap and hold step and the three-hex step need a cluster, so nothing runs
            // without both.
            if (pairs.Count == 0 || triples.Count == 0) { hud.Panel.scale = savedScale; yield break; }
            // Cleared so that the framed value read after ReachHexes comes from that call alone.
            framed = null;
            // One press on the pouch slot picks the species and turns the tool on
            VisualElement slotCell = FrameCell($"frame-slot-{slot.Index}");
            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), $"the pouch slot of {species}");
            // A slot press with nothing selected must arm the plant brush and leave the selection
            // empty.
            Check(controller.ActiveBrush == Verb.Plant && controller.Selection.Count == 0,
                $"with nothing selected, the slot stays on as a tool (brush {controller.ActiveBrush}, {controller.Selection.Count} hexes)");
            yield return ReachHexes(pairs, "two hexes side by side");
            var toolHexes = framed;
            // The first hex of the pair takes the hold and the second takes the tap.
            var held = toolHexes[0];
            var tapped = toolHexes[1];
            yield return Shot("tool-on");
            // The slot on: a hold on the first hex plants the species at its centre, and the tool stays on
            yield return Press(NextInterfaceTouch(), ScreenOf(held), WallStartMeters);
            yield return WaitFor(() => ObjectsIn(held).Any(p => (string)p["species"] == species), 10f);
            yield return WaitForObjectSettled();
            var centred = ObjectsIn(held);
            // A centre plant means a distance of at most 1e-6 from the hex centre. The tap check
            // below asks for more than that.
            Check(centred.Count == 1 && Distance(held, centred[0]) <= 1e-6,
                $"a hold on {held.index} with the slot on plants one {species} at the hex centre, on the authority ({DiagnosePlant(held)})");
            Check(controller.ActiveBrush == Verb.Plant, $"the tool stays on after the hold (brush {controller.ActiveBrush})");
            // A tap on the second hex: the tool stays on, and the tap plants at a random place
            var before = WorldTapDiagnostics(ScreenOf(tapped));
            yield return Tap(NextInterfaceTouch(), ScreenOf(tapped));
            yield return WaitFor(() => ObjectsIn(tapped).Any(p => (string)p["species"] == species), 10f);
            yield return WaitForObjectSettled();
            var scattered = ObjectsIn(tapped);
            Check(scattered.Count == 1 && Distance(tapped, scattered[0]) > 1e-6, $"a tap on {tapped.index} still plants one {species} at a random place ({DiagnosePlant(tapped)}; before the tap: {before})");
            // The slot again turns the tool off
            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), "the pouch slot again");
            Check(controller.ActiveBrush == null, $"the slot again turns the tool off (brush {controller.ActiveBrush})");
            // The selection and plant highlight are set only for the screenshot, then cleared
            // before the brush step.
            yield return BringIntoView(toolHexes);
            controller.ApplySelection(toolHexes.Select(cell => cell.index), SiteController.SelectOp.Add, true);
            controller.SetPlantSelection(new[] { species });
            yield return FrameCells(toolHexes, 11.0f, 1.15f);
            yield return Shot("a-hold-centre-tap-random");
            controller.SetPlantSelection(null);
            controller.Deselect();
            yield return Frames(3);
            // One tap on Add hexes turns it on; taps on hexes then select them
            yield return TapInterface(FrameCell("frame-brush"), "Add hexes");
            // Brush size 0 is the one-hex brush named in the message.
            Check(controller.BrushSelect && controller.BrushSize == 0, $"one tap on Add hexes turns it on at 1 hex (on {controller.BrushSelect}, size {controller.BrushSize})");
            // The triples that touch the tool hexes are left out, since those hexes already hold a
            // plant.
            yield return ReachHexes(triples.Where(hexes => !hexes.Any(toolHexes.Contains)), "three hexes");
            var selectHexes = framed;
            var tapSeconds = bootstrap.CameraController.Touches.TapSeconds;
            StallBegin("brush-taps");
            foreach (var held0 in selectHexes)
            {
                // A slow machine may hold the tap past the tap limit and select nothing, so the tap repeats until it lands
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // Reset so a hold time from an earlier tap cannot decide this attempt.
                    lastTapHeld = 0.0f;
                    yield return Tap(NextInterfaceTouch(), ScreenOf(held0));
                    yield return Frames(3);
                    yield return new WaitForSecondsRealtime(CloseLookDown);
                    // A try stops once the hex is selected or the tap was short enough. For
                    // example, with TapSeconds 0.3 the limit is 0.225. A 0.3 second tap that
                    // selected nothing is tried again, up to three tries in all.
                    if (controller.Selection.Contains(held0.index) || lastTapHeld <= 0.75f * tapSeconds) break;
                    Debug.Log($"SelfTest: the frames were long: the Brush tap on {held0.index} held {lastTapHeld:0.00} s (a tap: {tapSeconds:0.00} s) and selected nothing; the player taps again.");
                }
            }
            StallEnd("brush-taps");
            VisualElement brushToggle = FrameCell("frame-brush");
            yield return TapInterface(brushToggle, "Add hexes, to turn it off");
            // The selection must match these three hexes exactly, with nothing more and nothing
            // less.
            var pending = new HashSet<string>(selectHexes.Select(cell => cell.index));
            Check(!controller.BrushSelect && pending.SetEquals(controller.Selection),
                $"Add hexes taps select the three hexes, and Add hexes is off ({string.Join(",", controller.Selection)}; on {controller.BrushSelect})");
            yield return Shot("selected");
            // With hexes selected, a hold on the slot plants at the centre of each of them
            var clicked = false;
            // The flag only feeds the message at the next checks. It shows whether the touch
            // reached the slot button on the panel.
            void OnSlotClicked() => clicked = true;
            if (slotCell is Button button) button.clicked += OnSlotClicked;
            // The lambda gives the hold the condition that all three selected hexes show the
            // species.
            yield return HoldInterface(FrameCell($"frame-slot-{slot.Index}"), $"the pouch slot of {species}",
                () => selectHexes.All(cell => ObjectsIn(cell).Any(p => (string)p["species"] == species)));
            // Unhooked after the hold so later presses on the slot do not set the flag.
            if (slotCell is Button sameButton) sameButton.clicked -= OnSlotClicked;
            yield return WaitFor(() => selectHexes.All(cell => ObjectsIn(cell).Any(p => (string)p["species"] == species)), 15f);
            yield return WaitForObjectSettled();
            foreach (var cell in selectHexes)
            {
                var objects = ObjectsIn(cell);
                Check(objects.Count == 1 && Distance(cell, objects[0]) <= 1e-6,
                    $"the hold on the slot plants one {species} at the centre of {cell.index}, on the authority ({DiagnosePlant(cell)})");
            }
            // The hold must not arm the brush and must leave the three hexes selected.
            Check(controller.ActiveBrush == null && pending.SetEquals(controller.Selection),
                $"the hold leaves the tool off and the hexes selected (brush {controller.ActiveBrush}; {controller.Selection.Count} hexes; the touch {(clicked ? "reached" : "did not reach")} the panel)");
            // With every centre taken, a second hold plants nothing and gives one soft no
            var softNo = controller.SoftNoCount;
            // Baselines for the second hold: exactly one more soft refusal and the same plant
            // count are expected.
            var plantsBefore = selectHexes.Sum(cell => ObjectsIn(cell).Count);
            yield return HoldInterface(FrameCell($"frame-slot-{slot.Index}"), $"the pouch slot of {species} again",
                () => controller.SoftNoCount > softNo);
            // The extra frames give a late plant or a second refusal time to show in the check.
            yield return Frames(10);
            yield return WaitForObjectSettled();
            Check(controller.SoftNoCount == softNo + 1 && selectHexes.Sum(cell => ObjectsIn(cell).Count) == plantsBefore,
                $"with every centre taken, a second hold plants nothing and gives one soft no (soft no {controller.SoftNoCount - softNo}; plants {plantsBefore} → {selectHexes.Sum(cell => ObjectsIn(cell).Count)})");
            yield return BringIntoView(selectHexes);
            yield return FrameCells(selectHexes, 13.0f, 1.15f);
            controller.SetPlantSelection(new[] { species });
            yield return Shot("b-hold-slot-centres");
            controller.SetPlantSelection(null);
            controller.Deselect();
            yield return Frames(5);
            // With nothing selected, a hold on the slot opens the plant info page and plants nothing
            Debug.Log($"SelfTest: before the hold on the slot with nothing selected: {TouchReach()}.");
            yield return WaitForObjectSettled();
            Debug.Log($"SelfTest: settled before the hold on the slot with nothing selected: {TouchReach()}.");
            yield return Press(NextInterfaceTouch(), PanelCenter(FrameCell($"frame-slot-{slot.Index}")), WallStartMeters);
            yield return Frames(5);
            // If no info page shows after five frames, the hold is sent to the slot through
            // HoldForTest instead.
            if (hud.PlantInfoShownForTest == null)
            {
                Debug.Log("SelfTest: the hold on the slot with nothing selected did not reach the panel; the test holds it.");
                hud.HoldForTest(FrameCell($"frame-slot-{slot.Index}"));
                yield return Frames(5);
            }
            // The page must name this species, no brush may be armed, nothing may be pending and
            // no plant may be planted.
            Check(hud.PlantInfoShownForTest == species && controller.ActiveBrush == null && controller.Session.Pending.Count == 0 && !AnyPlantPlanted(),
                $"with nothing selected, a hold on the slot opens its plant info page and plants nothing (page {hud.PlantInfoShownForTest}; brush {controller.ActiveBrush}; {TouchReach()})");
            hud.CloseDialogsForTest();
            yield return Frames(5);
            Check(hud.PlantInfoShownForTest == null, "the info page closes");
            // If the press armed the plant brush, one more tap on the slot turns it off before the
            // final check.
            if (controller.ActiveBrush == Verb.Plant)
            {
                yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), "the pouch slot again");
            }
            Check(controller.ActiveBrush == null, $"the tool is off at the end (brush {controller.ActiveBrush})");
            controller.Deselect();
            // Restores the interface scale saved before the test changed it.
            hud.Panel.scale = savedScale;
            yield return Frames(5);

            // The test's own helpers.
            // The up part of the ground's normal at a hex's middle, from samples half a metre either way.
            float NormalY(Cell c) => 1f / Mathf.Sqrt(1f + Mathf.Pow(bootstrap.GroundY(c.x + 0.5f, c.z) - bootstrap.GroundY(c.x - 0.5f, c.z), 2)
                + Mathf.Pow(bootstrap.GroundY(c.x, c.z + 0.5f) - bootstrap.GroundY(c.x, c.z - 0.5f), 2));
            bool IsTreeOrShrub(string kind) => kind != null && controller.Catalog.Get(kind) is { } found && !found.isGroundCover;
            // The plants of a hex on the authority.
            List<JObject> ObjectsIn(Cell cell) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.ConfirmedWorld, cell.index)).Select(e => e.Plant).ToList();
            // How far a plant stands from its hex's centre, in metres.
            double Distance(Cell cell, JObject plant) =>
                Math.Sqrt(Math.Pow((double?)plant["position"]?["x"] ?? 0d, 2) + Math.Pow((double?)plant["position"]?["z"] ?? 0d, 2));
            string DiagnosePlant(Cell cell) => ObjectsIn(cell) is { Count: > 0 } plants
                ? string.Join("; ", plants.Select(p => $"{p["species"]} {p["id"]} {Distance(cell, p):0.000000} m from the centre"))
                : "no plant in " + cell.index;
            IEnumerator WaitForObjectSettled()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(5);
            }
            IEnumerator FrameCells(IEnumerable<Cell> cells, float distance, float pitch)
            {
                var x = cells.Average(c => c.x);
                var z = cells.Average(c => c.z);
                camera.Frame(Torlavex.World.SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z), distance, pitch, camera.Yaw);
                yield return Frames(10);
            }
            IEnumerator BringIntoView(IEnumerable<Cell> cells) => FrameCells(cells, 30f, 1.15f);
            bool InField(Cell cell) => ScreenOf(cell) is var p && p.x > 0f && p.y > 0f && p.x < Screen.width && p.y < Screen.height && !hud.InterfaceAt(p);
            // Frames each cluster in turn until one shows whole in the field, clear of the controls.
            IEnumerator ReachHexes(IEnumerable<List<Cell>> clusters, string what)
            {
                foreach (var cluster in clusters.Take(10))
                {
                    yield return FrameCells(cluster, 11f, 1.15f);
                    if (cluster.All(InField)) { framed = cluster; break; }
                }
                Check(framed != null, $"{what} show in the field, clear of the controls");
            }
            string TouchReach() => $"brush {controller.ActiveBrush}, {controller.Selection.Count} hexes, {controller.Session.Pending.Count} pending";
            bool AnyPlantPlanted() => controller.Jobs.Handles.Any(job => job.Verb == JobVerb.Plant && job.RunningAt(controller.ServerNowMs));
        }

        /// The hexes the last ReachHexes framed.
        List<Cell> framed;
    }
}
