/*
 * Drives the running Play scene with queued mouse and keyboard state events, then counts the
 * rendered frames and milliseconds until the screen and then the authority reflect each input.
 * ClickAt and PressKey stamp inputFrame and inputTime once their input has been processed, and
 * Timed and TimedJob read those stamps, so the input coroutine must run inside them before
 * anything is measured. The predicted world (controller.World) is what the screen shows, and
 * ConfirmedWorld is the authority's answer; helpers read one or the other to tell a prediction
 * from a confirmation. Results go through Check, timing text collects in timingLines, and
 * MeasurePower counts drawn frames against what the frame-rate cap allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    // The machine's user, driving the running Play scene through the same device APIs a player touches.
    //
    // Each timing waits for what is rendered: the frame counts say when the screen agrees with the input, and
    // the millisecond times add what the frame rate costs.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        double inputTime;

        // An empty plantable hex gets a fence post: each candidate is asked in turn until the authority confirms one.
        private IEnumerator PlacePost(Action<string> placed)
        {
            SiteController controller = bootstrap.Controller;
            // Nothing is submitted until a session is connected and a confirmed world exists, with
            // a 15 s limit on the wait.
            yield return WaitFor(() => (controller.Session?.Connected ?? false) && controller.ConfirmedWorld != null, 15f);
            // Candidates are read from the predicted world: no pasture, no infrastructure and no
            // residents. At most eight are tried, in site order, so eight refusals in a row leave
            // no post.
            List<World.SiteData.Cell> free = bootstrap.Site.cells.Where(c =>
                c.pasture == null && c.infrastructure.Count == 0
                && SiteRules.Residents(Net.WorldCells.Hex(controller.World, c.index)).Count == 0)
                .Take(8).ToList();
            foreach (World.SiteData.Cell cell in free)
            {
                // A false first tuple item means the submission was not taken, and the next cell
                // is tried.
                if (!controller.Submit(new Newtonsoft.Json.Linq.JObject
                    { ["type"] = "post.add", ["cell"] = cell.index }, null, true).Item1) continue;
                // A drained pending queue means the authority has answered, so the confirmed world
                // is read only after it.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                // A post counts only when the confirmed fencePosts array holds this cell's index;
                // the callback then runs once and the loop stops.
                if (controller.ConfirmedWorld?["fencePosts"] is Newtonsoft.Json.Linq.JArray posts
                    && posts.Any(p => (string)p == cell.index))
                {
                    placed(cell.index);
                    break;
                }
            }
            // Counts every confirmed post, not only this run's, so a post standing from earlier
            // also passes the check.
            int count = (controller.ConfirmedWorld?["fencePosts"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0;
            Check(count > 0, $"a fence post stands in the player's own Pacific Flight world ({count} posts)");
        }

        // The pouch rows' boxes, in full-window panel coordinates.
        private Rect[] PouchRowBoxes()
        {
            VisualElement hud = bootstrap.Interface.InterfaceRoot;
            // Always ten boxes, indexed by slot from frame-slot-0 to frame-slot-9; each row box is
            // the slot's parent's bounds, and a missing slot or parent gives an empty Rect in its
            // place.
            return Enumerable.Range(0, 10)
                .Select(i => hud.Q($"frame-slot-{i}")?.parent?.worldBound ?? default).ToArray();
        }

        // Opens a film of the pouch rows when -pouchRowsFilm is passed; it needs a window and a capture directory.
        private FilmFrames PouchRowsFilm()
        {
            // A null result means no film, so callers must accept null.
            if (!LaunchArguments.Has("-pouchRowsFilm")) return null;
            // Batch mode has no window to capture, and without a capture directory there is
            // nowhere to write.
            if (CaptureDirectory == null || Application.isBatchMode)
            {
                Debug.Log("SelfTest: -pouchRowsFilm saves no film: it needs a window and -selfTestCaptures.");
                return null;
            }
            FilmFrames film = new FilmFrames(this, CaptureDirectory, "pouch-rows-film-touch");
            // The film started here is closed only by EndPouchRowsFilm.
            film.Begin();
            return film;
        }

        private IEnumerator EndPouchRowsFilm(FilmFrames film)
        {
            // Thirty more frames are filmed, so the film holds the rows settling after the last
            // step before End closes it.
            yield return Frames(30);
            film.End();
        }

        // A fixed-format reading of a value, whatever culture this build formats numbers in.
        private static string Inv(FormattableString text) => FormattableString.Invariant(text);

        // Watches the device for `seconds` and tallies the frames drawn by the reason the frame-rate cap gives.
        private IEnumerator MeasurePower(string state, float seconds, Action<PowerSample> done)
        {
            Dictionary<string, int> reasons = new Dictionary<string, int>();
            // A one-element buffer, reused for every frame's timing read.
            FrameTiming[] timings = new FrameTiming[1];
            double work = 0;
            double gpu = 0;
            double allowed = 0;
            int frames = 0;
            int worked = 0;
            int timed = 0;
            double start = Time.realtimeSinceStartupAsDouble;
            yield return null;                                // let the cap's change to this state reach the device
            // The cap and its reason are read every frame, so a cap that changes during the window
            // is followed frame by frame.
            while (Time.realtimeSinceStartupAsDouble - start < seconds)
            {
                frames++;
                // Each frame's duration times the cap's fps: two seconds of 1/30 s frames at a 30
                // fps cap sum to about 60 allowed frames.
                allowed += Time.unscaledDeltaTime * PowerBudget.Fps;   // the frames the device at most draws
                // Only frames with a positive main-thread time are averaged, so frames with no
                // reading do not pull the average down.
                if (MainThreadWork.LastMs > 0) { work += MainThreadWork.LastMs; worked++; }
                // GetLatestTimings returns how many timings it wrote; where none are available
                // GpuMs stays 0.
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
                { gpu += timings[0].gpuFrameTime; timed++; }   // the GPU's own clock, not the wait for one
                PowerBudget.Reason of = PowerBudget.Why;
                string reason = of.ToString().ToLowerInvariant();
                // A reason seen for the first time starts from 0.
                reasons.TryGetValue(reason, out int seen);
                reasons[reason] = seen + 1;
                yield return null;
            }
            // Averages divide by the frames that reported, not by all frames, and fall back to 0.
            // Cap is the cap at the end of the window.
            PowerSample sample = new PowerSample
            {
                State = state, Frames = frames, Seconds = Time.realtimeSinceStartupAsDouble - start,
                WorkMs = worked > 0 ? work / worked : 0, GpuMs = timed > 0 ? gpu / timed : 0,
                Reasons = reasons, Cap = PowerBudget.Fps
            };
            // The most frequent reason; since OrderByDescending is stable, a tie goes to the
            // reason seen first.
            string why = reasons.OrderByDescending(r => r.Value).First().Key;
            Debug.Log(Inv($"Power test: {state}: {sample.Frames} frames in {sample.Seconds:0.0} s, {sample.PerMinute:0} frames a minute ({sample.Fps:0.0} fps); cap {sample.Cap} fps ({string.Join(", ", reasons.Select(r => $"{r.Key} {r.Value}"))}); main-thread work {sample.WorkMs:0.00} ms a frame, {sample.WorkMs * sample.Fps:0} ms a second; GPU {sample.GpuMs:0.00} ms a frame, {sample.GpuMs * sample.Fps:0} ms a second."));
            Debug.Log("Power test: " + state + ": " + PowerBudget.Status);
            // Allows 5 % plus two frames of slack: with 60 allowed, up to 65 drawn frames pass.
            Check(frames <= allowed * 1.05 + 2,
                Inv($"{state}: the frame-rate cap applies ({frames} frames, the caps allow {allowed:0}; mostly {why})"));
            // The sample is handed over before profiling, so the caller has it even while
            // ProfilePower still runs.
            done(sample);
            // Profiling lasts the sampling time, but never more than 5 s.
            yield return ProfilePower(state, Mathf.Min(seconds, 5f));
        }

        private static IEnumerator Seconds(float seconds)
        {
            // Real time, unaffected by the time scale; with zero or negative seconds it yields no
            // frame at all.
            double until = Time.realtimeSinceStartupAsDouble + seconds;
            while (Time.realtimeSinceStartupAsDouble < until) yield return null;
        }

        // Grown trees on empty plantable hexes, for the Collect timing.
        private void PlantSeedTrees()
        {
            SiteController controller = bootstrap.Controller;
            // Asks for eight empty cells and skips the first four, so at most four trees are
            // planted, and none when fewer than five cells are found.
            seedCells = EmptyPlantableCells(8, LevelColourPlantElevation).Skip(4).ToList();
            // A slot qualifies only when its species is in the catalogue and is not ground cover;
            // an unknown species gives null, which is not false.
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p =>
                p.Species != null && controller.Catalog.Get(p.Species)?.isGroundCover == false);
            if (slot == null)
            {
                // An empty seedCells list tells later code there are no trees for the Collect
                // timing.
                seedCells.Clear();
                Debug.Log("SelfTest: no tree species in the pouch for the Collect timing.");
                return;
            }
            // Grants as many seeds as there are cells before any planting is submitted.
            controller.DevAction(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "debug.seed", ["species"] = slot.Species, ["amount"] = seedCells.Count
            });
            foreach (World.SiteData.Cell cell in seedCells)
            {
                // Submissions go out one after another without waiting for a result, each
                // immediately followed by its grow action.
                controller.Submit(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "plant", ["cell"] = cell.index, ["species"] = slot.Species,
                    ["placement"] = "centered"
                }, null, false);
                controller.DevAction(new Newtonsoft.Json.Linq.JObject { ["type"] = "debug.grow", ["cell"] = cell.index });
            }
            Debug.Log($"SelfTest: planted and grew {seedCells.Count} {slot.Species} trees for the Collect timing.");
        }

        // A planting the authority refuses: the job shows at once, and the rejection takes it back — the job
        // gone, no seedling left, the message shown, and the seeds returned to the pouch.
        private IEnumerator ForcedRejection()
        {
            SiteController controller = bootstrap.Controller;
            // slot.Seeds is captured here, before planting, and is the count the rejection must
            // give back.
            World.SiteData.Cell cell = EmptyPlantableCells(1, LevelColourPlantElevation).FirstOrDefault();
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && p.Seeds > 0);
            if (cell == null || slot == null) { Check(false, "a hex and a species for the forced rejection"); yield break; }
            // Frames the chosen hex from 4 units above its ground so the click lands on it.
            bootstrap.CameraController.Frame(Torlavex.World.SiteFrame.ToUnity(cell.x,
                bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), 120f, 0.9f, bootstrap.CameraController.Yaw);
            controller.Deselect();
            // The tree verb is armed with this slot before the click.
            controller.RunVerb(Verb.Plant, slot.Index, false, false);
            yield return Frames(5);
            // The refusal comes back as a problem; the seed count returns when the failure arrives.
            controller.SendFilterForTest = RefusePlanting;
            // The problem sequence and job ids from before the click let a new problem and a new
            // job be told apart from old ones.
            int problems = controller.ProblemSequence;
            HashSet<string> jobs = VerbJobIds(JobVerb.Plant);
            // strict requires the job to show in the input's own frame.
            yield return Timed("forced rejection: the planting job", ClickAt(ScreenOf(cell)),
                () => HasNewJob(JobVerb.Plant, jobs), strict: true);
            controller.SendFilterForTest = null;
            // Waits for the queue to drain and a new problem to arrive, with a 10 s limit.
            yield return WaitFor(() => controller.Session.Pending.Count == 0
                                        && controller.ProblemSequence > problems, 10f);
            // A further 1.5 s lets the rollback reach the job list, the hex and the pouch label
            // before they are checked.
            yield return new WaitForSecondsRealtime(1.5f);
            Check(!HasNewJob(JobVerb.Plant, jobs), "the authority's refusal removes the planting job");
            // PlantIds reads the predicted world, so this checks what the screen holds, not only
            // the authority.
            Check(PlantIds(cell).Count == 0, $"no seedling stays in the hex ({PlantIds(cell).Count})");
            Check(controller.LastProblem?.StartsWith("Change undone.") == true,
                $"the rejection shows its message (\"{controller.LastProblem}\")");
            yield return WaitFor(() => PouchLabel(slot.Index) == slot.Seeds.ToString(), 4f);
            Check(PouchLabel(slot.Index) == slot.Seeds.ToString(),
                $"the seed count returns to {slot.Seeds} (label {PouchLabel(slot.Index)})");
            // Ends the armed tree verb, so the next step starts without it.
            controller.StopBrush();
        }

        // Plants a species its catalogue does not know — so the relay's authority refuses it, whichever verb
        // brought it to the relay.
        private static Newtonsoft.Json.Linq.JObject RefusePlanting(Newtonsoft.Json.Linq.JObject action)
        {
            string type = (string)action["type"];
            // Only a direct planting or a planting job is changed; every other action passes
            // through untouched. The same object is changed in place and returned.
            if (type == "plant" || (type == "job.start" && (string)action["verb"] == "plant"))
                action["species"] = "self-test-unknown-species";
            return action;
        }

        // The confirmed-job timing of a pouch verb: the input shows the job, and the result is then waited
        // for up to three seconds, timed from the input.
        private IEnumerator TimedJob(string what, JobVerb verb, IEnumerator input, Func<bool> visible, bool strict)
        {
            SiteController controller = bootstrap.Controller;
            HashSet<string> before = VerbJobIds(verb);
            // Timed stamps inputTime from the input, so the result's time below is measured from
            // the input, not from the job showing.
            yield return Timed(what + ": the job", input, () => HasNewJob(verb, before), strict);
            double started = inputTime;
            // The three-second window opens after the job has shown, so afterMs can exceed 3000.
            float until = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < until && !visible()) yield return null;
            double afterMs = (Time.realtimeSinceStartupAsDouble - started) * 1000;
            timingLines.Add($"{what}: the result after {afterMs:0} ms");
            Check(visible(), $"{what}: the result shows at the item's second ({afterMs:0} ms after the input)");
        }

        /// <summary>
        /// A snapshot of the verb's job ids, taken before the input.
        /// </summary>
        private HashSet<string> VerbJobIds(JobVerb verb)
            => bootstrap.Controller.Jobs.Handles.Where(job => job.Verb == verb).Select(job => job.Id).ToHashSet();

        /// <summary>
        /// True only for a job of the verb that is still listed and whose id was not in the
        /// snapshot.
        /// </summary>
        private bool HasNewJob(JobVerb verb, HashSet<string> before)
            => bootstrap.Controller.Jobs.Handles.Any(job => job.Verb == verb && !before.Contains(job.Id));

        // Moves a tree by keyboard: M picks it up, the right arrow carries it, a capture is saved on the way,
        // and M again puts it down.
        private IEnumerator MoveTreeByKeys(World.SiteData.Cell cell, string plantId, string how, string capture)
        {
            SiteController controller = bootstrap.Controller;
            // The confirmed position from before the move; the move counts only once the
            // authority's position differs from it.
            string before = ConfirmedPosition(cell, plantId);
            int problems = controller.ProblemSequence;
            yield return PressKey(Key.M);
            yield return Frames(4);
            // The problem text is shown only if a new problem arrived after the key press.
            Check(controller.MoveHeld,
                $"M starts a move {how} (problem: \"{(controller.ProblemSequence > problems ? controller.LastProblem : "none")}\", selected {controller.SelectedCell?.index})");
            // Three right-arrow presses, two frames apart, carry the held tree.
            for (int arrow = 0; arrow < 3; arrow++)
            {
                yield return PressKey(Key.RightArrow);
                yield return Frames(2);
            }
            yield return SaveDock(capture);                    // the move underway
            yield return PressKey(Key.M);
            yield return Frames(2);
            Check(!controller.MoveHeld, $"M again places the tree {how}");
            // Waits for the queue to drain and the confirmed position to change, with a 5 s limit.
            yield return WaitFor(() => controller.Session.Pending.Count == 0
                && ConfirmedPosition(cell, plantId) != before, 5f);
            string after = ConfirmedPosition(cell, plantId);
            Check(after != before, $"the authority moved the tree {how} ({before} → {after})");
        }

        // The hex's confirmed player plants.
        private List<string> ConfirmedPlantIds(World.SiteData.Cell cell)
            => SiteRules.Residents(Net.WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index))
                .Where(p => (bool?)p["preExisting"] != true).Select(p => (string)p["id"]).ToList();

        // A confirmed plant's position in its hex, as compact JSON.
        private string ConfirmedPosition(World.SiteData.Cell cell, string plantId)
            => SiteRules.Residents(Net.WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index))
                .FirstOrDefault(p => (string)p["id"] == plantId)?["position"]?.ToString(Newtonsoft.Json.Formatting.None);

        // A screenshot of the whole screen, saved only when a capture directory is given.
        private IEnumerator SaveDock(string name)
        {
            string directory = CaptureDirectory;
            if (directory == null) yield break;                    // no capture directory, nothing to save
            // Waits for the end of the frame so the capture holds a fully rendered frame.
            yield return new WaitForEndOfFrame();
            Texture2D whole = ScreenCapture.CaptureScreenshotAsTexture();
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), whole.EncodeToPNG());
            // The texture is destroyed once written, so repeated captures do not keep textures
            // alive.
            Destroy(whole);
        }

        // Input to first visibility, counted at the end of each frame from the input's own frame. strict pins
        // the frame itself: the visibility is asserted onto the input's own frame.
        private IEnumerator Timed(string what, IEnumerator input, Func<bool> visible, bool strict)
        {
            // Cleared so that a stamp left over from an earlier input is never used.
            inputFrame = -1;
            yield return input;
            double started = inputTime;
            // -1 means the result never showed within the window.
            int frames = -1;
            float until = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < until)
            {
                // The first check runs at the end of the input's own frame: the input stamps frame
                // N, so a result visible at N's end gives 0 frames, and at N+1 gives 1.
                yield return new WaitForEndOfFrame();
                if (visible())
                {
                    frames = Time.frameCount - inputFrame;
                    break;
                }
            }
            double afterMs = (Time.realtimeSinceStartupAsDouble - started) * 1000;
            timingLines.Add(frames < 0
                ? $"{what}: not visible within 3 s"
                : $"{what}: {frames} frame(s), {afterMs:0} ms");
            if (strict)
                Check(frames == 0, $"{what}: the result shows in the frame of the input ({(frames < 0 ? "not within 3 s" : frames == 1 ? "1 frame later" : $"{frames} frames later")})");
            else
                Check(frames >= 0, $"{what}: the authority's result shows ({frames} frame(s), {afterMs:0} ms)");
            // One more frame before the caller's next step.
            yield return null;
        }

        // The confirmation after the render confirms the prediction: the session drained, the overlay gone.
        private IEnumerator Confirmed(string what, Func<bool> matches, Func<string> detail = null)
        {
            // Both the drained queue and the match are needed; 10 s is the limit.
            yield return WaitFor(() => bootstrap.Controller.Session.Pending.Count == 0 && matches(), 10f);
            int pending = bootstrap.Controller.Session.Pending.Count;
            bool confirmed = pending == 0 && matches();
            Check(confirmed, $"{what}: the authority confirms it, and the screen matches its answer"
                             + (confirmed || detail == null ? "" : $" (pending {pending}; {detail()})"));
            // Leftover predictions in the overlay mean a prediction was not replaced by the
            // authority's answer.
            Check(bootstrap.Controller.Overlay.Count == 0,
                $"{what}: no prediction is left over ({bootstrap.Controller.Overlay.Count})");
        }

        private IEnumerator ClickAt(Vector2 position)
        {
            // The pointer moves first, so hover state is at the position before the press.
            yield return MoveMouse(position);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position }.WithButton(MouseButton.Left));
            // The button is held for two frames before release.
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position });
            // After this frame the release has been processed, and the input is stamped from this
            // frame.
            yield return null;                                // processed — from here the device says released
            inputFrame = Time.frameCount;
            inputTime = Time.realtimeSinceStartupAsDouble;
            if (!mouse.leftButton.wasReleasedThisFrame)
                Debug.Log("SelfTest: the release arrived before this frame; timings count from here.");
        }

        // Presses a keyboard key for one frame: the key goes down with any held keys, and on the next frame
        // only the held keys stay down.
        private IEnumerator PressKey(Key key, params Key[] held)
        {
            // The key goes down together with any held keys.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(held.Append(key).ToArray()));
            yield return null;
            // Stamped after one frame, once the press has been processed.
            inputFrame = Time.frameCount;
            inputTime = Time.realtimeSinceStartupAsDouble;
            // Releases only the pressed key, so held modifiers stay down.
            if (held.Length == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            else InputSystem.QueueStateEvent(keyboard, new KeyboardState(held));
        }

        /// <summary>
        /// A fresh view model is built on every call, so it reflects the controller at that moment.
        /// </summary>
        private SiteViewModel ViewModelNow() => SiteViewModel.Build(bootstrap.Controller);

        // A hex's player plants as the screen has them, predictions included.
        private List<string> PlantIds(World.SiteData.Cell cell)
            => SiteRules.Residents(Net.WorldCells.Hex(bootstrap.Controller.World, cell.index))
                .Where(p => (bool?)p["preExisting"] != true).Select(p => (string)p["id"]).ToList();

        /// <summary>
        /// A null id returns null without searching.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject ConfirmedPlant(World.SiteData.Cell cell, string id)
            => id == null ? null : SiteRules.Residents(Net.WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index))
                .FirstOrDefault(p => (string)p["id"] == id);

        // A player planting of the species in the hex that was not there before, the preferred one if it is.
        private string NewPlanting(Newtonsoft.Json.Linq.JObject world, World.SiteData.Cell cell,
            List<string> before, string species, string prefer = null)
        {
            // Player plantings of the species from the given world whose ids were not in the list
            // from before.
            List<string> ids = SiteRules.Residents(Net.WorldCells.Hex(world, cell.index))
                .Where(p => (bool?)p["preExisting"] != true && (string)p["species"] == species
                            && (string)(p["establishment"] as Newtonsoft.Json.Linq.JObject)?["origin"] == "player")
                .Select(p => (string)p["id"]).Where(id => !before.Contains(id)).ToList();
            // The preferred id wins when present; otherwise the first match, or null when there is
            // none.
            return prefer != null && ids.Contains(prefer) ? prefer : ids.FirstOrDefault();
        }

        // A confirmed plant anywhere in the site, by id, with its hex.
        private (World.SiteData.Cell Cell, Newtonsoft.Json.Linq.JObject Plant)? ConfirmedPlantAnywhere(string id)
        {
            // Searches every cell in site order and returns the first match.
            foreach (World.SiteData.Cell cell in bootstrap.Site.cells)
            {
                Newtonsoft.Json.Linq.JObject plant = ConfirmedPlant(cell, id);
                if (plant != null) return (cell, plant);
            }
            return null;
        }

        // The view draws a plant at its confirmed position.
        private bool ShownAt(string id, World.SiteData.Cell cell, Newtonsoft.Json.Linq.JObject plant)
        {
            Transform shown = bootstrap.View.PlantTransform(id);
            // A plant counts as shown at its position only within 2 cm.
            return shown != null && Vector3.Distance(shown.position, PlantPosition(cell, plant)) < 0.02f;
        }

        // The confirmed hex's plants and their shown distance from their positions — for a diagnosis of a
        // plant that renders wrongly.
        private string HexReport(World.SiteData.Cell cell)
        {
            // Lists only player plants from the confirmed hex, each with its shown distance or
            // "not shown".
            List<string> plants = SiteRules.Residents(Net.WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index))
                .Where(p => (bool?)p["preExisting"] != true).Select(p =>
                {
                    Transform shown = bootstrap.View.PlantTransform((string)p["id"]);
                    return shown == null
                        ? $"{(string)p["id"]} {(string)p["species"]} not shown"
                        : $"{(string)p["id"]} {(string)p["species"]} shown {Vector3.Distance(shown.position, PlantPosition(cell, p)):0.000} m from it";
                }).ToList();
            return $"the authority's hex {cell.index} has "
                   + (plants.Count == 0 ? "no plant" : string.Join(", ", plants));
        }

        // A plant's root position as the view places it: its offset from the hex, just above the ground.
        private Vector3 PlantPosition(World.SiteData.Cell cell, Newtonsoft.Json.Linq.JObject plant)
        {
            // A missing position offset falls back to 0, which places the plant at the hex centre.
            float x = cell.x + ((float?)plant["position"]?["x"] ?? 0);
            float z = cell.z + ((float?)plant["position"]?["z"] ?? 0);
            // The root sits 0.02 above the ground at the plant's own x and z, not at the hex
            // centre's height.
            return Torlavex.World.SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 0.02f, z);
        }
    }
}
