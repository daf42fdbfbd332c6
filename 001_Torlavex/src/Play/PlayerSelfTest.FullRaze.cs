/*
 * Runs a full raze with the economy on and then puts the player's raze settings back. It makes
 * sure a mouse and keyboard exist for non-touch runs, waits for the session and the finished
 * riddle quest, turns God Mode off, and opens the machine gates and the queue. It then records the
 * raze filter, the compost flag and the skip-confirmation setting, forces confirmation on with the
 * filter "all", and runs RazeFullLoop inside GuardedFinally so that the filter and confirmation
 * setting are put back when it ends. Last, it waits for the removed placements to clear and checks
 * the compost flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Raze full
        //
        // With the economy on (progression on, God Mode off), raze everything with the filter "all",
        // then restore the raze filter and confirmation setting and check the compost bin is as it was.

        // The raze-full walk itself, with the compost bin off (PlayerSelfTest.RazeCompostOff).
        private IEnumerator RazeFullLoop(bool touch) =>
            new RazeFullRun { test = this, controller = bootstrap.Controller, touch = touch, site = bootstrap.Site }.Walk();

        private IEnumerator RazeFullTest(bool touch)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            // Devices are only added when missing and are kept on shared fields, so later tests
            // reuse them.
            if (!touch && mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            if (!touch && keyboard == null)
            {
                keyboard = InputSystem.AddDevice<Keyboard>();
                keyboard.MakeCurrent();
            }

            // Continues once the session is ready, or at once when there is no connection, waiting
            // at most LevelColourPlantElevation.
            yield return WaitFor(() => !bootstrap.Session.Connected || bootstrap.Session.World != null,
                LevelColourPlantElevation);

            Check(view?.World != null, "raze full: world snapshot received");
            if (view?.World == null)
                yield break;

            // Remembered so that the early exit below can switch God Mode back on.
            var godBefore = ProgressionState.Current.God;
            if (godBefore) ProgressionState.SetGod(false);

            // Waits up to 10 s for the riddle phase to be "done" and its quest completed; a
            // missing key reads as null and keeps waiting.
            yield return WaitFor(() => view.World["riddle"]?["phase"]?.Value<string>() == "done" &&
                                        view.World["riddle"]?["quest"]?["completed"]?.Value<bool>() == true,
                10f);
            yield return OpenMachineGates();

            // The full-selection queue check runs only with mouse and keyboard.
            if (!touch)
                yield return CheckQueueFullSelection();

            yield return OpenRoomyQueue();

            // Baseline values for the clippings actions.
            var values =  GameplayConfig.WorldValues(World);
            Check(values != null && !GameplayConfig.God(World), "raze full: the economy is on (progression on, God Mode off)");
            if (values == null || GameplayConfig.God(World))
            {
                if (godBefore) ProgressionState.SetGod(true);
                yield break;
            }
            // Baseline clippings cap, read before any raze changes the values.
            var cap = values["clippings.capTenths"];

            var filterBefore = controller.AccountRazeFilter;
            var compostBefore = controller.CompostOn;
            var skipBefore = controller.AccountRazeSkipsConfirmation;
            // Confirmation is forced on for the raze and restored afterwards only if it had been
            // skipping.
            if (skipBefore) controller.SetRazeSkipsConfirmation(false);
            controller.SetRazeFilter("all");

            // Waits up to 5 s for the "all" compost view to produce more than zero from
            // cut-and-collect clippings.
            yield return WaitFor(() => Torlavex.Presentation.MaterialsView.Read(World, controller.ServerNowMs).CompostGainTenths > 0, 5f);

            // The restore callback runs after RazeFullLoop ends, so the earlier filter and
            // confirmation setting come back on both the normal and the guarded path.
            yield return GuardedFinally(RazeFullLoop(touch),
                () =>
                {
                    controller.SetRazeFilter(filterBefore);
                    if (skipBefore) controller.SetRazeSkipsConfirmation(true);
                });

            // Each removed canopy is keyed by its id; the wait lasts up to 10 s while any matching
            // one is absent from both the site's mapped and context canopies.
            yield return WaitFor(() => !((World?["removedCanopyIds"] as JArray) ?? new JArray()).Select(id => (string)id).Any(removed =>
                {
                    if (!"all".Contains(removed))
                        return false;
                    return !(site.mappedCanopies?.Any(canopy => canopy.id == removed) == true ||
                             site.contextCanopies?.Any(canopy => canopy.id == removed) == true);
                }), 10f);
            Check(controller.CompostOn == compostBefore,
                $"raze full: the compost bin is back as it was (on {controller.CompostOn})");
        }
    }
}
