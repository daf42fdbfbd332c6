/*
 * Runs two coroutine checks against a live session and reports each result through Check or a log
 * line instead of stopping. WidenChecks waits for the HUD's bloom decision and follows the guided
 * camera move frame by frame. It then verifies that the open hexes show and that no panel covers
 * them, and that the view either lands on the tutorial step's stored pose or eases out no further
 * than needed. ZeroAndMinusChecks banks and assigns a spare species to the tenth pouch slot, then
 * presses keys in a fixed order, because each step relies on the selection or tool the previous
 * one left.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    Torlavex.Play.CameraView yardView;
    Torlavex.Play.CameraView area2View;

    /// <summary>
    /// Checks one widening pass for one area. fromPlayerView decides whether an ease-out is
    /// required for hexes that were hidden at the start. The final view is stored for the area, and
    /// a tutorial window is saved.
    /// </summary>
    private IEnumerator WidenChecks(IReadOnlyList<string> hexes, string area, string when,
        bool fromPlayerView)
    {
        var camera = bootstrap.CameraController;
        var hud = bootstrap.Interface;
        // Sampled before any waiting, so the player-view check compares against the view the
        // widening started from.
        bool inViewBefore = InView(hexes);
        float before = camera.Distance;
        // Waits up to 10 s for guiding to start or the bloom call to clear. If neither happens,
        // the next check fails.
        yield return WaitFor(() => camera.Guiding || !hud.BloomPendingForTest, 10f);
        Check(!hud.BloomPendingForTest, $"{when}: the widening has made its call " +
            $"(widened for {hud.BloomWidenedForTest ?? "none"})");
        int frames = 0, widened = 0;
        // The loop runs while the camera guides and window.Next() allows it. Running out of time
        // only logs; it fails no check.
        var window = new CameraWindow(5.2f);
        if (camera.Guiding)
        {
            do
            {
                frames++;
                // The first two frames are skipped, so gold hexes left from before the move are
                // not counted. Any later frame that shows guide hexes counts against the zero rule
                // below.
                if (frames > 2 && bootstrap.SelectionMarks.TutorialGuideHexes.Count > 0) widened++;
                yield return null;
            }
            while (camera.Guiding && window.Next());
        }
        if (camera.Guiding && window.TooSlow)
            Debug.Log($"SelfTest: {when}: the widening ran out of wall time: {window.Why}.");
        // Three idle frames let the camera settle before InView samples it.
        yield return Frames(3);
        Check(widened == 0,
            $"{when}: no gold hex shows while the view widens ({widened} of {frames} frames of the move showed some)");
        Check(InView(hexes),
            $"{when}: the view widens over the open hexes ({(hud.BloomWidenedForTest == area ? "eased out" : "in view already")}, {camera.Distance:F0} m, {camera.GuideEnd})");
        if (fromPlayerView)
        {
            // Hexes already in view pass. Otherwise the HUD must report that it widened this very
            // area.
            Check(inViewBefore || hud.BloomWidenedForTest == area,
                $"{when}: from a player's view the view eases out over the hexes that did not show ({camera.Distance:F0} m)");
        }
        else
        {
            Debug.Log($"SelfTest: {when} began on the test's own view, so the widening is not checked from a player's view.");
        }
        var open = Open(hexes);
        float useX = open.Item1, useY = open.Item2;
        string desc = $"{useX:P0} of the free part's width and {useY:P0} of its height at {camera.Distance:F0} m, from {before:F0} m";
        // The panel, pose and fit checks run only when this area widened and the guide ended as
        // "arrived".
        bool gotWider = hud.BloomWidenedForTest == area && camera.GuideEnd == "arrived";
        if (gotWider)
        {
            // the open hexes must clear the panels
            var cut = hud.BloomCoveredForTest;
            var points = WorldPoints(hexes);
            var lens = camera.GetComponent<Camera>();
            // Each world point is projected to viewport coordinates and counted once if any
            // covered rect contains it. Four points with one inside a panel give covered = 1.
            int covered = points.Count(point =>
            {
                var screen = lens.WorldToViewportPoint(point);
                return cut.Any(cell => cell.Contains(new Vector2(screen.x, screen.y)));
            });
            Check(covered == 0,
                $"{when}: no open hex is under a panel ({covered} of {points.Count} points under {cut.Count} panels; {desc})");
            var stepPose = TutorialCamera.Load(bootstrap.Site.siteId, bootstrap.Controller.Tutorial?.Site?.id)
                ?.For(bootstrap.Controller.Tutorial?.StepId);
            // A null pose means this step stores none, so the check passes.
            Check(stepPose == null || hud.PoseStepForTest == stepPose.Step,
                $"{when}: the last coach move went to step {stepPose?.Step}'s pose " +
                $"(it went to {hud.PoseStepForTest ?? "none"}'s)");
            bool landedOnPose = false;
            if (stepPose != null && hud.PoseStepForTest == stepPose.Step)
            {
                // the move must have stopped on the step's pose
                var posed = hud.PoseViewForTest;
                if (posed != null)
                {
                    float turnX = Mathf.Abs(Mathf.DeltaAngle(
                        camera.Yaw * Mathf.Rad2Deg, stepPose.Yaw * Mathf.Rad2Deg));
                    // Tolerances are 5 cm on target, 0.1 degree on heading and 0.002 on Pitch,
                    // plus 0.5% on distance. DeltaAngle wraps the heading, so 359.95 against 0.02
                    // degrees is 0.07 and passes. At 40 m the distance may be off by 0.2 m.
                    bool onPose = (camera.Target - posed.Value.Target).magnitude <= 0.05f
                        && turnX <= 0.1f
                        && Mathf.Abs(camera.Pitch - stepPose.Pitch) <= 0.002f
                        && Mathf.Abs(camera.Distance - posed.Value.Distance)
                            <= posed.Value.Distance * 0.005f;
                    Check(onPose,
                        $"{when}: the view lands on step {stepPose.Step}'s pose, facing " +
                        $"{stepPose.HeadingDegrees:0.#} degrees at {stepPose.PitchDegrees:0.#} " +
                        $"({(camera.Target - posed.Value.Target).magnitude:0.00} m off its target, " +
                        $"{turnX:0.00} degrees off its heading, {camera.Distance:F1} m for " +
                        $"{posed.Value.Distance:F1}; {desc})");
                    landedOnPose = true;
                }
            }
            if (!landedOnPose)
            {
                // Only a pull-back of more than 2% counts as easing out. From 50 m the view must
                // pass 51 m.
                if (camera.Distance > before * 1.02f)
                {
                    // eased out: the settle must have stopped where the open hexes stop
                    // fitting, the least pull back, not at the farthest offered
                    float expected = EyeLevel.Fit(
                        camera.Target, camera.Pitch, camera.Yaw, points, Hud.BloomFree,
                        camera.RestFieldOfView, lens.aspect, bootstrap.GroundY,
                        camera.Distance * 0.97f, camera.Distance * 0.999f, cut);
                    // Fit searches only between 97% and 99.9% of the current distance. A fit as
                    // close as 48 m when the camera sits at 50 m falls below 99.8% and fails.
                    Check(expected >= camera.Distance * 0.998f,
                        $"{when}: the view eased out only as far as the open hexes need " +
                        $"({desc}; {expected:F0} m would do)");
                }
                else
                {
                    Debug.Log($"SelfTest: {when}: the view slid without backing off; the open hexes span {desc}.");
                }
            }
        }
        else
        {
            Debug.Log($"SelfTest: {when}: no widening ran; the open hexes span {desc}.");
        }
        CrownChecks(when);
        var widenedView = new CameraView(camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
        // Any area other than "yard" is stored in area2View.
        if (area == "yard") yardView = widenedView; else area2View = widenedView;
        yield return SaveTutorialWindow($"tutorial-widen-{area}");

        // The points the widening fits: each hex's outline at the ground and a point over its middle.
        List<Vector3> WorldPoints(IReadOnlyList<string> ids)
        {
            var points = new List<Vector3>();
            foreach (var id in ids)
            {
                if (id == null || !bootstrap.Site.CellsByIndex.TryGetValue(id, out var cell)) continue;
                if (cell.boundary != null)
                    foreach (var p in cell.boundary) points.Add(SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z), p.z));
                points.Add(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 1.5f, cell.z));
            }
            return points;
        }
        IEnumerable<Vector3> Viewport(IReadOnlyList<string> ids) => WorldPoints(ids).Select(p => camera.GetComponent<Camera>().WorldToViewportPoint(p));
        // Every point in front of the camera and inside the free part of the view.
        bool InView(IReadOnlyList<string> ids) => Viewport(ids).All(v => v.z > 0f && Hud.BloomFree.Contains(v));
        // The share of the free part's width and height that the hexes span.
        (float, float) Open(IReadOnlyList<string> ids)
        {
            var view = Viewport(ids).ToList();
            if (view.Count == 0) return (0f, 0f);
            return ((view.Max(v => v.x) - view.Min(v => v.x)) / Hud.BloomFree.width, (view.Max(v => v.y) - view.Min(v => v.y)) / Hud.BloomFree.height);
        }
    }

    /// <summary>
    /// Uses free[0] and free[1] for planting and Decorate. It uses hexes[0] for the raze prompt and
    /// hexes[2], which must already hold a plant, for Move.
    /// </summary>
    private IEnumerator ZeroAndMinusChecks(List<SiteData.Cell> hexes,
        List<SiteData.Cell> free, string spare)
    {
        var controller = bootstrap.Controller;
        var hud = bootstrap.Interface;
        // A snapshot of the current job handles, so the job a key press starts can be found by
        // difference.
        HashSet<JobHandle> JobsNow() => controller.Jobs.Handles.ToHashSet();
        // True once any resident on free[0]'s hex has spare as its plant.
        bool Planted() => SiteRules.Residents(WorldCells.Hex(World, free[0].index))
            .Any(plant => (string)plant["plant"] == spare);
        // Three seeds are granted, and the wait passes once at least one shows in the player's own
        // state.
        controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = spare, ["amount"] = 3 });
        yield return WaitFor(
            () => SeedBench.Stored(controller.SeedBank, spare, controller.ServerNowMs) >= 1, 10);
        controller.AssignPouch("slot-10", spare);
        // Waits until the slots array has the tray's full length and its tenth entry holds spare.
        yield return WaitFor(
            () => ViewModelNow().Pouch.ElementAtOrDefault(9)?.Species == spare, 15);
        // The refresh and the two frames rebuild the cards before the label is queried.
        hud.ForceRefresh();
        yield return Frames(2);
        var card = hud.InterfaceRoot.Query<Button>(className: "pouch-card").ToList().ElementAtOrDefault(9);
        string label = card?.Q<Label>(className: "seed-shortcut")?.text;
        // The label must match both the HUD's label for index 9 and the literal minus sign.
        Check(label == Hud.PouchKeyLabel(9) && label == "−",
            $"the tenth pouch card shows the minus key (\"{label}\")");
        yield return SaveDock("shortcut-tenth-card");

        // one hex selected: the minus key plants the spare once
        controller.ApplySelection(new[] { free[0].index }, SiteController.SelectOp.Replace);
        yield return Frames(2);
        Check(controller.PlanVerb(Verb.Plant, 9).Targets.Count == 1,
            $"the tenth slot can plant {spare} on the selected hex");
        var known = JobsNow();
        yield return Press(Key.Minus);
        // The new job is the first handle absent from the snapshot. It must cover exactly one
        // target.
        var planting = controller.Jobs.Handles.FirstOrDefault(handle => !known.Contains(handle));
        Check(planting != null && planting.Total == 1, "the minus key starts one planting");
        // Passes once every current handle was already in the snapshot, meaning the planting job
        // has finished.
        yield return WaitFor(() => controller.Jobs.Handles.All(known.Contains), 15);
        Check(Planted(), $"the minus key planted the tenth slot's {spare}");
        controller.ClearSelection();
        yield return Frames(2);
        hud.ForceRefresh();
        yield return Frames(2);
        Check(hud.DecorateButtonShownForTest,
            "the tray has its Decorate button");
        // Recorded to prove that the following presses spend no seed from the tenth slot.
        int before = ViewModelNow().Pouch[9].Seeds;

        // Each key is pressed twice on a hex the slot could plant on. The first press must open
        // Decorate without starting a job, and the second must close it.
        foreach (var key in new[] { (Key)GrassStreakSettle, Key.O })
        {
            controller.ApplySelection(new[] { free[1].index }, SiteController.SelectOp.Replace);
            yield return Frames(2);
            Check(controller.PlanVerb(Verb.Plant, 9).Targets.Count == 1,
                $"before {key}, the tenth slot could plant on the selection");
            var jobsBefore = JobsNow();
            yield return Press(key);
            yield return Frames(3);
            Check(controller.DecorMode
                    && controller.ShortcutContextNow == ShortcutContext.Decor
                    && !controller.Jobs.Handles.Any(handle => !jobsBefore.Contains(handle)),
                $"{key} opens Decorate and starts no job");
            yield return Press(key);
            yield return Frames(3);
            Check(!controller.DecorMode, $"{key} ends Decorate");
        }
        Check(ViewModelNow().Pouch[9].Seeds == before, "0 plants nothing from the tenth slot");

        controller.ClearSelection();
        yield return Frames(2);
        yield return Press(Key.B);
        // Each shortcut is paired with the condition showing it took effect: the spawn picker for
        // B, the fence tool for F.
        yield return ActWhen("a brush", () => controller.BrushSelect);
        SelectFenceStartHex();
        yield return Press(Key.F);
        yield return ActWhen("a fence line", () => controller.PathActive);

        controller.ApplySelection(new[] { hexes[0].index }, SiteController.SelectOp.Replace);
        yield return Frames(3);
        // The raze question opens on hexes[0], which was selected above.
        yield return Press((Key)PhotoGridWide);
        yield return ActWhen("the raze question", () => controller.PendingRaze != null);
        // The hex still holding residents shows that the press only opened the raze question.
        Check(SiteRules.Residents(WorldCells.Hex(World, hexes[0].index)).Count > 0,
            "0 at the raze question razes nothing");

        var tree = SiteRules.Residents(WorldCells.Hex(World, hexes[2].index)).FirstOrDefault();
        // Without a resident on hexes[2] the Move check cannot run, so it fails and the coroutine
        // ends.
        if (tree == null)
        {
            Check(false, "a planted tree for Move");
            yield break;
        }
        controller.ApplySelection(new[] { hexes[2].index }, SiteController.SelectOp.Replace);
        // Picking the plant gives M a target to move.
        controller.PickPlant((string)tree["id"], PlantPick.Only, null);
        yield return Frames(3);
        yield return Press(Key.M);
        yield return ActWhen("Move", () => controller.MoveHeld);

        // Once the mode is on, 0 must not open Decorate over it; Esc then leaves the mode.
        IEnumerator ActWhen(string what, System.Func<bool> on)
        {
            yield return WaitFor(on, 3);
            Check(on(), $"{what} is on");
            yield return Press((Key)GrassStreakSettle);
            yield return Frames(3);
            Check(!controller.DecorMode, $"0 in {what} does not open Decorate");
            yield return Press(Key.Escape);
            yield return Frames(3);
        }
    }
}
