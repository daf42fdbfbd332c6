/*
 * Drives the game through its own camera, HUD buttons, pouch cards and hex taps, then checks what
 * the tutorial coach shows against the exact strings that GameText builds for the same situation.
 * Most routines are coroutines meant to be chained with yield return. Before acting they wait for
 * the job queue to go idle, and after acting they wait bounded times with WaitFor, Frames or
 * realtime seconds, then record the outcome through Check. The coroutines share state through the
 * partial class's fields: the secondFenceSeen and secondPressSeen flags, which make the step 7
 * fence checks run once and in order, and the seed countdown figures that WatchSeedCountdown fills
 * in. Screen captures are saved along the way at the main tutorial stages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The playable thing, played by the self test: selecting hexes, razing, planting and shooing goats through the player's own controls.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Soldera's tutorial played through its helpers, in play order: the tray, the first
        /// gold patch planted and fenced, its plants grown safe and its fence taken down (step 7),
        /// the second patch fenced, the kiawe razed for wood, then the win.</summary>
        IEnumerator TutorialSolderaTest()
        {
            SiteController controller = bootstrap.Controller;
            SiteData.TutorialData board = bootstrap.Site.tutorial;
            var cells = bootstrap.Site.CellsByIndex;
            mouse ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            keyboard ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            yield return WaitFor(() => controller.Tutorial != null, 20f);
            Check(controller.Tutorial is { IsSoldera: true } && controller.DeveloperToolsEnabled,
                $"Soldera's tutorial runs, with developer actions (step {controller.Tutorial?.Step})");
            if (controller.Tutorial is not { IsSoldera: true } || !controller.DeveloperToolsEnabled) yield break;
            yield return SolderaTrayChecks("the start");
            List<List<SiteData.Cell>> patches = (board.goal.patches ?? new string[0][])
                .Select(p => p.Where(cells.ContainsKey).Select(h => cells[h]).ToList()).ToList();
            Check(patches.Count >= 2 && patches.All(p => p.Count > 0), $"Soldera has two gold patches ({patches.Count})");
            if (patches.Count < 2 || patches.Any(p => p.Count == 0)) yield break;
            List<SiteData.Cell> first = patches[0];
            yield return FramePatch(first);
            for (int i = 0; i < first.Count; i++) yield return SolderaPlant(first[i], i);
            yield return OrchardFence(first.Concat(first.Take(1)).Select(c => c.index).ToList(), "the first gold patch");
            yield return SecondFenceAsked(() => FirstFenceComesDown(first), patches[1]);
            yield return SecondFencePress();
            yield return OrchardFence(patches[1].Concat(patches[1].Take(1)).Select(c => c.index).ToList(), "the second gold patch");
            List<SiteData.Cell> kiawe = board.kiawe.Where(k => cells.ContainsKey(k.cell)).Select(k => cells[k.cell]).ToList();
            yield return RazeKiawe(kiawe, board, () => controller.Tutorial == null || controller.Tutorial.Won);
            yield return WaitFor(() => controller.Tutorial == null || controller.Tutorial.Won, 30f);
            Check(controller.Tutorial == null || controller.Tutorial.Won, $"Soldera's tutorial is won (step {controller.Tutorial?.Step})");
        }

        double seedCountdownRise;

        bool secondPressSeen;
        bool secondFenceSeen;
        int seedCountdownFrames;
        float seedBarFall;
        int lookProblems;
        string lookHex;

        /// <summary>The bounds of everything drawn under a root (enabled mesh and skinned mesh renderers); null when nothing is drawn.</summary>
        static Bounds? DrawnBounds(GameObject root)
        {
            // A null root yields an empty list, so the result is null. Only enabled mesh and
            // skinned mesh renderers count, so other renderer types under the root never widen the
            // box.
            List<Renderer> renderers = root == null
                ? new List<Renderer>()
                : root.GetComponentsInChildren<Renderer>().Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToList();
            if (renderers.Count == 0) return null;
            // Starts from the first renderer's box rather than a default Bounds, which sits at the
            // origin and would otherwise be stretched to include it.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }
        /// <summary>The screen rectangle of a box's eight corners; null when any corner lies behind the camera.</summary>
        static Rect? ScreenRectOf(Camera view, Bounds bounds)
        {
            var corners = new List<Vector3>();
            // Each bit of i picks the sign on one axis, so the eight values reach every corner;
            // for example i = 5 (binary 101) gives (+x, −y, +z).
            for (int i = 0; i < 8; i++)
                corners.Add(view.WorldToScreenPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            // A screen z of zero or below means the corner lies at or behind the camera plane,
            // where the projected x and y cannot be trusted.
            if (!corners.All(p => p.z > 0)) return null;
            return Rect.MinMaxRect(corners.Min(p => p.x), corners.Min(p => p.y), corners.Max(p => p.x), corners.Max(p => p.y));
        }
        /// <summary>Frames the camera over a patch: centred on its middle, at a distance that grows with the patch's size.</summary>
        IEnumerator FramePatch(List<SiteData.Cell> patch)
        {
            // The centre is the plain average of the cell coordinates, and reach is the farthest
            // cell from that centre.
            float cx = patch.Average(c => c.x), cz = patch.Average(c => c.z);
            float reach = patch.Max(c => new Vector2(c.x - cx, c.z - cz).magnitude);
            SiteCameraController camera = bootstrap.CameraController;
            // The aim point sits 2 units above the ground at the centre, and the second argument
            // is max(60, reach × 6): a reach of 15 gives 90, while any reach up to 10 stays at 60.
            camera.Frame(SiteFrame.ToUnity(cx, bootstrap.GroundY(cx, cz) + 2, cz), Mathf.Max(60f, reach * 6), 1, camera.Yaw);
            // Realtime seconds, so the camera's move has time to settle even when game time is
            // scaled.
            yield return new WaitForSecondsRealtime(1.5f);
        }
        /// <summary>One hex at a time, razed in the order given.</summary>
        IEnumerator RazeEach(List<SiteData.Cell> cells, string what)
        {
            SiteController controller = bootstrap.Controller;
            foreach (SiteData.Cell cell in cells)
            {
                // Each raze waits for the queue to drain first, so presses never pile onto jobs
                // that are still running.
                yield return WaitQueueIdle(what + ", before the raze of " + cell.index);
                yield return ClickHex(cell, "hex " + cell.index + " (" + what + ")");
                yield return Act(ToolButton(Verb.Raze), "Raze (" + cell.index + ", " + what + ")");
                // The confirm prompt is awaited for up to 3 seconds and answered only if it
                // appeared; a raze with no prompt simply moves on.
                yield return WaitFor(() => controller.PendingRaze != null, 3);
                if (controller.PendingRaze != null) yield return Act(RazeYes(), "Yes, Raze");
            }
        }
        /// <summary>Selects the given hexes: first a plain tap (which replaces the selection), then the rest added to it.</summary>
        IEnumerator SelectCells(List<SiteData.Cell> cells)
        {
            SiteController controller = bootstrap.Controller;
            // Clearing first makes sure that only the given hexes end up selected, with nothing
            // carried over from earlier.
            controller.ClearSelection();
            yield return Frames(2);
            yield return ClickHex(cells[0], "hex " + cells[0].index);
            // Cells that are already in the selection are skipped, so each remaining cell is
            // pressed once in add mode.
            foreach (SiteData.Cell cell in cells.Skip(1).Where(c => !controller.Selection.Contains(c.index))) yield return PressHex(cell, "hex " + cell.index + " (added)", true);
            // On touch, if add-hexes mode was left on, the same button turns it off so later taps
            // replace the selection again.
            if (playTouch && controller.BrushSelect) yield return Act(ToolButton(Verb.Brush), "Add hexes (off)");
            Check(cells.All(c => controller.Selection.Contains(c.index)),
                $"the player selects the hexes ({cells.Count(c => controller.Selection.Contains(c.index))} of {cells.Count})");
        }
        /// <summary>Plants a Soldera hex from the first pouch card, counted from the turn, that holds seeds; the pouch is refilled first when none does.</summary>
        IEnumerator SolderaPlant(SiteData.Cell cell, int turn)
        {
            // The search starts at turn mod 5 and wraps around; turn 7 tries cards 2, 3, 4, 0, 1.
            // When no card holds seeds, FirstOrDefault returns 0, so card 0 is the one refilled
            // and used.
            int card = Enumerable.Range(0, 5).Select(k => (turn + k) % 5).FirstOrDefault(k => SeedsOn(k) > 0);
            if (SeedsOn(card) == 0)
            {
                // The pause gives the dev action's seeds time to reach the pouch before SeedsOn is
                // read through the card press.
                AddPouchSeeds(); yield return new WaitForSecondsRealtime(1.5f);
            }
            yield return WaitQueueIdle("Soldera, before planting hex " + cell.index);
            yield return ClickHex(cell, "Soldera hex " + cell.index);
            yield return Act(Pouch(card), $"pouch card {card + 1}");
            // Planting is asynchronous, so the test waits up to 8 seconds and then checks once
            // more, whatever the wait's outcome.
            yield return WaitFor(() => TutorialGuide.HoldsPlayerPlant(bootstrap.Controller.World, cell.index), 8);
            Check(TutorialGuide.HoldsPlayerPlant(bootstrap.Controller.World, cell.index), $"a pouch card plants the Soldera hex (card {card + 1}, {cell.index})");
        }
        IEnumerator FenceLegPress(SiteData.Cell cell, string what)
        {
            // An off-screen hex is first brought into view, and ScreenOf is read again afterwards
            // so the press lands at its new position.
            if (!InCameraPixels(ScreenOf(cell)))
                yield return IntoField(cell, what);
            if (playTouch)
            {
                // Touch play pauses briefly and taps with a fresh interface touch, while mouse
                // play clicks at the same point.
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Tap(NextInterfaceTouch(), ScreenOf(cell));
            }
            else yield return ClickAt(ScreenOf(cell));
            yield return Frames(5);
        }
        /// <summary>Step 7, once Aunty has asked for the second fence: the instruction names Fence and the Fence button pulses.</summary>
        IEnumerator SecondFencePress()
        {
            Hud hud = bootstrap.Interface;
            // Runs only once, after SecondFenceAsked has seen the request, and only while the
            // tutorial is still on the restore step and the HUD still asks for the second fence.
            if (secondFenceSeen && !secondPressSeen && bootstrap.Controller.Tutorial?.StepId == "restore"
                && hud.SolderaSituationForTest.AsksSecondFence)
            {
                // The flag is set before the waits, so a later call skips this check even if it
                // fails.
                secondPressSeen = true;
                yield return WaitFor(() => hud.SolderaSituationForTest.Fence == GameText.FencePart.Press && Pulsing(ToolButton(Verb.Fence)), 3);
                // The expected instruction comes from the same GameText function, with the fence
                // part set to Press, so the check compares whole strings.
                string restoreDoWhile = GameText.SolderaDo("restore", new GameText.SolderaSituation { Touch = playTouch, SecondPatchOpen = true, Fence = GameText.FencePart.Press });
                Check(hud.CoachDoForTest == restoreDoWhile && Pulsing(ToolButton(Verb.Fence)),
                    $"step 7: with the start hex selected, the instruction names Fence and it pulses ({hud.CoachDoForTest}; pulsing {Pulsing(ToolButton(Verb.Fence))})");
                yield return SaveTutorialWindow("soldera-step-7-second-fence-press");
            }
        }
        /// <summary>Step 7: Aunty asks for a fence round the second gold patch, once the first patch's plants are safe.</summary>
        IEnumerator SecondFenceAsked(Func<IEnumerator> lesson, List<SiteData.Cell> patch)
        {
            // Returns straight away once the request has been seen. If the request never comes
            // within the wait, the flag stays false and a later call tries again.
            if (secondFenceSeen) yield break;
            Hud hud = bootstrap.Interface;
            yield return new WaitForSecondsRealtime(0.6f);
            // When the first patch's plants are already safe under the economy, the caller's
            // lesson runs first, then the camera is framed back on the patch.
            if (hud.SolderaSituationForTest.Economy && hud.SolderaSituationForTest.PlantsSafe) { yield return lesson(); yield return FramePatch(patch); }
            yield return WaitFor(() => hud.SolderaSituationForTest.AsksSecondFence, 3);
            if (!hud.SolderaSituationForTest.AsksSecondFence) yield break;
            secondFenceSeen = true;
            string restoreRestDo = GameText.SolderaDo("restore", new GameText.SolderaSituation { Touch = playTouch, SecondPatchOpen = true, Fence = GameText.FencePart.Select });
            // Fence must not pulse yet: the pulse belongs to the next stage, when the start hex is
            // selected.
            Check(hud.CoachLine == "The goats can still get into the second gold patch. Let's fence it too!" && hud.CoachDoForTest == restoreRestDo && !Pulsing(ToolButton(Verb.Fence)),
                $"step 7: Aunty asks for a fence round the second patch, and points at its start hex ({hud.CoachLine} / {hud.CoachDoForTest}; Fence pulsing {Pulsing(ToolButton(Verb.Fence))})");
            yield return SaveTutorialWindow("soldera-step-7-second-fence");
        }

        /// <summary>The restore step's SolderaSituation as the world stands now.</summary>
        GameText.SolderaSituation SolderaRestoreNow()
        {
            SiteController controller = bootstrap.Controller;
            // The confirmed world is preferred, and the working world is used only when no
            // confirmed one exists.
            JObject world = controller.ConfirmedWorld ?? controller.World;
            // Economy and SafeStage 3 are fixed for this step. Unfence is copied from the HUD's
            // current situation rather than worked out from the world.
            return new GameText.SolderaSituation { Economy = true, SafeStage = 3, PlantsSafe = TutorialGuide.SolderaSafeFencePosts(world, bootstrap.Site, controller.Tutorial).Count > 0,
                NeedWood = TutorialGuide.SolderaOutOfWood(world, GameplayConfig.WorldValues(world)),
                OldRails = SiteRules.OldLines(world).Count > 0, SecondPatchOpen = TutorialGuide.SolderaSecondPatchOpen(world, bootstrap.Site, controller.Tutorial, controller.Catalog),
                Unfence = bootstrap.Interface.SolderaSituationForTest.Unfence, Touch = playTouch };
        }
        /// <summary>Grows the first patch's plants until they are safe, then teaches taking the first fence down.</summary>
        IEnumerator FirstFenceComesDown(List<SiteData.Cell> firstPatch)
        {
            SiteController controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            // Up to six rounds, each growing every patch hex once and then waiting 2 seconds, so
            // about 12 seconds at most. The loop stops early once the plants are safe or the
            // tutorial leaves step 7.
            for (int u = 0; u < 6 && controller.Tutorial?.Step == 7 && !hud.SolderaSituationForTest.PlantsSafe; u++)
            { foreach (SiteData.Cell cell in firstPatch) controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index }); yield return new WaitForSecondsRealtime(2f); }
            // The situation is read once after growing, and both the check and the lesson decision
            // use this snapshot.
            GameText.SolderaSituation restoreGrownPatch = hud.SolderaSituationForTest;
            bool happened = restoreGrownPatch.Economy && restoreGrownPatch.PlantsSafe;
            // On failure, each hex's residents are logged with species, stage and birth stage cap,
            // to show which plant fell short.
            if (!happened)
                Debug.Log("SelfTest: the first patch's plants: " + string.Join(", ", firstPatch.Select(c => c.index + " " + string.Join("/", SiteRules.Residents(WorldCells.Hex(controller.ConfirmedWorld, c.index)).Select(plant => $"{plant["species"]} stage {plant["stage"]} cap {plant["birthStageCap"]}")))) + ".");
            Check(happened, $"step 7 teaches taking the first fence down once a safe plant stands in each of its gold hexes (economy {hud.SolderaSituationForTest.Economy}, plants safe {hud.SolderaSituationForTest.PlantsSafe})");
            if (happened) yield return UnfenceLesson(firstPatch);
        }
        /// <summary>Step 7's lesson: the first patch's fence is selected and deleted, and its posts come down.</summary>
        IEnumerator UnfenceLesson(List<SiteData.Cell> firstPatch)
        {
            SiteController controller = bootstrap.Controller;
            List<string> posts = firstPatch.Select(c => c.index).Where(controller.IsPost).ToList();
            Check(posts.Count > 0, $"step 7: the first patch's fence stands ({posts.Count} posts)");
            if (posts.Count == 0) yield break;
            controller.ApplySelection(posts, SiteController.SelectOp.Replace, false);
            yield return Frames(3);
            yield return Act(ToolButton(Verb.Delete), "Delete, on the first patch's fence", true);
            yield return WaitFor(() => posts.All(id => !controller.IsPost(id)), posts.Count * 2f + 10f);
            Check(posts.All(id => !controller.IsPost(id)), $"step 7: the first fence comes down ({string.Join(",", posts.Where(controller.IsPost))} left)");
        }
        /// <summary>Adds seeds to every pouch slot that holds a species, through the dev action debug.seeds.add.</summary>
        void AddPouchSeeds()
        {
            SiteController controller = bootstrap.Controller;
            // The view model is rebuilt here so the slot list matches the controller now; empty
            // slots get no seeds.
            foreach (PouchSlotView slot in SiteViewModel.Build(controller).Pouch.Where(slot => slot.Species != null))
                controller.DevAction(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = slot.SlotId, ["species"] = slot.Species });
        }
        /// <summary>Frames a goat close up and taps it, up to three attempts, until it is the selected animal.</summary>
        IEnumerator SelectGoat(string id)
        {
            SiteController controller = bootstrap.Controller;
            SiteCameraController camera = bootstrap.CameraController;
            Camera view = camera.GetComponent<Camera>();
            // The loop stops as soon as the goat is the selected animal; after three failed
            // attempts it returns without a check and leaves that to the caller.
            for (int attempt = 0; attempt < 3 && controller.SelectedAnimal != id; attempt++)
            {
                var goat = bootstrap.View.Goats.FirstOrDefault(g => g.Item1 == id);
                // When the goat isn't currently in the view's list, the loop only waits and uses
                // up an attempt.
                if (goat.Item2 == null) { yield return Frames(HudJobsStopAsksAbove); continue; }
                camera.Frame(goat.Item2.transform.position + Vector3.up * 4f, SkyDayTurnSeconds, 0.9f, camera.Yaw);
                yield return Frames(5);
                // The tap aims at a point above the goat's transform, not at its root, which sits
                // at ground level.
                Vector3 head = view.WorldToScreenPoint(goat.Item2.transform.position + Vector3.up * CloseLookDown);
                yield return Click(new Vector2(head.x, head.y));
                yield return Frames(3);
            }
        }
        /// <summary>Shoos up to six goats standing in the given hexes, one at a time; Kolohe only when asked.</summary>
        IEnumerator ShooGoatsIn(List<string> hexes, string what, bool kolohe = false)
        {
            // An open shoo teaching card is handled first, so it does not sit between the player
            // and the goats.
            if (bootstrap.Interface.TeachCardIdForTest == "shoo") yield return SolderaCard("shoo", what + ": the first goat shut inside the fence");
            SiteController controller = bootstrap.Controller;
            // Goats are gathered across all hexes at server time. Kolohe is left out unless asked
            // for, Distinct keeps a goat found in two hexes from being shooed twice, and at most
            // six are taken.
            List<string> yard = hexes.SelectMany(hex => bootstrap.View.GoatsInCell(hex, bootstrap.ServerNow)).Where(g => kolohe || g != controller.Tutorial?.Kolohe).Distinct().Take(6).ToList();
            foreach (string goat in yard)
            {
                // Clearing before each tap makes the goat the only selection when Shoo is pressed.
                controller.ClearSelection(); yield return Frames(2); yield return SelectGoat(goat);
                // A goat that could not be selected is logged and skipped rather than failed,
                // since goats keep moving.
                if (controller.SelectedAnimal != goat) { Debug.Log("SelfTest: " + goat + " walked off before its tap (" + what + ")."); continue; }
                yield return Act(ToolButton(Verb.Shoo), "Shoo (" + what + ": " + goat + ")");
                yield return Frames(HudJobsStopAsksAbove);
            }
            // Leaves nothing selected for whatever step comes next.
            controller.ClearSelection();
        }
        /// <summary>the camera's output rectangle in pixels</summary>
        Rect CameraPixels => bootstrap.CameraController.GetComponent<Camera>().pixelRect;
        /// <summary>
        /// All comparisons are strict, and margin shrinks every side; a 1920-pixel-wide rect with
        /// margin 20 accepts x only in (20, 1900).
        /// </summary>
        bool InCameraPixels(Vector2 p, float margin = 0) { Rect pixels = CameraPixels; return p.x > pixels.xMin + margin && p.y > pixels.yMin + margin && p.x < pixels.xMax - margin && p.y < pixels.yMax - margin; }

        IEnumerator CheckSkillsAside()
        {
            Hud hud = bootstrap.Interface;
            SkillProgress progress = hud.SkillSource.Progress;
            // The side line is expected only when the tutorial reached step 2 at level 1 with
            // skills enabled; otherwise every check here is skipped with a log line.
            if (tutorialStartLevel != 1 || !hud.SkillSource.Enabled) { Debug.Log($"SelfTest: no side tutorial expected (level {tutorialStartLevel} at step 2, skills {(hud.SkillSource.Enabled ? "on" : "off")}); its checks are skipped."); yield break; }
            yield return WaitFor(() => progress.Level >= 2 && hud.SkillsAsideShownForTest, 15);
            Check(progress.Level >= 2 && hud.SkillsAsideStateForTest == "Told" && hud.SkillsAsideShownForTest, $"step 6: the first level-up starts Aunty's side line (level {progress.Level}, {progress.Xp} XP; state {hud.SkillsAsideStateForTest}, shown {hud.SkillsAsideShownForTest})");
            Check(hud.SkillsAsideTextForTest == GameText.SkillsAsideLevelUp(progress.Level, playTouch), $"her side line names the level and the person entry (\"{hud.SkillsAsideTextForTest}\")");
            // The aside must sit beside the coach's own line, not replace it, and the step's
            // instruction must stay non-empty.
            Check(hud.CoachLine != hud.SkillsAsideTextForTest && !string.IsNullOrEmpty(hud.CoachDoForTest), $"the step's line and instruction stay beside it (\"{hud.CoachLine}\"; \"{hud.CoachDoForTest}\")");
            Check(hud.SkillsAsideGlowsForTest, "the person entry glows beside the step's highlight");
            Check(!hud.SkillsOpen, "the page does not open by itself");
            yield return SaveTutorialCapture("tutorial-skills-aside");
        }

        /// <summary>Watches the seeds ribbon every frame until done or the time runs out: the distinct captions, the largest rise of the countdown and the largest fall of the bar.</summary>
        IEnumerator WatchSeedCountdown(Func<bool> done, float seconds)
        {
            Hud hud = bootstrap.Interface;
            // The shared countdown results are reset first, so they describe this watch alone.
            seedCaptions.Clear();
            seedCountdownFrames = 0;
            seedCountdownRise = seedBarFall = 0;
            double? lastSeconds = null; float lastFill = -1;
            float until = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < until)
            {
                string caption = hud.SeedBarCaptionForTest; float fill = hud.SeedBarForTest;
                // A negative fill or a null caption means the ribbon isn't showing, and such
                // frames are not counted.
                if (fill >= 0 && caption != null)
                {
                    // A caption is added on the first counted frame and whenever it differs from
                    // the last, so "12 s", "12 s", "11 s" leaves two entries. The first-frame test
                    // comes first, which keeps [^1] from reading an empty list.
                    if (seedCountdownFrames++ == 0 || seedCaptions[^1] != caption) seedCaptions.Add(caption);
                    // lastSeconds moves only on captions that parse. A jump from 10 to 14 records
                    // a rise of 4, and because a full bar reads as 0, a refill to "1 min"
                    // afterwards records 60.
                    if (CaptionSeconds(caption, fill) is double seconds2) { if (lastSeconds is double last && seconds2 > last) seedCountdownRise = Math.Max(seedCountdownRise, seconds2 - last); lastSeconds = seconds2; }
                    // Only drops in the bar count; a fill going from 0.9 to 0.1 records a fall of
                    // 0.8.
                    if (lastFill >= 0 && fill < lastFill) seedBarFall = Mathf.Max(seedBarFall, lastFill - fill);
                    lastFill = fill;
                }
                yield return null;
            }
            Debug.Log($"SelfTest: step 7's countdown over {seedCountdownFrames} frames: {string.Join(" → ", seedCaptions)} (largest rise {seedCountdownRise:0} s; largest fall of the bar {seedBarFall:0.00}).");
        }
        /// <summary>The seconds a countdown caption names (a number with s or min); zero once the bar is full; null when it names none.</summary>
        static double? CaptionSeconds(string caption, float fill)
        {
            // A full bar counts as zero whatever its caption says.
            if (fill >= 1) return 0;
            // Only the first number followed by s or min is read, and \b rejects words such as
            // "sec": "2min" gives 120, and "1 min 30 s" gives 60, not 90.
            var match = Regex.Match(caption, @"(\d+)\s*(s|min)\b");
            return match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * (match.Groups[2].Value == "min" ? 60 : 1) : null;
        }
        /// <summary>Saves a capture only outside batch mode and under -selfTestCaptures.</summary>
        IEnumerator SaveTutorialCapture(string name)
        {
            if (!Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                yield return SaveWindow(name);
        }
        /// <summary>Razes and replants the gold hexes after the first, one at a time, checking the guide at each stage.</summary>
        IEnumerator AreaOneAtATime(List<SiteData.Cell> area2)
        {
            SiteController controller = bootstrap.Controller;
            // The first gold hex is not razed here; it serves only as the planted hex to look at.
            List<SiteData.Cell> rest = area2.Skip(1).ToList();
            for (int i = 0; i < rest.Count; i++)
            {
                SiteData.Cell cell = rest[i];
                // Only the first pass saves captures and makes the detour to look at a planted
                // hex.
                bool first = i == 0;
                yield return ClickHex(cell, "gold hex " + cell.index + " alone");
                yield return Frames(HudJobsStopAsksAbove);
                yield return GuideChecks("step-6-selected");
                if (first)
                {
                    yield return SaveTutorialWindow("tutorial-step-6-selected");
                    if (playTouch && Hud.Frame5)
                        Check(controller.Selection.Count > 0, $"step 6: a gold hex is selected ({controller.Selection.Count} selected; Hex Info shown: {bootstrap.Interface.PlantDisplayShown})");
                }
                // The sequence numbers are taken before the raze, so the check after the wait
                // catches any summary or problem that this raze adds.
                int summaries = controller.JobSummarySequence;
                int problems = controller.ProblemSequence;
                RazeHexesHoldOnlyInvasive("step 6");
                yield return WaitQueueIdle("step 6, before the raze of gold hex " + cell.index);
                yield return Act(ToolButton(Verb.Raze), "Raze");
                yield return GuideChecks("step-6-razing");
                yield return Frames(HudJobsStopAsksAbove);
                RazeAsksNothing("step 6");
                if (first)
                {
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return SaveTutorialCapture("tutorial-step-6-razing");
                }
                // Four seconds for the raze to finish before the razed-state guide checks.
                yield return new WaitForSecondsRealtime(4);
                yield return GuideChecks("step-6-razed");
                Check(controller.JobSummarySequence == summaries && controller.ProblemSequence == problems,
                    $"step 6: the raze of gold hex {cell.index} ends without a skip summary or a problem ({controller.LastJobSummary}; {controller.LastProblem})");
                if (first)
                {
                    // The problem count and the looked-at hex are recorded before the look press,
                    // so that press can be judged on its own.
                    lookProblems = controller.ProblemSequence; lookHex = area2[0].index;
                    yield return PressHex(area2[0], "a planted hex of area 2 (to look at it)", false);
                    yield return GuideChecks("step-6-look");
                    yield return SaveTutorialWindow("tutorial-step-6-look");
                    // The look press moved the selection, so the razed hex is selected again
                    // before planting.
                    yield return ClickHex(cell, "gold hex " + cell.index + " again");
                    yield return Frames(HudJobsStopAsksAbove);
                }
                yield return GuideChecks("step-6-seed");
                yield return WaitQueueIdle("step 6, before planting gold hex " + cell.index);
                // Cards are tried in the order 2, 3, 4, 0, 1; when none holds seeds,
                // FirstOrDefault on the int array gives 0, not 2.
                int card = new[] { 2, 3, 4, 0, 1 }.FirstOrDefault(k => SeedsOn(k) > 0);
                yield return Act(Pouch(card), $"pouch card {card + 1}");
                yield return WaitFor(() => PlayerPlantsIn(cell.index) > 0, 8);
                Check(PlayerPlantsIn(cell.index) > 0, $"gold hex {cell.index} holds a plant");
                yield return Frames(HudJobsStopAsksAbove);
            }
        }
        /// <summary>Plants a hex with the Plant tool: a pouch card with nothing selected turns it on, then a tap on the hex plants it.</summary>
        IEnumerator PlantHexWithTool(SiteData.Cell cell, int card, bool queuePrepared = false)
        {
            SiteController controller = bootstrap.Controller;
            // Callers that have already prepared the queue pass true, so it is not prepared twice.
            if (!queuePrepared) yield return PreparePlantToolQueue(cell);
            yield return Act(Pouch(card), $"pouch card {card + 1} with nothing selected");
            yield return Frames(5);
            Check(controller.ActiveBrush == Verb.Plant, $"with nothing selected, pouch card {card + 1} turns the Plant tool on (tool {controller.ActiveBrush?.ToString() ?? "none"}, {controller.Selection.Count} selected)");
            // The soft no count, the slot stock and the plant jobs are captured before the tap, so
            // a failed tap can be explained against them.
            int softNos = controller.SoftNoCount; string before = SlotStock(card) + "; plant jobs: " + PlantJobsText();
            yield return ClickHexOnce(cell, "yard hex " + cell.index + " with the Plant tool");
            yield return WaitFor(() => PlayerPlantsIn(cell.index) > 0, 8);
            // The diagnostic line is written only when the tap planted nothing; the check follows
            // either way.
            if (PlayerPlantsIn(cell.index) == 0)
                Debug.Log($"SelfTest: the Plant tool's tap on yard hex {cell.index} planted nothing: soft no {controller.SoftNoCount - softNos}, " +
                          $"last job refusal {controller.Jobs.LastReason ?? "none"}; before the tap {before}; now {SlotStock(card)}; plant jobs: {PlantJobsText()}.");
            Check(PlayerPlantsIn(cell.index) > 0, $"the Plant tool of pouch card {card + 1} planted yard hex {cell.index}");
        }
        /// <summary>One yard hex: selects it, plants it with the pouch's named step, checks. PlantHexWithTool for the Plant tool's tap-direct alternative.</summary>
        IEnumerator PlantHex(SiteData.Cell cell, int card)
        {
            yield return ClickHex(cell, "yard hex " + cell.index);
            // The queue drains after the hex is selected and before the pouch press.
            yield return WaitQueueIdle("step 8, before planting yard hex " + cell.index);
            yield return PlantSelectedHex(cell, card);
        }
        /// <summary>The pouch's named step for a hex already selected.</summary>
        IEnumerator PlantSelectedHex(SiteData.Cell cell, int card, bool check = true)
        {
            yield return Act(Pouch(card), $"pouch card {card + 1}");
            yield return WaitFor(() => PlayerPlantsIn(cell.index) > 0, 8);
            // Callers pass false when they make their own check after planting.
            if (check) Check(PlayerPlantsIn(cell.index) > 0, $"pouch card {card + 1} planted yard hex {cell.index}");
        }
    }
}
