/*
 * Runs two runtime self-checks as coroutines on the shared bootstrap, its controller, interface
 * and director. The pouch check seeds a species, unassigns its pouch slot through the inventory
 * buttons, confirms seed counts and the number key's inaction, then reassigns and plants. The
 * power check poses or walks the camera, opens pages and the planetary view, and collects one
 * PowerSample per state through MeasurePower. Each step waits frames or seconds so the interface
 * and the view model settle before Check records a condition with its message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Seeds a pouched species, unassigns its pouch from the inventory, checks that no seed is
        /// lost and that its number key plants nothing, then assigns the pouch again and plants with it.
        /// </summary>
        IEnumerator PouchUnassignTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // Takes the first pouch slot that holds a species and has an index under 9. The bound
            // keeps Digit1 plus the index within Digit1 to Digit9, so slot 0 maps to key 1 and
            // slot 8 to key 9.
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && p.Index < 9)
                ?? ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null);
            Check(slot != null && slot.Index < 9, "the pouch holds a species");
            if (slot == null || slot.Index >= 9) yield break;
            var species = slot.Species;
            var speciesName = controller.Catalog.Name(species);

            // Reads the pouch cards in query order by index and returns null when the index is out
            // of range, so callers must tolerate a missing card.
            Button SlotButton(int index)
            {
                var slots = hud.InterfaceRoot.Query<Button>(className: "pouch-slot").ToList();
                return index >= 0 && index < slots.Count ? slots[index] : null;
            }

            // Finds the inventory row for the chosen species by matching a Label's text in the
            // button's parent to the catalog name, so two rows showing the same name would return
            // the first one.
            Button RowButton() => hud.InterfaceRoot.Query<Button>(className: "inventory-button").ToList()
                .FirstOrDefault(b => b.parent != null && b.parent.Query<Label>().ToList().Any(l => l.text == speciesName));

            // Clicking the slot card after opening is what selects the pouch; the check after the
            // first open expects the selected-slot class on that card.
            IEnumerator OpenPouch()
            {
                var open = hud.InterfaceRoot.Query<Button>().ToList().FirstOrDefault(b => b.text == "Seeds you carry");
                if (open != null) yield return ClickInterface(open);
                yield return Frames(3);
                var card = SlotButton(slot.Index);
                if (card != null) yield return ClickInterface(card);
                yield return Frames(3);
            }

            IEnumerator ClosePouch()
            {
                hud.CloseDialogsForTest();
                yield return Frames(3);
            }

            // Gives the species five seeds so that the carried counts compared after unassigning
            // start above zero.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 5 });
            yield return WaitFor(() => ViewModelNow().Carried.Any(c => c.Species == species && c.Seeds > 0), 10f);
            var key = Key.Digit1 + slot.Index;
            yield return OpenPouch();
            Check(SlotButton(slot.Index)?.ClassListContains("selected-slot") ?? false,
                "Seeds you carry opens, and a click selects the pouch of " + speciesName);
            var button = RowButton();
            Check(button?.text == "Unassign" && button.enabledInHierarchy,
                $"its species' button reads Unassign and takes a click ({button?.text}, enabled {button?.enabledInHierarchy})");
            Check(hud.InterfaceRoot.Query<Button>(className: "inventory-button").ToList().All(b => b.text != "Assigned"),
                "no button reads Assigned");
            // Totals are captured before the click, because the check after unassigning requires
            // both the overall count and this species' count to be unchanged.
            int total = ViewModelNow().TotalCarried;
            int seeds = ViewModelNow().Carried.First(c => c.Species == species).Seeds;
            yield return ClickInterface(button);
            // Waits up to 10 seconds for the model slot to empty. ForceRefresh then rebuilds the
            // cards so the Empty label and the row button are read from the new state.
            yield return WaitFor(() => ViewModelNow().Pouch[slot.Index].Species == null, 10f);
            hud.ForceRefresh();
            yield return Frames(5);

            var view = ViewModelNow();
            Check(view.Pouch[slot.Index].Species == null, $"Unassign empties the pouch ({view.Pouch[slot.Index].SlotId})");
            var emptied = SlotButton(slot.Index);
            Check(emptied != null && emptied.Query<Label>().ToList().Any(l => l.text == "Empty"), "its card reads Empty");
            var carried = view.Carried.FirstOrDefault(c => c.Species == species);
            Check(view.TotalCarried == total && carried != null && carried.Seeds == seeds,
                $"no seed is lost: {speciesName} keeps {seeds} seeds, {total} in all ({carried?.Seeds}, {view.TotalCarried})");
            button = RowButton();
            Check(button?.text == "Assign pouch" && button.enabledInHierarchy,
                $"the {speciesName} row's button reads Assign pouch again ({button?.text})");
            yield return Snapshot("interface-pouch-unassigned");
            yield return ClosePouch();

            // When OpenArea returns null, both key-press planting checks are skipped and only the
            // pouch and inventory checks run.
            var area = OpenArea();
            if (area != null)
            {
                controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
                yield return Press(key);
                yield return Frames(3);
                // An empty pouch passes only if three things hold: no plant action is pending in
                // the session, no plant job is running, and the area does not show the species.
                Check(!controller.Session.Pending.Any(a => (string)a["type"] == "plant")
                    && controller.Jobs.RunningCount(JobVerb.Plant) == 0 && !Planted(area, species),
                    $"key {slot.Index + 1} plants nothing from the empty pouch");
                controller.ClearSelection();
            }

            // Reopening the pouch selects the now-empty slot, so the Assign pouch click fills that
            // same slot; the check expects the seed count captured before unassigning.
            yield return OpenPouch();
            button = RowButton();
            if (button != null) yield return ClickInterface(button);
            yield return WaitFor(() => ViewModelNow().Pouch[slot.Index].Species == species, 10f);
            hud.ForceRefresh();
            yield return Frames(5);
            Check(ViewModelNow().Pouch[slot.Index].Species == species && ViewModelNow().Pouch[slot.Index].Seeds == seeds,
                $"Assign pouch fills the empty pouch with {speciesName} and its {seeds} seeds ({ViewModelNow().Pouch[slot.Index].Seeds})");
            Check(RowButton()?.text == "Unassign", $"and the row reads Unassign again ({RowButton()?.text})");
            yield return ClosePouch();

            if (area == null) yield break;
            controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace, true);
            yield return Frames(3);
            yield return Press(key);
            yield return WaitFor(() => Planted(area, species), 10f);
            Check(Planted(area, species), $"key {slot.Index + 1} plants {speciesName} from the pouch again");
            controller.ClearSelection();
        }

        /// <summary>
        /// Measures the frame pacing of the power budget: three still views of the field, a walk at
        /// eye level, a pointer move, the Menu and Dev pages and the planetary view, then logs a summary.
        /// </summary>
        IEnumerator PowerTest()
        {
            // Batch mode has no window to pace, so the test records a failure and finishes at
            // once.
            if (Application.isBatchMode)
            {
                Check(false, "the power test needs a real window (gb.sh self-test with WINDOWED=1)");
                Finish();
                yield break;
            }
            float deadline = Time.realtimeSinceStartup + 90f;
            // Waits up to 90 seconds for the world and interface to load and for travel to stop. A
            // null director counts as traveling, so the loop then runs until the deadline.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || (bootstrap.Director?.Traveling ?? true))
                && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            Check(PowerBudget.Active, "the power budget paces frames (the mobile tier: -quality mobile)");
            if (bootstrap.Interface == null || !PowerBudget.Active)
            {
                Finish();
                yield break;
            }
            var hud = bootstrap.Interface;
            // Sets the measuring time per state. It defaults to 20 seconds and has a floor of 5,
            // so an argument of 2 gives 5 and an unparseable value gives 20.
            float seconds = float.TryParse(LaunchArguments.Value("-powerTestSeconds"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var parsed) ? Mathf.Max(5f, parsed) : 20f;
            var samples = new List<PowerSample>();
            hud.CloseDialogsForTest();
            yield return Seconds(8f);

            var views = new (string State, string Pose)[]
            {
                ("field, high view", "-60,40,160,250,-32,60"),
                ("field, over the forest", "-13,3,60,230,-28,60"),
                ("field, eye level", "-40,0,2,90,-3,60"),
            };
            foreach (var (state, pose) in views)
            {
                // A path with the same pose at points 0 and 1, placed at 0, holds the camera
                // still. The following three seconds let the view settle before measuring.
                DrivePath.Parse(new[] { "0," + pose, "1," + pose }, state).Place(bootstrap, 0f);
                yield return Seconds(3f);
                PowerSample sample = default;
                yield return MeasurePower(state, seconds, p => sample = p);
                samples.Add(sample);
            }

            var walk = DrivePath.Parse(new[] { "0,-40,0,2,60,-3,60", "30,-25,10,2,140,-3,60" }, "power test walk");
            // The walking flag is shared with the Walk coroutine, which places the camera along
            // the path by elapsed time each frame. Clearing it after the moving sample ends Walk
            // on its next frame.
            bool walking = true;
            IEnumerator Walk()
            {
                float start = Time.time;
                while (walking)
                {
                    walk.Place(bootstrap, Time.time - start);
                    yield return null;
                }
            }
            StartCoroutine(Walk());
            yield return Seconds(2f);
            PowerSample moving = default;
            yield return MeasurePower("field, moving at eye level", seconds, p => moving = p);
            samples.Add(moving);
            walking = false;
            yield return Seconds(3f);

            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            // Queues a mouse state at the screen centre as a pointer move. Two frames later the
            // budget must report no reason and the moving frame rate.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) });
            yield return Frames(2);
            Check(PowerBudget.Why == default && PowerBudget.Fps == PowerBudget.MovingFps,
                $"a pointer move returns the field to {PowerBudget.MovingFps} fps at once ({PowerBudget.Fps} fps, {PowerBudget.Why})");
            yield return Seconds(2f);

            // Each page is opened, confirmed by PageName, measured, then closed, so the next state
            // starts with no dialog open.
            hud.OpenMenuPageForTest();
            yield return Seconds(2f);
            Check(hud.PageName == "menu", $"the Menu page opened ({hud.PageName})");
            PowerSample menu = default;
            yield return MeasurePower("Menu page", seconds, p => menu = p);
            samples.Add(menu);
            hud.CloseDialogsForTest();
            yield return Frames(3);

            hud.OpenPhoneDeveloperForTest();
            yield return Seconds(2f);
            Check(hud.PageName == "dev", $"the Dev page opened ({hud.PageName})");
            PowerSample dev = default;
            yield return MeasurePower("Dev page", seconds, p => dev = p);
            samples.Add(dev);
            hud.CloseDialogsForTest();
            yield return Frames(3);

            var director = bootstrap.Director;
            if (director != null)
            {
                director.ReturnToGlobe();
                // Waits until the director is in Globe mode and no longer traveling, with
                // LevelColourPlantElevation as the time limit. The extra four seconds settle the
                // view before measuring.
                yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling, LevelColourPlantElevation);
                Check(director.Current == GameDirector.Mode.Globe, "the planetary view shows");
                yield return Seconds(4f);
                PowerSample globe = default;
                yield return MeasurePower("planetary view", seconds, p => globe = p);
                samples.Add(globe);
            }

            // Per-frame costs are scaled by frame rate to give cost per second; for example 8 ms
            // of work at 30 fps logs 240 ms a second.
            var summary = string.Join("; ", samples.Select(p =>
                Inv($"{p.State} {p.PerMinute:0} frames a minute, work {p.WorkMs * p.Fps:0} ms a second, GPU {p.GpuMs * p.Fps:0} ms a second")));
            Debug.Log("Power test summary: " + summary + ".");
            Finish();
        }
    }
}
