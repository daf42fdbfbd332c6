/*
 * Helpers for a partial test component that drives the tutorial and inspects it through the
 * bootstrap's controller and interface. Each read helper rebuilds a SiteViewModel from the
 * controller and finds a card by its site index, so it sees the current state rather than a cached
 * belt. Lookups of interface elements branch on playTouch, between the phone composit's elements
 * named "frame-…" and the desktop interface's own accessors. The coroutines press hexes, wait for
 * cards to disarm and wait for a native to self-sow. They then report through Check and Debug.Log,
 * and restore the camera and the coach fold choice after taking captures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.UI;
using Key = UnityEngine.InputSystem.Key;
using static Torlavex.World.SiteData;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// One line per plant job: whether it walks, whether it is running, and where its walk stands.
        /// </summary>
        string PlantJobsText() {
            var controller = bootstrap.Controller;
            // ServerNowMs is read once, so every handle's running flag and its "next in" figure
            // refer to the same instant.
            long now = controller.ServerNowMs;
            // The null-conditionals on WalkNow let a job with no walk print "-" or blanks, and its
            // "next in" falls back to now and prints 0. Example: with NextAt 1500 and now 1200,
            // the text reads "next in 300 ms".
            return string.Join("; ", controller.Jobs.Handles.Where(h => h.Verb == JobVerb.Plant).Select(h => $"{h.Id} walk {h.IsWalk} running {h.RunningAt(now)} entries {h.WalkNow?.Entries.Count.ToString() ?? "-"} " + $"({string.Join(",", h.WalkNow?.Entries.Select(e => e.Species) ?? new List<string>())}) released {h.WalkNow?.Released} " + $"list {string.Join(",", h.WalkNow?.List ?? new List<string>())} cursor {h.WalkNow?.Cursor} next in {(h.WalkNow?.NextAt ?? now) - now} ms"));
        }
        /// <summary>
        /// The belt's fact and the source's answer about it: the card shows what its species holds, the slot the card's seeds.
        /// </summary>
        string SlotStock(int index) {
            var controller = bootstrap.Controller;
            long now = controller.ServerNowMs;
            // The card is found by its site Index, not by its place on the belt; a card missing
            // from the belt prints "-" for both counts.
            var slot = SiteViewModel.Build(controller).Pouch.Find(p => p.Index == index);
            // The ledger lines for the shown world and for ConfirmedWorld sit side by side, so one
            // log line can compare them.
            // The slot's record in one world: its species and its dry and fresh seeds.
            string LedgerLine(string label, JObject world) => (world?["seedBank"]?["pouch"] as JArray)?.ElementAtOrDefault(index) is JObject held
                ? $"{label}: {held["species"]} dry {held["dry"]} fresh {held["fresh"]}" : label + ": no slot";
            return $"the card shows {slot?.Seeds.ToString() ?? "-"} seeds of its species, {slot?.SlotSeeds.ToString() ?? "-"} in its slot; server now {now}; " + LedgerLine("shown", controller.World) + "; " + LedgerLine("confirmed", controller.ConfirmedWorld);
        }
        /// <summary>
        /// The pouch card disarms once its last seed goes in.
        /// </summary>
        IEnumerator EmptiedCardDisarms(int card, Cell cell) {
            var controller = bootstrap.Controller;
            // The species is read once, before the wait, so every later poll tests the same
            // species even if the slot changes or leaves the belt.
            string species = SiteViewModel.Build(controller).Pouch.Find(p => p.Index == card)?.Species;
            string armed = CardArmed(card, species);
            // This logs the job state only when something still shows the card armed at the moment
            // the last seed goes in.
            if (armed != null) Debug.Log($"SelfTest: pouch card {card + 1} ({species}) shows {armed} as its last seed goes in at {cell.index}; plant jobs: {PlantJobsText()}.");
            float from = Time.realtimeSinceStartup;
            // The wait runs for up to 1 s of real time; realtimeSinceStartup is not scaled by
            // timeScale.
            yield return WaitFor(() => CardArmed(card, species) == null, 1f);
            float took = Time.realtimeSinceStartup - from;
            Debug.Log($"SelfTest: pouch card {card + 1} ({species}) disarmed {took:0.00} s after its last seed went in at {cell.index} ({CardArmed(card, species) ?? "nothing armed"}).");
            // The verdict re-reads CardArmed after the wait, so it reflects the final state
            // whatever way the wait ended.
            Check(CardArmed(card, species) == null, $"pouch card {card + 1} disarms once its last seed is planted ({CardArmed(card, species) ?? "nothing armed"} after {took:0.0} s)");
        }
        /// <summary>
        /// What still shows a card armed, desktop or phone: the Plant tool selected with the slot's species, on the phone its cancel band or armed look, on the desktop its progress loop running.
        /// </summary>
        string CardArmed(int card, string species) {
            var shown = new List<string>();
            var controller = bootstrap.Controller;
            // On both platforms, the Plant brush holding this slot's species counts as armed.
            if (controller.ActiveBrush == Verb.Plant && controller.Species == species) shown.Add("the Plant tool on");
            if (playTouch) {
                // The Cancel band counts only while it lacks the "hidden" class.
                if (InterfaceElementAny(e => e.name == $"frame-slot-{card}-cancel") is { } cancel && !cancel.ClassListContains("hidden")) shown.Add("the Cancel band");
                // The armed look is a class on the slot's parent grid, not on the slot element
                // itself.
                if (InterfaceElementAny(e => e.name == $"frame-slot-{card}")?.parent is { } grid && grid.ClassListContains("fr-slot-armed")) shown.Add("the armed look");
            } else if (Pouch(card) is { } slot && slot.Q<ProgressLoop>() is { } loop && loop.Busy) {
                shown.Add("a running progress loop");
            }
            // A null result means nothing shows armed. Otherwise the reasons are joined, e.g. "the
            // Plant tool on, the Cancel band".
            return shown.Count == 0 ? null : string.Join(", ", shown);
        }
        /// <summary>
        /// The pouch card of one site card, whichever composit is on stage.
        /// </summary>
        VisualElement Pouch(int index) {
            // The phone composit names its slot elements by site index, so no belt position is
            // needed there.
            if (playTouch) return InterfaceElementAny(e => e.name == $"frame-slot-{index}");
            int place = PouchPlace(index);
            // The desktop interface indexes cards by belt place; PouchPlace returns -1 for a card
            // that is not on the belt, which yields null.
            return place < 0 ? null : bootstrap.Interface.PouchCardForTest(place);
        }
        /// <summary>
        /// The page's yes card for the raze dialogue, on the machine the run drives with.
        /// </summary>
        VisualElement RazeYes() => playTouch
            ? (Hud.Frame5 ? InterfaceElementAny(e => e is Button && e.name == "frame-raze") : InterfaceElementAny(e => e.ClassListContains("fr-raze-ok")))
            : InterfaceElement(e => e.name == "raze-ok");
        /// <summary>
        /// The belt's count for one site card, whichever composit is on stage.
        /// </summary>
        int SeedsOn(int index) => SiteViewModel.Build(bootstrap.Controller).Pouch.Find(p => p.Index == index)?.Seeds ?? 0;
        /// <summary>
        /// Where a site card sits on the belt.
        /// </summary>
        int PouchPlace(int index) => SiteViewModel.Build(bootstrap.Controller).Pouch.FindIndex(p => p.Index == index);
        /// <summary>
        /// A closed yard hex next to a given hex, the one at the given place among them.
        /// </summary>
        Cell NearLockedHex(Cell from, int skip) {
            var tutorial = bootstrap.Controller.Tutorial;
            // The filter keeps yard indices that have a cell, lie exactly one hex from the given
            // hex and are still Locked. Because every survivor is at distance 1, the order is in
            // effect nearest to the site centre first, then by ordinal index, so a given skip
            // picks the same hex from run to run.
            var neighbour = tutorial.Site.yard.Where(i => bootstrap.Site.CellsByIndex.TryGetValue(i, out var c) && H3Path.GridDistance(c.index, from.index) == 1 && tutorial.Locked(i, null))
                .Select(i => bootstrap.Site.CellsByIndex[i]).OrderBy(c => H3Path.GridDistance(from.index, c.index)).ThenBy(c => H3Path.GridDistance(MiddleCell(bootstrap.Site).index, c.index)).ThenBy(c => c.index, StringComparer.Ordinal).ToList();
            // The count must exceed skip: a skip of 1 needs at least two closed neighbours.
            Check(neighbour.Count > skip, $"the yard has a closed hex near {from.index} to click ({neighbour.Count} closed, skip {skip})");
            // When there are too few, the check fails and the given hex comes back, so the caller
            // still has a cell to work with.
            if (neighbour.Count <= skip) return from;
            var pick = neighbour[skip];
            // A pick that does not show clear of the bars is only logged; it is still returned.
            if (!InView(ScreenOf(pick))) Debug.Log($"SelfTest: no closed yard hex near {from.index} shows clear of the bars ({Screen.width}x{Screen.height}; {from.index} at {ScreenOf(from)}); the player pans to {pick.index}, now at {ScreenOf(pick)}.");
            return pick;
        }
        /// <summary>
        /// The same tap, stalled by name if it bites: a tap on the field opens no hold menu.
        /// </summary>
        IEnumerator FieldTap(Vector2 screen, string step, string what) {
            // The menu state is taken before the tap, so a hold menu that was already open does
            // not fail the check.
            bool menuBefore = bootstrap.Interface.HoldMenuShown;
            // StallBegin and StallEnd bracket only the tap itself, under the step's name.
            StallBegin(step);
            yield return QuickTap(screen);
            StallEnd(step);
            // One delivery beat after the movement step: the tap's input is read at input update and its closure reacts a frame on, inside the recorded span.
            yield return Frames(2);
            // The check passes when the menu was already shown or when no menu is shown after the
            // tap.
            Check(menuBefore || !bootstrap.Interface.HoldMenuShown, $"a tap on the field opens no hold menu ({what})");
        }
        /// <summary>
        /// Clicks one site hex, found on screen wherever the framing has put it.
        /// </summary>
        IEnumerator PressHex(Cell cell, string what, bool shift) {
            // A commit action lifts the brush after itself, so a per-hex chord on it chooses the mode for the click itself: the add-hexes toggle, which holds until it is read.
            if (playTouch && bootstrap.Controller.AddHexesOpen && shift != bootstrap.Controller.BrushSelect) yield return Act(ToolButton(Verb.Brush), shift ? "Add hexes" : "Add hexes (off)");
            // IntoField brings the cell into view first, and ScreenOf is read after it, so the
            // pixel matches the framed position.
            yield return IntoField(cell, what);
            var screen = ScreenOf(cell);
            // Check only records the result; the press goes ahead even when the hex is off screen.
            Check(InCameraPixels(screen), $"{what} is on screen ({screen})");
            if (playTouch) {
                // A second tap of the same hex within the controller's window reads as a double tap: wait out the window first.
                var controller = bootstrap.Controller;
                // This is decided before the tap: a press without shift, on Frame5, with more than
                // one hex selected and this hex not among them. Example: with {a, b} selected,
                // pressing c sets clears to true.
                bool clears = !shift && Hud.Frame5 && controller.Selection.Count > 1 && !controller.Selection.Contains(cell.index);
                yield return new WaitForSecondsRealtime(bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                yield return FieldTap(screen, "press-hex", what);
                // The retry happens only when that tap left nothing selected and no animal
                // selected. It waits out the double-tap window again and re-frames before tapping.
                if (clears && controller.Selection.Count == 0 && controller.SelectedAnimal == null) {
                    Debug.Log($"SelfTest: the tap on {what} deselected the hexes selected before; the player taps it again.");
                    yield return new WaitForSecondsRealtime(bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                    yield return IntoField(cell, what);
                    yield return FieldTap(ScreenOf(cell), "press-hex", what);
                }
            } else {
                // On the desktop, WithKey holds left shift around the click to form the per-hex
                // chord.
                yield return shift ? WithKey(Key.LeftShift, Click(screen)) : Click(screen);
            }
            // Every path settles for 0.45 s of real time before the caller reads results.
            yield return new WaitForSecondsRealtime(0.45f);
        }
        /// <summary>
        /// A self-sown native in the yard: an open yard hex carrying a native plant of natural origin that is not pre-existing.
        /// </summary>
        (string plantId, string hex, string species)? NaturalNativeInYard(TutorialData site) {
            var controller = bootstrap.Controller;
            // The yard is scanned in order, and the first match is returned.
            foreach (var index in site.yard) {
                foreach (var plant in SiteRules.Residents(WorldCells.Hex(controller.World, index))) {
                    // Pre-existing plants are skipped even when they are natural natives.
                    if (plant["preExisting"]?.Value<bool>() == true) continue;
                    // A match needs origin "natural", both an id and a species, and native status
                    // for the species in this site's region.
                    if (plant["establishment"]?["origin"]?.Value<string>() == "natural" && plant["id"]?.Value<string>() is { } plantId && plant["species"]?.Value<string>() is { } species && SoilValue.StatusOf(controller.Catalog, species, bootstrap.Site.Region) == "native") return (plantId, index, species);
                }
            }
            return null;
        }
        /// <summary>
        /// A native self-sows in the yard before the win, the glint greets it and the coach points it out; with captures wanted, the greeting is pictured close and from further back.
        /// </summary>
        IEnumerator CheckSelfSownNative(TutorialData site) {
            var interfaceUi = bootstrap.Interface;
            var glint = bootstrap.Glint;
            var camera = bootstrap.CameraController;
            float partFrom = Time.realtimeSinceStartup;
            // The poll runs for up to 70 s of real time.
            yield return WaitFor(() => NaturalNativeInYard(site) != null, 70);
            // The result is read again, because WaitFor hands back no value.
            var sown = NaturalNativeInYard(site);
            Check(sown != null, $"step 8: a self-sown native sprouts in the yard before the win (waited {Time.realtimeSinceStartup - partFrom:0.0} s)");
            // An early exit here also skips the TutorialPart log.
            if (sown == null) yield break;
            var (plantId, hex, species) = sown.Value;
            Debug.Log($"SelfTest: Morning Bloom self-sown native: {species} ({plantId}) in {hex} after {Time.realtimeSinceStartup - partFrom:0.0} s.");
            // The coach gets 8 s. Only if it has not spoken and the hex is known does the camera
            // frame the hex for a further 8 s, keeping the current yaw.
            yield return WaitFor(() => TutorialProgress.Said(site.id, "sprouted"), 8);
            if (!TutorialProgress.Said(site.id, "sprouted") && bootstrap.Site.CellsByIndex.TryGetValue(hex, out var yardHex)) {
                // Framed on the seedling's hex for a while, then back where the camera was.
                var view = new CameraView(camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
                camera.Frame(SiteFrame.ToUnity(yardHex.x, bootstrap.GroundY(yardHex.x, yardHex.z), yardHex.z), 20, 0.55f, camera.Yaw);
                yield return WaitFor(() => TutorialProgress.Said(site.id, "sprouted"), 8);
                // The saved pose is restored whether or not the coach spoke.
                camera.Frame(view.Target, view.Distance, view.Pitch, view.Yaw);
            }
            // The glints the walk left behind count towards the greeting too.
            var others = glintsLeft.Where(g => g != glint).ToList();
            // The bootstrap's glint and the glints left behind are summed, and a null glint
            // contributes zero.
            int played = (glint?.Played ?? 0) + others.Sum(g => g.Played), chimed = (glint?.Chimed ?? 0) + others.Sum(g => g.Chimed);
            if (others.Any(g => g.Played > 0)) Debug.Log($"SelfTest: step 8: of the glints the player left behind, {others.Count(g => g.Played > 0)} greeted a volunteer before the leave " + $"(played {others.Sum(g => g.Played)}, last volunteer {others.Last(g => g.Played > 0).LastVolunteer}); the yard's glint now played {glint?.Played ?? 0}.");
            // Greetings by the other glints add to the counts, but the check still requires the
            // bootstrap's glint to exist.
            Check(glint != null && played > 0 && chimed > 0, $"step 8: PlantGlint greeted the self-sown native (played {played}, chimed {chimed})");
            // These diagnostics are logged only when the bootstrap's glint exists and the summed
            // played count is zero.
            if (glint != null && played == 0) Debug.Log($"SelfTest: the glint did not greet {plantId}: armed {glint.Armed}, offered {glint.Offered} volunteer(s), waits for it {glint.WaitsFor(plantId)}, " + $"coach busy {interfaceUi.CoachBusyForGlint}, a prediction now {(bootstrap.View != null && bootstrap.View.IsProvisional(plantId))}; " + $"{glint.NoteFor(plantId)}; the glint is the bootstrap's {glint == bootstrap.Glint}, of {FindObjectsByType<PlantGlint>(FindObjectsSortMode.None).Length} glint(s).");
            Check(TutorialProgress.Said(site.id, "sprouted"), $"step 8: Aunty pointed out the self-sown native (coachLine \"{interfaceUi.CoachLine}\")");
            // Captures run only with a capture directory set, outside batch mode, and with a glint
            // present.
            if (CaptureDirectory != null && !Application.isBatchMode && glint != null) {
                var before = new CameraView(camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
                // The fold choice saved here is written back after both shots.
                bool? saved = interfaceUi.CoachFoldChoiceForTest;
                // Framed on the plant's own place; without a visual, on the yard hex from the result.
                var visual = bootstrap.View?.PlantOf(plantId);
                var at = camera.Target;
                if (visual != null && visual.Root != null) at = visual.Position;
                else if (bootstrap.Site.CellsByIndex.TryGetValue(hex, out var yardGlint)) at = SiteFrame.ToUnity(yardGlint.x, bootstrap.GroundY(yardGlint.x, yardGlint.z), yardGlint.z);
                // The selection is cleared before the shots are framed.
                bootstrap.Controller.ClearSelection();
                // This waits for any running sparkle to end, so that Play starts from rest.
                yield return WaitFor(() => !glint.SparkleOn, 4);
                // The pose wants the coach open when the play holds still.
                if (playTouch && interfaceUi.CoachFolded) interfaceUi.ShowCoachForTest();
                // The same line is said before each shot, and the following WaitFor compares it as
                // an exact string.
                interfaceUi.SayForTest("Look, a native seedling sprouted on its own! The land is starting to help.");
                if (!playTouch) {
                    // The pointer is parked at 82% of the width, mid-height; on a 1920x1080 screen
                    // that is (1574.4, 540).
                    var off = new Vector2(Screen.width * 0.82f, Screen.height * 0.5f);
                    yield return MoveMouse(off);
                    // Screen pixels deliver no move events to this panel until one lands, so one is sent to it directly.
                    if (interfaceUi.InterfaceRoot?.panel?.visualTree is { } treeRoot) using (var move = PointerEventBase<PointerMoveEvent>.GetPooled(new Event { type = EventType.MouseMove, mousePosition = off })) { move.target = treeRoot; treeRoot.SendEvent(move); }
                }
                // The frame target sits 0.35 units above the plant or the hex ground.
                var glintAt = at + Vector3.up * 0.35f;
                // The distance is 15 on the phone and 14 on the desktop, looking down at
                // CloseLookDown with the current yaw.
                camera.Frame(glintAt, playTouch ? 15 : 14, CloseLookDown, camera.Yaw);
                yield return WaitFor(() => interfaceUi.CoachLine == "Look, a native seedling sprouted on its own! The land is starting to help.", 4);
                yield return Frames(SwayMaskLayer);
                // Hold, Play and StepSparkle, in this order, pose the sparkle before the three
                // frames and the save; Hold(false) after the save lets it go.
                glint.Hold(true);
                glint.Play(glintAt, visual);
                glint.StepSparkle(0.45f);
                yield return Frames(3);
                string tag = playTouch ? "phone" : "desktop";
                yield return SaveTutorialWindow($"tutorial-selfsown-{tag}");
                glint.Hold(false);
                yield return WaitFor(() => !glint.SparkleOn, 4);
                interfaceUi.SayForTest("Look, a native seedling sprouted on its own! The land is starting to help.");
                // The second shot is closer, at 7.5, with the pitch set to SwayCalmLevel.
                camera.Frame(glintAt, 7.5f, SwayCalmLevel, camera.Yaw);
                yield return WaitFor(() => interfaceUi.CoachLine == "Look, a native seedling sprouted on its own! The land is starting to help.", 4);
                yield return Frames(SwayMaskLayer);
                glint.Hold(true);
                glint.Play(glintAt, visual);
                glint.StepSparkle(0.45f);
                yield return Frames(3);
                yield return SaveTutorialWindow($"tutorial-selfsown-{tag}-near");
                glint.Hold(false);
                // The fold choice and the camera pose are restored before the final frames, so
                // later steps start from the earlier view.
                interfaceUi.CoachFoldChoiceForTest = saved;
                camera.Frame(before.Target, before.Distance, before.Pitch, before.Yaw);
                yield return Frames(HudJobsStopAsksAbove);
            }
            // TutorialPart measures from partFrom, so its time covers the wait and both captures.
            TutorialPart("the self-sown native", partFrom);
        }
        /// <summary>
        /// Every plant of natural origin in the yard, with its hex, whether that hex is still closed, and its parent, for a log line.
        /// </summary>
        List<string> NaturalSeedlings() {
            var controller = bootstrap.Controller;
            var found = new List<string>();
            // A missing tutorial yields an empty yard and so an empty list. Unlike the native
            // search, this lists every natural plant, whatever its species or pre-existing flag,
            // and marks the hexes that are still closed.
            foreach (var index in controller.Tutorial?.Site.yard ?? new List<string>()) foreach (var plant in SiteRules.Residents(WorldCells.Hex(controller.World, index))) if (plant["establishment"]?["origin"]?.Value<string>() == "natural") found.Add($"{plant["species"]} in {index}{(controller.Tutorial.Locked(index, null) ? " (not open yet)" : "")} from {plant["establishment"]?["parentPlantId"]}");
            return found;
        }
        /// <summary>
        /// The tool button for a verb, found whichever composit is on stage.
        /// </summary>
        VisualElement ToolButton(Verb verb) => playTouch
            ? InterfaceElementAny(e => e.name == (verb == Verb.Brush ? "frame-brush" : "frame-" + verb.ToString().ToLowerInvariant()) && !e.ClassListContains("fr-popup"))
            : bootstrap.Interface.VerbButton(verb);
        /// <summary>
        /// The card's tile name, "-lifted" stripped since the composit lifts the art itself.
        /// </summary>
        string PouchPicture(int index) {
            var slot = Pouch(index);
            // The portrait class differs by composit, and the result is null when the slot, the
            // portrait element or its texture is missing.
            string name = (playTouch ? slot?.Q(className: "fr-slot-portrait") : slot?.Q(className: "pouch-portrait"))?.resolvedStyle.backgroundImage.texture?.name;
            // Example: a texture named "x-lifted" yields "x"; other names come back unchanged, and
            // the suffix match is ordinal.
            return name != null && name.EndsWith("-lifted", StringComparison.Ordinal) ? name[..^"-lifted".Length] : name;
        }
        /// <summary>
        /// The card's quantity text, its picture's count.
        /// </summary>
        string PouchCount(int index) => Pouch(index) is { } slot ? (playTouch ? slot.Q<Label>(className: "fr-slot-count") : slot.Q<Label>(className: "seed-quantity"))?.text : null;
        /// <summary>
        /// The player-planted resident of a species in a hex, read from the world as shown.
        /// </summary>
        JObject PlayerPlantIn(string hex, string species) => SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, hex)).FirstOrDefault(p => (string)p["species"] == species && p["preExisting"]?.Value<bool>() != true);
        /// <summary>
        /// The growth stage of the player's plant in a hex; zero when there is none.
        /// </summary>
        int StageIn(string hex, string species) => PlayerPlantIn(hex, species) is { } plant ? SoilValue.StageAt(plant, (long)bootstrap.ServerNow) : 0;
    }
}
