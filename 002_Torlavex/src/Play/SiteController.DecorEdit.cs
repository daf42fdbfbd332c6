/*
 * Handles editing of the decorations and flowers placed on a site: picking them by click or toggle
 * into decorSelection, turning the piece in hand or the picks, recolouring, removing, collecting
 * blooms and offering a height kind. While editing, turns and related values are held in pending
 * dictionaries keyed by (cell, n), previewed through View.Decor, and given a send time 0.4 s ahead
 * on DecorClock. DecorRecord is the shared lookup: it returns null once a pick no longer stands,
 * so most loops skip picks that have gone. Each edit is checked with DecorEditCheck against the
 * loaded world before Submit sends it, and Changed is raised after each change so listeners can
 * redraw.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.Vegetation;
using Torlavex.World;
using DecorLooks = Torlavex.Live.DecorLooks;
using Cell = Torlavex.World.SiteData.Cell;
using Torlavex.Net;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// Out of editing the strip goes straight to the piece in hand. While editing it is only
        /// held and previewed on each pick, and the send deadline is pushed back.
        /// </summary>
        private void SetDecorLightStrip(DecorLooks.Look look, int[] boxes)
        {
            var strip = DecorLooks.ListOfStrip(boxes);

            if (!DecorEditing)
            {
                // SequenceEqual compares in order, so null is passed only when the strip matches
                // the look's own colours box for box; any reordering counts as a change.
                SetDecorLightColors(strip.SequenceEqual(look.Light.Colors) ? null : strip);
                return;
            }

            // While editing, the strip is previewed on every pick and sent after a pause.
            decorStripPending = strip;

            foreach (var item in decorSelection)
                View?.Decor?.PreviewLightColors(item.cell, item.n, strip);

            // Every call resets the deadline to 0.4 s after the current DecorClock, so a run of
            // quick picks keeps moving it later.
            decorTurnSendAt = DecorClock + DecorTurnSettleSeconds;
            Changed?.Invoke();
        }

        public void ChooseDecorPalette(int palette)
        {
            Decor.Entry entry;

            // Nothing happens with no item in hand or one the catalog does not know.
            if (DecorItem == null || !Decor.Catalog.TryGetValue(DecorItem, out entry)) return;

            // The clamped value is stored both as the current palette and under the item in
            // decorPaletteOf. With 4 palettes, 7 becomes 3 and -2 becomes 0.
            DecorPalette = decorPaletteOf[DecorItem] = Mathf.Clamp(palette, 0, entry.Palettes - 1);

            Changed?.Invoke();
        }

        public void TurnDecor(int degrees)
        {
            // With a wall in hand or heights showing, the turn is ignored completely and Changed
            // is not raised.
            if (DecorWallInHand) return;

            if (DecorHeightOn) return; // no turn while heights are showing

            if (DecorEditing)
            {
                // A move in progress takes the turn for itself, starting from where a snap left it.
                if (DecorMoving)
                {
                    // A snap that ends here gives back an absolute yaw, which is rebased against
                    // the record's stored yaw. A snap at 90 on a record at yaw 30 leaves
                    // decorMoveTurn at 60.
                    var status = EndDecorSnapForTurn();
                    if (status != null)
                    {
                        var record = DecorRecord(decorSelection[0]);
                        if (record != null) decorMoveTurn = Degrees(status.GetValueOrDefault() - ((int?)record["yaw"] ?? 0));
                    }
                }

                if (DecorMoving)
                {
                    // decorSpotStep moves by the sign only, one step per press whatever the size
                    // of the turn. decorMoveAimed is cleared so that AimDecorMove aims again at
                    // the same target with the new turn.
                    decorMoveTurn = Degrees(decorMoveTurn + degrees);
                    decorSpotStep += Math.Sign(degrees);
                    decorMoveAimed = null;
                    AimDecorMove(decorMoveTo);
                    Changed?.Invoke();
                    return;
                }

                // The loop walks a snapshot of the selection taken before any pick is turned.
                foreach (var item in new List<(string cell, long n)>(decorSelection))
                {
                    var record = DecorRecord(item);
                    // A carried pick is handled by StepCarriedPlace with the turn's sign. Only
                    // when that reports success is the pick finished; otherwise it goes on to the
                    // orchid and plain-yaw paths.
                    if (record?["host"] != null && StepCarriedPlace(item, record, Math.Sign(degrees))) continue;

                    var orchid = DecorRecord(item);
                    // The record is read again for the orchid path. OrchidPlaceNow gives the
                    // drape, stalk position, turn and sag as scaled integers: a turn of 250
                    // reaches Turn as 2.5 and a sag of 400 as 0.4.
                    if (orchid != null && OrchidPlaceNow(item, orchid, out var drape, out var stalkX, out var stalkZ,
                        out var turn, out var sag))
                    {
                        if (drape.Turn(OrchidBearing.Bearing(stalkX, stalkZ), turn / 100f, sag / 1000f,
                                degrees, out var yaw, out var elevation))
                        {
                            // RingPlace turns the drape's yaw and elevation into a yaw, a fine
                            // move and a height. All three are held and previewed together.
                            var (changed, movedIn, height) = RingPlace(yaw, elevation);
                            decorTurnPending[item] = changed;
                            decorFinePending[item] = movedIn;
                            decorOutPending[item] = height;

                            View?.Decor?.PreviewYaw(item.cell, item.n, changed, height, movedIn);
                            continue;
                        }

                        // An orchid whose drape refused the turn is left unturned when it sags.
                        // Only one with no sag falls through to a plain yaw turn.
                        if (sag > 0) continue;
                    }

                    // The base is the held yaw if any, else the record's yaw, else 0. A record at
                    // 350 turned +20 holds 10, and a second +20 before sending holds 30.
                    if (!decorTurnPending.TryGetValue(item, out var atYaw))
                        atYaw = (int?)DecorRecord(item)?["yaw"] ?? 0;

                    atYaw = Degrees(atYaw + degrees); // from where it shows, so quick turns add up
                    decorTurnPending[item] = atYaw;

                    View?.Decor?.PreviewYaw(item.cell, item.n, atYaw, null, null);
                }

                decorTurnSendAt = DecorClock + DecorTurnSettleSeconds;
                Changed?.Invoke();
                return;
            }

            {
                // The piece in hand turns whole: its yaw and its tree turn together.
                var status = EndDecorSnapForTurn();
                // Out of editing, a snap's yaw replaces DecorYaw before the turn is added, so the
                // turn counts from where the snap left the piece.
                if (status != null) DecorYaw = status.GetValueOrDefault();

                DecorYaw = Degrees(DecorYaw + degrees);
                // The tree turn takes the same amount as the yaw but is kept as its own value.
                decorTreeTurn = Degrees(decorTreeTurn + degrees);

                decorSpotStep += Math.Sign(degrees);

                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Wraps any int into 0..359, negatives included: -90 gives 270 and 725 gives 5. The inner
        /// remainder lies within -359..359, so adding 360 cannot overflow.
        /// </summary>
        private static int Degrees(int value) => ((value % 360) + 360) % 360;

        /// Sets the held yaw directly, for tests.
        public void SetDecorYawForTest(int yaw)
        {
            // The tree turn is reset as well, so the test starts from a held yaw with no tree
            // offset.
            DecorYaw = Degrees(yaw);
            decorTreeTurn = 0;
        }

        /// Builds a controller for decoration tests on the given object, host and message log.
        internal static SiteController ForDecorTest(GameObject on, ISiteHost host, MessageLog messages)
        {
            // The component is added first and its host and log are set after, so anything
            // AddComponent runs sees neither.
            var controller = on.AddComponent<SiteController>();
            controller.bootstrap = host;
            controller.Messages = messages;
            return controller;
        }

        /// <summary>
        /// The ghost is placed at the given cell and coordinates with the current DecorYaw, and
        /// every other member is left null.
        /// </summary>
        internal void SetDecorGhostForTest(Cell cell, long x, long z) =>
            DecorGhost = (cell, x, z, null, DecorYaw, null, null, null, null, null, null);

        /// Picks a decoration as the tests name it, by hex and running number.
        public void SelectDecorForTest(string? cell, long n) =>
            SetDecorSelection(cell == null ? null : new[] { (cell, n) });

        /// <summary>
        /// This goes through SetDecorSelection, so repeated items are dropped and held heights and
        /// turns are handled as for a real pick.
        /// </summary>
        public void SelectDecorManyForTest(IEnumerable<(string cell, long n)> items) =>
            SetDecorSelection(items);

        public bool MoveDecorForTest(Vector2 by)
        {
            // Returns false straight away when not editing, already moving, with no single pick,
            // or with no point for it.
            if (!DecorEditing || DecorMoving || DecorSelected is not { } picked || DecorPoint(picked) is not { } point)
                return false;

            BeginDecorMove(point, false);
            // BeginDecorMove may leave no move running, and that also counts as a failure.
            if (!DecorMoving) return false;

            AimDecorMove(point + by);

            // The refusal is read before the commit, because committing ends the move and
            // clears it - and a refused move is one that ends with the move still going.
            var refusal = DecorMoveRefusal;
            CommitDecorMove();

            // A move still running after the commit was refused. It is cancelled, and the refusal
            // is set again afterwards so DecorMoveRefusal shows it whatever the cancel did to it.
            if (DecorMoving)
            {
                CancelDecorMove();
                DecorMoveRefusal = refusal;
                return false;
            }

            // The commit ended the move, so success depends only on no refusal having been read.
            return refusal == null;
        }

        /// Toggles one hex's decoration in the selection without clearing the rest.
        public void ToggleDecorPick(string cell, long n)
        {
            // Tuple equality compares both the cell string and n. A fresh list is built because
            // SetDecorSelection clears decorSelection before adding.
            var item = (cell, n);
            SetDecorSelection(decorSelection.Contains(item)
                ? decorSelection.Where(other => other != item).ToList()
                : decorSelection.Append(item).ToList());
        }

        /// Clears the decoration selection.
        public void ClearDecorPicks()
        {
            // An empty selection is left alone, so no height is cancelled, no turn flushed and no
            // Changed raised.
            if (decorSelection.Count > 0) SetDecorSelection(null);
        }

        /// Replaces the selection with the items asked for. A held height is
        /// cancelled and a held turn sent first.
        private void SetDecorSelection(IEnumerable<(string cell, long n)>? items)
        {
            // Both steps run before Clear, while the old picks are still in decorSelection.
            CancelDecorHeight();
            FlushDecorTurn();
            DecorNote = null;
            decorSelection.Clear();
            // Distinct drops repeats, for example from a shift-double-click that adds items
            // already picked.
            if (items != null) decorSelection.AddRange(items.Distinct());
            View?.Decor?.Select(decorSelection);
            Changed?.Invoke();
        }

        // Click picking: a double-click on a decoration selects its kind, a
        // shift-click adds or removes, a shift-double-click adds every one of that kind,
        // and a click that catches nothing clears the selection unless shift is held.
        private void ClickDecor((string cell, long n)? clicked)
        {
            var now = Time.unscaledTime;
            var shift = KeyInput.Shift;
            // A double-click means the same item again within 0.4 s of unscaled time. A click on
            // nothing is never a double.
            var twice = clicked != null && clicked == decorLastClick && now - decorLastClickAt < DoubleClickSeconds;
            decorLastClick = clicked;
            // After a double the stored time becomes -10, so a third quick click is single. With
            // clicks at 1.0, 1.2 and 1.3, the second is double and the third gives 1.3 - (-10) =
            // 11.3, which is not under 0.4.
            decorLastClickAt = twice ? -10f : now;

            if (clicked == null)
            {
                if (!shift) SetDecorSelection(null);
                return;
            }

            var item = clicked.GetValueOrDefault();

            if (twice)
            {
                var similar = DecorSimilar(item);
                // With shift, the item's kind is added to the picks; SetDecorSelection's Distinct
                // removes any that were already there.
                SetDecorSelection(shift ? decorSelection.Concat(similar).ToList() : similar);
                return;
            }

            if (!shift)
            {
                SetDecorSelection(new[] { item });
                return;
            }

            SetDecorSelection(decorSelection.Contains(item)
                ? decorSelection.Where(other => other != item).ToList()
                : decorSelection.Append(item).ToList());
        }

        /// Every decoration of the same item as the one given, or just that one
        /// when its item or the view is unknown.
        private List<(string cell, long n)> DecorSimilar((string cell, long n) item)
        {
            // The fallback also covers a pick that has gone, because its record is then null.
            var id = (string?)DecorRecord(item)?["item"];
            return id == null || View?.Decor == null
                ? new List<(string cell, long n)> { item }
                : View.Decor.ItemsOf(id).ToList();
        }

        /// The picked unit's record, while it still stands; null once it is gone.
        private JObject? DecorRecord((string cell, long n) item)
        {
            // World is assumed loaded. The record is found by its running number n within the hex
            // and kept only if Decor.Stands agrees at the current rule time.
            var idx = WorldCells.Hex(World!, item.cell);
            var record = Decor.Items(idx).FirstOrDefault(other => (long?)other["n"] == item.n);
            return record == null
                || !Decor.Stands(idx, record, FallenTrees.RuleTime(World!), Site?.siteId, Decor.Lives(World!, item.cell)) ? null : record;
        }

        /// The look the selection is showing: the item of the first standing pick,
        /// the palette when all agree (else -1), whether they are all one item, and
        /// how many picks still stand.
        public (string item, int palette, bool oneItem, int count)? DecorSelectionLook()
        {
            // Picks that no longer stand are skipped. A record without a palette counts as palette
            // 0.
            string? item = null;
            var shared = -1;
            var single = true;
            var checkedCount = 0;

            foreach (var pick in decorSelection)
            {
                if (DecorRecord(pick) is not { } record) continue;

                checkedCount++;
                var id = (string?)record["item"];
                var palette = (int?)record["palette"] ?? 0;

                if (item == null)
                {
                    item = id;
                    shared = palette;
                }
                else
                {
                    // Once the picks disagree, shared stays at -1. For rose/2, rose/2 and tulip/1
                    // the result is (rose, -1, false, 3).
                    if (id != item) single = false;
                    if (palette != shared) shared = -1;
                }
            }

            // Null when no pick stands; count covers only the picks that do.
            return item == null ? null : (item, shared, single, checkedCount);
        }

        /// The species of the one picked unit when it names one; null for none
        /// or more than one picked.
        public string? DecorSelectedSpecies()
        {
            if (decorSelection.Count != 1 || DecorRecord(decorSelection[0]) is not { } record) return null;
            // Only a string value counts; a number or an object under species gives null.
            return record["species"] is JValue { Type: JTokenType.String } ? (string)record["species"]! : null;
        }

        /// The base of an action against one unit of the selection.
        private JObject DecorEditAction((string cell, long n) item) => new JObject
        {
            ["type"] = "decor.edit", ["cell"] = item.cell, ["n"] = item.n,
        };

        /// The picks whose host is among the picks too. They follow their host,
        /// so a change addressed to them is not sent.
        private List<(string cell, long n)> DecorFollowers() => decorSelection
            .Where(item =>
            {
                var record = DecorRecord(item);
                // The host is read as a running number in the pick's own cell, so only a host in
                // the same hex makes a follower.
                return record != null && record["host"] != null && decorSelection.Contains((item.cell, (long)record["host"]!));
            })
            .ToList();

        public void RemoveDecor()
        {
            if (DecorWallInHand)
            {
                // With a wall in hand, the wall selection is removed, and the wall is undone when
                // nothing was removed.
                if (!RemoveDecorWallSelection()) UndoDecorWall();
                return;
            }

            if (decorSelection.Count == 0)
            {
                ReportProblem(TouchLayout ? "Tap a decoration or flower first." : "Click a decoration or flower first.");
                return;
            }

            // Held turns, heights and moves are given up rather than sent.
            decorTurnPending.Clear();
            decorOutPending.Clear();
            decorFinePending.Clear();
            decorLiftPending.Clear();
            decorTiltPending.Clear();
            decorUpPending.Clear();
            // The move is cancelled as well, so no move is left running for items about to be
            // removed.
            CancelDecorMove();

            // Followers go with their host, so only the rest are removed by name.
            foreach (var item in decorSelection.Except(DecorFollowers()).ToList())
                Submit(new JObject { ["type"] = "decor.remove", ["cell"] = item.cell, ["n"] = item.n });

            // The selection is cleared whatever Submit answered for each remove; its results are
            // not read.
            SetDecorSelection(null);
        }

        /// What the last collection said, if anything.
        public string? DecorNote { get; private set; }

        /// The picked items that could be collected now, judged from the given world.
        private IEnumerable<(string cell, long n)> DecorCollectable(JObject? world)
        {
            // The check calls Decor.Collect with a soil function that returns 0 and keeps items it
            // gives no reason against. The Where is deferred, so decorSelection is read when the
            // result is enumerated, not here.
            if (world == null || decorSelection.Count == 0) return Enumerable.Empty<(string cell, long n)>();

            var time = FallenTrees.RuleTime(world);

            return decorSelection.Where(item => WorldCells.Hex(world, item.cell) is { } idx
                && Decor.Collect(idx, item.cell, item.n, time, () => 0, Site?.siteId,
                    Decor.Lives(world, item.cell)).code == null);
        }

        /// Whether collecting could take anything from the selection now.
        public bool DecorCollectOffered
        {
            get
            {
                // Collecting is offered only while editing, with no move running and no heights
                // showing.
                return DecorEditing && !DecorMoving && !DecorHeightOn && DecorCollectAny();
            }
        }

        /// The answer is kept while the world, the second and the selection stay the same.
        private bool DecorCollectAny()
        {
            var world = World;
            if (world == null || decorSelection.Count == 0) return false;

            // RuleTime divided by 1000 is the cache key, so times of 12345 and 12999 share the
            // second 12 and the cached answer.
            var second = FallenTrees.RuleTime(world) / 1000;

            // The world must be the same object, not equal content, and the picks must match in
            // the same order, or the answer is worked out again.
            if (ReferenceEquals(world, decorCollectWorld)
                && second == decorCollectSecond
                && decorSelection.SequenceEqual(decorCollectSelection)) return decorCollectAnswer;

            decorCollectWorld = world;
            decorCollectSecond = second;
            decorCollectSelection.Clear();
            decorCollectSelection.AddRange(decorSelection);

            return decorCollectAnswer = DecorCollectable(world).Any();
        }

        /// Takes the blooms of every picked decoration that can be collected,
        /// each into its item's stock.
        public void CollectDecor()
        {
            if (DecorWallInHand)
            {
                // With a wall in hand, Collect removes the wall selection instead.
                RemoveDecorWallSelection();
                return;
            }

            if (!DecorEditing || DecorMoving || DecorHeightOn) return;

            if (decorSelection.Count == 0)
            {
                ReportProblem(TouchLayout ? "Tap a blooming flower first." : "Click a blooming flower first.");
                return;
            }

            var world = World!;
            var time = FallenTrees.RuleTime(world);

            // For each collectable pick, its item id is taken from the record and the grams are
            // worked out again, this time with the site's real soil level.
            var choices = DecorCollectable(world)
                .Select(item => (item, id: (string)Decor.Items(WorldCells.Hex(world, item.cell))
                        .First(other => (long?)other["n"] == item.n)["item"]!,
                    grams: Decor.Collect(WorldCells.Hex(world, item.cell), item.cell, item.n, time,
                        () => SoilValue.Level(world, Site, Catalog, item.cell, time), Site?.siteId,
                        Decor.Lives(world, item.cell)).count))
                .ToList();

            if (choices.Count == 0)
            {
                ReportProblem(GameText.Problem("decor-nothing-to-collect"));
                return;
            }

            // Stock is read once per item before anything is sent, so the total shown is that
            // stock plus what was gained.
            var stock = choices.Select(choice => choice.id).Distinct()
                .ToDictionary(id => id, id => Decor.Stock(world, id), StringComparer.Ordinal);
            var gained = new Dictionary<string, long>(StringComparer.Ordinal);
            var parts = new List<string>();

            foreach (var (item, id, grams) in choices)
            {
                // Only accepted collects count. parts keeps each item's id in the order it was
                // first accepted.
                if (!Submit(new JObject { ["type"] = "decor.collect", ["cell"] = item.cell, ["n"] = item.n }).sent) continue;

                if (!gained.ContainsKey(id)) parts.Add(id);
                gained[id] = gained.GetValueOrDefault(id) + grams;
            }

            // When nothing was accepted, no note is written and Changed is not raised.
            if (parts.Count == 0) return;

            DecorCollectedForTest += parts.Sum(id => gained[id]);

            var take = parts
                .Select(id =>
                {
                    var look = DecorLooks.LookOf(id);
                    // The total is capped at 1 000 000 000: a stock of 999 999 990 plus 20 shows 1
                    // 000 000 000.
                    var total = Math.Min(1000000000L, stock[id] + gained[id]);
                    // cgh is applied both to the amount gained and to the capped total.
                    return (look.RunningName, kept: look.Units(gained[id]), gained: gained[id], whole: look.Units(total), total);
                })
                .ToList();

            DecorNote = CollectedWords(take);
            // The note's end time is set five unscaled seconds ahead.
            decorNoteUntil = Time.unscaledTime + DecorNoteSeconds;
            Changed?.Invoke();
        }

        /// The hint for getting more of a flower's units.
        public static string NoFlowerUnits(string flower, string units) =>
            $"In Edit, select a blooming {flower} and press Collect for more {units}.";

        public static string CollectedWords(IReadOnlyList<(string Unit, string kept, long gained, string whole, long total)> parts)
        {
            // Joins words with commas and a final "and": ["a","b","c"] gives "a, b and c", and a
            // single word is returned alone.
            string And(List<string> words) => words.Count < 2 ? string.Concat(words)
                : string.Join(", ", words.Take(words.Count - 1)) + " and " + words[^1];

            // One part gives a single sentence. Several parts list the gains and the totals in the
            // same order.
            return parts.Count == 1
                ? $"Collected {parts[0].gained} {parts[0].Unit} {parts[0].kept}. You have {parts[0].total}."
                : "Collected " + And(parts.Select(part => $"{part.gained} {part.Unit} {part.kept}").ToList())
                    + ". You have " + And(parts.Select(part => $"{part.total} {part.Unit} {part.whole}").ToList()) + ".";
        }

        /// <summary>
        /// Adds up the grams of every accepted collect across all collections.
        /// </summary>
        public long DecorCollectedForTest { get; private set; }

        /// Changes the palette of every picked item.
        public void RecolourDecor(int palette)
        {
            // A held turn is sent first, so it still addresses what it was pressed on.
            FlushDecorTurn();

            // Each pick is sent as its own edit; an edit that is refused does not stop the others.
            foreach (var item in decorSelection.ToList())
            {
                var action = DecorEditAction(item);
                action["palette"] = palette;
                SubmitDecorEdit(item, action);
            }

            Changed?.Invoke();
        }

        /// Sends one edit once the loaded copy allows it; the preview ends either way.
        private bool SubmitDecorEdit((string cell, long n) item, JObject action)
        {
            // The check runs only when the pick's cell is in Site.CellsByIndex; otherwise the
            // action goes straight to Submit.
            if (Site!.CellsByIndex.TryGetValue(item.cell, out var cell)
                && DecorEditCheck(cell, action, World!, FallenTrees.RuleTime(World!),
                    WorldCells.Hex(World!, item.cell) as JObject, null) is { } message)
            {
                // A yaw with no x, tree or spot marks a turn-only edit. When such an edit is
                // refused as OrchidCrowded, DecorTurnTaken is shown instead of the generic problem
                // text.
                var turnTaken = action["yaw"] != null && action["x"] == null
                    && action["tree"] == null && action["spot"] == null;

                ReportProblem(message == OrchidCrowded && turnTaken ? DecorTurnTaken : GameText.Problem(message));
                View?.Decor?.EndPreview(item.cell, item.n);
                return false;
            }

            var (ok, _, _) = Submit(action);
            // The preview ends after sending whether or not Submit accepted the edit.
            View?.Decor?.EndPreview(item.cell, item.n);
            return ok;
        }

        /// A spot move within a hex.
        private JObject DecorSpotAction((string cell, long n) item, int x, int z)
        {
            // The spot coordinates are put on the shared edit base, so the check and the send see
            // the same action.
            var action = DecorEditAction(item);
            action["x"] = x;
            action["z"] = z;
            return action;
        }

        /// Why the item is not to be moved there, checked against the loaded copy.
        /// Null when it is allowed.
        public string? DecorSpotRefusal((string cell, long n) item, int x, int z) =>
            World != null && Site != null && Site.CellsByIndex.TryGetValue(item.cell, out var cell)
                ? DecorEditCheck(cell, DecorSpotAction(item, x, z), World, FallenTrees.RuleTime(World),
                    WorldCells.Hex(World, item.cell) as JObject, null)
                : "decor-missing";

        /// Moves one decoration within its hex.
        public bool MoveDecorInHex((string cell, long n) item, int x, int z) =>
            SubmitDecorEdit(item, DecorSpotAction(item, x, z));

        /// The held heights of one kind among the selection.
        private Dictionary<(string cell, long n), int> DecorHeightPending(DecorHeightKind kind) => kind switch
        {
            DecorHeightKind.Tilt => decorTiltPending,
            DecorHeightKind.Lift => decorLiftPending,
            _ => decorUpPending,
        };

        /// Some height is held and not yet sent.
        private bool DecorHeightsPending =>
            decorLiftPending.Count > 0 || decorTiltPending.Count > 0 || decorUpPending.Count > 0;

        /// The action member a kind's value travels under.
        private static string DecorHeightMember(DecorHeightKind kind) => kind switch
        {
            DecorHeightKind.Tilt => "tilt",
            DecorHeightKind.Lift => "lift",
            _ => "up",
        };

        /// Whether heights are showing.
        public bool DecorHeightOn { get; private set; }

        /// <summary>
        /// True only for an id the catalog knows whose entry lifts; null or unknown ids give false.
        /// </summary>
        private static bool DecorLifts(string? id) => id != null
            && Decor.Catalog.TryGetValue(id, out var entry) && entry.Lifts;

        /// The height kind the whole selection shares; null when a pick is gone,
        /// has none, or the picks differ.
        public DecorHeightKind? DecorHeightOffered
        {
            get
            {
                // Nothing is offered without DecorHeightInApp, out of editing, or while a move
                // runs.
                if (!DecorHeightInApp || !DecorEditing || DecorMoving) return null;

                DecorHeightKind? offer = null;

                foreach (var item in decorSelection)
                {
                    // A pick that has gone makes the whole offer null.
                    if (DecorRecord(item) is not { } record) return null;

                    var kind = DecorHeightKindOf(item.cell, record);

                    // Picks of Lift and Tilt together give null; picks that are all Tilt give
                    // Tilt.
                    if (kind == null || (offer != null && offer != kind)) return null;

                    offer = kind;
                }

                // An empty selection leaves offer null, so nothing is offered.
                return offer;
            }
        }
    }
}
