/*
 * Runs the decorative-wall drawing mode once per late update. Each frame it clears the feedback
 * from the last frame, redraws the ghost, and reads either touch or mouse-and-keyboard input. It
 * then turns presses into taps that add points, drags that move or insert points, or sketched
 * strokes on the decorWall draft. decorWallPress carries one gesture across frames as (press
 * point, stroke samples, picked part, dragged index) until release. decorWallPoint and
 * decorWallStretch hold the selection, and most edits clear both and raise Changed. Done turns the
 * draft into a main action plus its splits and queues them, then clears the draft.
 */
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public partial class SiteController
    {
        /// <summary>
        /// Index of the selected point, or -1 for none; RemoveDecorWallSelection acts on it before
        /// the stretch when both are set.
        /// </summary>
        int decorWallPoint = -1;
        /// <summary>
        /// Index of the selected segment running from point i to point i+1, so its valid range is 0
        /// to Count-2.
        /// </summary>
        int decorWallStretch = -1;

        /// <summary>
        /// When blocked, the ghost and cleared feedback still update, but any press in progress is
        /// dropped and no input is read.
        /// </summary>
        void LateUpdateDecorWall(bool blocked)
        {
            // Only on the first frame after opening: the single-item ghost is hidden, and the hint
            // appears only when drawing a new wall rather than editing one.
            if (!decorWallOpen)
            {
                decorWallOpen = true;
                View?.Decor?.HideGhost();
                if (decorWallEdit == null) ShowHint(TouchLayout ? "wall-touch" : "wall");
            }
            // Undo, redo or removal can shrink the draft under a stored selection. For example,
            // with point 2 selected and an undo back to 2 points, 2 >= 2 resets both indices.
            if (decorWallPoint >= decorWall.Points.Count || decorWallStretch >= decorWall.Points.Count - 1)
            {
                decorWallPoint = -1;
                decorWallStretch = -1;
            }
            ShowDecorWallGhost();
            // Feedback is cleared every frame and set again only by the paths that apply this
            // frame, so no guide or loupe lingers after its gesture ends.
            DecorWallHover = null;
            DecorWallSnapGuide = null;
            DecorWallTJoin = null;
            DecorWallLoupe = null;
            DecorWallSegmentReadout = null;
            // Glow defaults to whether the draft is already closed; the stroke preview below may
            // turn it on early.
            DecorWallLoopGlow = decorWall.Loop;
            RefreshExistingDecorWallTJoin();
            if (blocked)
            {
                DropDecorWallPress();
                return;
            }
            Vector2? hover = null;
            Vector2? drag = null;
            bool released;
            if (TouchLayout)
            {
                var touchControls = cameraController as ITouchPress;
                if (decorWallPress == null)
                {
                    // A finger held on a wall part becomes a press once a press position is
                    // reported. A grip press starts from the wall's last point, so the drag
                    // extends the end; with an empty wall, or no ground under the finger, no press
                    // starts.
                    if (decorWallFinger is (var part, var index))
                    {
                        var place = touchControls?.TouchPressAt;
                        if (place is Vector2 placed)
                        {
                            decorWallFinger = null;
                            Vector2? origin = part == WallPart.Grip
                                ? (decorWall.Points.Count > 0 ? decorWall.Points[^1].At : (Vector2?)null)
                                : GroundPointAt(placed);
                            if (origin is Vector2 o) decorWallPress = (o, null, (part, index), -1);
                        }
                    }
                }
                if (decorWallPress == null)
                {
                    // With no press in progress, only a tap acts: a point is picked, a stretch is
                    // selected, a grip is ignored, and anything else is treated as ground.
                    if (cameraController.TouchTap is not Vector2 unboundFinger) return;
                    var finger = FixedCanvas.Pointer(unboundFinger);
                    var picked = DecorWallHit(finger);
                    if (picked.Part == WallPart.Point)
                    {
                        PickDecorWallPoint(picked.Index);
                        return;
                    }
                    if (picked.Part == WallPart.Stretch)
                    {
                        SelectDecorWall(-1, picked.Index);
                        return;
                    }
                    if (picked.Part == WallPart.Grip) return;
                    var ground = GroundHit(viewCamera.ScreenPointToRay(finger));
                    if (ground is (var at, _)) TapDecorWallGround(at, viewCamera.ScreenPointToRay(finger));
                    return;
                }
                // Screen position for the loupe; the ground hover exists only while the drag
                // continues.
                drag = touchControls?.TouchDragAt ?? touchControls?.TouchPressAt;
                hover = touchControls?.TouchDragAt is Vector2 continuing ? GroundPointAt(continuing) : null;
                // A missing touch controller counts as released so that a press cannot hang.
                released = touchControls == null || touchControls.TouchLift != null;
                // A lift whose second field is false drops the collected stroke samples, so the
                // release below does not draw them.
                if (touchControls?.TouchLift is (_, false) &&
                    decorWallPress is (var pressAt, var pressStroke, var decorPart, var decorIndex) && pressStroke != null)
                    decorWallPress = (pressAt, null, decorPart, decorIndex);
            }
            else
            {
                // Command+Z undoes; adding Shift redoes.
                if (KeyInput.Command && KeyInput.Pressed(Key.Z) && !InterfaceBlocksKeys())
                {
                    if (KeyInput.Shift) RedoDecorWall();
                    else UndoDecorWall();
                }
                if (KeyInput.Down(Key.H) && !InterfaceBlocksKeys() && MouseInput.Current != null)
                {
                    float wheel = MouseInput.Current.scroll.ReadValue().y;
                    // Holding H while scrolling changes height. Wheel input is clamped to ±1 per
                    // frame and added up, and each whole unit is one step of 5. For example, 0.6
                    // then 0.6 gives 1.2: one step up, with 0.2 kept for later.
                    if (Mathf.Abs(wheel) > DecorHeightRescale)
                    {
                        decorWallHeightWheel += Mathf.Clamp(wheel, -1f, 1f);
                        while (Mathf.Abs(decorWallHeightWheel) >= 1f)
                        {
                            int stepCm = decorWallHeightWheel > 0f ? 1 : -1;
                            decorWallHeightWheel -= stepCm;
                            // The first step opens a height session, and the live sets that follow
                            // stay inside it until H is released.
                            if (!decorWallHeightWheeling)
                            {
                                BeginDecorWallHeight();
                                decorWallHeightWheeling = true;
                            }
                            SetDecorWallHeight(decorWall.HeightCm + stepCm * 5, true);
                        }
                    }
                }
                else if (decorWallHeightWheeling)
                {
                    decorWallHeightWheeling = false;
                    decorWallHeightWheel = 0f;
                    EndDecorWallHeight();
                }

                // Right-click leaves the mode only when the draft is empty; otherwise it is
                // swallowed.
                if (cameraController.RightClickReleased)
                {
                    if (decorWall.Empty) DecorStepBack(false);
                    return;
                }
                hover = HoverOpen ? HoverPoint : null;
                // decorWallPressSpent keeps a consumed press from starting a new gesture while the
                // button is still down. It clears once no left press is in progress.
                if (cameraController.LeftPressOrigin == null) decorWallPressSpent = false;
                if (!decorWallPressSpent && cameraController.LeftPressOrigin != null && decorWallPress == null && hover is Vector2 pressed)
                {
                    var touched = DecorWallHit(PointerPixels());
                    // Pressing the last point while it is in hand counts as pressing empty ground,
                    // so the press extends the wall instead of dragging that point.
                    if (touched.Part == WallPart.Point && touched.Index == decorWall.Points.Count - 1 && DecorWallLastInHand)
                        touched = (WallPart.None, -1);
                    decorWallPress = (pressed, null, touched, -1);
                }
                released = cameraController.LeftClickReleased || cameraController.LeftDragReleased;
            }
            if (decorWallPress is (var downAt, var stroke, var decorAnchor, var decorMove))
            {
                // Movement of 0.25 in ground units separates a drag from a tap.
                bool dragged = hover != null && (hover.Value - downAt).magnitude >= 0.25f;
                // Point and dot presses become drags. The first drag frame either inserts a point
                // at the dot or starts a move of the existing point. The index is stored in the
                // press so later frames keep working on the same point.
                if ((decorAnchor.Part == WallPart.Point || decorAnchor.Part == WallPart.Dot) && decorMove is var dragIndex)
                {
                    if (dragIndex < 0 && dragged)
                    {
                        if (decorAnchor.Part == WallPart.Dot) dragIndex = decorWall.InsertPoint(decorAnchor.Index, downAt);
                        else
                        {
                            decorWall.BeginMove();
                            dragIndex = decorAnchor.Index;
                        }
                        decorWallPress = (downAt, null, decorAnchor, dragIndex);
                        // A negative index from InsertPoint leaves nothing selected or moved.
                        if (dragIndex >= 0) SelectDecorWall(dragIndex, -1);
                    }
                    if (dragIndex >= 0 && hover is Vector2 at)
                    {
                        // The point follows the snapped position, not the raw pointer, and
                        // feedback is applied in drag form (false) rather than hover form.
                        var snap = SnapDecorWallPoint(at, dragIndex,
                            out var guide, out var memberReadout);
                        decorWall.MovePoint(dragIndex, snap.Point);
                        ApplyDecorWallSnapFeedback(snap, guide, memberReadout, false);
                        Changed?.Invoke();
                        // On touch, the loupe shows the snapped point beside the finger, with the
                        // segment length when a readout was set.
                        if (TouchLayout && !released && drag is Vector2 screenAt)
                        {
                            var shown = snap.Point;
                            var at2 = FixedCanvas.Pointer(screenAt);
                            DecorWallLoupe = (shown, at2,
                                DecorWallSegmentReadout is (_, var length) ? length : null);
                        }
                    }
                    if (!released) return;
                    decorWallPress = null;
                    decorWallPressSpent = true;
                    if (dragIndex >= 0)
                    {
                        decorWall.EndMove();
                        // Dragging the first point of an open wall reverses the wall so that point
                        // becomes the growing end. For example, A,B,C with A dragged becomes
                        // C,B,A, and index 2 is selected.
                        if (dragIndex == 0 && !decorWall.Loop && decorWall.Points.Count >= 2)
                        {
                            decorWall.Reverse();
                            SelectDecorWall(decorWall.Points.Count - 1, -1);
                        }
                        DecorWallLoopGlow = decorWall.Loop;
                        RefreshExistingDecorWallTJoin();
                        Changed?.Invoke();
                    }
                    else if (decorAnchor.Part == WallPart.Point) PickDecorWallPoint(decorAnchor.Index);
                    return;
                }
                // A stroke starts only after the drag threshold is passed, and only when drawing a
                // new wall or with an end selected; its first sample is the press point.
                if (stroke == null && dragged &&
                    (decorWallEdit == null || DecorWallEndSelected))
                {
                    stroke = new List<Vector2> { downAt };
                    decorWallPress = (downAt, stroke, decorAnchor, -1);
                }
                // Samples are kept at least 0.05 apart to thin out dense pointer input.
                if (stroke != null && hover is Vector2 swept &&
                    (swept - stroke[^1]).magnitude >= 0.05f)
                    stroke.Add(swept);
                // Preview only: the loop glows when the pen is within 0.3 of the first point, or
                // of the stroke start on an empty wall, and draft points plus samples total at
                // least 4. Otherwise a T-join with another segment is shown.
                if (stroke != null && stroke.Count >= 2 && !decorWall.Loop)
                {
                    var drawn = stroke[^1];
                    var joinsAnchor = decorWall.Points.Count > 0 ? decorWall.Points[0].At : stroke[0];
                    bool closesAtAnchor = decorWall.Points.Count + stroke.Count >= 4 &&
                        (drawn - joinsAnchor).magnitude <= 0.3f;
                    if (closesAtAnchor) DecorWallLoopGlow = true;
                    else
                    {
                        var joined = WallDraft.FindTJoin(StrokeOrigin(stroke), drawn,
                            DecorWallOtherSegments(), DecorTiltScreenShare);
                        if (joined != null) DecorWallTJoin = joined;
                    }
                }
                // While the press is held without a stroke, the press point is shown as the point
                // to be added.
                if (!released)
                {
                    if (stroke == null && (decorWallEdit == null || DecorWallEndSelected)) DecorWallHover = downAt;
                    return;
                }
                decorWallPress = null;
                decorWallPressSpent = true;
                if (stroke != null)
                {
                    if (!decorWall.Loop && stroke.Count >= 2)
                    {
                        var origin = StrokeOrigin(stroke);
                        var joined = WallDraft.FindTJoin(origin, stroke[^1], DecorWallOtherSegments(), DecorTiltScreenShare);
                        if (joined is (var on, _, _))
                        {
                            var ray = on - origin;
                            if (ray.magnitude >= OrchidRoundRadius) stroke[^1] = on + ray.normalized * 0.02f;
                        }
                    }
                    DrawDecorWallStroke(stroke);
                }
                else if (!dragged && decorAnchor.Part != WallPart.Grip)
                {
                    if (decorAnchor.Part == WallPart.Stretch) SelectDecorWall(-1, decorAnchor.Index);
                    else TapDecorWallGround(downAt, PointerRay());
                }
                return;
            }
            // With no press, a snapped hover preview is shown only while the open wall can be
            // extended.
            if (!decorWall.Loop && (decorWallEdit == null || DecorWallEndSelected))
            {
                if (hover is Vector2 at)
                {
                    var snap = SnapDecorWallPoint(at, null,
                        out var guide, out var memberReadout);
                    DecorWallHover = snap.Point;
                    ApplyDecorWallSnapFeedback(snap, guide, memberReadout, true);
                }
            }

            // Walks back from the last sample to the first one at least 0.3 away, which gives a
            // steady stroke direction. For samples (0,0),(0.5,0),(0.6,0), (0.5,0) is only 0.1
            // away, so (0,0) is returned. If none is far enough, the wall's last point, or else
            // the first sample, is used.
            Vector2 StrokeOrigin(List<Vector2> samples)
            {
                var last = samples[^1];
                for (int i = samples.Count - 2; i >= 0; i--)
                    if ((last - samples[i]).magnitude >= 0.3f) return samples[i];
                return decorWall.Points.Count > 0 ? decorWall.Points[^1].At : samples[0];
            }
        }

        /// <summary>
        /// The last point is in hand when the wall is open and not empty, and either that point is
        /// selected or a new wall has nothing selected.
        /// </summary>
        bool DecorWallLastInHand => !decorWall.Loop && decorWall.Points.Count > 0 &&
            (decorWallPoint == decorWall.Points.Count - 1 || (decorWallEdit == null && decorWallPoint < 0 && decorWallStretch < 0));

        bool DecorWallEndSelected => !decorWall.Loop && decorWallPoint >= 0 &&
            (decorWallPoint == 0 || decorWallPoint == decorWall.Points.Count - 1);

        /// <summary>
        /// Checks run in order: extend the wall, then clear any selection, then ignore the tap on
        /// an edited wall. Only an untouched wall is closed so the decor item under the pointer can
        /// be clicked.
        /// </summary>
        void TapDecorWallGround(Vector2 at, Ray pointer)
        {
            if (decorWallEdit == null || DecorWallEndSelected)
            {
                var snap = SnapDecorWallPoint(at, null,
                    out _, out _);
                AddDecorWallPoint(snap.Point);
                DecorWallLoopGlow = decorWall.Loop;
                RefreshExistingDecorWallTJoin();
                // In edit mode the new point stays selected, so the next tap keeps extending from
                // it.
                if (decorWallEdit != null) SelectDecorWall(decorWall.Points.Count - 1, -1);
                else SelectDecorWall(-1, -1);
            }
            else if (decorWallPoint >= 0 || decorWallStretch >= 0) SelectDecorWall(-1, -1);
            else if (decorWall.Edited) return;
            else
            {
                decorWallEditing = false;
                HideDecorWall();
                ClickDecor(DecorItemUnder(pointer, at));
            }
        }

        /// <summary>
        /// Returns true whenever something was selected, even if the draft refused the removal; the
        /// refusal is reported and the selection is always cleared.
        /// </summary>
        public bool RemoveDecorWallSelection()
        {
            if (decorWallPoint < 0 && decorWallStretch < 0) return false;
            bool removed = decorWallPoint >= 0 ? decorWall.RemovePoint(decorWallPoint) : decorWall.RemoveStretch(decorWallStretch);
            var undo = decorWallEdit == null ? "Cancel takes it all." : "Cancel, then Remove, takes the wall away.";
            if (!removed) ReportProblem(decorWallPoint >= 0 ? $"A wall needs two points: {undo}" : $"That would leave no wall: {undo}");
            decorWallPoint = -1;
            decorWallStretch = -1;
            Changed?.Invoke();
            return true;
        }

        void AddDecorWallPoint(Vector2 at)
        {
            // An edited wall emptied in the draft takes no new points.
            if (decorWall.Empty && decorWallEdit != null) return;
            if (!decorWall.Tap(at)) { DecorWallLimitNote(); return; }
            Changed?.Invoke();
        }

        void DrawDecorWallStroke(List<Vector2> stroke)
        {
            if (!decorWall.Stroke(stroke)) { DecorWallLimitNote(); return; }
            Changed?.Invoke();
        }

        /// <summary>
        /// Reports the first reason that applies, or nothing. The length check allows 0.2 under
        /// WallDraft.MaxLength.
        /// </summary>
        void DecorWallLimitNote()
        {
            if (decorWall.Loop) ReportProblem("The wall is closed. Tap Done to build it.");
            else if (decorWall.Length >= WallDraft.MaxLength - 0.2f) ReportProblem("A wall is at most 60 m long.");
            else if (decorWall.Points.Count >= 128) ReportProblem("A wall has at most 128 points.");
        }

        void ShowDecorWallGhost()
        {
            // The ghost is rebuilt only when the draft object, its Version or the palette changes.
            var shown = (decorWall, decorWall.Version, DecorWallPalette);
            var decor = View?.Decor;
            // With no decor view it returns without storing the key, so the ghost is drawn once
            // the view appears.
            if ((decorWallShown.Item1 == shown.decorWall && decorWallShown.Item2 == shown.Version &&
                decorWallShown.Item3 == shown.Item3) || decor == null) return;
            decorWallShown = shown;
            if (decorWall.Points.Count < 2) { decor.HideWallGhost(0); return; }
            // The main points are drawn first, then each split, each in its own slot n. The final
            // HideWallGhost(parts.Count) hides slots left over from a longer earlier draw.
            var parts = new List<IReadOnlyList<WallDraft.Point>> { decorWall.Points };
            parts.AddRange(decorWall.Splits);
            for (int n = 0; n < parts.Count; n++)
            {
                var part = parts[n];
                var points = new List<Vector2>();
                var lines = new List<bool>();
                var rules = WallDraft.RulePointsOf(part, 0, 0);
                for (int i = 0; i < part.Count; i++)
                {
                    points.Add(part[i].At);
                    // Each point's line flag comes from the third entry of its rule data.
                    lines.Add(rules[i][2] == 1);
                }
                decor.SetWallGhost(points, lines, decorWall.HeightCm, DecorWallPalette, n, decorWallEdit);
            }
            decor.HideWallGhost(parts.Count);
        }

        /// <summary>
        /// Drops any press in progress, ending the draft's move session when a point was being
        /// dragged.
        /// </summary>
        void DropDecorWallPress()
        {
            if (decorWallPress is (_, _, var pressPart, var moved) && moved >= 0 &&
                (pressPart.Part == WallPart.Point || pressPart.Part == WallPart.Dot))
                decorWall.EndMove();
            decorWallPress = null;
        }

        void HideDecorWall()
        {
            DropDecorWallPress();
            DecorWallHover = null;
            DecorWallSnapGuide = null;
            DecorWallTJoin = null;
            DecorWallLoopGlow = false;
            DecorWallLoupe = null;
            DecorWallSegmentReadout = null;
            // Ends an open wheel height session so it is not left open while the mode is closed.
            if (decorWallHeightWheeling)
            {
                decorWallHeightWheeling = false;
                decorWallHeightWheel = 0f;
                decorWall.EndHeight();
            }
            decorWallOpen = false;
            if (decorWallShown.Item1 != null) View?.Decor?.HideWallGhost(0);
            // Clearing the stored key makes the next open redraw the ghost.
            decorWallShown = (null, 0, 0);
        }

        public void UndoDecorWall()
        {
            // The selection is cleared because its indices may no longer fit the restored points.
            if (!decorWall.Undo()) return;
            decorWallPoint = -1;
            decorWallStretch = -1;
            Changed?.Invoke();
        }

        public void RedoDecorWall()
        {
            if (!decorWall.Redo()) return;
            decorWallPoint = -1;
            decorWallStretch = -1;
            Changed?.Invoke();
        }

        public void SwitchDecorWallCorner()
        {
            if (decorWall.SwitchCorner(DecorWallCornerTarget))
            {
                Changed?.Invoke();
                return;
            }
            // On failure the hint depends on context: with a selection or an edit it asks for a
            // middle point, otherwise for three points.
            if (decorWallPoint >= 0 || decorWallStretch >= 0 || decorWallEdit != null)
                ReportProblem(TouchLayout
                    ? "Tap a point between two others: Corner changes its turn."
                    : "Click a point between two others: Corner changes its turn.");
            else
                ReportProblem(TouchLayout
                    ? "Tap three points first: Corner changes the last turn."
                    : "Click three points first: Corner changes the last turn.");
        }

        public void StepDecorWallHeight(int by)
        {
            // Button steps use the non-live setter, unlike the wheel, which sets height live
            // between Begin and End.
            if (decorWall.SetHeight(decorWall.HeightCm + by)) Changed?.Invoke();
        }

        public void BeginDecorWallHeight() => decorWall.BeginHeight();

        public void SetDecorWallHeight(int cm, bool live = false)
        {
            if (live ? decorWall.SetHeightLive(cm) : decorWall.SetHeight(cm)) Changed?.Invoke();
        }

        public void EndDecorWallHeight() => decorWall.EndHeight();

        /// <summary>
        /// Order: leave an edit, step back from an empty draft, or otherwise clear the draft.
        /// </summary>
        public void CancelDecorWall()
        {
            if (decorWallEdit != null) { ResetDecorWallEdit(); return; }
            if (decorWall.Empty) { DecorStepBack(true); return; }
            DropDecorWallPress();
            decorWall.Clear();
            Changed?.Invoke();
        }

        public void DoneDecorWall()
        {
            // An edit finishes through its own path, and an empty new wall just leaves the mode.
            if (decorWallEdit is { } editing)
            {
                DoneDecorWallEdit(editing);
                return;
            }
            if (decorWall.Empty) { SetDecorMode(false); return; }
            if (decorWall.Points.Count < 2)
            {
                ReportProblem(TouchLayout ? "Tap a second point to make a wall." : "Click a second point to make a wall.");
                return;
            }
            if (DecorWallRefusal is { } why) { ReportProblem(why); return; }
            if (DecorWallAction() is not (_, var action)) return;
            // The pending limit counts the main action plus one per split. For example, 197
            // pending plus 1 plus 3 splits is 201, which is refused.
            if (Session != null && Session.Pending.Count + 1 + decorWall.Splits.Count > 200)
            { ReportProblem("Too many actions are waiting. Try again in a moment."); return; }
            // This counter rises before the submit, so it also counts attempts that are not
            // queued.
            DecorWallActionsForTest++;
            if (!Submit(action, null, false).sent) return;
            DecorPlacedForTest++;
            // Splits are queued only after the main action is queued, and the draft is cleared
            // only after both.
            SubmitDecorWallSplits();
            decorWall.Clear();
            decorWallPoint = -1;
            decorWallStretch = -1;
            Changed?.Invoke();
        }
    }
}
