/*
 * Runs scripted self-test coroutines for the backyard site against the live bootstrap, controller
 * and interface, reporting each outcome through Check. FieldOpenTest waits for the world to load,
 * then moves a closed tutorial field to open in order. It wins the tutorial with a dev action,
 * photographs the closed state, sends tutorial.openField, waits for the authority, checks the
 * drawn state and redraw timing, photographs the open state and ends with FieldAfterTravel.
 * FieldShots does the photography and caches the camera framing in fieldFraming, so the closed and
 * open pictures share one framing. FilterGears opens each verb's filter menu, picks a non-default
 * choice, reopens the menu and restores the default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The field's framing for this device, worked out once.</summary>
        Torlavex.CameraControl.SiteCameraFraming.Framing? fieldFraming;
        /// <summary>The longest main-thread part a field redraw may take, in milliseconds.</summary>
        const double FieldRedrawFrameMs = 250d;

        #region The new world's field opens

        private IEnumerator FieldOpenTest()
        {
            var controller = bootstrap.Controller;
            // Realtime is used so the deadline does not depend on Time.timeScale.
            var deadline = Time.realtimeSinceStartup + WatchSeconds;
            // Waits until the world and interface exist and no build or field redraw is running,
            // or until WatchSeconds pass; the check below reports which of these happened.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Building || bootstrap.FieldRedrawing)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.View?.World != null && bootstrap.Interface != null,
                "the site and its interface loaded");
            var site = bootstrap.Site;
            Check(site?.tutorial?.field is { Count: > 0 }, $"{bootstrap.siteId} has a tutorial field (run with -site backyard)");
            // This repeats the check's condition so that a missing field or interface ends the
            // coroutine before site is used further.
            if (site?.tutorial?.field is not { Count: > 0 } || bootstrap.Interface == null)
            {
                yield break;
            }
            // When a simulated device profile is set, the window is adjusted to it first;
            // otherwise the shots are named with "desktop".
            InterfaceLayout.Profile? layout = InterfaceLayout.Simulated;
            if (layout is { } device)
            {
                yield return WindowOfDevice(device);
            }
            var layoutName = layout?.Name ?? "desktop";
            // A newly created site is closed; the loaded schema says whether
            // this one is closed at all (an earlier run of this test opened it).
            var open = Tutorial.FieldOpen(site, controller.ConfirmedWorld);
            Check(site.FieldDrawnOpen == open,
                $"the field is drawn as the loaded world has it ({(open ? "open" : "closed")})");
            // An already open field can only be tested after travel, so the closed-to-open steps
            // are skipped.
            if (open)
            {
                Debug.Log("SelfTest: field: this world's field is open already; "
                    + "steps 1 and 2 need a world whose field is closed (a new world).");
                yield return FieldAfterTravel(site.siteId, RockField.Active != null);
                yield break;
            }
            // The Dev > Finish lever (debug.tutorial.step to the last step).
            var earlier = controller.Tutorial;
            // The step is sent only for an existing tutorial that is not yet won; a null tutorial
            // skips it.
            if (earlier is { Won: false })
            {
                controller.DevAction(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "debug.tutorial.step",
                    ["step"] = earlier.StepCount,
                });
            }
            // Waits up to 20 seconds for the tutorial to be won; the result is judged by the Won
            // check below, not here.
            yield return WaitFor(() => Tutorial.Of(site, controller.ConfirmedWorld)?.Won == true, 20f);
            var won = Tutorial.Of(site, controller.ConfirmedWorld);
            Check(won != null && won.Won, "Dev › Finish won the tutorial");
            yield return Frames(SwayMaskLayer);
            Check(!site.FieldDrawnOpen && !bootstrap.FieldRedrawing,
                "the won yard's field stays drawn closed until it opens");
            // The opening stays held while dialogs close and the closed shots are taken, and it is
            // released straight after the submit.
            bootstrap.Interface.FieldOpeningHeldForTest = true;
            bootstrap.Interface.CloseDialogsForTest();
            // The cell count and the RockField presence from before opening are compared by
            // FieldChecks and FieldAfterTravel once the field is open.
            var cellCount = site.ProjectCellCount;
            var sawField = RockField.Active != null;
            yield return FieldShots("closed", layoutName, layout);
            Check(!BackGateWalks(site, out var reached),
                $"closed: the walk stops at the back gate's closed leaves (it got to {reached})");
            var drawnChange = false;
            // Keeps the last value raised, so drawnChange is true only if the latest drawing event
            // reported drawn; it is subscribed before the submit so no event is missed.
            void OnDrawing(bool drawn) => drawnChange = drawn;
            bootstrap.FieldDrawingChanged += OnDrawing;
            var (sent, _, refusal) = controller.Submit(
                new Newtonsoft.Json.Linq.JObject { ["type"] = "tutorial.openField" }, null, true);
            bootstrap.Interface.FieldOpeningHeldForTest = false;
            // The refusal text is added to the message only when the submit was not sent.
            Check(sent, $"tutorial.openField was sent{(sent ? "" : $" (refused: {refusal})")}");
            yield return WaitFor(() => Tutorial.FieldOpen(site, controller.ConfirmedWorld), OfflineStartSeconds);
            bootstrap.FieldDrawingChanged -= OnDrawing;
            Check(Tutorial.FieldOpen(site, controller.ConfirmedWorld), "the authority opened the field (training.field open)");
            Check(drawnChange && site.FieldDrawnOpen, "the field is drawn open in play");
            FieldChecks(site, cellCount, sawField, "in play");
            // The timing is logged and checked only when a redraw was recorded.
            if (bootstrap.LastFieldRedraw is { } moved)
            {
                Debug.Log($"SelfTest: field: redraw in play on {layoutName}: "
                    + $"workers {moved.firstClosedAt:0} ms, {moved.framesClosed} frames, the longest "
                    + $"{moved.redrawAt:0.0} ms ({moved.detectedVia}), {moved.seconds:0} ms in all.");
                Check(moved.redrawAt < FieldRedrawFrameMs,
                    $"the redraw's longest main-thread part is under {FieldRedrawFrameMs:0} ms "
                    + $"({moved.redrawAt:0.0} ms, {moved.detectedVia})");
            }

            yield return Frames(RibbonPerfCount);
            yield return FieldShots("open", layoutName, layout);
            yield return FieldAfterTravel(site.siteId, sawField);
        }

        /// <summary>
        /// Does nothing without a CaptureDirectory. Otherwise it takes a wide shot and then west,
        /// hex and gate close-ups, named for example field-closed-desktop-west.
        /// </summary>
        private IEnumerator FieldShots(string state, string layout, InterfaceLayout.Profile? device)
        {
            if (CaptureDirectory is null)
            {
                yield break;
            }
            var controllerCamera = bootstrap.CameraController;
            // A device's framing is computed once and kept.
            var framing = fieldFraming ?? (fieldFraming = SiteCameraFraming.Compute(
                bootstrap.Site, bootstrap.GroundY, controllerCamera.GetComponent<Camera>().aspect,
                controllerCamera.RestFieldOfView)).Value;
            controllerCamera.Frame(framing.Target, framing.Distance, framing.Pitch, framing.Yaw);
            // Gives the camera 90 frames after Frame before anything is photographed.
            yield return Frames(90);
            // The photographs are not the sheets' story: hide them before the
            // wide shot, so neither it nor its closer ones show a panel open.
            bootstrap.Interface.CloseDialogsForTest();
            yield return Frames(HudJobsStopAsksAbove);
            yield return Snapshot($"field-{state}-{layout}-backyard", device);
            var yard = bootstrap.Site;
            // Maps a ground-plane point (x, z) to world space at terrain height plus height;
            // (-140, 0) becomes (-140, GroundY(-140, 0) + height, 0).
            Vector3 OnGround(Vector2 point, float height) =>
                new Vector3(point.x, bootstrap.GroundY(point.x, point.y) + height, point.y);
            // The west shot looks along z = 0 from x = -140 toward x = -30.
            yield return FieldShotFrom($"field-{state}-{layout}-west",
                OnGround(new Vector2(-140f, 0f), LevelColourPlantElevation),
                OnGround(new Vector2(-30f, 0f), 0f), null, device);
            // Picks the wooden gate with the smallest x; with no gate, the check fails and the
            // remaining shots are skipped.
            var gate = SiteProps.LoadProps(yard.siteId).Where(prop => prop.Type == "wooden-gate")
                .OrderBy(prop => prop.Position.x).FirstOrDefault();
            Check(gate != null, $"{yard.siteId} has a wooden gate to picture");
            if (gate == null)
            {
                yield break;
            }
            var outward = gate.Position.normalized;
            // Picks the plantable cell outside the tutorial's step hexes that has a boundary point
            // within GateFieldCellMeters of the origin on the ground plane, preferring the cell
            // whose nearest point is closest.
            var board = yard.cells.Where(cell => cell.plantable && yard.tutorial?.steps.Contains(cell.index) != true
                && cell.boundary.Any(point => new Vector2(point.x, point.z).magnitude < GateFieldCellMeters))
                .OrderBy(cell => cell.boundary.Min(point => new Vector2(point.x, point.z).magnitude)).FirstOrDefault();
            Check(board != null, "a plantable field hex lies by the west gate");
            if (board != null)
            {
                // The camera stands 5 m beyond the cell's farthest boundary vertex, on the line
                // from the origin, and 3.5 m up, looking back at that vertex.
                var far = board.boundary.Select(point => new Vector2(point.x, point.z))
                    .OrderByDescending(point => point.sqrMagnitude).First();
                var straight = far.normalized;
                yield return FieldShotFrom($"field-{state}-{layout}-hex", OnGround(far + straight * 5f, 3.5f),
                    OnGround(far, 0f), 0.05f, device);
            }
            // Turns the gate's outward direction about the vertical axis by SkyDayTurnSeconds
            // degrees, since Euler takes degrees. The camera sits 6.5 m from the gate that way,
            // 2.2 m up, aimed at the gate raised by WallStartMeters.
            var toward = Quaternion.Euler(0f, SkyDayTurnSeconds, 0f) * new Vector3(outward.x, 0f, outward.y);
            yield return FieldShotFrom($"field-{state}-{layout}-gate",
                OnGround(gate.Position + new Vector2(toward.x, toward.z) * 6.5f, 2.2f),
                OnGround(gate.Position, WallStartMeters), 0.05f, device);
        }

        #endregion

        #region Filters

        /// <summary>How near the origin a field hex's corner must lie for the gate shots, in metres.</summary>
        internal const float GateFieldCellMeters = 30f;

        /// <summary>A tap on the gear on a verb's button: the frame hex's gear on touch.</summary>
        IEnumerator BodyGear(Verb verb)
        {
            string gear = verb.ToString().ToLowerInvariant() + "-filter-gear";
            return TapInterface(playTouch ? InterfaceElementAny(e => e.name == gear && e.parent != null
                    && (e.parent.ClassListContains("fr-cell") || e.parent is RoundButton))
                : bootstrap.Interface.VerbButton(verb)?.Q(className: "verb-gear"), $"{verb}'s gear");
        }

        /// <summary>
        /// For each verb it checks that a gear tap opens the menu without starting the tool. It
        /// then checks that the default is lit, that another choice applies and closes the menu,
        /// and that a second opening can restore the default.
        /// </summary>
        private IEnumerator FilterGears()
        {
            // Both work choices start on their field's default and open from
            // their page's gear.
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // Resetting both filters to their defaults lets the lit-element check below expect the
            // default.
            controller.Deselect();
            controller.SetCollectFilter("non-invasive");
            controller.SetRazeFilter("invasive");
            // Waits up to 5 seconds for the site with no page over it and no Collect filter
            // notice; nothing is checked if the wait times out.
            yield return WaitFor(() => !hud.PageOpen
                && controller.LastNotice?.Contains("Collect - changes to remove the plants Invasive",
                    StringComparison.Ordinal) != true, 5f);

            // In 3D frame mode a hex is selected first, and the second opening uses HoldHex
            // instead of the gear.
            if (Frame5In3D)
            {
                yield return Frame5SelectHex();
            }

            // Menu elements are named prefix plus filter, so Collect's default element is
            // collect-filter-non-invasive.
            var cases = new (Verb verb, string prefix, string fallback)[]
            {
                (Verb.Collect, "collect-filter-", "non-invasive"),
                (Verb.Raze, "raze-filter-", "invasive"),
            };
            foreach (var (verb, prefix, fallback) in cases)
            {
                var name = verb.ToString();
                // A hold on the verb's frame hex, which opens its filter.
                IEnumerator HoldHex() => HoldInterface(FrameCell("frame-" + name.ToLowerInvariant()),
                    $"a hold on {name}", () => hud.FilterMenuOpen);
                IEnumerator Open(bool hold) => hold ? HoldHex() : BodyGear(verb);
                yield return Open(false);
                Check(hud.FilterMenuOpen && hud.FilterMenuVerb == verb
                    && controller.ActiveBrush == null && !hud.RazeQuestionShown,
                    $"a tap on {name}'s gear opens its filter and does not run {name} (menu {hud.FilterMenuVerb}, tool {controller.ActiveBrush})");
                var lit = Element(candidate => candidate.name.StartsWith(prefix, StringComparison.Ordinal));
                Check(lit?.name == prefix + fallback, $"{name}'s filter starts on its default {fallback} (lit: {lit?.name})");
                // With no other choice available, the menu is closed and the rest of this verb is
                // skipped.
                var choice = Element(candidate => candidate.name.StartsWith(prefix, StringComparison.Ordinal)
                    && candidate.name != prefix + fallback);
                if (choice == null)
                {
                    hud.CloseFilterMenu();
                    continue;
                }
                yield return TapInterface(choice, $"another {name} filter");
                // Stripping the prefix leaves the filter name in the same form as the controller's
                // filter string.
                var chosen = choice.name.Substring(prefix.Length);
                yield return WaitFor(() => (verb == Verb.Raze ? controller.RazeFilter : controller.CollectFilter) == chosen
                    && !hud.FilterMenuOpen, 5f);
                Check((verb == Verb.Raze ? controller.RazeFilter : controller.CollectFilter) == chosen
                    && !hud.FilterMenuOpen, $"a tap on a choice sets {name}'s filter to {chosen} and closes the menu");
                // The second opening is a hold only when Frame5In3D is set; otherwise it is
                // another gear tap.
                var held = Frame5In3D;
                yield return Open(held);
                Check(hud.FilterMenuOpen && hud.FilterMenuVerb == verb
                    && !hud.RazeQuestionShown,
                    $"{(held ? "a hold on " + name : "a tap on " + name + "'s gear")} opens its filter again (menu {hud.FilterMenuVerb})");
                var backed = Element(candidate => candidate.name.StartsWith(prefix, StringComparison.Ordinal) && candidate.name == prefix + fallback);
                yield return TapInterface(backed, $"{name}'s default filter");
                yield return WaitFor(() => (verb == Verb.Raze ? controller.RazeFilter : controller.CollectFilter) == fallback, 5f);
                Check((verb == Verb.Raze ? controller.RazeFilter : controller.CollectFilter) == fallback,
                    $"{name}'s filter is back at {fallback}");
            }

            // Closes any menu still open and, in 3D frame mode, clears the hex selection made
            // earlier.
            if (hud.FilterMenuOpen)
            {
                hud.CloseFilterMenu();
            }
            if (Frame5In3D)
            {
                controller.Deselect();
            }
            yield return Frames(3);
        }

        #endregion
    }
}
