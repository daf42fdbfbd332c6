/*
 * Runs the preview-then-send editing of selected decorations and orchids: stepping or dragging a
 * height, sending held turns, lifts, tilts and heights as edits, and moving a selection through a
 * planned list of edits, removals and placements. A height drag keeps per-item dictionaries for
 * the start value, base, shown value, last request and orchid placement. ShowDecorHeight fills
 * these from the pointer, and CommitDecorHeight or CancelDecorHeight empties them. A step outside
 * a drag writes per-item pending values instead, which FlushDecorTurn later sends together.
 * Orchids on a fine bark surface are re-placed through OrchidStep, so their turn, fine turn and
 * reach change along with the height, and a move plan is rebuilt and checked against refusal and
 * queue size before anything is submitted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using ISelectionSource = Torlavex.Presentation.ISelectionSource;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// Recomputes each selected item's previewed height from the pointer offset and pushes only
        /// changed values to the view; Changed is raised once, and only if at least one item
        /// changed.
        /// </summary>
        private void ShowDecorHeight()
        {
            var any = false;
            foreach (var item in decorSelection)
            {
                // Only items given a base value at drag start take part; the allowed range is
                // taken from the start value, or from the base when there is no start value.
                if (!decorHeightBase.TryGetValue(item, out var baseValue)) continue;
                var record = DecorRecord(item);
                if (record == null) continue;
                var (low, high) = DecorHeightRange(record, decorHeightKind,
                    decorHeightFrom.TryGetValue(item, out var start) ? start : baseValue);
                var hangs = OrchidPlaceNow(item, record, out var bark, out var yaw, out var yawFine, out var upCm, out var outMm);
                // Only an Up drag on an orchid hanging on fine bark takes the orchid re-placement
                // path below, and its lower clamp is then 1 instead of the record's low.
                var rescaled = decorHeightKind == DecorHeightKind.Up && hangs;
                int target;
                // Tilt maps pixels to a share of the pointer canvas height, so a drag of
                // DecorTiltScreenShare times PointerHeight pixels adds 120; Max(1, …) keeps the
                // divisor from being zero.
                if (decorHeightKind == DecorHeightKind.Tilt)
                    target = baseValue + Mathf.RoundToInt(
                        decorHeightPixels * 120f / (DecorTiltScreenShare * Mathf.Max(1, FixedCanvas.PointerHeight)));
                else
                {
                    // Lift and Up turn pixels into centimetres as metres-per-pixel times 100, plus
                    // any already rescaled centimetres; for example, 50 pixels at 0.002 metres per
                    // pixel adds round(10) = 10 to the base.
                    target = baseValue + Mathf.RoundToInt(decorHeightRescaledCm + decorHeightPixels * decorHeightMetresPerPixel * 100f);
                    // A Lift whose pointer has moved and whose value lands close to zero snaps to
                    // exactly 0; the snap threshold grows with metres-per-pixel.
                    if (decorHeightKind == DecorHeightKind.Lift && decorHeightPointerMoved
                        && Mathf.Abs(target) * DecorHeightRescale <= DecorHeightGroundPixels * decorHeightMetresPerPixel) target = 0;
                }
                // For example, with low 0 and high 40, a target of 55 becomes 40; in the orchid
                // case a target of -3 becomes 1 rather than low.
                target = Mathf.Clamp(target, rescaled ? 1 : low, high);
                var hasShown = decorHeightNow.TryGetValue(item, out var shown);
                // No work is done when the screen already shows this value.
                if (hasShown && shown == target) continue;
                // The same request already went out for what's on screen; wait for its answer.
                if (rescaled && hasShown
                    && decorHeightAsked.TryGetValue(item, out var asked) && asked == (target, shown)) continue;
                int? outMm_ = null;
                (int Yaw, int YawFine)? snapped = null;
                if (rescaled)
                {
                    // Chains from the placement last computed in this drag rather than from the
                    // record, with upCm set to the shown height so the step starts from what is on
                    // screen.
                    if (decorHeightPlace.TryGetValue(item, out var old))
                    {
                        (yaw, yawFine, outMm) = old;
                        upCm = shown;
                    }
                    // OrchidStep gives the height actually reached and the matching (turn, fine
                    // turn, reach); the stored pair (target, reached) equals (target, shown) next
                    // frame, which skips the repeat request.
                    var (up, place) = OrchidStep(record, bark, (yaw, yawFine, upCm, outMm), target, high);
                    decorHeightAsked[item] = (target, up);
                    target = up;
                    // If the reachable height is the one already shown, the placement and preview
                    // stay as they are.
                    if (hasShown && shown == target) continue;
                    decorHeightPlace[item] = place;
                    outMm_ = place.Item3;
                    snapped = (place.Item1, place.Item2);
                }
                // decorHeightNow is what CommitDecorHeight compares with the start value and
                // sends.
                decorHeightNow[item] = target;
                PreviewDecorHeight(item, decorHeightKind, target, outMm_, snapped);
                any = true;
            }
            if (any) Changed?.Invoke();
        }

        /// <summary>How one decoration's height looks while it's being changed.</summary>
        private void PreviewDecorHeight(
            (string Cell, long N) item, DecorHeightKind kind, int value,
            int? outMm = null, (int Yaw, int YawFine)? turn = null)
        {
            // Each kind has its own view call; only Up carries a reach and turn, and any kind
            // other than Lift or Up previews as a tilt.
            if (kind == DecorHeightKind.Lift) View?.Decor?.PreviewLift(item.Cell, item.N, value);
            else if (kind == DecorHeightKind.Up) View?.Decor?.PreviewUp(item.Cell, item.N, value, outMm, turn?.Yaw, turn?.YawFine);
            else View?.Decor?.PreviewTilt(item.Cell, item.N, value);
        }

        /// <summary>Send each selected decoration's changed height as an edit and end the height preview.</summary>
        public void CommitDecorHeight()
        {
            // The guard makes any call after the first a no-op until a new height change turns
            // DecorHeightOn back on.
            if (!DecorHeightOn) return;
            DecorHeightOn = false;
            decorHeightEndFrame = Time.frameCount;
            foreach (var item in decorSelection.ToList())
            {
                // Items with no shown value or no start value, or whose shown value equals the
                // start, only have their preview ended and get no edit.
                if (!decorHeightNow.TryGetValue(item, out var shown)
                    || !decorHeightFrom.TryGetValue(item, out var was) || shown == was)
                    View?.Decor?.EndPreview(item.cell, item.n); // Already just as chosen.
                else
                {
                    var edit = DecorEditAction(item);
                    // The member written depends on the height kind, so one edit carries only the
                    // dragged height.
                    edit[DecorHeightMember(decorHeightKind)] = shown;
                    // An orchid placement from the drag goes in the same edit: yaw always, fine
                    // turn only with a positive reach and a non-zero value, reach only when
                    // positive; for example, a placement of (90, 0, 120) sends yaw 90 and out 120
                    // but no yawFine.
                    if (decorHeightPlace.TryGetValue(item, out var place))
                    {
                        var (yaw, yawFine, outMm) = place;
                        edit["yaw"] = yaw;
                        if (outMm > 0 && yawFine != 0) edit["yawFine"] = yawFine;
                        if (outMm > 0) edit["out"] = outMm;
                    }
                    SubmitDecorEdit(item, edit);
                }
            }
            // All per-drag dictionaries are emptied together so the next drag starts with no
            // leftover state; Changed is raised even when nothing was sent.
            decorHeightFrom.Clear();
            decorHeightNow.Clear();
            decorHeightBase.Clear();
            decorHeightPlace.Clear();
            decorHeightAsked.Clear();
            Changed?.Invoke();
        }

        /// <summary>Drop the screen's idea of the heights and let the live view say again where things are.</summary>
        public void CancelDecorHeight()
        {
            if (!DecorHeightOn) return;
            DecorHeightOn = false;
            // Unlike a commit, a cancel sends nothing and records no end frame; every selected
            // item's preview is ended so the live view shows it again.
            foreach (var item in decorSelection) View?.Decor?.EndPreview(item.cell, item.n);
            decorHeightFrom.Clear();
            decorHeightNow.Clear();
            decorHeightBase.Clear();
            decorHeightPlace.Clear();
            decorHeightAsked.Clear();
            Changed?.Invoke();
        }

        /// <summary>Step the driven height by the given amount; asking again before the reply keeps counting from what the screen shows.</summary>
        public void StepDecorHeight(int by)
        {
            // A wall in hand takes the step instead of any decoration.
            if (DecorWallInHand) { StepDecorWallHeight(by); return; }
            // During a drag, a step moves each item's base by the given amount and zeroes the
            // pointer offsets, so the drag carries on from the stepped value.
            if (DecorHeightOn)
            {
                foreach (var item in decorSelection)
                {
                    if (!decorHeightNow.TryGetValue(item, out var shown)) continue;
                    var record = DecorRecord(item);
                    if (record == null) continue;
                    var (low, high) = DecorHeightRange(record, decorHeightKind,
                        decorHeightFrom.TryGetValue(item, out var start) ? start : shown);
                    if (decorHeightKind == DecorHeightKind.Up
                        && OrchidPlaceNow(item, record, out _, out var tip, out var tipFine, out var tipTilt, out _))
                    {
                        // For an orchid on bark the lower bound comes from its yaw, preferring the
                        // yaw of this drag's placement; PastRange checks against that low, while
                        // the clamp floor is 1.
                        low = OrchidLowOf(record, decorHeightPlace.TryGetValue(item, out var held) ? held.Item1 : tip);
                        decorHeightBase[item] = PastRange(shown, by, low, high) ? shown : Mathf.Clamp(shown + by, 1, high);
                        continue;
                    }
                    // At a limit the base stays at the shown value; for example, shown 40, high 40
                    // and a step of +1 keeps 40, and shown 5, low 5 and a step of -1 keeps 5.
                    decorHeightBase[item] = PastRange(shown, by, low, high) ? shown : Mathf.Clamp(shown + by, low, high);
                }
                // The pointer is re-anchored at the last Y and the accumulated pixels and
                // centimetres are zeroed, so the new base is not added to an old offset.
                decorHeightAnchorY = decorHeightLastY;
                decorHeightBefore = decorHeightPixels = decorHeightRescaledCm = 0f;
                decorHeightPointerMoved = false;
                ShowDecorHeight();
                return;
            }
            // Outside a drag, a step needs an offered kind; otherwise the refusal is reported and
            // nothing changes.
            if (!(DecorHeightOffered is DecorHeightKind kind)) { ReportProblem(DecorHeightRefusal()); return; }
            // Pending values of this kind let repeated steps made before a reply count from the
            // pending value rather than the record.
            var asked = DecorHeightPending(kind);
            foreach (var item in decorSelection)
            {
                var record = DecorRecord(item);
                if (record == null) continue;
                int baseValue = DecorHeightOf(item, record, kind);
                var (low, high) = DecorHeightRange(record, kind, baseValue);
                // For example, a record height of 10 with a pending 12 and a step of +1 gives a
                // target of 13.
                int pending = asked.TryGetValue(item, out var p) ? p : baseValue;
                var onBark = OrchidPlaceNow(item, record, out var bark, out var yaw, out var yawFine, out var upCm, out var outMm)
                    && kind == DecorHeightKind.Up;
                if (onBark) low = OrchidLowOf(record, yaw);
                // PastRange is true for a positive step at or above high, or a negative step at or
                // below low; such items are left alone.
                if (PastRange(pending, by, low, high)) continue;
                int target = Mathf.Clamp(pending + by, onBark ? 1 : low, high);
                int? ghostOut = null;
                (int Yaw, int YawFine)? ghost = null;
                if (onBark)
                {
                    var (up, (turn, fine, reach)) = OrchidStep(record, bark, (yaw, yawFine, upCm, outMm), target, high);
                    target = up;
                    // If the orchid step cannot move it off the pending height, no turn, fine turn
                    // or reach is held for it.
                    if (target == pending) continue;
                    decorTurnPending[item] = turn;
                    decorFinePending[item] = fine;
                    decorOutPending[item] = reach;
                    ghostOut = reach;
                    ghost = (turn, fine);
                }
                // The target becomes this item's pending value for the kind and is shown as a
                // preview until it is sent.
                asked[item] = target;
                PreviewDecorHeight(item, kind, target, ghostOut, ghost);
            }
            // The send time is set 0.4 seconds ahead on the decoration clock, and each further
            // step resets it.
            decorTurnSendAt = DecorClock + DecorTurnSettleSeconds;
            Changed?.Invoke();
        }

        /// <summary>Past the limit of this selection's own range in the pressed direction.</summary>
        private static bool PastRange(int value, int by, int low, int high)
            => by > 0 && value >= high || by < 0 && !(value > low);

        /// <summary>Screen height and whether a finger is down, for a test to drive the height without a canvas in the loop.</summary>
        public void FollowDecorHeightForTest(float screenY, bool finger) => FollowDecorHeight(screenY, finger);

        /// <summary>Where the selected orchid hangs now: its bark, turn, fine turn, height and reach. False when it isn't on a tree with a fine bark surface.</summary>
        private bool OrchidPlaceNow((string Cell, long N) item, JObject record, out BarkSurface bark,
            out int yaw, out int yawFine, out int upCm, out int outMm)
        {
            // All outputs are zeroed first, so a false result leaves them at defaults.
            bark = default;
            yaw = yawFine = upCm = outMm = 0;
            var tree = (string)record["tree"];
            // The result is false when there is no tree, no view or no bark surface, or when the
            // bark is not fine.
            if (tree == null || View == null
                || !View.BarkSurfaceOf(tree, out bark) || !bark.Fine) return false;
            // Each value prefers a held, unsent one over the record, so steps build on changes not
            // yet sent.
            yaw = decorTurnPending.TryGetValue(item, out var held) ? held
                : Decor.IsInt(record["yaw"], out var at) ? (int)at : 0;
            upCm = decorUpPending.TryGetValue(item, out var top) ? top : DecorHeightOf(item, record, DecorHeightKind.Up);
            outMm = decorOutPending.TryGetValue(item, out var tip) ? tip
                : Decor.IsInt(record["out"], out var tipAt) && tipAt > 0 ? (int)tipAt : 0;
            // The fine turn is forced to 0 whenever the reach is not positive.
            yawFine = outMm <= 0 ? 0 : decorFinePending.TryGetValue(item, out var fine) ? fine
                : OrchidBearing.YawFineOf(record);
            return true;
        }

        /// <summary>Overrides the clock that decoration sends are timed by (tests set it; otherwise the unscaled frame clock).</summary>
        public float? DecorClockForTest { get; set; }
        /// <summary>
        /// Time.unscaledTime ignores the time scale, so send timing is not affected when the game's
        /// time is slowed or stopped.
        /// </summary>
        private float DecorClock => DecorClockForTest ?? Time.unscaledTime;

        /// <summary>Send the settled decoration strip's colours, if a send is waiting.</summary>
        private void FlushDecorStrip()
        {
            // The pending colours are taken and cleared before any send, so a failed send is not
            // tried again by a later flush.
            if (decorStripPending is not { } colours) return;
            decorStripPending = null;
            foreach (var item in decorSelection.ToList())
            {
                var record = DecorRecord(item);
                if (record == null) continue;
                var look = DecorLooks.LookOf((string)record["item"]);
                // Decorations already showing these colours get no edit.
                if (DecorLooks.LightColorsOf(look, record["lightColors"]).SequenceEqual(colours)) continue;
                var edit = DecorEditAction(item);
                edit["lightColors"] = new JArray(colours.Select(j => (long)j));
                // When a submission fails, the colour preview for that item is cleared by passing
                // null.
                if (!SubmitDecorEdit(item, edit))
                    View?.Decor?.PreviewLightColors(item.cell, item.n, null);
            }
        }

        /// <summary>Send every held turn, lift, tilt and height as one edit per decoration.</summary>
        private void FlushDecorTurn()
        {
            FlushDecorStrip();
            // The strip is flushed either way; the rest returns early when no turns or heights are
            // held.
            if (decorTurnPending.Count == 0 && !DecorHeightsPending) return;
            // The held maps are copied and then cleared before submitting, so the loop works on a
            // snapshot and the held state is empty whatever each send does.
            var yaws = new Dictionary<(string, long), int>(decorTurnPending);
            var lifts = new Dictionary<(string, long), int>(decorLiftPending);
            var tilts = new Dictionary<(string, long), int>(decorTiltPending);
            var ups = new Dictionary<(string, long), int>(decorUpPending);
            var outs = new Dictionary<(string, long), int>(decorOutPending);
            var fines = new Dictionary<(string, long), int>(decorFinePending);
            decorTurnPending.Clear();
            decorOutPending.Clear();
            decorFinePending.Clear();
            decorLiftPending.Clear();
            decorTiltPending.Clear();
            decorUpPending.Clear();
            // Only items with a held turn, lift, tilt or height are visited; a held reach or fine
            // turn on its own sends no edit.
            foreach ((string Cell, long N) item in yaws.Keys.Union(lifts.Keys).Union(tilts.Keys).Union(ups.Keys).ToList())
            {
                var record = DecorRecord(item);
                if (record == null) continue;
                var edit = DecorEditAction(item);
                if (yaws.TryGetValue(item, out var yaw)) edit["yaw"] = yaw;
                if (outs.TryGetValue(item, out var outMm))
                {
                    // A reach needs a yaw in the same edit, so the record's yaw, or 0, fills in
                    // when no turn was held.
                    edit["yaw"] ??= Decor.IsInt(record["yaw"], out var atNow) ? (int)atNow : 0;
                    var fine = fines.TryGetValue(item, out var f) ? f : OrchidBearing.YawFineOf(record);
                    if (outMm > 0 && fine != 0) edit["yawFine"] = fine;
                    if (outMm > 0) edit["out"] = outMm;
                }
                else if (yaws.ContainsKey(item) && Decor.IsInt(record["out"], out var had) && had > 0)
                {
                    // A bare turn on a decoration that already has a reach re-sends its stored
                    // fine turn and reach alongside the new yaw.
                    var fine = OrchidBearing.YawFineOf(record);
                    if (fine != 0) edit["yawFine"] = fine;
                    edit["out"] = had;
                }
                // A held height equal to the record's current value is left out of the edit.
                if (lifts.TryGetValue(item, out var lift) && lift != DecorHeightOf(item, record, DecorHeightKind.Lift)) edit["lift"] = lift;
                if (tilts.TryGetValue(item, out var tilt) && tilt != DecorHeightOf(item, record, DecorHeightKind.Tilt)) edit["tilt"] = tilt;
                if (ups.TryGetValue(item, out var up) && up != DecorHeightOf(item, record, DecorHeightKind.Up)) edit["up"] = up;
                if (edit["yaw"] == null && edit["lift"] == null && edit["tilt"] == null
                    && edit["up"] == null)
                    View?.Decor?.EndPreview(item.Cell, item.N); // Already just as chosen.
                else SubmitDecorEdit(item, edit);
            }
        }

        /// <summary>True while a decoration move is in progress.</summary>
        public bool DecorMoving { get; private set; }

        /// <summary>The reason the planned move was refused, if it was.</summary>
        public string DecorMoveRefusal { get; private set; }

        /// <summary>The item the planned move ran short of.</summary>
        public string DecorMoveShortOf { get; private set; }

        /// <summary>The plan's stock of an item, or the world's when the plan doesn't hold it.</summary>
        private long PlanStock(JObject world, string id)
            => decorPlanStock is { } plan && id != null && plan.TryGetValue(id, out var held) ? held : Decor.Stock(world, id);

        /// <summary>Seeds of a species plantable now, or none when the jobs' reservations would leave less than one by the simulated time.</summary>
        private long PlanSeeds(JObject world, string species)
        {
            var bank = world?["seedBank"] as JObject;
            // Seeds are counted at the later of now and simulatedAt; when that count minus the
            // jobs' reservations is at least one, the count at now is returned. For example, 3
            // seeds with 2 reserved returns the count at now, while 2 with 2 reserved gives 0.
            long now = ServerNowMs, half = SiteRules.FreshHalfLife(world);
            long at = Math.Max(now, (long?)world?["simulatedAt"] ?? now);
            return jobs == null || JobSchedule.PlantableSeeds(bank, species, at, half) - jobs.Reserved(species, now) >= 1
                ? JobSchedule.PlantableSeeds(bank, species, now, half) : 0;
        }

        /// <summary>Put what lifting this decoration hands back into the plan's stock.</summary>
        private void PlanReturns(JObject world, JObject state, (string Cell, long N) item, long t)
        {
            // Without a plan stock nothing is tracked.
            if (decorPlanStock == null) return;
            var lives = Decor.Lives(world, item.Cell);
            // Each returned id adds one to its plan stock, capped at 1_000_000_000.
            foreach (var id in Decor.Returns(state, item.N, t, Site?.siteId, lives))
                decorPlanStock[id] = Math.Min(1_000_000_000L, PlanStock(world, id) + 1);
        }

        /// <summary>Take one flower placed by the plan out of the plan's stock.</summary>
        private void PlanSpend(JObject world, JObject place)
        {
            var id = (string)place["item"];
            // Only flowers found in the catalog are spent, and the stock never goes below 0.
            if (decorPlanStock == null || id == null || !Decor.Catalog.TryGetValue(id, out var kind) || !kind.IsFlower) return;
            decorPlanStock[id] = Math.Max(0, PlanStock(world, id) - 1);
        }

        /// <summary>
        /// Turns a refusal reason into player text. A missing-seed reason outside a move names the
        /// species, and a missing pot asks for a tap or a point depending on the layout. A stock
        /// shortage uses the item's unit names, for the item the move ran short of or for the one
        /// in hand. Every other reason goes through GameText.Problem.
        /// </summary>
        public string DecorProblem(string reason)
        {
            if (reason == "no-seeds" && !DecorMoving && DecorSpecies is { } sp)
                return GameText.ShortProblem(reason, DecorSpeciesName(sp));
            if (reason == DecorPotMissing) return TouchLayout ? "Tap a pot." : "Point at a pot.";
            if (reason != "decor-no-stock") return GameText.Problem(reason);
            var name = DecorMoving ? DecorMoveShortOf : DecorItem;
            return name != null && DecorLooks.Looks.TryGetValue(name, out var look) && look.Unit != null
                ? NoFlowerUnits(look.RunningName, look.Units(2)) : GameText.Problem(reason);
        }

        /// <summary>Whether the current move was started by a drag.</summary>
        public bool DecorMoveByDrag { get; private set; }
        /// <summary>
        /// True only for a single selected item whose record sits on a tree.
        /// </summary>
        private bool DecorMovingOneEpiphyte => decorSelection.Count == 1
            && DecorRecord(decorSelection[0]) is { } record && Decor.OnTree(record);

        /// <summary>Start moving the selection, or set it down when a move is already under way.</summary>
        public void StartDecorMove()
        {
            // With a wall in hand, the same control finishes the wall if it is not empty and never
            // starts a move.
            if (DecorWallInHand) { if (!decorWall.Empty) DoneDecorWall(); return; }
            // No move starts outside editing or while a height change is on.
            if (!DecorEditing || DecorHeightOn) return;
            if (DecorMoving) { CommitDecorMove(); return; }
            if (decorSelection.Count == 0)
            { ReportProblem(TouchLayout ? "Tap a decoration or flower first." : "Click a decoration or flower first."); return; }
            // The move starts from the primary selection's current point; if that point is
            // missing, nothing starts.
            if (DecorSelected is { } primary && DecorPoint(primary) is Vector2 from)
                BeginDecorMove(from, drag: false);
        }

        /// <summary>Where a record's driven endpoint is right now, as a site-frame ground point.</summary>
        private Vector2? DecorPoint((string Cell, long N) item)
        {
            var record = DecorRecord(item);
            if (record == null || !Site.CellsByIndex.TryGetValue(item.Cell, out var cell)) return null;
            if (record["stump"] != null || record["host"] != null)
            {
                // What sits on a stump or another decoration is taken from where it's shown.
                if (View?.Decor?.FootOf(item.Cell, item.N) is not Vector3 fallen)
                    return new Vector2(cell.x, cell.z);
                var (posedX, posedZ) = SiteFrame.FromUnity(fallen);
                return new Vector2(posedX, posedZ);
            }
            // Ground decorations store x and z in hundredths of a site unit, so an x of 250 sits
            // 2.5 units from the cell centre.
            if (!Decor.OnTree(record))
                return new Vector2(cell.x + (long)record["x"] / 100f, cell.z + (long)record["z"] / 100f);
            // An orchid's point is the tree's foothold, or the cell centre when the view cannot
            // give the extent.
            if (View == null || !View.PlantExtent((string)record["tree"], null,
                    out var foothold, out _, out _))
                return new Vector2(cell.x, cell.z);
            var (ontoX, ontoZ) = SiteFrame.FromUnity(foothold);
            return new Vector2(ontoX, ontoZ);
        }

        /// <summary>Start a move from the given ground point.</summary>
        private void BeginDecorMove(Vector2 from, bool drag)
        {
            // Followers are removed from the selection before the one-at-a-time checks run.
            var followers = DecorFollowers();
            if (followers.Count > 0)
                SetDecorSelection(decorSelection.Except(followers).ToList());
            // Orchids, and things on a stump or another decoration, can only move when they are
            // the only item selected.
            if (decorSelection.Count > 1 && decorSelection.Any(item =>
                    DecorRecord(item) is { } record
                    && Decor.Catalog.TryGetValue((string)record["item"] ?? "", out var entry) && entry.OnTree))
            { ReportProblem("Orchids move one at a time."); return; }
            if (decorSelection.Count > 1 && decorSelection.Any(item =>
                    DecorRecord(item) is { } record && (record["stump"] != null || record["host"] != null)))
            { ReportProblem("What sits on a stump or a decoration moves one at a time."); return; }
            decorSpotStep = 0;
            // Held turns and heights are sent first, so none stay pending while the move is on.
            FlushDecorTurn();
            DecorMoving = true;
            DecorMoveByDrag = drag;
            DecorMoveRefusal = null;
            // Both ends of the move start at the same point, and the turn, aim, plan, touch state
            // and hover are reset.
            decorMoveFrom = decorMoveTo = from;
            decorMoveRay = null;
            decorMoveTurn = 0;
            decorMoveAimed = null;
            decorMovePlan.Clear();
            decorTouchPoint = null;
            decorTouchRay = null;
            View?.Decor?.Hover(null, 0L);
            Changed?.Invoke();
        }

        /// <summary>Put everything back where it was. Nothing has been sent.</summary>
        public void CancelDecorMove()
        {
            if (!DecorMoving) return;
            DecorMoving = false;
            DecorMoveRefusal = null;
            decorMovePlan.Clear();
            DropDecorSnap();
            // Only previews are ended; nothing has been submitted, so no edit needs undoing.
            foreach (var item in decorSelection) View?.Decor?.EndPreview(item.cell, item.n);
            Changed?.Invoke();
        }

        /// <summary>Set the move down: send its plan in order and select what was moved.</summary>
        private void CommitDecorMove()
        {
            if (!DecorMoving) return;
            orchidTopsSoon = false;
            // A move with no aim or an empty plan is cancelled instead of sent.
            if (decorMoveAimed == null || decorMovePlan.Count == 0) { CancelDecorMove(); return; }
            var drag = decorMoveTo - decorMoveFrom;
            // With no turn and a drag smaller than DecorHeightRescale on both axes, the move
            // counts as nothing and is cancelled.
            if (decorMoveTurn == 0 && Mathf.Abs(drag.x) < DecorHeightRescale && Mathf.Abs(drag.y) < DecorHeightRescale)
            { CancelDecorMove(); return; }
            // The plan is rebuilt for the final point, which may set a refusal.
            PlanDecorMove(decorMoveTo, drag);
            // A refused plan is reported; a drag move then cancels, while a move started from the
            // control stays open.
            if (DecorMoveRefusal != null)
            { ReportProblem(DecorProblem(DecorMoveRefusal)); if (DecorMoveByDrag) CancelDecorMove(); return; }
            var plan = decorMovePlan.ToList();
            // An edit or move step counts as one queued action and a remove-plus-place as two; for
            // example, 195 waiting plus steps costing 3 and 2 gives 200 and is allowed, while 201
            // is refused.
            if (Session != null && Session.Pending.Count + plan.Sum(step => step.Edit != null || step.IsMove ? 1 : 2) > 200)
            { ReportProblem("Too many actions are waiting. Try again in a moment."); if (DecorMoveByDrag) CancelDecorMove(); return; }
            // Move state is cleared before anything is submitted.
            DecorMoving = false;
            decorMovePlan.Clear();
            DropDecorSnap();
            var selected = new List<(string, long)>();
            // Steps are submitted in plan order without consulting; the new selection collects
            // each edited item's own key and the new cell and number of each successful move or
            // placement.
            foreach (var step in plan)
            {
                if (step.Edit != null)
                {
                    Submit(step.Edit, null, quiet: false);
                    selected.Add(step.From);
                }
                else if (step.IsMove)
                {
                    if (Submit(step.Place, null, quiet: false).sent)
                        selected.Add((step.ToCell, step.NewN));
                }
                else if (Submit(new JObject
                        { ["type"] = "decor.remove", ["cell"] = step.From.Item1, ["n"] = step.From.Item2 },
                        null, quiet: false).sent && Submit(step.Place, null, quiet: false).sent)
                    selected.Add((step.ToCell, step.NewN));
                // A remove-then-place step places only if the removal succeeded and joins the
                // selection only if both did; each step's source preview is ended whatever the
                // outcome.
                View?.Decor?.EndPreview(step.From.Item1, step.From.Item2);
            }
            // Edited items are selected whether or not their edit was accepted, while moved items
            // are selected only when their placement succeeded.
            SetDecorSelection(selected);
        }
    }
}
