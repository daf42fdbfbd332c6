/*
 * Finds the tree or decor piece under the pointer's ray and runs the decor editor's per-frame
 * input. Tree picking samples hexes along the ray, reads each hex's tree list from the world JSON
 * and scores stems by ray distance. It caches the result per world and ray. Decor picking asks the
 * decor view in a fixed order: epiphyte, model, ground item, then holder. The frame update chooses
 * between the edit tool, wall editing, the tree tool and plain placing, and feeds touch taps or
 * mouse presses into aiming, turning, placing, selecting and moving. Press state lives in
 * decorPress, decorPressItem and decorPressSpent, which persist across frames and are cleared on
 * release or when input is blocked.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play;

public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, Torlavex.Presentation.IJobSource, ISelectionSource
{
    /// <summary>The tree under the pointer, with its cell, foot and height. It is measured to the stem that comes nearest the ray, relative to how far along the ray that stem lies. Only the hexes the ray crosses are read. The answer is kept until the world or the ray changes.</summary>
    private (SiteData.Cell Cell, string Tree, Vector3 Foot, float Height)? TreeUnder(Ray ray)
    {
        if (View == null) return null;
        var world = World;
        // The cache is rebuilt only when the world object is a different reference or the ray's
        // origin or direction is not exactly equal, so repeated calls in one frame reuse
        // treeUnder.
        if (!ReferenceEquals(world, treeUnderWorld) || !ray.origin.Equals(treeUnderRay.origin) || !ray.direction.Equals(treeUnderRay.direction))
        {
            treeUnderWorld = world;
            treeUnderRay = ray;
            // The search ends at the ground hit or at TreeRayMeters, whichever is nearer, so trees
            // behind a hill are not read. Sample points more than 40 above the ground are skipped.
            HexesUnderRay(ray, Mathf.Min(GroundHit(ray)?.Item2 ?? TreeRayMeters, TreeRayMeters), TreeRayHeight, treeUnderHexes);
            // Cleared before the search so a ray that crosses no tree returns null instead of the
            // last tree.
            treeUnder = null;
            var best = float.MaxValue;
            foreach (var index in treeUnderHexes)
            {
                if (!Site.CellsByIndex.TryGetValue(index, out var cell)) continue;
                var json = WorldCells.Hex(world, index);
                var plants = json?["plants"]?["trees"] as JArray;
                foreach (var item in plants?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var id = (string)item["id"];
                    var canopy = (item["canopyIds"] as JArray)?.Select(v => (string)v).ToList();
                    if (!View.PlantExtent(id, canopy, out var foot, out var height, out var radius)) continue;
                    var (toStem, along) = RayToStem(ray, foot, height);
                    // Stems behind the ray's origin are skipped. So are stems the ray misses by
                    // more than their radius, with the catchment never narrower than 0.4.
                    if (along <= 0f || toStem > Mathf.Max(radius, TreeRayMinReach)) continue;
                    // Dividing by distance along the ray favours nearer stems. A stem missed by
                    // 0.3 at 10 scores 0.03, which beats one missed by 0.2 at 4, which scores
                    // 0.05.
                    if (toStem / along < best)
                    {
                        best = toStem / along;
                        treeUnder = (cell, id, foot, height);
                    }
                }
            }
        }
        return treeUnder;
    }

    /// <summary>The cells the pointer's ray passes over, stepped back from its end toward the camera. Each hex found goes in along with its neighbours. Points higher than <paramref name="height"/> above the ground are skipped.</summary>
    private void HexesUnderRay(Ray ray, float end, float height, HashSet<string> hexes)
    {
        hexes.Clear();
        // This is the horizontal length of the ray's direction, so each step of 3 / rate moves the
        // sample 3 across the ground. With rate 0.5 and end 25, the samples fall at 25, 19, 13, 7
        // and 1.
        var rate = new Vector2(ray.direction.x, ray.direction.z).magnitude;
        // A near-vertical ray gets one step of the whole length, so only its end and its origin
        // are read.
        var step = rate > 0.001f ? TreeRayStep / rate : end;
        for (var distance = end; distance >= 0f; distance -= step)
        {
            var point = ray.GetPoint(distance);
            var (x, y) = SiteFrame.FromUnity(point);
            if (point.y - bootstrap.GroundY(x, y) > height) continue;
            if (locator.Find(x, y) is not { } cell) continue;
            hexes.Add(cell.index);
            // Neighbours go in too, so a tree in a hex beside the one a sample landed in is still
            // tested.
            if (cell.neighbors != null) foreach (var item in cell.neighbors) hexes.Add(item);
        }
    }

    /// <summary>How near the ray comes to a vertical stem standing at <paramref name="foot"/>, and how far along the ray that is. The point on the stem is clamped to the stem's height.</summary>
    private static (float toStem, float along) RayToStem(Ray ray, Vector3 foot, float height)
    {
        // Finds the closest approach between the ray line and the vertical line through the foot.
        // Unity keeps ray directions unit-length, so across is the squared horizontal part of the
        // direction.
        var start = ray.origin - foot;
        var shaft = ray.direction.y;
        var dot = Vector3.Dot(ray.direction, start);
        var lift = start.y;
        var across = 1f - shaft * shaft;                                        // zero when the ray runs parallel to the stem
        // span is the height on the stem nearest the ray, clamped to the stem. Example: a level
        // ray from (0,2,-10) heading +z at a foot at the origin with height 5 gives shaft 0, dot
        // -10, lift 2 and span 2. along is then 10, and the distance is 0.
        var span = across > 1e-5f ? Mathf.Clamp((lift - shaft * dot) / across, 0f, height) : Mathf.Clamp(lift, 0f, height);
        // along is the projection of the chosen stem point onto the ray. The returned distance is
        // measured from that point on the ray.
        var along = Vector3.Dot(foot + Vector3.up * span - ray.origin, ray.direction);
        return (Vector3.Distance(ray.GetPoint(along), foot + Vector3.up * span), along);
    }

    /// <summary>What the pointer's ray is over in the decor layer. The order is an epiphyte, then a model the ray passes through, then the item at the ground point, then a holder the ray reaches.</summary>
    private (string item, long id)? DecorItemUnder(Ray ray, Vector2? ground)
    {
        var decor = View?.Decor;
        if (decor == null) return null;
        if (decor.EpiphyteUnder(ray, EpiphytePickMeters) is var epiphyte && epiphyte.HasValue) return epiphyte;
        // Models and holders are searched 0.15 past the ground hit, or past DecorRayMeters when
        // the ray meets no ground.
        var height = (GroundHit(ray)?.Item2 ?? DecorRayMeters) + DecorModelPastGround;
        if (decor.ModelUnder(ray, height) is var model && model.HasValue) return model;
        // The item at the ground point is tried only when a ground point was supplied.
        if (ground is { } at && decor.ItemAt(at.x, at.y) is var item && item.HasValue) return item;
        var holder = decor.HolderUnder(ray, height, null);
        if (!holder.HasValue) return null;
        // Only the holder's first two values are returned, in the same shape as the other cases.
        return (holder.Value.Item1, holder.Value.Item2);
    }

    /// <summary>Drags what is in hand to a window point. While the height is being measured, the pointer's height is followed. Otherwise the aim moves to the ground under the point. In the tree tool, the ray alone is kept where there is no ground.</summary>
    public void DragDecorTo(Vector2 window)
    {
        if (!DecorMode || viewCamera == null) return;
        if (DecorHeightOn)
        {
            // While the height measure is on, only the pointer's vertical position matters, and it
            // is passed as a virtual press.
            FollowDecorHeight(FixedCanvas.Pointer(window).y, true);
            return;
        }
        var ray = viewCamera.ScreenPointToRay(FixedCanvas.Pointer(window));
        // A ground hit moves both the aim point and its ray.
        if (GroundHit(ray) is var (point, _))
        {
            decorTouchPoint = point;
            decorTouchRay = ray;
            return;
        }
        // Off the ground, the tree tool drops the point and aims by the ray alone. Other tools
        // keep their previous aim.
        if (DecorOnTree) { decorTouchPoint = null; decorTouchRay = ray; }
    }

    /// <summary>True where a touch drag begins on what is in hand, so the camera's pan yields to it. That may be a wall handle, the placing ghost, or a selected piece while it is being moved or lifted.</summary>
    public bool DecorHoldsAt(Vector2 window)
    {
        if (!DecorMode || !TouchLayout || viewCamera == null || View?.Decor is not IDecorView decor) return false;
        var point = FixedCanvas.Pointer(window);
        // The padding grows with whichever is larger, the height rescale or the interface scale.
        var pad = DecorHoldPadPoints * Mathf.Max(DecorHeightRescale, cameraController.InterfaceScale());
        // Wall handles are checked before the tool, so a shown handle wins in every tool.
        if (DecorWallHandlesShown && DecorWallHit(point).Item1 is SiteController.WallPart.Point or SiteController.WallPart.Dot or SiteController.WallPart.Grip)
            return true;
        if (DecorToolNow == DecorTool.Place)
        {
            // With nothing in hand, nothing is held.
            if (DecorHoldsNothing || decor.GhostBounds() is not { } ghost) return false;
            return OnScreenBox(ghost, point, pad);
        }
        // The selected pieces, while they are being moved or lifted.
        if (!DecorMoving && !DecorHeightOn) return false;
        // Any one selected piece under the padded point is enough.
        foreach (var item in decorSelection)
            if (decor.HoldBounds(item.Item1, item.Item2) is { } piece && OnScreenBox(piece, point, pad))
                return true;
        return false;
    }

    /// <summary>True where the point lies within the box's screen rectangle, padded on every side. Corners behind the camera are left out. A box with no corner in front of the camera never matches.</summary>
    private bool OnScreenBox(Bounds box, Vector2 pointer, float pad)
    {
        var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        for (var i = 0; i < 8; i++)
        {
            // The bits of i pick each corner: i % 2 picks x, (i / 2) % 2 picks y, and i < 4 picks
            // z. For example, i = 5 gives max.x, min.y, max.z.
            var corner = new Vector3(i % 2 == 0 ? box.min.x : box.max.x, (i / 2) % 2 == 0 ? box.min.y : box.max.y, i < 4 ? box.min.z : box.max.z);
            var screen = viewCamera.WorldToScreenPoint(corner);
            if (screen.z <= 0f) continue;
            // The screen point's depth is dropped here. Min and max stay at plus and minus
            // infinity when every corner was behind the camera.
            min = Vector2.Min(min, screen);
            max = Vector2.Max(max, screen);
        }
        return min.x <= max.x && pointer.x >= min.x - pad && pointer.x <= max.x + pad && pointer.y >= min.y - pad && pointer.y <= max.y + pad;
    }

    /// <summary>Holds the decor aim still: while set, the per-frame decor update does nothing.</summary>
    public bool DecorAimHeldForTest { get; set; }

    /// <summary>Aims the held thing at a point on the site, as a touch there would, with no ray.</summary>
    public void AimDecorForTest(Vector2 point)
    {
        // The ray is cleared so the aim rests on the point alone.
        decorTouchPoint = point;
        decorTouchRay = null;
        AimDecor(point, null);
    }

    /// <summary>The decor editor's frame, with orchid tops flagged for the length of it.</summary>
    private void LateUpdateDecor(bool blocked)
    {
        orchidTopsSoon = true;
        // The finally block resets the flag even if the frame throws, so it never leaks into later
        // frames.
        try { LateUpdateDecorFrame(blocked); }
        finally { orchidTopsSoon = false; }
    }

    private void LateUpdateDecorFrame(bool blocked)
    {
        if (DecorAimHeldForTest) return;
        // Pending turns, heights or strip changes are sent together once the decor clock reaches
        // the scheduled send time.
        if ((decorTurnPending.Count > 0 || DecorHeightsPending || decorStripPending is not null) && DecorClock >= decorTurnSendAt) FlushDecorTurn();
        // A light test stops once there is no light choice left to test.
        if (DecorLightTesting && DecorLightChoice() == null)
        {
            DecorLightTesting = false;
            Changed?.Invoke();
        }
        // Lights are tested on the selection only while editing. Otherwise null is passed.
        View?.Decor?.TestLights(DecorLightTesting && DecorEditing ? decorSelection : null);
        // Selected pieces that no longer exist drop out of the selection.
        if (decorSelection.Count > 0 && decorSelection.Any(item => DecorRecord(item) == null))
            SetDecorSelection(decorSelection.Where(item => DecorRecord(item) != null).ToList());
        // Wall editing is brought in line first, and the wall is hidden unless a wall is in hand.
        SyncDecorWallEdit();
        if (!DecorWallInHand) HideDecorWall();
        if (DecorToolNow == DecorTool.Edit)
        {
            // When the wall takes the press, decorPress is cleared so the edit tool does not later
            // treat it as a stale press.
            if (!blocked && (DecorWallInHand || DecorWallClaimsPress())) { decorPress = null; LateUpdateDecorWall(blocked); return; }
            LateUpdateDecorEdit(blocked);
            return;
        }
        if (DecorHoldsNothing) { ResetOrchidPress(); View?.Decor?.HideGhost(); decorPress = null; return; }   // nothing chosen yet: no ghost to hold at the pointer
        if (DecorWallInHand) { ResetOrchidPress(); decorPress = null; LateUpdateDecorWall(blocked); return; }
        // The tree tool has its own frame and skips everything below.
        if (DecorOnTree) { LateUpdateOrchid(blocked); return; }
        ResetOrchidPress();
        // While blocked, the ghost is hidden and any press is forgotten, so it cannot place on a
        // later release.
        if (blocked)
        {
            View?.Decor?.HideGhost();
            decorPress = null;
            return;
        }
        if (TouchLayout)
        {
            // A tap moves the aim to where it landed; the aim stays there between taps.
            if (cameraController.TouchTap is { } tap)
            {
                var tapRay = viewCamera.ScreenPointToRay(FixedCanvas.Pointer(tap));
                var at = GroundHit(tapRay)?.Item1;
                // A tap off the ground moves the aim only in the tree tool. Elsewhere the previous
                // aim stays.
                if (at.HasValue || DecorOnTree)
                {
                    decorTouchPoint = at;
                    decorTouchRay = tapRay;
                }
            }
            // Without any aim from an earlier tap, no ghost is shown.
            if (decorTouchPoint.HasValue || decorTouchRay.HasValue) AimDecor(decorTouchPoint, decorTouchRay);
            else View?.Decor?.HideGhost();
            if (DecorLightTesting) StandDecorGhost();
            return;
        }
        // A right-click release steps back and ends the frame.
        if (cameraController.RightClickReleased) { DecorStepBack(false); return; }
        var point = HoverPoint;
        Ray? pointRay = HoverOpen ? PointerRay() : null;
        // decorPressSpent is cleared once the left button is up, so a spent press is not captured
        // again until the next press begins.
        if (cameraController.LeftPressOrigin == null) decorPressSpent = false;
        if (!decorPressSpent && cameraController.LeftPressOrigin != null && decorPress == null && pointRay is { } press)
            decorPress = (point, press);                                                                 // the point and ray the press started from
        var release = cameraController.LeftClickReleased || cameraController.LeftDragReleased;
        // The deconstruction here also matches a press whose anchor is null, meaning it began off
        // the ground.
        if (decorPress is var (anchor, pressRay))
        {
            // Dragging away from the press point turns the thing to face the drag.
            if (anchor is { } start && point is { } now && (now - start).magnitude >= DecorTurnDragMeters && !DecorOnTree)
            {
                // The angle wraps into 0–359 whole degrees. A drag from (0,0) to (1,-1) gives
                // atan2(1,1) = 45. A drag to (-1,0) gives -90, and (-90 % 360 + 360) % 360 gives
                // 270.
                var turn = ((Mathf.RoundToInt(Mathf.Atan2(now.x - start.x, start.y - now.y) * Mathf.Rad2Deg) % 360) + 360) % 360;
                // The snap ends only when the yaw actually changes.
                if (turn != DecorYaw) EndDecorSnapForTurn();
                DecorYaw = turn;
            }
            if (release)
            {
                decorPress = null;
                // A press that began off the ground clears the ghost and places nothing, except in
                // the tree tool.
                if (anchor == null && !DecorOnTree)
                {
                    DecorGhost = null;
                    DropDecorSnap();
                    View?.Decor?.HideGhost();
                    return;
                }
                // The flag is cleared before placing so the placement does not run with orchid
                // tops flagged.
                orchidTopsSoon = false;
                // Placement uses the press's point and ray, not where the button was released.
                AimDecor(anchor, pressRay);
                PlaceDecor();
                return;
            }
            if (anchor is not null || DecorOnTree) AimDecor(anchor, pressRay);        // while the button is still down, the thing shows at the press point
            return;
        }
        // With the pointer not over the site and a light choice open, the ghost's light is shown
        // instead of aiming.
        if (!HoverOpen && DecorLightChoice() is { })
        {
            if (DecorLightTesting) StandDecorGhost();
            View?.Decor?.HoldGhostLight(DecorItem, DecorPalette, DecorGhostLightColors(), DecorLightTesting);
            return;
        }
        if (pointRay is { } ray && (point is not null || DecorOnTree))
        {
            AimDecor(point, ray);
            return;
        }
        // With nothing to aim at, the ghost and snap are dropped.
        DecorGhost = null;
        DropDecorSnap();
        View?.Decor?.HideGhost();
    }

    /// <summary>One frame of the editing tool. Tapping or clicking a thing selects it, and a double tap selects everything like it. Tapping bare ground clears the selection. Dragging a pressed thing moves the selection, and the height measure follows the pointer until its click.</summary>
    private void LateUpdateDecorEdit(bool blocked)
    {
        // An expired note is cleared and listeners are told.
        if (DecorNote is not null && UnityEngine.Time.unscaledTime >= decorNoteUntil) { DecorNote = null; Changed?.Invoke(); }
        // Blocked input drops the press and its item and clears the hover name.
        if (blocked)
        {
            decorPress = null;
            decorPressItem = null;
            View?.Decor?.Hover(null, 0);
            return;
        }
        if (TouchLayout)
        {
            Ray? tapRay = cameraController.TouchTap is { } point ? viewCamera.ScreenPointToRay(FixedCanvas.Pointer(point)) : null;
            Vector2? ground = tapRay is { } tapped ? GroundHit(tapped)?.Item1 : null;
            // On touch, the height measure takes no taps here. It is driven through DragDecorTo.
            if (DecorHeightOn) return;
            if (DecorMoving)
            {
                // The aim point moves only on ground taps. The ray also moves on a ground tap, or
                // on any tap while a single epiphyte is being moved.
                if (ground.HasValue) decorTouchPoint = ground;
                if (tapRay.HasValue && (ground.HasValue || DecorMovingOneEpiphyte)) decorTouchRay = tapRay;
                // When DecorMovePointer gives nothing, the move aims at the resting ground point.
                if (decorTouchPoint is { } rest) AimDecorMove(DecorMovePointer(decorTouchRay, rest) ?? rest, decorTouchRay);
                return;
            }
            // A double tap on something selects everything like it.
            if (cameraController.TouchDoubleTap is { } again)
            {
                var twice = viewCamera.ScreenPointToRay(FixedCanvas.Pointer(again));
                if (DecorItemUnder(twice, GroundHit(twice)?.Item1) is var item && item.HasValue) { SetDecorSelection(DecorSimilar(item.Value)); return; }
            }
            // A single tap on a thing replaces the selection with just that thing.
            if (tapRay is { } ray && DecorItemUnder(ray, ground) is var also && also.HasValue) { SetDecorSelection(new[] { also.Value }); return; }
            if (ground.HasValue) SetDecorSelection(null);                  // bare ground empties the selection
            return;
        }
        if (cameraController.RightClickReleased) { DecorStepBack(false); return; }
        var hover = HoverPoint;
        Ray? pointer = HoverOpen ? PointerRay() : null;
        var release = cameraController.LeftClickReleased || cameraController.LeftDragReleased;
        if (cameraController.LeftPressOrigin == null) decorPressSpent = false;
        if (DecorHeightOn)
        {
            // The height follows the pointer; a press after the measure began and its release commit it.
            if (MouseInput.Current is { } heightMouse)
            {
                FollowDecorHeight(FixedCanvas.Pointer(heightMouse.position.ReadValue()).y, finger: false);
                // Presses in the frame the measure began are ignored, so the click that started it
                // cannot also commit it.
                if (heightMouse.leftButton.wasPressedThisFrame && UnityEngine.Time.frameCount > decorHeightStartFrame) decorHeightPressed = true;
                if (decorHeightPressed && heightMouse.leftButton.wasReleasedThisFrame) CommitDecorHeight();
            }
            return;
        }
        if (DecorMoving && !DecorMoveByDrag)
        {
            // A move not begun by a drag follows the pointer until the next click.
            if (hover is { } lead) AimDecorMove(DecorMovePointer(pointer, lead) ?? lead, pointer);
            else if (pointer != null && DecorMovingOneEpiphyte) AimDecorMove(decorMoveTo, pointer);
            // The next click release ends the move.
            if (cameraController.LeftClickReleased) CommitDecorMove();
            return;
        }
        if (!decorPressSpent && cameraController.LeftPressOrigin != null && decorPress == null && pointer is { } ray2)
        {
            decorPress = (hover, ray2);
            decorPressItem = DecorItemUnder(ray2, hover);                                              // what the press is on
        }
        if (decorPress is var (anchor, pressRay))
        {
            // A move already begun by a drag keeps following the pointer and commits on release.
            if (DecorMoving)
            {
                if (hover is { } lead) AimDecorMove(DecorMovePointer(pointer, lead) ?? lead, pointer);
                if (release) { decorPress = null; decorPressItem = null; CommitDecorMove(); }
                return;
            }
            if (decorPressItem is { } pressed && anchor is { } from && hover is { } to)
            {
                // A press counts as a drag once the pointer is dragging and has moved at least
                // 0.25 across the site from the press point.
                if (cameraController.LeftDragging && (to - from).magnitude >= 0.25f)
                {
                    // Dragging an unselected thing selects it alone. Dragging a selected one moves
                    // the whole selection.
                    if (!decorSelection.Contains(pressed)) SetDecorSelection(new[] { pressed });
                    // The move starts from the press point, passed with true as a move begun by a
                    // drag. If it does not start, the press is dropped.
                    BeginDecorMove(DecorMovePointer(pressRay, from) ?? from, true);
                    if (!DecorMoving) { DropDecorPress(); return; }
                    AimDecorMove(DecorMovePointer(pointer, to) ?? to, pointer);
                    if (release) { decorPress = null; decorPressItem = null; CommitDecorMove(); }
                    return;
                }
            }
            // A release with no drag is a click on whatever the press was on, which may be
            // nothing. The press is cleared before ClickDecor runs.
            if (release) { var press = decorPressItem; decorPress = null; decorPressItem = null; ClickDecor(press); }
            return;
        }
        if (pointer is { } ray3 && DecorItemUnder(ray3, hover) is var look && look.HasValue)
        {
            View?.Decor?.Hover(look.Value.item, look.Value.id);   // what a press would take, named
            return;
        }
        // With nothing under the pointer, the hover name is cleared.
        View?.Decor?.Hover(null, 0);
    }

    /// <summary>Whether what is held is snapped: a snap is set and either a move is under way or a ghost is shown.</summary>
    public bool DecorJoined => decorSnap != null && (DecorMoving || DecorGhost != null);

    /// <summary>The current snap, with the item it applies to and, during a move, the first selected piece's record.</summary>
    public (DecorSnap.Snap where, string item, (string item, long id)? record)? DecorJoinMark
    {
        get
        {
            if (!DecorJoined || decorSnap is not { } where) return null;
            var moving = DecorMoving;
            // During a move, the item and record come from the first selected piece. Otherwise the
            // item is DecorItem and the record is null.
            return (where, moving ? (string)DecorRecord(decorSelection[0])?["item"] : DecorItem, moving ? decorSelection[0] : null);
        }
    }
}
