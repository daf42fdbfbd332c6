/*
 * Turns the current decor selection and a drag into planned move steps, one per selected item.
 * Each step records where the item would be drawn, plus either an edit action for the cell it
 * already sits in or a place action for another cell. PlanDecorSteps sorts the selection by
 * StackDepth and DragLead, then sends each item down one of four branches: form, wall, tree bark,
 * or ground/holder. When several items move together, accepted results are written into a scratch
 * map of cell records that hexOf passes to PlannedHex, so later items are checked against the
 * earlier ones. Only the first refusal across all items is kept in DecorMoveRefusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Vegetation;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        /// <summary>
        /// Rebuilds decorMovePlan from scratch for a drag to target by delta (site X/Z in metres),
        /// leaving the first refusal in DecorMoveRefusal. A step is added for every selected item
        /// that has a start, a record and a known cell, even when its move is refused, so the
        /// preview can still draw it.
        /// </summary>
        /// <summary>
        /// The hex record a move plan reads and writes: the world's own for a single item; with
        /// several items, a copy kept in @scratch so each item sees the changes of those before it.
        /// </summary>
        static JObject PlannedHex(JObject world, Dictionary<string, JObject> scratch, bool several, string index)
        {
            if (!several) return WorldCells.Hex(world, index) as JObject;
            if (!scratch.TryGetValue(index, out var hex))
                scratch[index] = hex = (WorldCells.Hex(world, index) as JObject)?.DeepClone() as JObject ?? new JObject();
            return hex;
        }

        /// <summary>
        /// Where a placed item stands now, in the site frame: its record's offset (cm) from its
        /// hex, else the foot the view draws it at; null when neither is known.
        /// </summary>
        Vector2? DecorStart((string cell, long n) key)
        {
            var record = DecorRecord(key);
            if (record == null || !Site.CellsByIndex.TryGetValue(key.cell, out var cell)) return null;
            if (Decor.IsInt(record["x"], out long x) && Decor.IsInt(record["z"], out long z))
                return new Vector2(cell.x + x / 100f, cell.z + z / 100f);
            if (View?.Decor?.FootOf(key.cell, key.n) is { } foot)
            {
                var (fx, fz) = SiteFrame.FromUnity(foot);
                return new Vector2(fx, fz);
            }
            return null;
        }

        /// <summary>How many holders an item rests on in its hex (0 on the ground), following "on" up to the stack limit.</summary>
        int StackDepth((string cell, long n) key)
        {
            int depth = 0;
            var record = DecorRecord(key);
            while (record != null && Decor.IsInt(record["on"], out long on) && depth < 64)
            {
                depth++;
                record = DecorRecord((key.cell, on));
            }
            return depth;
        }

        /// <summary>How far ahead along the drag an item starts, so the leading items move first.</summary>
        static float DragLead(Vector2 start, Vector2 delta) => delta.sqrMagnitude > 0f ? Vector2.Dot(start, delta.normalized) : 0f;

        private void PlanDecorSteps(Vector2 target, Vector2 delta)
        {
            decorMovePlan.Clear();
            DecorMoveRefusal = null;
            // The previous snap is kept before decorSnap is cleared and is handed to DecorSnapAt
            // further down.
            var lastSnap = decorSnap;
            decorSnap = null;
            decorSnapSpot = null;
            decorEndsShown = false;
            var world = World;
            // One rule time serves every edit, removal and placement check in this pass, so all
            // items are judged at the same moment.
            long now = FallenTrees.RuleTime(world);
            var several = decorSelection.Count > 1;
            // Holds cell records already changed by earlier items in a multi-item move, keyed by
            // ordinal cell index; it is only written to when several is true.
            var scratch = new Dictionary<string, JObject>(StringComparer.Ordinal);
            Func<string, JObject> hexOf = index => PlannedHex(world, scratch, several, index);

            // Items without a start position are dropped. The rest are ordered by ascending
            // StackDepth, then by DragLead against the drag direction, largest first.
            var entries = decorSelection
                .Select(key => (key, start: DecorStart(key)))
                .Where(entry => entry.start.HasValue)
                .OrderBy(entry => StackDepth(entry.key))
                .ThenByDescending(entry => DragLead(entry.start.Value, delta))
                .ToList();

            // Ground steps are registered here by their original key so that an item whose "on"
            // names a holder in the same cell can find the holder's step. Only entries planned
            // earlier are present when a lookup happens.
            var steps = new Dictionary<(string, long), DecorMoveStep>();
            foreach (var (key, start) in entries)
            {
                var record = DecorRecord(key);
                // A missing record or unknown source cell skips the item entirely, so no step is
                // planned for it.
                if (record == null || !Site.CellsByIndex.TryGetValue(key.Item1, out var fromCell))
                    continue;

                // A missing yaw makes the int? sum null, so the turn is lost and the yaw becomes
                // Degrees(0). With yaw 350 and turn 20 the raw sum is 370, which Degrees then
                // normalises.
                var yaw = Degrees(((int?)record["yaw"] + decorMoveTurn).GetValueOrDefault());
                var step = new DecorMoveStep { From = key, Yaw = yaw };
                // The step joins the plan before any check and starts at its current position, so
                // a refused item still shows where it was.
                decorMovePlan.Add(step);
                step.X = start.Value.x;
                step.Z = start.Value.y;

                // The form branch applies only to a single item aimed with a ray, and PlanFormStep
                // decides everything for it.
                if (!several && decorMoveRay is Ray formRay
                    && DecorFormUnder((string)record["item"], formRay, key, yaw, decorMoveTurn) is DecorForm form)
                {
                    // Once a refusal is recorded, later items in this branch skip PlanFormStep and
                    // keep their start position.
                    if (DecorMoveRefusal == null)
                        DecorMoveRefusal = PlanFormStep(step, key, record, form, world, now, hexOf, scratch);
                    continue;
                }

                // An x field marks a record that already has a ground or wall spot rather than a
                // tree spot.
                var hadSpot = record["x"] != null;
                // The catalogue lookup runs first, so item is set (or null when unknown) before
                // every later use, including the tree test further down.
                if (Decor.Catalog.TryGetValue((string)record["item"] ?? "", out var item) && item.OnTree && !several
                    && decorMoveRay is Ray treeRay && !TreeUnder(treeRay).HasValue)
                {
                    var wall = WallSpotUnder(treeRay);
                    if (wall.HasValue)
                    {
                        var wallSpot = wall.Value;
                        // Wall offsets are in centimetres from the cell origin. For a cell at x 12
                        // with an offset of 250, the step is drawn at 14.5.
                        step.X = wallSpot.Item1.x + wallSpot.Item2 / 100f;
                        step.Z = wallSpot.Item1.z + wallSpot.Item3 / 100f;
                        step.Floor = wallSpot.Item4;
                        var where = new JObject
                        {
                            ["x"] = wallSpot.Item2,
                            ["z"] = wallSpot.Item3,
                            ["floor"] = wallSpot.Item4,
                            ["yaw"] = yaw,
                        };
                        // The flag lets PlanPlaceOrEdit treat the move as an edit only when the
                        // record already has an x and is not on a tree.
                        if (DecorMoveRefusal == null)
                            DecorMoveRefusal = PlanPlaceOrEdit(step, key, record, wallSpot.Item1, where,
                                hadSpot && !Decor.OnTree(record), world, now, hexOf, scratch);
                        continue;
                    }
                }

                string refusal;
                if (item != null && item.OnTree)
                {
                    // Falls back to the item's own cell when the locator finds nothing under the
                    // target. A single aimed item prefers the tree under the ray, and everything
                    // else takes the nearest tree.
                    var near = locator.Find(target.x, target.y) ?? fromCell;
                    var tree = (!several && decorMoveRay is Ray barkRay ? TreeUnder(barkRay) : null) ?? NearestTree(near, target);
                    if (!tree.HasValue)
                    {
                        // With no tree, the step is drawn loose at the target with no foot, and
                        // the tree-missing refusal is recorded if none came first.
                        step.Foot = null;
                        step.X = target.x;
                        step.Z = target.y;
                        if (DecorMoveRefusal == null)
                            DecorMoveRefusal = "decor-tree-missing";
                        continue;
                    }

                    var (treeCell, treeId, foot, height) = tree.Value;
                    int? barkYaw = null;
                    step.Up = null;
                    var onBark = false;
                    var barkUp = 0f;
                    int outCm = 0, yawFine = 0;
                    var bark = default(BarkSurface);
                    // Bark data is only consulted for a single item aimed with a ray, and only
                    // when the view can supply a surface for this tree.
                    if (!several && decorMoveRay is Ray hitRay && View != null && View.BarkSurfaceOf(treeId, out bark))
                    {
                        onBark = bark.Hit(hitRay, DecorRayMeters, out var around, out barkUp, out var outward);
                        // Up is only non-null when a bark surface was found. It is first computed
                        // against a fixed band and then recomputed once the real band is known.
                        step.Up = EpiphyteUpCm(onBark, barkUp, new OrchidBand(1, 244, null, null));
                        if (onBark)
                            barkYaw = Degrees(Mathf.RoundToInt(around) + decorMoveTurn);
                        if (onBark && bark.Fine)
                        {
                            // On fine bark the ring position supplies yaw, fine yaw and out
                            // distance. A non-zero turn re-aims along the bark before the ring is
                            // read again.
                            var ring = RingPlace(around, outward);
                            if (decorMoveTurn != 0 && bark.Turn(around, barkUp, outward, decorMoveTurn, out var turnedAround, out var turnedOut))
                                ring = RingPlace(turnedAround, turnedOut);
                            barkYaw = ring.Item1;
                            yawFine = ring.Item2;
                            outCm = ring.Item3;
                        }
                    }

                    // The item's own n is passed to the tree placement helpers only when the tree
                    // stands in the item's current cell.
                    long? keepN = treeCell.index == key.Item1 ? key.Item2 : (long?)null;
                    var itemId = (string)record["item"];
                    var variant = Decor.IsInt(record["variant"], out var variantValue) ? (int)variantValue : 0;
                    // Bark aim wins. Otherwise the yaw faces the tree from the foot, with the
                    // player's turn added.
                    var aimYaw = barkYaw ?? Degrees(DecorTreeFacing(foot) + decorMoveTurn);
                    var upCm = Mathf.RoundToInt(barkUp * 100f);
                    var band = step.Up.HasValue
                        ? OrchidBandAt(treeId, foot, aimYaw, itemId, variant, null, upCm, outCm, yawFine)
                        : default(OrchidBand);
                    if (step.Up.HasValue)
                        step.Up = EpiphyteUpCm(onBark, barkUp, band);
                    if (outCm > 0 && step.Up is int alongUp)
                        (aimYaw, yawFine, outCm) = OrchidAlong(bark, aimYaw, yawFine, upCm, outCm, alongUp);

                    // These aimed values are kept so the code can tell afterwards whether free
                    // placement moved the item away from where it was aimed.
                    var aimedFine = yawFine;
                    var aimedOut = outCm;
                    // With both bark aim and height, OrchidPlaceFree may shift yaw, fine yaw and
                    // out. Otherwise only the yaw is chosen and fine yaw is cleared.
                    if (barkYaw.HasValue && step.Up.HasValue)
                    {
                        (yaw, yawFine, outCm) = OrchidPlaceFree(treeCell, treeId, foot, keepN, step.Up.Value, aimYaw, yawFine, outCm);
                    }
                    else
                    {
                        yaw = barkYaw.HasValue
                            ? DecorTreeYawAt(treeCell, treeId, foot, keepN, step.Up, barkYaw, null)
                            : Degrees(DecorTreeYawAt(treeCell, treeId, foot, keepN, step.Up, null, null) + decorMoveTurn);
                        yawFine = 0;
                    }
                    step.Yaw = yaw;

                    var crowded = false;
                    // A shift means the item lands somewhere other than where it was aimed, so the
                    // band must be read again at the new yaw and the height settled against
                    // neighbours.
                    var shifted = yaw != aimYaw || yawFine != aimedFine || outCm != aimedOut;
                    if (!step.Up.HasValue || shifted)
                        band = OrchidBandAt(treeId, foot, yaw, itemId, variant, null, step.Up, outCm, yawFine);
                    // OrchidSettle returns the settled height and whether the band was full.
                    // Fullness becomes the crowded refusal, which is only checked after the edit
                    // or place check passes.
                    if (step.Up is int settledUp && shifted)
                    {
                        var (settled, full) = OrchidSettle(treeCell, treeId, foot, keepN, yaw, settledUp, band, outCm, yawFine);
                        step.Up = settled;
                        crowded = full;
                        if (outCm > 0)
                            (yaw, yawFine, outCm) = OrchidAlong(bark, yaw, yawFine, settledUp, outCm, settled);
                        step.Yaw = yaw;
                    }
                    // Fine yaw has no meaning without an out distance, so it is zeroed when out is
                    // zero or negative.
                    if (outCm <= 0)
                        yawFine = 0;
                    step.Out = outCm;
                    step.YawFine = yawFine;
                    step.Foot = foot;
                    step.Tree = treeId;
                    step.Height = height;

                    // Staying on a tree in the same cell is an edit of the existing record.
                    // Anything else becomes a fresh placement in the tree's cell.
                    if (treeCell.index == key.Item1 && Decor.OnTree(record))
                    {
                        step.Edit = DecorEditAction(key);
                        step.Edit["tree"] = treeId;
                        step.Edit["yaw"] = yaw;
                        if (step.Up.HasValue && outCm > 0 && yawFine != 0)
                            step.Edit["yawFine"] = yawFine;
                        // Without a new height, a record moved to a different tree keeps its old
                        // height clamped into the new band, and the field is written only if
                        // clamping changed it.
                        if (step.Up is int editUp)
                            step.Edit["up"] = editUp;
                        else if ((string)record["tree"] != treeId && Decor.IsInt(record["up"], out var oldUp)
                                 && band.Take((int)oldUp).Item1 != oldUp)
                            step.Edit["up"] = band.Take((int)oldUp).Item1;
                        if (step.Up.HasValue && outCm > 0)
                            step.Edit["out"] = outCm;
                        refusal = DecorEditCheck(treeCell, step.Edit, world, now, hexOf(treeCell.index), scratch);
                        if (several && refusal == null)
                            scratch[treeCell.index] = Decor.EditHex(hexOf(treeCell.index), step.Edit, now, Site?.siteId, Decor.Lives(world, treeCell.index));
                    }
                    else
                    {
                        step.ToCell = treeCell.index;
                        // When the item moves within its own cell, it is first removed from that
                        // cell's record, so the next n and the refusal check do not count it
                        // twice.
                        var hex = treeCell.index == key.Item1
                            ? Decor.RemoveHex(hexOf(key.Item1), key.Item2, now, Site?.siteId, Decor.Lives(world, key.Item1))
                            : hexOf(treeCell.index);
                        // A cell record with no decor next counter yields 1 as the new n.
                        step.NewN = Decor.IsInt(hex?["decor"]?["next"], out var next) ? next : 1L;
                        step.Place = new JObject
                        {
                            ["type"] = "decor.place",
                            ["cell"] = treeCell.index,
                            ["item"] = record["item"],
                            ["palette"] = record["palette"],
                            ["tree"] = treeId,
                            ["yaw"] = yaw,
                        };
                        if (step.Up.HasValue && outCm > 0 && yawFine != 0)
                            step.Place["yawFine"] = yawFine;
                        KeepVariantAndSpecies(step.Place, record);
                        // The stored height is clamped into the band, using the planned height
                        // first and the record's old height when there is none.
                        if ((step.Up ?? (int?)record["up"]) is int placeUp)
                            step.Place["up"] = band.Take(placeUp).Item1;
                        if (step.Up.HasValue && outCm > 0)
                            step.Place["out"] = outCm;
                        // PlanReturns, the refusal check and PlanSpend run in that order, and
                        // spending is planned only for a placement that was accepted.
                        PlanReturns(world, hexOf(key.Item1), key, now);
                        refusal = DecorRefusal(treeCell, step.Place, world, now, hex, scratch, true, false);
                        if (refusal == null)
                            PlanSpend(world, step.Place);
                        if (several && refusal == null)
                        {
                            scratch[key.Item1] = Decor.RemoveHex(hexOf(key.Item1), key.Item2, now, Site?.siteId, Decor.Lives(world, key.Item1));
                            scratch[treeCell.index] = Decor.PlaceHex(hex, step.Place, now, 3, Site?.siteId, Decor.Lives(world, treeCell.index), false);
                        }
                    }
                    // The band checks run only after the edit or place check passes, so an empty
                    // band or a crowded tree is reported only when nothing else refused first.
                    if (refusal == null && band.Empty)
                        refusal = OrchidNoRoomFor(band);
                    if (refusal == null && crowded)
                        refusal = OrchidCrowded;
                    if (DecorMoveRefusal == null)
                        DecorMoveRefusal = refusal;
                }
                else
                {
                    // Ground items keep their offset in the group. For example, a start of (3, 4)
                    // dragged by (1, -2) aims at (4, 2).
                    var moveTo = start.Value + delta;
                    step.X = moveTo.x;
                    step.Z = moveTo.y;
                    // The step is registered before it lands, and items stacked on it read its
                    // ToCell and NewN afterwards, once they are final.
                    steps[key] = step;
                    var footCm = DecorFootCm((string)record["item"]);

                    (SiteData.Cell, long, long, long?, long?)? spot = null;
                    // An item that rests on another selected item follows its holder, using the
                    // holder's planned cell and new n if the holder is being placed elsewhere.
                    if (record["on"] != null && steps.TryGetValue((key.Item1, (long)record["on"]), out var holder))
                    {
                        var holderCell = holder.ToCell ?? holder.From.Item1;
                        var holderN = holder.ToCell != null ? holder.NewN : holder.From.Item2;
                        if (Site.CellsByIndex.TryGetValue(holderCell, out var onCell))
                        {
                            var holding = Decor.Items(hexOf(holderCell)).FirstOrDefault(other => (long?)other["n"] == holderN);
                            if (holding != null)
                            {
                                // Offsets relative to the holder's cell are given in centimetres.
                                // With moveTo.x at 13.25 and a cell at x 12, the holder snap
                                // receives 125.
                                var (onX, onZ) = Decor.SnapOntoHolder(holding, (moveTo.x - onCell.x) * 100d, (moveTo.y - onCell.z) * 100d, footCm);
                                spot = (onCell, onX, onZ, (long?)null, (long?)holderN);
                                step.PreviewHolder = holder.From;
                            }
                        }
                    }

                    if (!spot.HasValue)
                    {
                        // The ray is shifted by this item's offset from the target, so each
                        // grouped item finds its own surface under where it would land.
                        var surface = decorMoveRay is Ray surfaceRay
                            ? DecorSurfaceHit(new Ray(surfaceRay.origin + SiteFrame.ToUnity(moveTo.x - target.x, 0f, moveTo.y - target.y), surfaceRay.direction), decorSelection)
                            : new DecorSurface(moveTo, null, null);
                        spot = surface.HasValue ? DecorSpotOf(surface.Value, footCm) : null;
                    }

                    // Nothing to land on leaves the step at its dragged position and records
                    // outside-play-area if nothing was refused first.
                    if (!spot.HasValue)
                    {
                        if (DecorMoveRefusal == null)
                            DecorMoveRefusal = "outside-play-area";
                        continue;
                    }

                    var landing = spot.Value;
                    var toCell = landing.Item1;
                    var toX = landing.Item2;
                    var toZ = landing.Item3;
                    var snapped = false;
                    // Snapping applies only to a single item that already had a spot and is
                    // landing on open ground, not on a floor or a holder.
                    if (!several && hadSpot && !landing.Item4.HasValue && !landing.Item5.HasValue)
                    {
                        Vector2? aimed = decorMoveRay is Ray snapRay ? GroundHit(snapRay)?.Item1 : null;
                        var snap = DecorSnapAt((string)record["item"], toCell, toX, toZ, yaw, target,
                            aimed.HasValue ? (Vector3?)(Vector3)aimed.Value : null, decorSelection, lastSnap);
                        if (snap.HasValue)
                        {
                            (toCell, toX, toZ, yaw) = snap.Value;
                            step.Yaw = yaw;
                            snapped = true;
                        }
                    }

                    // Landing offsets are in centimetres from the cell origin and are converted
                    // back to metres for drawing.
                    step.X = toCell.x + toX / 100f;
                    step.Z = toCell.z + toZ / 100f;
                    step.Floor = landing.Item4;
                    // An item that lands on a holder which is not itself being moved still gets a
                    // holder preview, taken from the landing.
                    if (landing.Item5 is long onN && !step.PreviewHolder.HasValue)
                        step.PreviewHolder = (toCell.index, onN);

                    if (toCell.index == key.Item1 && hadSpot)
                    {
                        step.Edit = DecorEditAction(key);
                        step.Edit["x"] = toX;
                        step.Edit["z"] = toZ;
                        if (landing.Item4 is long editFloor)
                            step.Edit["floor"] = editFloor;
                        if (landing.Item5 is long editOn)
                            step.Edit["on"] = editOn;
                        // Yaw is written into the edit only when it can have changed, either
                        // because the item was turned or because it snapped.
                        if (decorMoveTurn != 0 || snapped)
                            step.Edit["yaw"] = yaw;
                        refusal = DecorEditCheck(toCell, step.Edit, world, now, hexOf(toCell.index), scratch);
                        // An accepted edit in a multi-item move is written into scratch so that
                        // later items see the updated cell.
                        if (several && refusal == null)
                            scratch[toCell.index] = Decor.EditHex(hexOf(toCell.index), step.Edit, now, Site?.siteId, Decor.Lives(world, toCell.index));
                    }
                    else
                    {
                        step.ToCell = toCell.index;
                        // Same-cell moves of an item with no spot go through placement on a copy
                        // of the cell record with the old record removed.
                        var hex = toCell.index == key.Item1
                            ? Decor.RemoveHex(hexOf(key.Item1), key.Item2, now, Site?.siteId, Decor.Lives(world, key.Item1))
                            : hexOf(toCell.index);
                        step.NewN = Decor.IsInt(hex?["decor"]?["next"], out var next) ? next : 1L;
                        step.Place = new JObject
                        {
                            ["type"] = "decor.place",
                            ["cell"] = toCell.index,
                            ["item"] = record["item"],
                            ["palette"] = record["palette"],
                            ["x"] = toX,
                            ["z"] = toZ,
                            ["yaw"] = yaw,
                        };
                        KeepVariantAndSpecies(step.Place, record);
                        if (landing.Item4 is long placeFloor)
                            step.Place["floor"] = placeFloor;
                        if (landing.Item5 is long placeOn)
                            step.Place["on"] = placeOn;
                        // Light colours, tilt and camera fields are deep-cloned so the place
                        // action does not share JSON tokens with the source record.
                        if (record["lightColors"] != null)
                            step.Place["lightColors"] = record["lightColors"].DeepClone();
                        // A standing lift is carried over only to open ground; landing on a floor
                        // or a holder drops it.
                        if (Decor.IsInt(record["lift"], out var lift) && !landing.Item4.HasValue && !landing.Item5.HasValue)
                            step.Place["lift"] = Decor.StandingLiftCm((string)record["item"], (int)lift);
                        if (record["tilt"] != null)
                            step.Place["tilt"] = record["tilt"].DeepClone();
                        foreach (var cameraKey in Decor.CameraKeys)
                            if (record[cameraKey] != null)
                                step.Place[cameraKey] = record[cameraKey].DeepClone();

                        // Known items that are not flowers are handed to PlanMoveStep, which
                        // decides the rest. Flowers and unknown items continue below.
                        if (item != null && !item.IsFlower)
                        {
                            if (DecorMoveRefusal == null)
                                DecorMoveRefusal = PlanMoveStep(step, key, toCell, world, now, hexOf, scratch);
                            continue;
                        }

                        PlanReturns(world, hexOf(key.Item1), key, now);
                        refusal = DecorRefusal(toCell, step.Place, world, now, hex, scratch, true, false);
                        if (refusal == null)
                            PlanSpend(world, step.Place);
                        // In the same-cell case both writes target one index, and the second one
                        // wins. Because hex already had the item removed, that final entry holds
                        // both the removal and the placement.
                        if (several && refusal == null)
                        {
                            scratch[key.Item1] = Decor.RemoveHex(hexOf(key.Item1), key.Item2, now, Site?.siteId, Decor.Lives(world, key.Item1));
                            scratch[toCell.index] = Decor.PlaceHex(hex, step.Place, now, 3, Site?.siteId, Decor.Lives(world, toCell.index), false);
                        }
                    }
                    // A refusal from an earlier item is never replaced, so DecorMoveRefusal always
                    // names the first problem found.
                    if (DecorMoveRefusal == null)
                        DecorMoveRefusal = refusal;
                }
            }
        }
    }
}
