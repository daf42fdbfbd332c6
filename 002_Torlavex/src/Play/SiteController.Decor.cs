/*
 * Works out where the decoration currently held by the player would be placed from the pointer ray
 * or ground point, and records the result in DecorGhost together with the refusal reason, which is
 * null when placement is allowed. The ray is tested against the ground, raised tops and holders,
 * and the nearest of these becomes the surface. A surface is turned into a cell and a centimetre
 * offset inside it, plus an optional floor or holder height. AimDecor first clears the snap and
 * aim fields and keeps the previous snap. It then tries, in order, a form under the ray, the plant
 * mode, the tree mode (bark or wall) and plain standing placement, and updates the view's preview
 * ghost to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Vegetation;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        private DecorSurface? DecorSurfaceHit(
            Ray ray, ICollection<(string id, long cell)> skip)
        {
            // The ground distance, or DecorRayMeters when the ground is missed, limits how far the
            // other surfaces are searched.
            var ground = GroundHit(ray);
            var end = ground?.dist ?? DecorRayMeters;
            DecorSurface? best = null;
            if (ground is { } onGround)
                best = new DecorSurface(onGround.point, null, null);
            // With decor surfaces switched off only the ground point can come back, and that may
            // be null.
            if (DecorSurfacesOff)
                return best;
            if (Site?.DecorTopsTable is { } struckTops
                && TopUnder(struckTops, ray, end) is { } struck)
            {
                // Striking a top shortens the search, so a holder must be nearer than the top to
                // replace it; the struck height goes in the floor slot.
                end = struck.meters;
                best = new DecorSurface(struck.point, struck.bossCm, null);
            }
            // The nearer of a holder and a top wins: the holder is looked for
            // only up to where the top was struck.
            if (View?.Decor?.HolderUnder(
                    ray, end, skip) is { } heldUnder)
            {
                best = new DecorSurface(heldUnder.point, null,
                    (heldUnder.holder, heldUnder.cell));
            }
            return best;
        }

        // Walks the ray downward in short steps and returns the first raised
        // top it passes through, checked at both ends of each step.
        private static (float meters, Vector2 point, long bossCm)? TopUnder(
            Decor.Tops tops, Ray ray, float end)
        {
            // Converts metres to whole centimetres, rounding to nearest; for example 1.234 m gives
            // 123.
            long Cm(float meters) => (long)Math.Round((double)(meters * 100f));

            float fall = -ray.direction.y;
            // A ray that is level or rising cannot come down onto a top.
            if (fall < 0.001f)
                return null;
            // Starts at the distance where the ray has fallen to the highest top height, clamped
            // to zero. Example: origin y = 10 m, fall 0.5, HighestCm 200 gives (10 - 2) / 0.5 = 16
            // m.
            float from = Mathf.Max(0f, (ray.origin.y - tops.HighestCm / 100f) / fall);
            float across = new Vector2(ray.direction.x, ray.direction.z).magnitude;
            // Each step moves 0.1 m horizontally, so with across 0.866 a step is about 0.115 m of
            // ray. A nearly vertical ray is checked in one step over the whole remaining range.
            float step = across > 0.001f ? DecorTopStepMeters / across : end - from;
            while (from < end)
            {
                float to = Mathf.Min(from + step, end);
                (float meters, Vector2 point, long bossCm)? hit = null;
                // Samples the top heights under both ends of the step, so a top that starts or
                // stops within the step is still found.
                for (int side = 0; side < 2; side++)
                {
                    var (sideX, sideZ) = Torlavex.World.SiteFrame.FromUnity(
                        ray.GetPoint(side == 0 ? from : to));
                    var heights = tops.At(Cm(sideX), Cm(sideZ));
                    for (int n = 0; n < heights.Count; n++)
                    {
                        long topCm = heights[n];
                        // Distance along the ray at which it reaches this top's height. With
                        // origin y = 10 m, fall 0.5 and a 150 cm top, this is 17 m, and it is kept
                        // only if it lies inside the current step.
                        float at = (ray.origin.y - topCm / 100f) / fall;
                        if (at < from || at > to)
                            continue;
                        // Of the crossings inside the step, the nearest one wins.
                        if (hit.HasValue && at >= hit.Value.meters)
                            continue;
                        var (pointX, pointZ) = Torlavex.World.SiteFrame.FromUnity(ray.GetPoint(at));
                        // The top must also exist under the crossing point itself; a height seen
                        // only at a step end is not enough.
                        if (tops.At(Cm(pointX), Cm(pointZ)).Contains(topCm))
                            hit = (at, new Vector2(pointX, pointZ), topCm);
                    }
                }
                // The first step that has a hit returns it; later steps are only reached when this
                // one is empty.
                if (hit.HasValue)
                    return hit;
                from = to;
            }
            return null;
        }

        private (Torlavex.World.SiteData.Cell cell, long xCm, long yCm, long? floorCm, long? holderCm)?
            DecorSpotOf(DecorSurface surface, int footCm)
        {
            // For a holder surface, the tuple's first item keys the cell lookup and its second
            // item is returned as the holder height. The spot is fitted onto the holder's record
            // using an offset in centimetres from the cell's origin.
            if (surface.Holder is { } holder)
            {
                // Null when the holder's cell or its decor record can no longer be found.
                if (!Site.CellsByIndex.TryGetValue(holder.Item1, out var holderCell))
                    return null;
                var record = DecorRecord(holder);
                if (record == null)
                    return null;
                var (onX, onY) = Decor.SnapOntoHolder(record,
                    (surface.Point.x - holderCell.x) * 100d,
                    (surface.Point.y - holderCell.z) * 100d, footCm);
                return (holderCell, onX, onY, null, holder.Item2);
            }
            // For ground or a top, the cell is found by position and the point is turned into a
            // spot in that hex.
            var cell = locator.Find(surface.Point.x, surface.Point.y);
            if (cell == null)
                return null;
            var (spotX, spotY) = DecorSpotInHex(cell, surface.Point);
            long? floor = null;
            // Only a top surface carries a floor, and it is resolved again to the nearest floor at
            // the computed spot.
            if (surface.Floor is { } floorTop)
                floor = Decor.NearestFloor(Site.DecorTopsTable, cell, spotX, spotY, floorTop);
            return (cell, spotX, spotY, floor, null);
        }

        private Vector2? DecorMovePointer(Ray? ray, Vector2? ground)
        {
            // Skips the current selection, so moving items cannot land on themselves; without a
            // ray or a hit it falls back to the ground point.
            if (ray is { } aim && DecorSurfaceHit(aim, decorSelection) is { } surface)
                return surface.Point;
            return ground;
        }

        private void AimDecor(Vector2? ground, Ray? ray)
        {
            // The previous snap is kept for DecorSnapAt before all aim state is cleared, so every
            // early return leaves no stale snap or tree aim.
            var lastSnap = decorSnap;
            decorSnap = null;
            decorSnapSpot = null;
            decorAimUp = null;
            decorAimOut = 0;
            decorAimYawFine = 0;
            decorEndsShown = false;
            if (DecorItem == null)
            {
                DecorGhost = null;
                View?.Decor?.HideGhost();
                return;
            }
            var world = World;
            var ruleTime = FallenTrees.RuleTime(world);
            // A form found under the ray takes priority over every other mode.
            if (ray is { } formRay
                && DecorFormUnder(DecorItem, formRay, null, DecorYaw, decorTreeTurn) is { } form)
            {
                AimDecorForm(form, world, ruleTime);
                return;
            }

            if (DecorPlantChosen)
            {
                var plantCell = ground is { } plantGround
                    ? locator.Find(plantGround.x, plantGround.y)
                    : null;
                if (plantCell == null)
                    DecorGhost = null;
                else
                    DecorGhost = (plantCell, 0L, 0L, null, 0, DecorPotMissing,
                        null, null, null, null, null);
                View?.Decor?.HideGhost();
                return;
            }

            if (DecorOnTree)
            {
                var groundCell = ground is { } treeGround
                    ? locator.Find(treeGround.x, treeGround.y)
                    : null;
                var treeHit = ray is { } treeRay ? TreeUnder(treeRay) : null;
                // The wall is tried only when no tree is under the ray. Its fourth item goes into
                // the floor slot of the action, the ghost and the pose.
                if (!treeHit.HasValue && ray is { } wallRay
                    && WallSpotUnder(wallRay) is { } wall)
                {
                    decorAimUp = null;
                    decorAimOut = 0;
                    decorAimYawFine = 0;
                    var wallRefusal = DecorRefusal(wall.Item1,
                        DecorAction(wall.Item1, wall.Item2, wall.Item3, null, DecorYaw,
                            wall.Item4, null, null, null, null),
                        world, ruleTime, WorldCells.Hex(world, wall.Item1.index) as JObject,
                        null, false, false);
                    DecorGhost = (wall.Item1, wall.Item2, wall.Item3, null, DecorYaw, wallRefusal,
                        wall.Item4, null, null, null, null);
                    var wallView = View?.Decor;
                    if (wallView != null)
                    {
                        var (wallAt, wallTurn) = wallView.StandPose(DecorItem, wall.Item1.index,
                            wall.Item1.x + wall.Item2 / 100f, wall.Item1.z + wall.Item3 / 100f,
                            DecorYaw, wall.Item4, null, 0);
                        wallView.SetGhost(DecorItem, DecorPalette, wallAt, wallTurn,
                            wallRefusal == null, DecorGhostLightColors(), DecorLightTesting,
                            true, DecorVariant, DecorSpecies);
                        wallView.ClearGhostRoots();
                    }
                    return;
                }

                // A tree struck by the ray wins; otherwise the nearest tree to the ground point is
                // used, which needs a ground cell.
                var tree = treeHit
                    ?? (groundCell == null ? null : NearestTree(groundCell, ground.Value));
                if (!tree.HasValue)
                {
                    if (groundCell == null)
                        DecorGhost = null;
                    else
                        DecorGhost = (groundCell, 0L, 0L, null, 0, "decor-tree-missing",
                            null, null, null, null, null);
                    View?.Decor?.HideGhost();
                    return;
                }
                var (treeCell, treeId, treeBase, treeExtent) = tree.Value;

                int? aimedYaw = null;
                decorAimUp = null;
                decorAimOut = 0;
                decorAimYawFine = 0;
                bool barkHit = false;
                float barkUp = 0f;
                BarkSurface bark = default;
                int aimOut = 0;
                int yawFine = 0;
                if (ray is { } barkRay && View != null && View.BarkSurfaceOf(treeId, out bark))
                {
                    // A bark hit gives a yaw, a height up the trunk and an outward offset. The
                    // player's decorTreeTurn is added to the yaw.
                    barkHit = bark.Hit(barkRay, DecorRayMeters,
                        out var barkYaw, out barkUp, out var barkOut);
                    // The height is first clamped with a default band and then clamped again below
                    // with the real band for this tree and item.
                    decorAimUp = EpiphyteUpCm(barkHit, barkUp, new OrchidBand(1, 244, null, null));
                    if (barkHit)
                        aimedYaw = Degrees(Mathf.RoundToInt(barkYaw) + decorTreeTurn);
                    // Fine bark places on rings. When the player has turned the item, the turned
                    // bark position replaces the raw one if Turn succeeds.
                    if (barkHit && bark.Fine)
                    {
                        var ring = RingPlace(barkYaw, barkOut);
                        if (decorTreeTurn != 0
                            && bark.Turn(barkYaw, barkUp, barkOut, decorTreeTurn,
                                out var turnedYaw, out var turnedOut))
                        {
                            ring = RingPlace(turnedYaw, turnedOut);
                        }
                        aimedYaw = ring.Item1;
                        yawFine = ring.Item2;
                        aimOut = ring.Item3;
                    }
                }

                // Without a bark hit the yaw comes from the tree's facing at its base.
                int yaw = aimedYaw ?? Degrees(DecorTreeFacing(treeBase));
                int upCm = Mathf.RoundToInt(barkUp * 100f);
                var band = OrchidBandAt(treeId, treeBase, yaw, DecorItem, DecorVariant,
                    null, upCm, aimOut, yawFine);
                if (decorAimUp.HasValue)
                    decorAimUp = EpiphyteUpCm(barkHit, barkUp, band);
                if (aimOut > 0 && decorAimUp is { } alongUp)
                    (yaw, yawFine, aimOut) = OrchidAlong(bark, yaw, yawFine, upCm, aimOut, alongUp);
                // The aimed values are kept so the code can tell whether free placement moved the
                // item.
                int aimedFine = yawFine;
                int aimedOut = aimOut;

                int placedYaw;
                // Free placement is used only with an aimed yaw and a known height; otherwise the
                // tree yaw rule is used and the fine yaw is dropped.
                if (aimedYaw.HasValue && decorAimUp is { } freeUp)
                {
                    (placedYaw, yawFine, aimOut) = OrchidPlaceFree(treeCell, treeId, treeBase,
                        null, freeUp, yaw, yawFine, aimOut);
                }
                else
                {
                    placedYaw = DecorTreeYawAt(treeCell, treeId, treeBase, null,
                        decorAimUp, aimedYaw, null);
                    yawFine = 0;
                }

                bool crowded = false;
                // Only if placement moved the item is the band rebuilt and the height settled,
                // which can report crowding.
                if (Degrees(placedYaw) != yaw || yawFine != aimedFine || aimOut != aimedOut)
                {
                    band = OrchidBandAt(treeId, treeBase, placedYaw, DecorItem, DecorVariant,
                        null, decorAimUp, aimOut, yawFine);
                    if (decorAimUp is { } settleUp)
                    {
                        var settled = OrchidSettle(treeCell, treeId, treeBase, null,
                            placedYaw, settleUp, band, aimOut, yawFine);
                        decorAimUp = settled.Item1;
                        crowded = settled.Item2;
                        if (aimOut > 0)
                            (placedYaw, yawFine, aimOut) = OrchidAlong(bark, placedYaw, yawFine,
                                settleUp, aimOut, settled.Item1);
                    }
                }

                // Outward offset counts only with a height, and fine yaw only with an outward
                // offset.
                decorAimOut = decorAimUp.HasValue ? aimOut : 0;
                decorAimYawFine = decorAimOut > 0 ? yawFine : 0;
                var treeRefusal = DecorRefusal(treeCell,
                    DecorAction(treeCell, 0L, 0L, treeId, placedYaw, null, null, null, null, null),
                    world, ruleTime, WorldCells.Hex(world, treeCell.index) as JObject,
                    null, false, false);
                // General refusals come first, then an empty band, then crowding; the first reason
                // found is kept.
                if (treeRefusal == null && band.Empty)
                    treeRefusal = OrchidNoRoomFor(band);
                if (treeRefusal == null && crowded)
                    treeRefusal = OrchidCrowded;
                // Tree ghosts sit at the cell's origin and carry the tree id and the placed yaw.
                DecorGhost = (treeCell, 0L, 0L, treeId, placedYaw, treeRefusal,
                    null, null, null, null, null);
                var treeView = View?.Decor;
                if (treeView != null)
                {
                    var (ghostAt, ghostTurn) = treeView.EpiphytePose(DecorItem, treeId, treeBase,
                        treeExtent, placedYaw, decorAimUp, DecorVariant, true,
                        decorAimOut, decorAimYawFine);
                    treeView.SetGhost(DecorItem, DecorPalette, ghostAt, ghostTurn,
                        treeRefusal == null, DecorGhostLightColors(), DecorLightTesting,
                        false, DecorVariant, DecorSpecies);
                    treeView.SetGhostRoots(DecorItem, treeId, treeBase, treeExtent, placedYaw,
                        decorAimUp, decorAimOut, decorAimYawFine);
                }
                return;
            }

            // With a ray the nearest surface is used, with no selection skipped; without one the
            // flat ground point stands in as the surface.
            DecorSurface? surface = ray is { } surfaceRay
                ? DecorSurfaceHit(surfaceRay, null)
                : ground is { } flat ? new DecorSurface(flat, null, null) : (DecorSurface?)null;
            var spot = surface.HasValue
                ? DecorSpotOf(surface.Value, DecorFootCm(DecorItem))
                : null;
            if (!spot.HasValue)
            {
                DecorGhost = null;
                View?.Decor?.HideGhost();
                return;
            }
            var (spotCell, xCm, yCm, floorCm, holderCm) = spot.Value;
            int standYaw = DecorYaw;
            // Snapping is only tried on plain ground, not on a floor or holder. It may replace the
            // cell, the offset and the yaw.
            if (!floorCm.HasValue && !holderCm.HasValue)
            {
                Vector3? groundPoint = null;
                if (ray is { } snapRay && GroundHit(snapRay) is { } snapGround)
                    groundPoint = snapGround.point;
                if (DecorSnapAt(DecorItem, spotCell, xCm, yCm, DecorYaw, surface.Value.Point,
                        groundPoint, null, lastSnap) is { } snapped)
                {
                    (spotCell, xCm, yCm, standYaw) = snapped;
                }
            }
            // The verdict uses the snapped cell, offset and yaw, so the ghost and the refusal
            // always agree.
            var refusal = DecorRefusal(spotCell,
                DecorAction(spotCell, xCm, yCm, null, standYaw, floorCm, holderCm, null, null, null),
                world, ruleTime, WorldCells.Hex(world, spotCell.index) as JObject,
                null, false, false);
            DecorGhost = (spotCell, xCm, yCm, null, standYaw, refusal,
                floorCm, holderCm, null, null, null);
            // Turns the cell position plus the centimetre offset into metres; for example x 4 and
            // xCm 250 give 6.5.
            float x = spotCell.x + xCm / 100f;
            float z = spotCell.z + yCm / 100f;
            var standView = View?.Decor;
            if (standView != null)
            {
                var (standAt, standTurn) = standView.StandPose(DecorItem, spotCell.index, x, z,
                    standYaw, floorCm, holderCm, 0);
                standView.SetGhost(DecorItem, DecorPalette, standAt, standTurn,
                    refusal == null, DecorGhostLightColors(), DecorLightTesting,
                    floorCm.HasValue || holderCm.HasValue, DecorVariant, DecorSpecies);
            }
        }
    }
}
