/*
 * Lets the player edit one placed low stone wall: it loads the selected wall record into the
 * editable draft `decorWall` and decides which press belongs to wall editing. On each press it
 * hit-tests the pointer against the wall's screen positions. It also collects the segments of
 * every other low stone wall on the map, and it snaps dragged or appended points against angles,
 * loop closure and those other walls. `SyncDecorWallEdit` must run when the selection changes so
 * that `decorWallEdit` and the draft stay in step. `Changed` is raised whenever the editing state
 * that others observe moves.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        (WallPart Part, int Index) DecorWallHit(Vector2 pointer)
        {
            // Candidates are tried in tiers of falling priority, with the nearest hit inside reach
            // winning within a tier.
            var points = decorWall.Points;
            var within = DecorWallReach;
            (WallPart part, int index) best = (WallPart.None, -1);
            var bestDistance = float.MaxValue;
            // Because the test is `>=`, a later candidate at exactly the same distance never
            // replaces an earlier one, so the first match wins ties.
            void Consider(WallPart part, int index, float distance, float within)
            {
                if (distance > within || distance >= bestDistance)
                    return;
                best = (part, index);
                bestDistance = distance;
            }
            // Both ends get 1.3 times the normal reach so they are easier to grab. With a single
            // point, both entries are index 0, and the second check can never beat the first.
            foreach (var end in new[] { 0, points.Count - 1 })
                if (points.Count > 0 && DecorWallScreen(points[end].At) is { } at)
                    Consider(WallPart.Point, end, (at - pointer).magnitude, within * 1.3f);
            if (DecorWallGrip is var (start, _) && DecorWallScreen(start) is { } handle)
                Consider(WallPart.Grip, -1, (handle - pointer).magnitude, within);
            // Returning as soon as a tier has a hit means an end or the grip beats a closer
            // interior point. In the same way, points beat midpoint dots and dots beat segments.
            if (best.part != WallPart.None)
                return best;
            // Only interior points marked `Own` can be picked here; the ends were handled in the
            // first tier.
            for (var i = 1; i + 1 < points.Count; i++)
                if (points[i].Own && DecorWallScreen(points[i].At) is { } dot)
                    Consider(WallPart.Point, i, (dot - pointer).magnitude, within);
            if (best.part != WallPart.None)
                return best;
            for (var i = 0; i + 1 < points.Count; i++)
                if (DecorWallDotShown(i) && DecorWallScreen((points[i].At + points[i + 1].At) / 2) is { } dot)
                    Consider(WallPart.Dot, i, (dot - pointer).magnitude, within);
            if (best.part != WallPart.None)
                return best;
            // Segments are matched by the pointer's distance to the projected screen segment, and
            // both ends must project to the screen.
            for (var i = 0; i + 1 < points.Count; i++)
                if (DecorWallScreen(points[i].At) is { } p0 && DecorWallScreen(points[i + 1].At) is { } p1)
                    Consider(WallPart.Stretch, i, DistanceToSegment(pointer, p0, p1), within);
            return best;
        }

        /// <summary>
        /// With no current pointer this falls back to the zero position before canvas conversion.
        /// </summary>
        Vector2 PointerPixels() => FixedCanvas.Pointer(Pointer.current?.position.ReadValue() ?? Vector2.zero);

        /// <summary>
        /// Passing -1 clears that part of the selection. `Changed` fires only when the point or
        /// stretch actually differs.
        /// </summary>
        void SelectDecorWall(int point, int stretch)
        {
            if (point == decorWallPoint && stretch == decorWallStretch)
                return;
            decorWallPoint = point;
            decorWallStretch = stretch;
            Changed?.Invoke();
        }

        void PickDecorWallPoint(int index)
        {
            var points = decorWall.Points;
            // With at least three points and the last point in hand, tapping the start closes the
            // wall by appending a point on top of `points[0]`.
            if (index == 0 && points.Count >= 3 && DecorWallLastInHand)
            {
                AddDecorWallPoint(points[0].At);
                return;
            }
            // Picking the start of an open wall reverses it, so the chosen point becomes the last
            // one. For example, with 5 points, index 0 becomes index 4, and the selected point is
            // always the tail.
            if (index == 0 && points.Count >= 2 && !decorWall.Loop)
            {
                decorWall.Reverse();
                index = points.Count - 1;
            }
            SelectDecorWall(index, -1);
        }

        void SyncDecorWallEdit()
        {
            (string index, long serial)? selected = null;
            // Editing applies only when exactly one item is selected, that item is a low stone
            // wall with a path, and neither move mode nor height mode is on.
            if (DecorEditing && !DecorMoving && !DecorHeightOn && decorSelection.Count == 1
                && DecorRecord(decorSelection[0]) is { } record && (string)record["item"] == "low-stone-wall" && record["path"] != null)
                selected = decorSelection[0];
            if (selected == decorWallEdit)
                return;
            // Switching away from a wall mid-edit reloads its record first, so unsaved draft
            // changes are dropped.
            if (decorWallEditing && decorWallEdit is not null)
                ResetDecorWallEdit();
            decorWallEdit = null;
            decorWallEditing = false;
            decorWallPoint = decorWallStretch = -1;
            // If loading fails, `decorWallEdit` stays null and no wall is edited.
            if (selected is { } shown && LoadDecorWallEdit(shown))
                decorWallEdit = shown;
        }

        bool LoadDecorWallEdit((string index, long serial) placed)
        {
            // Loading fails on a missing record, no site, an unknown cell, or `x`/`z` values that
            // are not integers.
            if (DecorRecord(placed) is not { } record || Site == null || !Site.CellsByIndex.TryGetValue(placed.index, out var cell) || !Decor.IsInt(record["x"], out var x) || !Decor.IsInt(record["z"], out var z))
                return false;
            decorWallEdited.Load(WallDraft.FromRecord(cell.x, cell.z, x, z, record["path"]), (int)DecorWall.Height(record));
            return true;
        }

        /// <summary>
        /// Clears the press and the selection, then rebuilds the draft from the stored record,
        /// discarding changes before the wall is hidden and listeners are told.
        /// </summary>
        void ResetDecorWallEdit()
        {
            decorWallEditing = false;
            decorWallPress = null;
            decorWallPoint = decorWallStretch = -1;
            if (decorWallEdit is { } shown)
                LoadDecorWallEdit(shown);
            HideDecorWall();
            Changed?.Invoke();
        }

        bool DecorWallClaimsPress()
        {
            if (decorWallEdit is null)
                return false;
            if (decorWallPress is not null)
                return true;
            // On touch, a finger already on the wall keeps the claim while the camera still
            // reports a press. A new tap is claimed only on a point or a segment.
            if (TouchLayout)
            {
                if (decorWallFinger is not null && cameraController is ITouchPress { TouchPressAt: not null })
                {
                    decorWallEditing = true;
                    return true;
                }
                if (cameraController.TouchTap is not { } tap)
                    return false;
                var hit = DecorWallHit(FixedCanvas.Pointer(tap));
                if (hit.Part != WallPart.Point && hit.Part != WallPart.Stretch)
                    return false;
                decorWallEditing = true;
                return true;
            }
            // With a mouse, only a left press that no decor press has taken is considered. It is
            // claimed on a point or a midpoint dot, and the press starts unspent.
            if (cameraController.LeftPressOrigin is not { } position || decorPress is not null || MouseInput.Current == null)
                return false;
            var pointerHit = DecorWallHit(PointerPixels());
            if (pointerHit.Part != WallPart.Point && pointerHit.Part != WallPart.Dot)
                return false;
            decorWallEditing = true;
            decorWallPressSpent = false;
            return true;
        }

        IReadOnlyList<WallDraft.WallSegment> DecorWallOtherSegments()
        {
            var world = World;
            var key = (world, edit: decorWallEdit);
            // The cache is rebuilt only when the world reference or the edited placement changes.
            // It is not rebuilt when the contents of the same world change.
            if (ReferenceEquals(decorWallOthersKey.world, key.world) && decorWallOthersKey.edit == key.edit)
                return decorWallOthers;
            decorWallOthersKey = key;
            decorWallOthers.Clear();
            if (world == null || Site == null || WorldCells.Of(world) is not { } map)
                return decorWallOthers;
            foreach (var id in map.Ids)
            {
                var entry = WorldCells.EntryOf(world, id);
                // Entries whose leaf says it cannot hold decor are skipped before the hex data is
                // read.
                if (entry?.Leaf is { MayHaveDecor: false })
                    continue;
                if (!Site.CellsByIndex.TryGetValue(id, out var cell))
                    continue;
                if (WorldCells.Hex(world, id)?["decor"]?["items"] is not JArray items)
                    continue;
                // Removed walls are skipped (`gone` set), as are items without an integer serial,
                // `x` or `z`. The wall being edited, matched by cell index and serial, is also
                // skipped so it never snaps to itself.
                foreach (var token in items)
                    if (token is JObject item && (string)item["item"] == "low-stone-wall" && item["path"] != null && item["gone"] == null
                        && Decor.IsInt(item["n"], out var serial) && Decor.IsInt(item["x"], out var x) && Decor.IsInt(item["z"], out var z)
                        && (decorWallEdit is not { } edited || edited.index != cell.index || edited.serial != serial))
                    {
                        var points = WallDraft.FromRecord(cell.x, cell.z, x, z, item["path"]);
                        // The stored height is divided by 100, so 150 gives 1.5.
                        var bottom = DecorWall.Height(item) / 100f;
                        // A wall of n points adds n-1 segments, each joining neighbouring points.
                        for (var i = 1; i < points.Count; i++)
                            decorWallOthers.Add(new(points[i - 1].At, points[i].At, bottom));
                    }
            }
            return decorWallOthers;
        }

        WallDraft.SnapResult SnapDecorWallPoint(Vector2 candidate, int? movingIndex, out Vector2? anchor, out Vector2? prevDir)
        {
            var points = decorWall.Points;
            anchor = prevDir = null;
            Vector2? loop = null;
            var loopCandidate = false;
            // When a point is dragged, the anchor is its preceding point, and `prevDir` is the
            // direction of the segment before that one.
            if (movingIndex is { } index)
            {
                if (index > 0 && index < points.Count)
                {
                    anchor = points[index - 1].At;
                    if (index >= 2)
                        prevDir = points[index - 1].At - points[index - 2].At;
                }
                else if (index == 0 && points.Count >= 2)
                {
                    // Dragging the start: the neighbour it will sit next to is points[1], not
                    // points[^1].
                    anchor = points[1].At;
                    if (points.Count >= 3)
                        prevDir = points[1].At - points[2].At;
                }
                // Loop completion only applies to a wall this session started. A saved closed wall
                // is already a loop; dragging either of its points past the first segment must never
                // invent a newly drawn seam.
                if (!decorWall.MoveStartedLoop && points.Count >= 4)
                {
                    if (index == points.Count - 1)
                    {
                        loopCandidate = true;
                        loop = points[0].At;
                    }
                    else if (index == 0)
                    {
                        loopCandidate = true;
                        loop = points[^1].At;
                    }
                }
            }
            else if (points.Count > 0)
            {
                anchor = points[^1].At;
                if (points.Count >= 2)
                    prevDir = points[^1].At - points[^2].At;
                if (points.Count >= 3 && !decorWall.Loop)
                {
                    loopCandidate = true;
                    loop = points[0].At;
                }
            }
            // Joining an existing wall's end is only a dead end while this draft is drawn from a
            // free tip. Loop completion and split-endpoint drags still need normal angle, parallel,
            // cross and other-wall grips.
            var withinExisting = !movingIndex.HasValue
                ? !decorWall.Loop
                : !decorWall.MoveStartedLoop && (movingIndex.Value == 0 || movingIndex.Value == points.Count - 1);
            // The value 15 is passed only with Shift held on the mouse layout, and null otherwise.
            return WallDraft.SnapPoint(candidate, anchor, prevDir, loop, loopCandidate, DecorWallOtherSegments(), TouchLayout, !TouchLayout && KeyInput.Shift ? 15 : null, withinExisting);
        }

        void ApplyDecorWallSnapFeedback(WallDraft.SnapResult snap, Vector2? anchor, Vector2? prevDir, bool onGround = false)
        {
            // Only one guide kind is set per snap: loop glow, T-join marker, or an angle or
            // parallel guide labelled in whole degrees.
            if (snap.Kind == WallDraft.SnapKind.Loop)
                DecorWallLoopGlow = true;
            else if (snap.Kind == WallDraft.SnapKind.TJoin)
                DecorWallTJoin = (snap.TJoinAt, snap.TJoinAlong, snap.TJoinTop);
            else if (snap.Kind is WallDraft.SnapKind.Angle or WallDraft.SnapKind.Parallel)
                DecorWallSnapGuide = (snap.GuideFrom, snap.GuideTo, snap.Kind == WallDraft.SnapKind.Parallel ? "Parallel" : $"{Mathf.RoundToInt(snap.AngleDegrees.GetValueOrDefault())}°", snap.ParallelFrom, snap.ParallelTo, snap.ParallelTop, onGround);
            // The length readout sits at the segment midpoint and is shown only when the snapped
            // point is at least `OrchidRoundRadius` from the anchor.
            if (anchor is { } from && (snap.Point - from).magnitude >= OrchidRoundRadius)
                DecorWallSegmentReadout = ((from + snap.Point) * .5f, WallDraft.FormatSegmentReadout(from, snap.Point, prevDir, snap));
        }

        void RefreshExistingDecorWallTJoin()
        {
            var points = decorWall.Points;
            // A loop has no free end, and a single point has no segment, so neither can meet
            // another wall.
            if (decorWall.Loop || points.Count < 2)
                return;
            var others = DecorWallOtherSegments();
            if (others.Count == 0)
                return;
            // The tail segment is checked first, toward the last point, with a 0.08 tolerance. The
            // start end is tried only if the tail finds no join.
            if (WallDraft.FindTJoin(points[^2].At, points[^1].At, others, .08f) is { } moving)
            {
                DecorWallTJoin = moving;
                return;
            }
            if (WallDraft.FindTJoin(points[1].At, points[0].At, others, .08f) is { } start)
                DecorWallTJoin = start;
        }
    }
}
