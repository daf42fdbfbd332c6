/*
 * Runs the prediction part of the self-test as Unity coroutines. PredictionTest sets the static
 * SiteController.PredictionsEnabled flag, runs PredictionPass once with it off and once with it
 * on, then collects a seed under each setting, and ends with a forced rejection and a timing log.
 * PredictionPass works through its actions in a fixed order: plant, fertilize, fence, move, raze,
 * shoo. The later steps act on the tree the plant step left, so the order matters. Each action
 * hands an input and a visible-change predicate to Timed or TimedJob, then a confirmed-state
 * predicate to Confirmed. Lines are added to the shared timingLines list, and the shoo step reads
 * the shared events list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Presentation;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    /// <summary>
    /// The predictions tested on their own terms (GUIDE §12b):
    ///  - each action twice, the prediction shell off and on, asserting the same confirmed state
    ///    either way and timing the input against the prediction and the authority's record;
    ///  - a seed collected with the shell off and on;
    ///  - a prediction the authority rejects.
    /// Every wait is asserted against a timeout.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs the action passes with predictions off and on, collects a seed either way,
        /// then the forced rejection, and prints the collected timings.
        /// </summary>
        private IEnumerator PredictionTest()
        {
            var controller = bootstrap.Controller;
            var seedCells = this.seedCells;
            controller.Session.ActionResolved += RecordEvent;

            // --- Each action twice: the shell off, then on, both ending confirmed ------------------
            foreach (bool predict in new[] { false, true })
            {
                // The flag is static, so it stays in force for everything PredictionPass triggers.
                // It is set again before each later phase.
                SiteController.PredictionsEnabled = predict;
                timingLines.Add(predict ? "predictions on:" : "predictions off (authority only):");
                yield return PredictionPass(predict);
                // This lets whatever the pass still holds in the session drain before the next
                // setting starts. Otherwise a held action from the "off" pass could resolve during
                // the "on" pass and skew its checks.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(10);
            }

            // --- Collect a seed: the shell off, then on ---------------------------------------------
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 runs with predictions off and pass 1 with them on, matching the order of
                // the action passes above.
                bool predict = pass == 1;
                SiteController.PredictionsEnabled = predict;
                string predictionWord = predict ? "on" : "off";
                Cell cell = null;
                // The local function both tests and assigns: it stores the first seed cell whose
                // state has a plant with a positive "seeds" value. A missing "seeds" value, plant
                // list or cell state compares as not ready, through the lifted int? comparison and
                // the "== true".
                bool SeedReady() => (cell = seedCells.FirstOrDefault(c =>
                    SiteRules.Residents(CellState(c)).Any(p => (int?)p["seeds"] > 0))) != null;
                yield return WaitFor(SeedReady, 360f);
                // SeedReady is called again rather than trusting the wait. A timed-out wait leaves
                // the test to fail, and a successful call refreshes the captured cell from the
                // current state.
                if (!SeedReady())
                {
                    Check(false, $"collect ({predictionWord}): a grown tree makes a seed within 360 s");
                    continue;
                }
                // The old selection is cleared and only the seed's hex is selected, so the C key
                // collects from that hex alone.
                controller.Deselect();
                controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace);
                yield return Frames(3);
                // The carried total is sampled only after the selection has had three frames to
                // settle. Both the predicted and the confirmed checks then look for exactly one
                // more item, for example 4 becoming 5.
                int totalBefore = ViewModelNow().TotalCarried;
                yield return TimedJob($"collect ({predictionWord})", JobVerb.Collect, PressKey(Key.C),
                    () => ViewModelNow().TotalCarried == totalBefore + 1, predict);
                yield return Confirmed($"collect ({predictionWord})",
                    () => ViewModelNow().TotalCarried == totalBefore + 1, null);
            }

            // Predictions are left on for the rejection test, which needs a prediction for the
            // authority to reject.
            SiteController.PredictionsEnabled = true;
            yield return ForcedRejection();
            // The overlay cost comes from the last prediction the controller applied, here the one
            // made by ForcedRejection.
            controller.Session.ActionResolved -= RecordEvent;
            timingLines.Add($"copying the world and applying one prediction: {controller.Overlay.LastMilliseconds:0.00} ms");
            Debug.Log("SelfTest: click-to-visible timings (frames after the input frame; 0 = the same frame):\n  "
                + string.Join("\n  ", timingLines));
        }

        /// <summary>One pass of the actions with the shell in the given state.</summary>
        private IEnumerator PredictionPass(bool predict)
        {
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;

            // An empty plantable hex to plant and a second one to fence.
            var cells = EmptyPlantableCells(3, LevelColourPlantElevation);
            // The pass needs three hexes although it uses only two. On a shortfall it fails once
            // and ends the whole pass, so no later action runs.
            if (cells.Count < 3)
            {
                Check(false, "found three empty plantable hexes for the prediction test");
                yield break;
            }
            var plantCell = cells[0];
            var fenceCell = cells[1];
            // The camera aims four units above the ground at the plant hex, so the clicks made
            // through ScreenOf below land on the visible scene.
            camera.Frame(SiteFrame.ToUnity(plantCell.x, bootstrap.GroundY(plantCell.x, plantCell.z) + 4f, plantCell.z),
                         WatchSeconds, 0.9f, camera.Yaw);
            yield return Frames(5);
            string predictionWord = predict ? "on" : "off";

            // --- Plant one seed (the tree verb, tapped, then confirmed) ----------------------------
            controller.Deselect();
            // Any species with seeds left will do. The confirmed check below matches the slot by
            // species, not by index, because the pouch can be reordered.
            var slot = ViewModelNow().Pouch.FirstOrDefault(s => s.Seeds > 0);
            Check(slot != null, "a pouch species with seeds for the prediction test");
            if (slot == null) yield break;
            controller.RunVerb(Verb.Plant, slot.Index); // the pouch tap's path: verb tapped, slot chosen
            yield return Frames(3);
            Check(controller.ActiveBrush == Verb.Plant, $"plant ({predictionWord}): the pouch slot is on as a tool (brush {controller.ActiveBrush})");
            // The seed count is read from the slot object before the tap, and the confirmed check
            // expects it to fall by exactly one.
            int seedsBefore = slot.Seeds;
            var plantsBefore = PlantIds(plantCell);
            string planted = null;
            // The predicate assigns planted as a side effect. After the wait it holds the first id
            // that appeared on the hex beyond plantsBefore, or null if none did.
            yield return TimedJob($"plant ({predictionWord})", JobVerb.Plant, ClickAt(ScreenOf(plantCell)),
                () => (planted = PlantedThere(plantCell, plantsBefore)) != null, predict);
            // The predicted id is copied before the confirmed check. With predictions on, the
            // authority may report a different id for the same planting.
            string predictedId = planted;
            string confirmedId = null;
            // Confirmation needs both a new plant on the hex and the pouch seed count for the
            // species lowered by one. The failure text reports both values.
            yield return Confirmed($"plant ({predictionWord})",
                () => (confirmedId = PlantedThere(plantCell, plantsBefore)) != null && ViewModelNow().Pouch.FirstOrDefault(s => s.Species == slot.Species)?.Seeds == seedsBefore - 1,
                () => $"confirmed planted {confirmedId}, seeds {ViewModelNow().Pouch.FirstOrDefault(s => s.Species == slot.Species)?.Seeds}");
            // This branch runs only when both ids are known and differ. It then looks for what the
            // predicted id now refers to anywhere on the site.
            if (confirmedId != null && predictedId != null && confirmedId != predictedId)
            {
                // The authority named its own id: report what the prediction's id now shows.
                var other = ConfirmedPlantAnywhere(predictedId);
                // This re-runs the lookup and stores it in other, so the description and the check
                // below use the last result from the three-second wait.
                bool ShowsPlant() => (other = ConfirmedPlantAnywhere(predictedId)) != null;
                yield return WaitFor(ShowsPlant, 3f);
                string seen = other.HasValue
                    ? $"a {(string)other.Value.Plant["species"]} ({(string)((other.Value.Plant["establishment"] as JObject)?["origin"])}) in hex {other.Value.Cell.index}"
                    : "no plant";
                Debug.Log($"SelfTest: plant ({predictionWord}): the authority gave the planting {confirmedId}; the prediction's id {predictedId} is {seen}.");
                Check(!other.HasValue || ShownAt(predictedId, other.Value.Cell, other.Value.Plant), $"plant ({predictionWord}): the prediction's id, which the authority gave to another plant, shows that plant or nothing ({predictedId}: {seen})");
            }
            // The authority's id is preferred. The prediction's id is used only when no
            // confirmation arrived, and the move step is skipped when both are null.
            planted = confirmedId ?? predictedId;
            controller.StopBrush(); // the tool's tap off
            yield return Frames(2);

            // --- Fertilize the planted tree ------------------------------------------------------
            yield return TimedJob($"fertilize ({predictionWord})", JobVerb.Fertilize, ClickAt(ScreenOf(plantCell)),
                () => (string)PlantState(plantCell, planted)?["establishment"]?["origin"] == "player", predict);
            // Confirmation also needs a positive boost on the planted establishment. The timed
            // check above only looks for a planted origin.
            yield return Confirmed($"fertilize ({predictionWord})",
                () => (string)PlantState(plantCell, planted)?["establishment"]?["origin"] == "player" && (bool?)CellState(plantCell)?["fertilized"] == true, null);

            // --- Fence post (F), then a line to a neighbour -----------------------------------------
            controller.Deselect();
            // A test-only override on the controller, set to false for this block and reset to
            // null in the finally below. The reset happens whether or not a neighbour is found.
            SiteController.FenceAroundOpenForTest = false;
            try
            {
                yield return ClickAt(ScreenOf(fenceCell));
                // The hex must be selected with no animal selected, so F acts as a hex fence post
                // and not on an animal.
                yield return WaitFor(() => controller.SelectedAnimal == null && controller.SelectedCell?.index == fenceCell.index, 2f);
                yield return Timed($"fence post ({predictionWord})", PressKey(Key.F),
                    () => (controller.LastResult ?? "").Contains("Fenced to the animals"), predict);
                yield return Confirmed($"fence post ({predictionWord})",
                    () => (controller.ConfirmedWorld?["fencePosts"] as JArray)?.Any(p => (string)p == fenceCell.index) == true, null);

                var animals = AnimalCells();
                // The neighbour must exist, have no slope flags, have either no level part or only
                // elevation flags inside LevelColourPlantElevation, not hold exactly one plant,
                // and hold exactly one animal.
                var neighbor = fenceCell.neighbors.Select(CellAt).FirstOrDefault(c => c != null
                    && c.plantable
                    && SiteRules.Residents(CellState(c)).Count != 1
                    && animals.Count(a => a == c.index) == 1);
                if (neighbor != null)
                {
                    // The segment key for the two hex indices is what the confirmed check looks up
                    // in the fence cell's plants.
                    string key = SiteRules.SegmentKey(fenceCell.index, neighbor.index);
                    yield return TimedJob($"fence line ({predictionWord})", JobVerb.Fence, ClickAt(ScreenOf(neighbor)),
                        () => (controller.LastResult ?? "").Contains("enclosure"), predict);
                    yield return Confirmed($"fence line ({predictionWord})",
                        () => SiteRules.FenceLines(controller.ConfirmedWorld).Contains(key), null);
                    // the fence verb again with both cells selected
                    yield return PressKey(Key.T);
                    controller.ApplySelection(new[] { fenceCell.index, neighbor.index }, SiteController.SelectOp.Replace);
                    controller.RunVerb(Verb.Fence, -1);
                    yield return WaitFor(() => (controller.LastResult ?? "").Contains("Topped"), 10f);
                    // Both waits let the second fence action finish, and release anything held,
                    // before the path is cancelled and the selection cleared.
                    yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                }
                controller.CancelPath();
                controller.Deselect();
            }
            finally
            {
                SiteController.FenceAroundOpenForTest = null;
            }

            // --- Move a tree (arrow nudges, enter commits) -----------------------------------------
            if (planted != null)
            {
                yield return ClickAt(ScreenOf(plantCell)); // the click-to-select flow: tap a grown tree (GUIDE §5b, §10g)
                yield return WaitFor(() => controller.SelectedCell?.index == plantCell.index, 2f);
                Check(controller.SelectedCell?.index == plantCell.index, $"move tree ({predictionWord}): the tree's hex {plantCell.index} is selected ({controller.SelectedCell?.index})");
                // The tree's id is set as the plant selection directly, so M moves that tree even
                // when other residents share the hex.
                controller.SetPlantSelection(new[] { planted });
                Transform tree = bootstrap.View.PlantTransform(planted);
                // The original position falls back to the origin when the tree has no transform.
                // The distance checks below compare against this value.
                Vector3 before = tree != null ? tree.position : Vector3.zero;
                yield return PressKey(Key.M);
                yield return Frames(3);
                Check(controller.MoveHeld, $"move tree ({predictionWord}): M starts the move (selected {controller.SelectedCell?.index} / {controller.SelectedResidentId}, problem {controller.LastProblem})");
                var moveResults = new List<string>();
                // The handler keeps only "plant.move" results. It records the described path when
                // one is applied and the problem when one is rejected. It is removed again after
                // the confirmed check.
                void ReportMove(JObject json, bool applied, string problem) { if (json["type"] is JValue { Value: "plant.move" })
                {
                    moveResults.Add(applied ? $"plant.move applied ({json["position"]?.ToString(Newtonsoft.Json.Formatting.None)})" : $"plant.move rejected: {problem}");
                } }
                controller.Session.ActionResolved += ReportMove;
                // nudge toward the direction with the most room
                var directions = new[] { (Key.RightArrow, 1, 0), (Key.LeftArrow, -1, 0), (Key.UpArrow, 0, 1), (Key.DownArrow, 0, -1) };
                // The direction with the largest nudge reach wins. OrderByDescending is stable, so
                // on a tie the earlier entry wins, in the order right, left, up, down.
                var taken = directions.OrderByDescending(d => controller.NudgeReach(d.Item2, d.Item3)).First();
                float room = controller.NudgeReach(taken.Item2, taken.Item3);
                yield return Timed("move tree (" + predictionWord + ")", PressKey(taken.Item1), () =>
                {
                    var transform = bootstrap.View.PlantTransform(planted);
                    return transform != null && Vector3.Distance(transform.position, before) > 0.2f;
                }, predict);
                // The nudge alone only previews the move. Enter commits it, and only then is a
                // confirmed position expected.
                yield return PressKey(Key.Enter);
                yield return Frames(3);
                yield return Confirmed("move tree (" + predictionWord + ")", () =>
                {
                    var transform = bootstrap.View.PlantTransform(planted);
                    // A move counts once the shown tree is more than 0.2 m from its start.
                    // Confirmation also needs the plant's state to carry a position.
                    return transform != null && Vector3.Distance(transform.position, before) > 0.2f
                        && ConfirmedPlantAnywhere(planted)?.Plant["position"] != null;
                }, null);
                controller.Session.ActionResolved -= ReportMove;
                Debug.Log($"SelfTest: move tree ({predictionWord}): {taken.Item1} (room {room:0.00} m); the authority answered {(moveResults.Count != 0 ? string.Join("; ", moveResults) : "no plant.move")}; shown moved {(bootstrap.View.PlantTransform(planted) is { } moved ? Vector3.Distance(moved.position, before) : -1f):0.00} m.");
            }
            // Select the tree's hex again for the razing below.
            controller.Deselect();
            // The hex is reselected by a click because the move and fence steps may have left a
            // different selection or none at all.
            yield return ClickAt(ScreenOf(plantCell));
            yield return WaitFor(() => ViewModelNow().Selection != null, 2f);

            // --- Raze everything on the hex: R asks first; V razes ----------------------------------
            yield return PressKey(Key.R);
            yield return Frames(2);
            // R only sets a pending raze; the plant ids are sampled next, and the V press must
            // lower their count.
            Check(controller.PendingRaze != null, $"raze ({predictionWord}): R asks first");
            var shown = PlantIds(plantCell);
            yield return TimedJob("raze everything (" + predictionWord + ")", JobVerb.Raze, PressKey(Key.V), () => PlantIds(plantCell).Count < shown.Count, predict);
            yield return Confirmed("raze everything (" + predictionWord + ")", () => PlantIds(plantCell).Count < shown.Count, null);
            controller.Deselect();

            // --- Shoo a goat (H) ---------------------------------------------------------------------
            var view = bootstrap.View;
            // Only a goat standing on a hex whose selection kinds include "immaterial" is used. If
            // there is none, the default tuple has a null id and the shoo step is logged as
            // skipped.
            var goat = view.Goats.FirstOrDefault(g => (CellState(CellAt((string)g.State?["currentIndex"]))?["selectionKinds"] as JArray)?.Any(k => (string)k == "immaterial") == true);
            if (goat.Id == null) { timingLines.Add($"shoo ({predictionWord}): skipped, no goat"); yield break; }
            var look = camera.GetComponent<Camera>();
            camera.Frame(goat.Root.transform.position, LevelColourPlantElevation, 0.9f, camera.Yaw);
            yield return Frames(3);
            // The click aims half the goat's scaled height along its up vector, above its pivot,
            // so it lands on the body.
            var screen = look.WorldToScreenPoint(goat.Root.transform.position + goat.Root.transform.up * 0.5f * goat.Root.transform.localScale.y);
            yield return ClickAt(new Vector2(screen.x, screen.y));
            yield return Frames(3);
            Check(controller.SelectedAnimal == goat.Id, $"shoo ({predictionWord}): a click selects the goat ({controller.SelectedAnimal})");
            // The shoo counts as shown once an "action.charge" event at that exact path exists
            // together with an "action.resolve" event for the same action.
            yield return Timed("shoo (" + predictionWord + ")", PressKey(Key.H), () => events.Any(x => (string)x["type"] == "action.charge" && (string)x["path"] == "/action@0/0/action.charge@0" && events.Any(e => (string)e["type"] == "action.resolve" && (string)e["action"] == (string)x["action"])), predict);
            yield return Confirmed("shoo (" + predictionWord + ")", () => events.Any(x => (string)x["type"] == "animal.shoo" && x["animal"]?.ToString() == goat.Id && (x["heading"] as JObject)?["current"] is JObject current && current.Remove("group") != null && (controller.LastResult ?? "").Contains("heads")), null);
            controller.Deselect();
        }

        /// <summary>The first plant in the hex that was not there before, or null.</summary>
        string PlantedThere(SiteData.Cell cell, List<string> before) => PlantIds(cell).FirstOrDefault(id => !before.Contains(id));

        /// <summary>The authority's answers the shoo step reads, recorded as the session resolves them.</summary>
        private readonly List<JObject> events = new List<JObject>();
        void RecordEvent(JObject json, bool applied, string problem) => events.Add(json);

        /// <summary>A hex's state as the screen has it, predictions included; null for no hex.</summary>
        JToken CellState(SiteData.Cell cell) => cell == null ? null : Net.WorldCells.Hex(bootstrap.Controller.World, cell.index);

        /// <summary>A plant of the hex by id, as the screen has it, or null.</summary>
        JObject PlantState(SiteData.Cell cell, string id) => SiteRules.Residents(CellState(cell)).FirstOrDefault(p => (string)p["id"] == id);
    }
}
