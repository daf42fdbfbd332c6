/*
 * A single coroutine drives the decoration wall tool as a player would and calls Check on each
 * state it expects. It adds virtual mouse and keyboard devices and waits for the site to load. It
 * then draws a draft through synthetic clicks, taps, drags and a freehand stroke, and sends the
 * draft to the authority with Done. Next it reopens the placed wall in Reach, moves and inserts
 * points, and splits it with Undo/Redo before sending again. The steps must run in this order
 * because each one reads the points, height, split list and marks left behind by the step before.
 * Screenshots are saved at two points along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// Decoration: the low stone wall in Place opens the wall interface — desktop gestures draw,
        /// reshape and split a wall, Done sends it, and Undo/Redo step back and forth.
        private IEnumerator DecorWallDrawTest()
        {
            // Adds a virtual mouse and keyboard so the Click, Drag and MoveMouse helpers have
            // devices to send events to.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            // MakeCurrent points Mouse.current and Keyboard.current at the added devices, so code
            // that reads the current device sees the synthetic input.
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // Waits frame by frame until the view's world, the interface and the controller all
            // exist, or until OfflineStartSeconds of real time have passed.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Stops the test when loading timed out, because every later step dereferences the
            // interface and the world.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            yield return BatchDesktopScale();
            var decor = bootstrap.View.Decor;
            // Animals stay frozen for the whole run and are unfrozen again only by the last step.
            yield return SetAnimalsFrozen(true, "decor wall draw");
            var lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                // Stopping the clock and fixing the hour at 10.5 means every saved window is lit
                // the same way.
                lighting.advanceTime = false;
                lighting.hour = 10.5f;
                lighting.Apply();
            }
            bootstrap.Controller.SetDecorMode(true);
            yield return Frames(HudJobsStopAsksAbove);

            /// The hand: pick the low stone wall and Place — one tap opens its interface.
            bootstrap.Controller.ChooseDecor(ConnectWallId, 0);
            yield return Frames(6);
            Check(bootstrap.Controller.DecorWallInHand, "the low stone wall in Place opens the wall interface");
            Check(bootstrap.Controller.DecorToolNow == DecorTool.Place,
                "it opens inside Place: no third tool");
            // Later checks read this object after controller calls, so they depend on it being the
            // live draft. It is fetched again once a placed wall is selected.
            var draft = bootstrap.Controller.DecorWallDraft;
            Check(draft.Empty, "no wall is drawn yet");
            var marks = FindFirstObjectByType<DecorWallMarks>();
            Check(marks != null, "the wall marks are attached");
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            AimAt(GroundPoint(WallDrawAt), distance: 14f, pitch: 0.75f, yaw: 0.35f);
            yield return Frames(20);
            shot = 0;

            /// 12. Long-wall warning: >50 m draft turns the status label amber.
            var decorStatus = bootstrap.Interface.InterfaceRoot.Q<Label>("decor-status");
            // Seven rows of taps run zigzag: even rows go from x -4 to 3 and odd rows go back,
            // with rows 1.15 m apart. Row 0 is at y -4 and row 6 at y 2.9. If each tap is a
            // corner, the draft measures 7 × 7 m plus 6 × 1.15 m, which is about 55.9 m, above the
            // 50 m limit.
            for (var gi = 0; gi < 7; gi++)
            {
                var span = -4f + gi * 1.15f;
                var ax = gi % 2 == 0 ? -4f : 3f;
                var bx = gi % 2 == 0 ? 3f : -4f;
                bootstrap.Controller.TapDecorWallForTest(WallDrawAt + new Vector2(ax, span));
                bootstrap.Controller.TapDecorWallForTest(WallDrawAt + new Vector2(bx, span));
            }
            // Waits up to 10 s for the ghost of the long draft to be drawn before the status label
            // is checked.
            var warnDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < warnDeadline && !decor.WallGhostDrawnForTest) yield return null;
            yield return Frames(24);
            Check(bootstrap.Controller.DecorWallRefusal == null && bootstrap.Controller.DecorWallLong
                && decorStatus != null && decorStatus.ClassListContains("decor-status-long"),
                $"desktop >50 m draft turns decor-status amber (len {draft.Length:0.0} m, long {decorStatus?.ClassListContains("decor-status-long")}, refusal {bootstrap.Controller.DecorWallRefusal})");
            yield return SaveWindow("decor-wall-draw-long");
            // Clears the long draft so the click below starts a wall with exactly one point.
            bootstrap.Controller.CancelDecorWall();
            yield return Frames(4);

            /// A click adds a first point where it lands; two taps then add sharp corners.
            var firstAt = WallDrawAt + new Vector2(-4f, -4f);
            yield return Click(ScreenOfGround(firstAt));
            yield return Frames(4);
            // The landed point may differ from the requested world point by less than
            // SwayCalmLevel, because the click goes through a screen projection.
            Check(draft.Points.Count == 1 && (draft.Points[0].At - firstAt).magnitude < SwayCalmLevel,
                $"a click adds a point where it lands ({draft.Points.Count} points, first at {(draft.Points.Count > 0 ? draft.Points[0].At : Vector2.zero)})");
            yield return BatchMousePhase();
            bootstrap.Controller.TapDecorWallForTest(WallDrawAt + new Vector2(0f, -4f));
            bootstrap.Controller.TapDecorWallForTest(WallDrawAt + new Vector2(0f, 0f));
            yield return Frames(4);
            // Points[1] is the first tapped point, which now sits between two others and must be a
            // corner.
            Check(draft.Points.Count == 3 && draft.Points[1].Corner, "taps add sharp points");
            Check(bootstrap.Controller.DecorWallRefusal == null,
                $"the tapped corner is a wall the rules accept ({bootstrap.Controller.DecorWallRefusal})");
            // Hovering the pointer over the drawn corners is what should bring up the segment
            // readout checked next.
            yield return MoveMouse(ScreenOfGround(WallDrawAt + new Vector2(-1.5f, -1.5f)));
            yield return Frames(6);
            /// Shared UI atoms: the wall card's segment readout is a floating pill on desktop.
            var wallSeg = bootstrap.Interface.InterfaceRoot.Q<Label>("wall-seg-readout");
            Check(wallSeg != null && Displayed(wallSeg) && !string.IsNullOrEmpty(wallSeg.text),
                $"desktop hover shows floating segment length/angle readout ('{wallSeg?.text}')");
            yield return BatchMousePhase();

            /// Height: H opens a slider strip on desktop, the slider sets the height, and one Undo puts it back.
            bootstrap.Controller.StartDecorHeight();
            yield return Frames(6);
            var heightStrip = bootstrap.Interface.InterfaceRoot.Q("decor-wall-height-strip");
            var heightVal = heightStrip?.Q<Label>("decor-wall-height-value");
            Check(heightStrip != null && Displayed(heightStrip) && heightVal?.text == "80 cm",
                $"desktop H opens the height slider strip at 80 cm (strip {heightStrip != null}, val '{heightVal?.text}')");
            // Begin and End bracket the slider change, so the move to 110 cm is a single undo
            // step. That is why one Undo below returns the height to 80 cm.
            bootstrap.Controller.BeginDecorWallHeight();
            bootstrap.Controller.SetDecorWallHeight(110, true);
            bootstrap.Controller.EndDecorWallHeight();
            yield return Frames(6);
            Check(draft.HeightCm == 110 && heightVal?.text == "110 cm",
                $"desktop slider updates wall height to 110 cm (draft {draft.HeightCm}, val '{heightVal?.text}')");
            yield return SaveWindow("decor-wall-draw-height");
            bootstrap.Controller.UndoDecorWall();
            yield return Frames(4);
            Check(draft.HeightCm == 80, $"one Undo restores desktop wall height ({draft.HeightCm} cm)");
            bootstrap.Controller.StartDecorHeight();
            yield return Frames(4);
            Check(bootstrap.Interface.InterfaceRoot.Q("decor-wall-height-strip") == null,
                "H toggles the desktop height strip closed");

            /// Desktop freehand: a drag draws.
            var drawnBefore = draft.Points.Count;
            yield return Drag(ScreenOfGround(WallDrawAt),
                ScreenOfGround(WallDrawAt + new Vector2(WeatherHoldSeconds, ClickRiseRatio)));
            yield return Frames(4);
            Check(draft.Points.Count > drawnBefore,
                $"a drag draws ({drawnBefore} points, then {draft.Points.Count})");
            yield return BatchMousePhase();

            /// A freehand stroke: an arc of 3 m radius that starts at the last point.
            var strokeFrom = new List<Vector2>();
            // The stroke starts at the draft's current last point, so it continues the wall
            // instead of starting a new one.
            var onto = draft.Points[draft.Points.Count - 1].At;
            for (var gi = 0; gi <= 40; gi++)
            {
                // The heading is interpolated from 200° toward 110° by gi / SwayPopLimit.
                var direction = Mathf.Lerp(200f, 110f, gi / SwayPopLimit) * Mathf.Deg2Rad;
                // Subtracting the 200° offset places the circle's centre 3 m from the start point.
                // At gi = 0 the heading is 200°, so the first sample equals the last point
                // exactly, and the later samples sweep along a circle of radius 3 m.
                strokeFrom.Add(onto - 3f * new Vector2(Mathf.Cos(200f * Mathf.Deg2Rad), Mathf.Sin(200f * Mathf.Deg2Rad))
                    + 3f * new Vector2(Mathf.Cos(direction), Mathf.Sin(direction)));
            }
            drawnBefore = draft.Points.Count;
            bootstrap.Controller.StrokeDecorWallForTest(strokeFrom);
            yield return Frames(4);
            var drawnAfter = draft.Points.Count;
            Check(drawnAfter > drawnBefore + 3, $"a stroke adds smooth points ({drawnBefore}, then {drawnAfter})");
            // Checks the new points except the stroke's final one. For example, with 5 points
            // before and 12 after, indices 5 to 10 must be smooth and index 11 is not checked.
            Check(draft.Points.Skip(drawnBefore).Take(drawnAfter - drawnBefore - 1).All(p => !p.Corner),
                "the stroke's inner points bend smoothly");
            Check(bootstrap.Controller.DecorWallRefusal == null,
                $"the drawn wall is one the rules accept ({bootstrap.Controller.DecorWallRefusal})");
            yield return BatchMousePhase();

            /// One Undo takes back the stroke; Redo brings it back — same stack as the corners'.
            bootstrap.Controller.UndoDecorWall();
            yield return Frames(2);
            Check(draft.Points.Count == drawnBefore,
                $"one Undo takes back the whole stroke ({draft.Points.Count} points)");
            bootstrap.Controller.RedoDecorWall();
            yield return Frames(2);
            Check(draft.Points.Count == drawnAfter, "Redo returns it");

            /// 14. ] steps the wall height up.
            bootstrap.Controller.StepDecorHeight(10);
            Check(draft.HeightCm == 90, $"] raises the wall ({draft.HeightCm} cm)");
            /// 15. The marks hold every point, with square handles only at the points the player placed.
            var handleDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < handleDeadline && (marks == null || marks.PointsForTest != drawnAfter)) yield return null;
            yield return Frames(30);
            // At least three handles for the click and the two taps, but fewer than all points,
            // because the stroke's smooth points have no square handle.
            Check(marks != null && marks.PointsForTest == drawnAfter && marks.SquaresForTest >= 3
                && marks.SquaresForTest < drawnAfter,
                $"the marks hold every point, with handles on the player's points only ({marks?.SquaresForTest} handles of {drawnAfter} points)");
            yield return BatchMousePhase();

            /// 16. Done sends one action: the authority keeps the wall, and the wall stays in hand,
            /// with nothing drawn, for the next.
            AimAt(GroundPoint(WallDrawAt), distance: 5f, pitch: 0.45f, yaw: 2.4f);
            yield return Frames(20);
            yield return BatchMousePhase();
            var cell = bootstrap.Controller.Site.CellsByIndex.Values
                .OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), WallDrawAt)).First();
            // The count of decor wall cells is taken before Done so the check afterwards can
            // confirm exactly one more.
            var standingBefore = PathWallCount();
            var actionsBefore = bootstrap.Controller.DecorWallActionsForTest;
            var firstPoint = draft.Points[0].At;
            bootstrap.Controller.DoneDecorWall();
            var storeDeadline = Time.realtimeSinceStartup + 15f;
            // Done is judged only once the session's pending queue is empty, meaning the authority
            // has answered, or after 15 s.
            while (bootstrap.Controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < storeDeadline)
                yield return null;
            yield return Frames(30);
            Check(bootstrap.Controller.DecorWallActionsForTest == actionsBefore + 1, "Done sends one action");
            Check(PathWallCount() == standingBefore + 1,
                $"the authority keeps the path wall in its first point's hex ({standingBefore}, then {PathWallCount()})");
            // After a fresh Done the wall tool stays armed with an empty draft; the edit Done
            // further down closes the controls instead.
            Check(bootstrap.Controller.DecorWallInHand && draft.Empty, "the wall stays in hand, with nothing drawn, for the next");
            AimAt(GroundPoint(WallDrawAt), distance: 9f, pitch: GrassStreakRows, yaw: 2f);
            yield return Frames(RibbonPerfCount);
            yield return BatchMousePhase();

            /// 17. Edit a placed wall: switch to Reach and select it — its handles show and its points
            /// load from the record.
            bootstrap.Controller.SetDecorTool(DecorTool.Edit);
            yield return Frames(4);
            // FirstPathWall supplies the id and instance that selection and the ghost check below
            // use.
            var placed = FirstPathWall();
            Check(placed.HasValue, "the built wall is a placed path wall");
            if (!placed.HasValue) yield break;
            bootstrap.Controller.SelectDecorForTest(placed.Value.id, placed.Value.instance);
            yield return Frames(6);
            // Selecting a placed wall loads its points into the controller's draft, so the
            // reference is read again.
            draft = bootstrap.Controller.DecorWallDraft;
            Check(bootstrap.Controller.DecorWallHandlesShown && !bootstrap.Controller.DecorWallInHand && draft.Points.Count == drawnAfter,
                $"Edit: the selected wall shows its handles, and its {draft.Points.Count} points load from the record ({drawnAfter} drawn)");
            // Tolerance is 0.02 m, tighter than the click tolerance, because the stored record
            // should return the drawn point itself.
            Check((draft.Points[0].At - firstPoint).magnitude < 0.02f,
                $"the loaded first point is where it was drawn ({draft.Points[0].At}, drawn at {firstPoint})");
            AimAt(GroundPoint(WallDrawAt), distance: 11f, pitch: 0.7f, yaw: 0.35f);
            yield return Frames(30);
            // Unlike the in-hand draft, a loaded placed wall shows a square handle on every point,
            // including the stroke's smooth ones.
            Check(marks != null && marks.SquaresForTest == drawnAfter,
                $"a placed wall's points all show handles ({marks?.SquaresForTest} of {drawnAfter})");
            yield return BatchMousePhase();

            /// 18. A click on a handle selects its point; then drag the handle to move it. While the
            /// wall changes, its ghost stands in for the placed wall.
            var handleOf = 1;
            var handleScreen = bootstrap.Controller.DecorWallScreenForTest(draft.Points[handleOf].At);
            Check(handleScreen.HasValue, "the corner's handle is on screen");
            if (!handleScreen.HasValue) yield break;
            yield return Click(handleScreen.Value);
            yield return Frames(4);
            Check(bootstrap.Controller.DecorWallInHand && bootstrap.Controller.DecorWallEditingPlaced
                && bootstrap.Controller.DecorWallSelectedPoint == handleOf,
                $"a click on a handle selects its point and opens the wall's controls (point {bootstrap.Controller.DecorWallSelectedPoint})");
            // Target is the corner offset by HighlightPeriod in x and -0.6 in y.
            var moveTo = draft.Points[handleOf].At + new Vector2(HighlightPeriod, -0.6f);
            yield return Drag(handleScreen.Value, ScreenOfGround(moveTo));
            yield return Frames(4);
            // The point count must not change, so dragging a handle moves that point and never
            // inserts a new one.
            Check((draft.Points[handleOf].At - moveTo).magnitude < SwayCalmLevel && draft.Points.Count == drawnAfter,
                $"a drag of the handle moves its point ({draft.Points[handleOf].At}, asked {moveTo})");
            Check(bootstrap.Controller.DecorWallRefusal == null,
                $"the moved wall is one the rules accept ({bootstrap.Controller.DecorWallRefusal})");
            var ghostDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < ghostDeadline && !decor.WallGhostDrawnForTest) yield return null;
            Check(decor.WallGhostDrawnForTest && !decor.PathWallDrawnForTest(placed.Value.id, placed.Value.instance),
                $"while the wall changes, its ghost stands in for it (ghost drawn {decor.WallGhostDrawnForTest}, placed wall drawn {decor.PathWallDrawnForTest(placed.Value.id, placed.Value.instance)})");
            yield return BatchMousePhase();

            /// 19. A point inserted between handles is selected; Del removes it again.
            bootstrap.Controller.InsertDecorWallPointForTest(0, (draft.Points[0].At + draft.Points[1].At) / 2f + new Vector2(CloseLookDown, CloseLookDown));
            // No frames pass before this and the next few checks, so insert, remove, stretch
            // picking, Undo and Redo must update the draft at once.
            Check(draft.Points.Count == drawnAfter + 1 && bootstrap.Controller.DecorWallSelectedPoint == 1,
                "a dot's drag inserts a point");
            // With a point selected, RemoveDecor deletes that point rather than the whole
            // decoration.
            bootstrap.Controller.RemoveDecor();
            Check(draft.Points.Count == drawnAfter, "Del removes the selected point");

            /// 20. With a stretch selected, the remove control offers to remove the stretch: in the middle
            /// the wall splits in two, one Undo joins them back, and Redo splits it again.
            var stretchAt = draft.Points.Count / 2;
            bootstrap.Controller.PickDecorWallStretchForTest(stretchAt);
            Check(bootstrap.Controller.DecorWallRemoveLabel == "Remove stretch", "a selected stretch offers Remove stretch");
            // CollectDecor acts as the remove control and removes the selected stretch.
            bootstrap.Controller.CollectDecor();
            yield return Frames(30);
            // Expects the draft to keep the points up to stretchAt and to record one split part.
            // For example, with 20 points, stretchAt is 10 and 11 points remain.
            Check(draft.Splits.Count == 1 && draft.Points.Count == stretchAt + 1,
                $"Remove stretch in the middle splits the wall ({draft.Points.Count} points and {draft.Splits.Count} split)");
            bootstrap.Controller.UndoDecorWall();
            Check(draft.Splits.Count == 0 && draft.Points.Count == drawnAfter, "one Undo joins it again");
            bootstrap.Controller.RedoDecorWall();
            Check(draft.Splits.Count == 1, "Redo splits it again");
            Check(bootstrap.Controller.DecorWallRefusal == null,
                $"both parts are walls the rules accept ({bootstrap.Controller.DecorWallRefusal})");

            /// Wait until the marks hold the split wall's points.
            deadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < deadline && marks != null && marks.PointsForTest != draft.Points.Count) yield return null;
            yield return Frames(30);
            yield return BatchMousePhase();

            /// 21. Done sends the move and the split's placement: two walls stand where one stood.
            var standingBeforeDone = PathWallCount();
            actionsBefore = bootstrap.Controller.DecorWallActionsForTest;
            bootstrap.Controller.DoneDecorWall();
            storeDeadline = Time.realtimeSinceStartup + 15f;
            while (bootstrap.Controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < storeDeadline)
                yield return null;
            yield return Frames(30);
            // Two actions are expected: one for the moved original and one for placing the
            // split-off part.
            Check(bootstrap.Controller.DecorWallActionsForTest == actionsBefore + 2,
                $"Done sends the move and the split's placement ({bootstrap.Controller.DecorWallActionsForTest - actionsBefore} actions)");
            Check(PathWallCount() == standingBeforeDone + 1,
                $"the authority keeps two walls where one stood ({standingBeforeDone}, then {PathWallCount()})");
            Check(!bootstrap.Controller.DecorWallInHand, "Done closes the wall's controls");
            yield return Frames(30);
            yield return BatchMousePhase();
            bootstrap.Controller.SetDecorMode(false);
            yield return Frames(4);
            // The marks object may be gone or left empty once decoration mode ends; either counts
            // as removed.
            Check(marks == null || marks.PointsForTest == 0, "leaving decoration mode takes the marks away");
            // Unfreezes the animals frozen at the start, under the same label.
            yield return SetAnimalsFrozen(false, "decor wall draw");
        }
    
        /// <summary>Between the phases: the mouse let go where it is, then a numbered shot.</summary>
        IEnumerator BatchMousePhase()
        {
            InputSystem.QueueStateEvent(mouse, new MouseState { position = mouse.position.ReadValue() });
            yield return Frames(2);
            yield return SaveWindow($"decor-wall-draw-{++shot:00}");
        }

        /// <summary>The first placed wall that follows a path: its hex and number.</summary>
        (string id, long instance)? FirstPathWall() => bootstrap.Site.CellsByIndex.Values
            .SelectMany(c => ((Torlavex.Net.WorldCells.Hex(bootstrap.Controller.World, c.index)?["decor"]?["items"] as Newtonsoft.Json.Linq.JArray)?
                .OfType<Newtonsoft.Json.Linq.JObject>() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
                .Where(item => item["path"] != null && item["n"] != null)
                .Select(item => ((string id, long instance)?)(c.index, (long)item["n"])))
            .FirstOrDefault();
    }
}
