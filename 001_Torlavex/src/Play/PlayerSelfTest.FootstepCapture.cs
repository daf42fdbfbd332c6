/*
 * Runs in-game checks as coroutines that wait frames or real time, feed keyboard state, taps or
 * drags, and then report through Check or Skip with a sentence stating what should hold. The
 * footstep capture walks, sprints and jumps on each ground surface while a recorder on the audio
 * listener collects the mix into a wave file. OpenMachineGates writes a Dev tree with two machines
 * added and stores the earlier tree in machineGatesBefore; WithMachineGatesRestored reads and
 * clears that field when its wrapped body ends. The remaining routines check how the hex queue
 * limit affects Add hexes and selection, a selected tab's word, the folding Hex Info bar and God
 * Mode, reading state from bootstrap's controller and interface.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.UI;
using Torlavex.World;
using Torlavex.Live;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Records the footstep mix on each surface the site has a straight run of: a walk, a sprint on a long
        /// enough run and a press of Space, written as a wave file under -selfTestCaptures.
        /// </summary>
        private IEnumerator FootstepsSoundCapture()
        {
            // Starts from reset controls before any key state is queued.
            yield return ResetControls();
            Live.Footsteps footsteps = bootstrap.Footsteps;
            AudioListener listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            // The directory holds the wave files, the footsteps supply the step count and the
            // listener carries the recorder. If any one is missing, the routine records a single
            // failed check and ends.
            if (CaptureDirectory == null || footsteps == null || listener == null) { Check(false, "-footstepsSoundCapture needs -selfTestCaptures DIR, the footsteps and an audio listener"); yield break; }
            // Sound is forced on for the recording, and the finally block puts back the earlier
            // value whether the loop ends normally or throws.
            bool soundWas = bootstrap.Controller.SoundOn; bootstrap.Controller.SoundOn = true;
            try
            {
                yield return new WaitForSecondsRealtime(4f);
                // Every Surface value is tried in declaration order. A surface with no usable run
                // is skipped, not failed.
                foreach (Live.Footsteps.Surface surface in System.Enum.GetValues(typeof(Live.Footsteps.Surface)))
                {
                    float meters = 0f; (Vector2 flat, float z)? spot = null;
                    // Candidate run lengths in meters are tried in this order. The first one for
                    // which WalkSpot finds a spot along the surface is kept in meters, and spot
                    // stays null if none does.
                    foreach (float want in new[] { LevelColourPlantElevation, 20f, FootstepsWalkSeconds, 7f, 4f })
                    {
                        spot = WalkSpot(want, AlongSurface(footsteps, surface, want));
                        if (spot != null) { meters = want; break; }
                    }
                    string name = surface.ToString().ToLowerInvariant();
                    if (spot == null) { Skip("the mix on " + name, "this site has no straight run of it"); continue; }
                    // The player is placed at the spot before the recorder is added and started.
                    StandAt(spot.Value, 3f); yield return Frames(SwayMaskLayer);
                    WindowScreenshot.MixRecorder recorder = listener.gameObject.AddComponent<WindowScreenshot.MixRecorder>();
                    int rate = UnityEngine.AudioSettings.outputSampleRate;
                    // The argument is rate * 2 * 40, so at an output rate of 48000 it is
                    // 3,840,000.
                    recorder.Begin(rate * 2 * 40);
                    yield return new WaitForSecondsRealtime(3f); // quiet first, to set the noise floor against
                    // Played is read only after the quiet stretch, so steps counts just the walk,
                    // any sprint and the jump below.
                    int before = footsteps.Played;
                    // about the same walking time on every surface
                    for (float pass = UnityEngine.Mathf.Max(WallStartMeters, (meters - 0.5f) / 4f), walked = 0f; walked < FootstepsWalkSeconds; walked += pass + SwayCalmLevel)
                    {
                        // Each pass holds W for pass seconds and then pauses SwayCalmLevel, and
                        // walked grows by both, until it reaches FootstepsWalkSeconds. pass is
                        // (meters - 0.5) / 4, but never less than WallStartMeters; a 20 m run
                        // gives 4.875 unless WallStartMeters is larger. Putting the player back at
                        // the spot before every pass keeps each pass on the same stretch.
                        StandAt(spot.Value, 3f); yield return Frames(3);
                        // W stays held until the empty KeyboardState below is queued.
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W), -1d);
                        yield return During(new CameraWindow(pass));
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1d);
                        yield return new WaitForSecondsRealtime(SwayCalmLevel);
                    }
                    // Only runs of 20 m or more get a sprint. Its hold lasts the smaller of 3 s
                    // and (meters - 2) / FootstepsWalkSeconds + WallStartMeters.
                    if (meters >= 20f) // the same walk, sprinting
                    {
                        StandAt(spot.Value, 3f); yield return Frames(3);
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.LeftShift), -1d);
                        yield return During(new CameraWindow(UnityEngine.Mathf.Min(3f, (meters - 2f) / FootstepsWalkSeconds + WallStartMeters)));
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1d);
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    StandAt(spot.Value, 3f); yield return Frames(3);
                    // Space is held for two frames and then released, followed by a ClickRiseRatio
                    // wait before the steps are counted.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space), -1d);
                    yield return Frames(2);
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1d);
                    yield return new WaitForSecondsRealtime(ClickRiseRatio);
                    int steps = footsteps.Played - before;
                    // The samples and channel count are read before the recorder component is
                    // destroyed.
                    float[] clip = recorder.End(); int channels = recorder.Channels; UnityEngine.Object.Destroy(recorder);
                    string path = Path.Combine(CaptureDirectory, "footsteps", name + ".wav");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    WindowScreenshot.WriteWave(path, clip, channels, rate);
                    // An empty clip counts as a loudest sample of 0, which fails the check just as
                    // zero steps does.
                    float loudest = clip.Length == 0 ? 0f : clip.Max(UnityEngine.Mathf.Abs);
                    Check(steps > 0 && loudest > 0f, $"the mix on {name}: {steps} steps over a {Num(meters, "0")} m run, loudest sample {Num(loudest, "0.000")} ({path})");
                }
            }
            finally { bootstrap.Controller.SoundOn = soundWas; }
        }

        /// <summary>
        /// Puts Compost Heap and Wood Chipper into the Dev tree, remembering the tree it found, and waits until
        /// both machines are open.
        /// </summary>
        private IEnumerator OpenMachineGates()
        {
            // When both machines are already open, nothing is sent and machineGatesBefore is left
            // untouched.
            if (MachineGatesOpen()) { yield break; }
            ProgressionRecord record = ProgressionState.Current;
            // The ??= keeps the first tree seen, so a second call before the restore cannot
            // replace it with a tree that already holds the machines. A null record is saved as
            // (null, false).
            machineGatesBefore ??= (record?.DevNodes, record?.DevEnforce == true);
            // The list sent is the active nodes plus MachineGateNodes, and the ordinal Distinct
            // keeps nodes that are already present from appearing twice. Only the sent flag and
            // the reply are used from the result.
            var (sent, _, reply) = ProgressionState.SetDev(Progression
                .ActiveNodes(record, ProgressionState.Config, record?.On == true)
                .Concat(MachineGateNodes).Distinct(StringComparer.Ordinal).ToList(), record?.DevEnforce == true);
            Check(sent, "the Dev tree takes Compost Heap and Wood Chipper (" + (reply ?? "sent") + ")");
            // MachineGatesOpen is evaluated again after the wait, so the check records the state
            // as it stands when the wait ends.
            yield return WaitFor(MachineGatesOpen); Check(MachineGatesOpen(), "with Compost Heap and Wood Chipper in the Dev tree, the compost bin and the wood chipper are open");
            yield return Frames(HudJobsStopAsksAbove);
        }

        /// <summary>Restores the Dev tree the ward found, on every way out (operator r1635).</summary>
        private IEnumerator WithMachineGatesRestored(IEnumerator body)
        {
            // restored stays null unless the finally action found a saved tree. In that case the
            // routine ends with no wait and no check.
            System.Func<bool> restored = null;
            yield return GuardedFinally(body, () =>
            {
                // No saved tree means OpenMachineGates changed nothing, so there is nothing to
                // restore.
                if (machineGatesBefore is not { } gates) { return; }
                var (before, enforce) = gates;
                // The field is cleared before SetDev, so a later OpenMachineGates records the tree
                // afresh.
                machineGatesBefore = null;
                ProgressionState.SetDev(before, enforce);
                // The tree counts as restored when the current DevNodes equal the saved list in
                // order, or when both are null. A saved null against any current list counts as
                // not restored.
                restored = () => ProgressionState.Current?.DevNodes is { } now
                    ? before != null && now.SequenceEqual(before)
                    : before == null;
            });
            if (restored == null) { yield break; }
            yield return WaitFor(restored, 10f);
            // restored() is read again after the wait, so the check reflects the tree as it stands
            // then.
            Check(restored(), "the Dev tree is back as it was before the run opened its skills (Compost Heap and Wood Chipper, or the queue's)");
        }

        /// <summary>
        /// Add hexes hides while the queue holds one hex, and its toggle and Shift + B do nothing then; once the
        /// queue grows it shows, with no reload.
        /// </summary>
        private IEnumerator CheckAddHexesWaitsForQueue(System.Func<VisualElement> button)
        {
            SiteController controller = bootstrap.Controller;
            // The routine only runs while Add hexes is closed.
            if (controller.AddHexesOpen) { yield break; }
            yield return Frames(6);
            Check(!Displayed(button()), $"with a queue of {controller.QueueLimit} hex Add hexes hides (operator r1759)");
            // Both the toggle and the brush-size step are tried, and BrushSelect must still be
            // false two frames later.
            controller.ToggleAddHexes(); controller.StepBrushSize(); yield return Frames(2);
            Check(!controller.BrushSelect, "its toggle and Shift + B leave Add hexes off while the queue holds one hex");
            yield return SaveFrame5Capture("frame5-no-add-hexes");
            // The one-hex selection check has to come before OpenRoomyQueue, because it returns at
            // once unless QueueLimit is exactly 1.
            yield return CheckQueueFullSelection();
            yield return OpenRoomyQueue();
            yield return Frames(6);
            Check(controller.AddHexesOpen && Displayed(button()), $"Add hexes shows once the queue grows (limit {controller.QueueLimit}), with no reload");
        }

        /// <summary>
        /// At a queue of one hex, a selection of several hexes keeps one and says nothing; touch selects through
        /// the controller, the mouse by a drag around the hexes.
        /// </summary>
        private IEnumerator CheckQueueFullSelection()
        {
            SiteController controller = bootstrap.Controller;
            // A null limit also returns here, since null never equals 1.
            if (controller.QueueLimit != 1) { yield break; }
            // group holds the hexes that Brush picks with size 1 around an open area. Its first
            // hex is framed and is the one the selection is expected to keep.
            List<Cell> group = HexSelection.Brush(OpenArea(), 1, bootstrap.Site);
            Frame(group[0], playTouch ? OfflineStartSeconds : 44f); yield return Frames(HudJobsStopAsksAbove);
            // Any change to ProblemSequence by the end means a problem was raised, which fails the
            // "says nothing" part of the check.
            int problems = controller.ProblemSequence;
            if (playTouch)
            {
                // On touch, one hex replaces the selection and the whole group is then added; that
                // add is what must leave a single hex selected.
                controller.ApplySelection(new[] { group[0].index }, SiteController.SelectOp.Replace, true);
                controller.ApplySelection(group.Select(c => c.index), SiteController.SelectOp.Add, true);
            }
            else
            {
                // The drag runs across the group's screen points padded by 14 on each side, from
                // the smallest x and largest y to the largest x and smallest y.
                List<Vector2> points = group.Select(ScreenOf).ToList();
                yield return Drag(new Vector2(points.Min(p => p.x) - 14, points.Max(p => p.y) + 14),
                        new Vector2(points.Max(p => p.x) + 14, points.Min(p => p.y) - 14));
            }
            yield return Frames(HudJobsStopAsksAbove);
            bool changed = controller.ProblemSequence != problems;
            Check(controller.Selection.Count == 1 && !changed, $"a selection of several hexes at a queue of one keeps one hex and says nothing ({group.Count} asked, {controller.Selection.Count} selected; \"{(changed ? controller.LastProblem : "")}\")");
            yield return SaveFrame5Capture("frame5-queue-full");
            // An empty Replace clears the selection for the checks that follow.
            controller.ApplySelection(Array.Empty<string>(), SiteController.SelectOp.Replace, true);
        }

        /// <summary>Saves a still of the window under -selfTestCaptures, named for the touch layout.</summary>
        private IEnumerator SaveFrame5Capture(string name)
        {
            // Captures are saved only in a windowed run with -selfTestCaptures. The name gets the
            // -touchLayout value appended, or "desktop", for example "frame5-queue-full-desktop".
            if (!UnityEngine.Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
            { yield return SaveWindow(name + "-" + (LaunchArguments.Value("-touchLayout") ?? "desktop")); }
        }

        /// <summary>
        /// A null QueueLimit counts as long.MaxValue, so the queue is roomy whenever World is set.
        /// </summary>
        private bool QueueRoomy() => World != null && (bootstrap.Controller.QueueLimit ?? long.MaxValue) >= RoomyQueue;

        /// <summary>Drag a selection: through the region under a touch, one tap per hex (operator r1695).</summary>
        private IEnumerator SelectArea(List<Cell> cells)
        {
            if (playTouch)
            {
                // Add hexes is tapped only when it is off. The check then expects it on with
                // BrushSize 0, which the message calls 1 hex.
                if (!bootstrap.Controller.BrushSelect) { yield return Act(ToolButton(Verb.Brush), "Add hexes"); }
                Check(bootstrap.Controller.BrushSelect && bootstrap.Controller.BrushSize == 0, $"a tap on Add hexes turns it on at 1 hex (on {bootstrap.Controller.BrushSelect}, size {bootstrap.Controller.BrushSize})");
                foreach (Cell cell in cells) { yield return BrushTap(cell, "hex " + cell.index); }
            }
            else
            {
                List<Vector2> points = cells.Select(ScreenOf).ToList();
                // Uses the same 14-padded corners as the drag in CheckQueueFullSelection, followed
                // by five frames.
                Vector2 min = new(points.Min(p => p.x) - 14, points.Max(p => p.y) + 14), max = new(points.Max(p => p.x) + 14, points.Min(p => p.y) - 14);
                yield return Drag(min, max); yield return Frames(5);
            }
        }

        /// <summary>One Brush tap at a cell, logging when it left the selection as it was (operator r1693).</summary>
        private IEnumerator BrushTap(Cell cell, string what)
        {
            SiteController controller = bootstrap.Controller;
            // Membership is noted before the tap so that a tap which left it unchanged can be
            // detected.
            bool selected = controller.Selection.Contains(cell.index);
            yield return NoDoubleTap();
            yield return IntoField(cell, what);
            Vector2 point = ScreenOf(cell);
            yield return FieldTap(point, "field-brush-tap", what);
            yield return new WaitForSecondsRealtime(CloseLookDown);
            // An unchanged selection is only logged, not failed. The log gives the hex's current
            // screen point, the interface element under the tap, the camera target, the selection
            // and the last problem.
            if (controller.Selection.Contains(cell.index) == selected)
            { UnityEngine.Debug.Log($"SelfTest: the Brush tap on {what} at {point} changed nothing (the hex now at {ScreenOf(cell)}; interface there {bootstrap.Interface.InterfaceAt(point)}; camera target {bootstrap.CameraController.Target}; selection {string.Join(",", controller.Selection)}; problem \"{controller.LastProblem}\")."); }
        }

        /// <summary>Whether the world's gameplay config has both the Compost Heap and the Wood Chipper unlocked.</summary>
        private bool MachineGatesOpen()
        {
            IReadOnlyDictionary<string, long> config = GameplayConfig.WorldValues(World);
            // Missing config values count as closed.
            return config != null && Materials.CompostUnlocked(config) && Materials.ChipperUnlocked(config);
        }

        /// <summary>
        /// A selected tab's word stands inside the tab's slanted sides, and clear of Assign's side when one is
        /// given, by a point or more less a panel pixel.
        /// </summary>
        private void CheckFrame5TabWord(string name, VisualElement tab, VisualElement word, Rect? front)
        {
            if (word == null) { Check(false, "selected: the " + name + " tab has its word"); return; }
            Rect box = tab.worldBound, text = word.worldBound;
            // slant is the slanted side's full horizontal run over the tab's height, and inset is
            // that run at the word's top edge. For a 40-high tab with a slant of 10 and the word's
            // top 30 above the tab's bottom, inset is 10 * 30 / 40 = 7.5.
            float slant = box.height * GrassStreakRows;
            float inset = slant * (box.yMax - text.yMin) / box.height;
            float left = text.xMin - (box.xMin + inset);
            float right = box.xMax - inset - text.xMax;
            // fromFront is the gap between the word's left edge and Assign's slanted right side at
            // the word's bottom. With no front it is infinite, so that part of the check always
            // passes.
            float fromFront = front is Rect side
                ? text.xMin - (side.xMax - slant * (side.yMax - text.yMax) / side.height)
                : float.PositiveInfinity;
            string room = $"{left:0.#} pt free at its left, {right:0.#} at its right" + (front == null ? "" : $", {fromFront:0.#} from Assign's side");
            UnityEngine.Debug.Log($"Frame5Tabs {name}'s word {text.width:0.#} by {text.height:0.#} in a {box.width:0.#} by {box.height:0.#} tab: {room}");
            // pixel is 1 - 1 / scale, floored at 0: a scale of 2 gives 0.5, and a scale of 1 or
            // less gives 0. The 0.01 floor keeps the division finite, and a null panel is treated
            // as scale 1.
            float pixel = Mathf.Max(0f, 1f - 1f / Mathf.Max(0.01f, tab.panel?.scaledPixelsPerPoint ?? 1f));
            Check(left >= pixel && right >= pixel && fromFront >= pixel, "selected: the " + name + " tab's word stands inside its slanted sides, 1 pt or more from each, less a panel pixel, never under 0 (" + room + ")");
        }

        /// <summary>
        /// The Hex Info bar reads in words, a tap folds it so both sections show as one-width bars, one under the
        /// other, and a second tap opens it again with every plant row one bar tall.
        /// </summary>
        private IEnumerator CheckFrame5BothFolded(float slack)
        {
            Hud hud = bootstrap.Interface;
            VisualElement ui = hud.InterfaceRoot;
            VisualElement words = hud.Frame5TrackerShown ? hud.PlantListWordsForTest : null;
            // Returns with no check when the tracker is hidden or its words are not shown.
            if (words == null || !Frame5Shows(words)) { yield break; }
            Check(hud.Frame5MissionFoldedForTest && !hud.Frame5HexFoldedForTest, "selected: Hex Info opens with its plant rows, and the Mission section shows its one line");
            CheckFrame5Bars("selected", false, true, slack);
            var summary = hud.HexSummaryForTest;
            string title = hud.PlantListWordsForTest.Q<Label>(className: "fr-info-title")?.text ?? "";
            Label hint = hud.PlantListWordsForTest.Q<Label>("frame-info-hint");
            Check(hud.PlantListWordsForTest.Q("frame-info-hex-icon") == null && hud.PlantListWordsForTest.Q("frame-info-plant-icon") == null && hud.PlantListWordsForTest.Q("frame-info-seed-icon") == null, "the Hex Info bar uses words, not icons (r1672)");
            // The expected title comes from Hud's own formatter, given the summary fields with
            // false as its fourth argument. The first field must also be positive.
            string expected = Hud.Frame5HexSummaryText(summary.Item1, summary.Item2, summary.Item3, false, summary.Item4);
            Check(summary.Item1 > 0 && title == expected, $"the Hex Info bar reads in words (\"{title}\", expected \"{expected}\")");
            Check(!title.Contains("poor soil"), $"the Hex Info bar leaves out the poor soil count (r1693; \"{title}\")");
            // Whether the hint should show depends on whether the hex has any plant rows.
            bool hasRows = hud.PlantDisplayRows.Any();
            if (hasRows)
            { Check(hint != null && Frame5Shows(hint) && hint.text == "[tap to minimize]", $"the open Hex Info bar shows [tap to minimize] (\"{hint?.text}\")"); }
            else
            { Check(hint == null || !Frame5Shows(hint), "an empty hex hides the toggle hint"); }
            // The tap is followed by a wait for the fold and then further frames, so layout has
            // settled before the sizes are read.
            yield return TapInterface(words, "the open Hex Info bar", false, true, null, () => hud.Frame5HexFoldedForTest);
            yield return WaitFor(() => hud.Frame5HexFoldedForTest, 3f);
            yield return Frames(HudJobsStopAsksAbove);
            Check(hud.Frame5HexFoldedForTest && hud.Frame5MissionFoldedForTest, "a tap on the open Hex Info bar closes it: both sections show their bars");
            if (hasRows)
            { Check(hint != null && Frame5Shows(hint) && hint.text == "[tap to open]", $"the closed Hex Info bar shows [tap to open] (\"{hint?.text}\")"); }
            // The tablet layout's bar line is the height reference here, whatever the touch
            // layout.
            float line = Frame5Layout.BoxLine(InterfaceLayout.Tablet, null);
            Rect mission = ui.Q("frame-tracker").worldBound;
            Rect hex = ui.Q("frame-plant-display").worldBound;
            UnityEngine.Debug.Log($"Frame5BothFolded mission {mission} hex {hex} line {line}");
            Check(Mathf.Abs(mission.height - line) <= slack, $"both closed: the Mission section is one bar, {line} pt ({mission.height})");
            // The hex bar's top must lie between slack above the mission bar's bottom and one line
            // below it, and its height must be at most line + 2 + slack.
            Check(hex.yMin >= mission.yMax - slack && hex.yMin <= mission.yMax + line && hex.height <= line + 2f + slack, $"both closed: the Hex Info bar stands under the Mission bar, one bar tall ({hex}, the mission {mission})");
            Check(Mathf.Abs(hex.xMin - mission.xMin) <= slack && Mathf.Abs(hex.width - mission.width) <= slack, $"both closed: the two bars are one width ({hex}, {mission})");
            CheckFrame5Bars("both closed", false, false, slack);
            CheckEdges("both sections closed");
            yield return Frame5Snapshot("frame5-both-folded", false);
            yield return TapInterface(words, "the Hex Info bar", false, true, null, () => !hud.Frame5HexFoldedForTest);
            yield return WaitFor(() => !hud.Frame5HexFoldedForTest, 3f);
            yield return Frames(HudJobsStopAsksAbove);
            Check(!hud.Frame5HexFoldedForTest && hud.Frame5MissionFoldedForTest, "a tap on the closed Hex Info bar opens it, and the Mission section stays closed");
            CheckFrame5Bars("Hex Info open", false, true, slack);
            // Only rows that are shown are measured.
            List<VisualElement> rows = hud.InterfaceRoot.Q("frame-plant-display").Query(className: "fr-info-row").ToList().Where(Frame5Shows).ToList();
            float rowHeight = Frame5Layout.PlantRowHeight(InterfaceLayout.Tablet, null);
            Check(rows.All(r => Mathf.Abs(r.worldBound.height - rowHeight) <= slack), $"every plant row is one bar tall, {rowHeight} pt ({string.Join(", ", rows.Select(r => r.worldBound.height.ToString("0.#")))})");
        }

        /// <summary>Turns God Mode on or off for the Dev pouch toggles and waits until the world confirms it.</summary>
        private IEnumerator GodModeForPouch(bool on)
        {
            SiteController controller = bootstrap.Controller;
            // When God Mode already matches, nothing is sent.
            if (GameplayConfig.God(controller.ConfirmedWorld) == on) { yield break; }
            var (sent, _, reply) = controller.Submit(new JObject { ["type"] = "progression.god", ["on"] = on }, null, true);
            Check(sent, "God Mode " + (on ? "on" : "off") + " for the Dev pouch toggles (" + reply + ")");
            // The wait ends once the confirmed world reports the requested God value.
            yield return WaitFor(() => GameplayConfig.God(controller.ConfirmedWorld) == on, 10f);
        }
    }
}
