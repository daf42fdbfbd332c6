/*
 * Runs as a coroutine that waits up to ninety real seconds for a connected site whose world holds
 * a seed bank. It then fixes the light, seeds every carried species, and plants and grows trees on
 * an open hex and its ring. Next it drives the interface through selection changes,
 * DebugInfo.Preference and InterfaceClick.Click, with an Idle or Wait before each Capture, and
 * keeps notes in a log list. A missing site ends the app with code 2, a missing hex or tree
 * species with 3, and an All seeds button that takes no click with 4. A step that only fails to
 * take a click is logged or skipped, and both normal endings go through Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Presentation;

namespace Torlavex.Play {
    // Picks an open hex near the focus and grows trees on it and on its ring. It then steps
    // through the debug strip, Dev > Interface, the pouch and the way back to the globe, and
    // captures each step into the folder's interface directory.
    public sealed partial class WindowScreenshot : MonoBehaviour {
        IEnumerator InterfaceCapture(string folder) {
            string output = Path.Combine(folder, "interface");
            Directory.CreateDirectory(output);
            var bootstrap = GetComponent<SiteBootstrap>();
            float deadline = Time.realtimeSinceStartup + 90;
            SiteController controller = null;
            // Polls once a frame until the session is connected, the world has a seedBank object
            // and the interface exists; at the deadline the loop just falls through to the check
            // below.
            while (Time.realtimeSinceStartup < deadline) {
                controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
                if (controller?.Session is { Connected: true }
                    && controller.World?["seedBank"] is Newtonsoft.Json.Linq.JObject && bootstrap.Interface != null)
                    break;
                yield return null;
            }
            // A null bootstrap leaves controller null, so the first test is true and
            // bootstrap.CameraController is never read on a null bootstrap.
            if (controller?.World == null || controller.Session is not { Connected: true } || bootstrap.Interface == null || bootstrap.CameraController == null) {
                Debug.LogError("Interface capture: no connected site."); Application.Quit(2); yield break;
            }

            var hud = bootstrap.Interface;
            var log = new List<string>();
            SiteCameraController camera = bootstrap.CameraController;
            SiteData site = bootstrap.Site;
            var debugSaved = DebugInfo.Preference;
            string clipboardSaved = GUIUtility.systemCopyBuffer;
            // A fixed hour keeps the light the same between runs; advanceTime is switched off first.
            var lighting = bootstrap.Lighting;
            if (lighting != null) { lighting.advanceTime = false; lighting.hour = 10.5f; lighting.Apply(); }

            // This is the default focus on the ground plane, as x and z. An argument such as
            // "-4.5,2" replaces it with (-4.5, 2). A value with other than two comma-separated
            // parts, or one that does not parse with invariant culture, keeps the default.
            Vector2 focus = new Vector2(-13.28f, 3.39f);
            string captureFocus = Argument("-captureFocus");
            if (captureFocus != null) {
                var parts = captureFocus.Split(',');
                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float fx)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fz))
                    focus = new Vector2(fx, fz);
            }
            // Reads the species of each pouch slot and drops slots without one. A missing or
            // non-array pouch gives an empty list, which leaves no tree species and so ends with
            // code 3 below.
            List<string> carried = (controller.World["seedBank"] as Newtonsoft.Json.Linq.JObject)?["pouch"] is Newtonsoft.Json.Linq.JArray pouch
                ? pouch.OfType<Newtonsoft.Json.Linq.JObject>().Select(slot => (string)slot["species"]).Where(s => s != null).ToList()
                : new List<string>();
            // Keeps pouch order, so trees[0] is the first tree species found in the pouch.
            List<string> trees = carried.Where(IsTreeSpecies).ToList();
            // Thirty seeds of every carried species before anything is planted.
            foreach (string species in carried)
                controller.DevAction(new Newtonsoft.Json.Linq.JObject
                    { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 30 });
            yield return new WaitForSecondsRealtime(2);

            // Open cells are ordered by distance from focus.x and focus.y, and the first one
            // IsPlantable accepts is chosen.
            SiteData.Cell hex = ActionJobs.OrderByDistance(site.cells.Where(IsOpenCell), focus.x, focus.y).FirstOrDefault(IsPlantable);
            if (hex == null || trees.Count == 0) {
                Debug.LogError("Interface capture: no open hex or no tree species."); Application.Quit(3); yield break;
            }
            List<SiteData.Cell> ring = HexSelection.Brush(hex, 1, site).Where(IsRingCell).ToList();
            // The centre hex gets two plantings: trees[0] and then trees[1]. With only one tree
            // species, trees[0] is planted twice.
            Plant(hex, trees[0]);
            Plant(hex, trees[trees.Count > 1 ? 1 : 0]);
            foreach (SiteData.Cell cell in ring)
                Plant(cell, trees[0]);
            yield return Wait(Planted, 15);
            // Three grow rounds target only this hex's index, because all is false, and each round
            // is followed by Wait on Grown.
            for (int round = 0; round < 3; round++) {
                controller.DevAction(new Newtonsoft.Json.Linq.JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = hex.index });
                yield return Wait(Grown, 15);
            }
            // Gives, for example, "hex 17 at -13.3,3.4; trees a,b" for the log.
            log.Add($"hex {hex.index} at {hex.x:0.0},{hex.z:0.0}; trees {string.Join(",", trees)}");

            controller.ApplySelection(new[] { hex.index }, SiteController.SelectOp.Replace, true);
            // Frames the hex at its ground height. The same framing is repeated before the
            // strip-on-site capture.
            camera.Frame(SiteFrame.ToUnity(hex.x, bootstrap.GroundY(hex.x, hex.z), hex.z), 18, 0.62f, -1.2f);
            DebugInfo.Preference = false;
            yield return Idle(2f);
            yield return Capture(output, "01-one-hex-debug-off",
                "one hex, Show Extra Debug Info off: the Land Stewardship panel (top right) and the action box (bottom)");

            DebugInfo.Preference = true;
            yield return Idle(OwlLean);
            yield return Capture(output, "02-one-hex-debug-on",
                "one hex, Show Extra Debug Info on: an (i) left of the action box's page arrows; the strip is closed");
            // A null result from Click counts as a click not taken, so the strip, seed bank and
            // copy shots run only when the button exists and takes the click.
            if (hud.DebugInfoButton != null && InterfaceClick.Click(hud.DebugInfoButton, EventModifiers.None, 1) != null) {
                yield return Idle(0.5f);
                yield return Capture(output, "02a-one-hex-strip",
                    "a click on the (i): the extra debug strip above the toolbar, from the action box to the seed bank: \"" + hud.DebugStripText + "\"");
                // Closing the dialogs afterwards returns the view to the open strip before the
                // Copy button is tried.
                hud.OpenSeedBankForTest();
                yield return Idle(1f);
                yield return Capture(output, "02c-seed-bank-over-strip",
                    $"the Seed Bank open with the strip on: the strip hides (shown {hud.DebugStripShown})");
                hud.CloseDialogsForTest();
                yield return Idle(0.5f);
            }
            if (hud.DebugCopyButton != null && InterfaceClick.Click(hud.DebugCopyButton, EventModifiers.None, 1) != null) {
                yield return Idle(0.3f);
                yield return Capture(output, "02b-one-hex-copied",
                    "a click on Copy: the clipboard holds \"" + GUIUtility.systemCopyBuffer + "\"; the button says Copied");
            }

            // Selects the centre plus every ring cell, so the count in the caption is the ring
            // size plus one when the indices differ.
            controller.ApplySelection(new[] { hex.index }.Concat(ring.Select(c => c.index)), SiteController.SelectOp.Replace, true);
            yield return Idle(OwlLean);
            yield return Capture(output, "03-several-hexes-debug-on",
                $"{controller.Selection.Count} hexes, the strip open: \"{hud.DebugStripText}\"");
            if (hud.DebugCopyButton != null && InterfaceClick.Click(hud.DebugCopyButton, EventModifiers.None, 1) != null) {
                yield return Idle(0.3f);
                // The id count is the number of newline-separated pieces; "a\nb\nc" gives 3.
                yield return Capture(output, "03b-several-hexes-copied",
                    $"a click on Copy: the clipboard holds {GUIUtility.systemCopyBuffer.Split('\n').Length} ids, one per line ({GUIUtility.systemCopyBuffer.Replace("\n", ", ")})");
            }
            // This second click on the (i) toggles off the strip that the first click opened.
            if (hud.DebugInfoButton != null && InterfaceClick.Click(hud.DebugInfoButton, EventModifiers.None, 1) != null) {
                yield return Idle(0.5f);
                yield return Capture(output, "03c-strip-closed", "a second click on the (i) closes the strip; the toolbar has not moved");
            }

            // Clears the selection so the Dev panels are captured without the hex panels. Dev is
            // opened before Interface and closed after it.
            controller.ApplySelection(Array.Empty<string>(), SiteController.SelectOp.Replace, true);
            hud.DevPanelOpen = true;
            yield return Idle(0.5f);
            hud.InterfacePanelOpen = true;
            yield return Idle(OwlLean);
            yield return Capture(output, "04-dev-interface", "Dev > Interface: the debug switch under Debug info");
            hud.InterfacePanelOpen = false;
            hud.DevPanelOpen = false;
            // Restores the preference and the clipboard read before the capture began.
            DebugInfo.Preference = debugSaved;
            GUIUtility.systemCopyBuffer = clipboardSaved;
            yield return Idle(0.5f);

            // Takes the first slot that holds a species with at least one seed. With none, the run
            // logs it and finishes normally instead of quitting.
            PouchSlotView slot = PouchSlots().FirstOrDefault(p => p.Species != null && p.Seeds > 0);
            if (slot == null) {
                log.Add("10: no pouch with seeds");
                Finish();
                yield break;
            }
            // Of all buttons with this class, only the first one that is displayed is used.
            Button allSeeds = hud.InterfaceRoot.Query<Button>(className: "all-seeds-button").ToList()
                .FirstOrDefault(b => b.resolvedStyle.display != DisplayStyle.None);
            if (allSeeds == null || InterfaceClick.Click(allSeeds, EventModifiers.None, 1) == null) {
                Debug.LogError("Interface capture: the All seeds button does not take a click."); Application.Quit(4); yield break;
            }
            yield return Idle(OwlLean);
            // A missing slot button skips the click, and the run still goes on to capture.
            Button slotButton = PouchSlotButton(slot.Index);
            if (slotButton != null)
                InterfaceClick.Click(slotButton, EventModifiers.None, 1);
            yield return Idle(OwlLean);
            // The carried total before the unassign is compared with the total after it in the
            // next caption.
            int carriedBefore = SiteViewModel.Build(controller).TotalCarried;
            yield return Capture(output, "10-pouch-selected",
                string.Format("Seeds you carry, {0} ({1}, {2} seeds) selected: its row's button reads \"{3}\"",
                    slot.Name, slot.SlotId, slot.Seeds, SpeciesRowButton(slot.Species)?.text));

            Button rowButton = SpeciesRowButton(slot.Species);
            // Counts as clicked only when the row button exists, is enabled in the hierarchy and
            // Click returns non-null. Wait on Unassigned runs either way.
            bool clicked = rowButton != null && rowButton.enabledInHierarchy && InterfaceClick.Click(rowButton, EventModifiers.None, 1) != null;
            yield return Wait(Unassigned, 8);
            yield return Idle(OwlLean);
            int carriedAfter = SiteViewModel.Build(controller).TotalCarried;
            yield return Capture(output, "11-after-unassign",
                string.Format("after a click on the button ({0}): the pouch reads {1}; seeds carried {2} → {3}; the row's button reads \"{4}\"",
                    clicked ? "clicked" : "it takes no click",
                    PouchSlots().First(IsSelectedSlot).Species == null ? "Empty" : "the same species",
                    carriedBefore, carriedAfter, SpeciesRowButton(slot.Species)?.text));

            // The row button is looked up again so that the click goes to whatever button the row
            // holds after the unassign.
            rowButton = SpeciesRowButton(slot.Species);
            if (rowButton != null && rowButton.enabledInHierarchy && InterfaceClick.Click(rowButton, EventModifiers.None, 1) != null) {
                yield return Wait(Reassigned, 8);
                yield return Idle(OwlLean);
                yield return Capture(output, "12-assigned-again",
                    "a click on Assign pouch: the pouch holds " + slot.Name + " again; the button reads \"" + SpeciesRowButton(slot.Species)?.text + "\"");
            } else {
                log.Add("12: Assign pouch takes no click");
            }

            // Without a director the globe steps are skipped and the run goes straight to Finish.
            var director = bootstrap.Director;
            if (director != null) {
                hud.CloseDialogsForTest();
                controller.ApplySelection(new[] { hex.index }, SiteController.SelectOp.Replace, true);
                camera.Frame(SiteFrame.ToUnity(hex.x, bootstrap.GroundY(hex.x, hex.z), hex.z), 18, 0.62f, -1.2f);
                DebugInfo.Preference = true;
                yield return Idle(1f);
                // Clicks the (i) only when the strip is not already shown. A refused click is
                // logged, and the capture is still taken.
                if (hud.DebugInfoButton != null && !hud.DebugStripShown && InterfaceClick.Click(hud.DebugInfoButton, EventModifiers.None, 1) == null)
                    log.Add("20: the (i) takes no click");
                yield return Idle(0.5f);
                yield return Capture(output, "20-strip-on-site", $"the strip open on the site (shown {hud.DebugStripShown})");
                // Leaves the site, then passes OnGlobe and thirty to Wait before idling and taking
                // the planetary capture.
                director.ReturnToGlobe();
                yield return Wait(OnGlobe, 30);
                yield return Idle(CarryToleranceDb);
                yield return Capture(output, "21-planetary-view",
                    $"the planetary view after the site: the site's panels and the strip hide (strip shown {hud.DebugStripShown})");
            }
            Finish();

            // Lets the given real seconds pass so the interface and the frame settle.
            IEnumerator Idle(float seconds) {
                yield return new WaitForSecondsRealtime(seconds);
            }

            // Polls once a frame until done holds or the real seconds pass.
            IEnumerator Wait(Func<bool> done, float seconds) {
                float until = Time.realtimeSinceStartup + seconds;
                while (!done() && Time.realtimeSinceStartup < until) yield return null;
            }

            // Saves the window as name.png in the folder once rendering is done, and logs the note.
            IEnumerator Capture(string dir, string name, string note) {
                hud.ForceRefresh();
                for (int i = 0; i < 3; i++) yield return null;
                yield return new WaitForEndOfFrame();
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), CanvasShot().EncodeToPNG());
                log.Add($"{name}: {note}");
            }

            // Restores the debug switch and the clipboard, writes log.txt and ends the app.
            void Finish() {
                DebugInfo.Preference = debugSaved;
                GUIUtility.systemCopyBuffer = clipboardSaved;
                File.WriteAllLines(Path.Combine(output, "log.txt"), log);
                Application.Quit(0);
            }

            // Queues a centred planting of the species on the hex.
            void Plant(SiteData.Cell cell, string species) =>
                controller.Submit(new Newtonsoft.Json.Linq.JObject
                    { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered" });

            List<Newtonsoft.Json.Linq.JObject> Residents(SiteData.Cell cell) => SiteRules.Residents(WorldCells.Hex(controller.World, cell.index));
            bool IsTreeSpecies(string species) => controller.Catalog?.Get(species)?.form is "tree" or "palm";
            bool IsOpenCell(SiteData.Cell c) => SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                && (c.infrastructure == null || c.infrastructure.Count == 0);
            bool IsPlantable(SiteData.Cell c) => Residents(c).Count == 0;
            bool IsRingCell(SiteData.Cell c) => c != hex && IsOpenCell(c) && IsPlantable(c);
            // Every planted hex shows a resident in the world.
            bool Planted() => Residents(hex).Count > 0 && ring.All(c => Residents(c).Count > 0);
            // The grow round is answered: no action waits on the session.
            bool Grown() => controller.Session.Pending.Count == 0;
            List<PouchSlotView> PouchSlots() => SiteViewModel.Build(controller).Pouch;
            bool IsSelectedSlot(PouchSlotView p) => p.Index == slot.Index;
            bool Unassigned() => PouchSlots().First(IsSelectedSlot).Species == null;
            bool Reassigned() => PouchSlots().First(IsSelectedSlot).Species == slot.Species;
            bool OnGlobe() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe;
            // The pouch card and the inventory row's button, as InterfaceShots finds them.
            Button PouchSlotButton(int index) => new InterfaceShots { controller = controller, hud = hud }.PouchCard(index);
            Button SpeciesRowButton(string species) => new InterfaceShots { controller = controller, hud = hud }.InventoryButton(species);
        }
    }
}
