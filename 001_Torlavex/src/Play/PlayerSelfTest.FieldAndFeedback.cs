/*
 * Runs in-game checks that each report a pass, a failure or a skip through Check and Skip, sharing
 * the bootstrap, mouse and keyboard fields held elsewhere in the class. The coroutines wait on the
 * live game with real-time deadlines, so a stalled world ends a wait instead of hanging it.
 * Several checks install static test hooks on Hud, FeedbackOutbox, Captures or SiteController
 * first, and clear them in a finally block so later tests see the normal behaviour. The feedback
 * test writes a picture that CheckPackage later compares against the packed attachment. The field
 * checks are reused both after a travel and after the opening sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

using Torlavex.CameraControl;
using Torlavex.World;
using Torlavex.UI;

using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Compares frame times in the 2 s before a fall with those in its first 15 s. It judges
        /// both the median and the slowest half second against the median before the fall, and
        /// separately reports shader compiles logged since the fall.
        /// </summary>
        private void FallFramesCheck(FallFrames fallFrames, string hex, bool saving)
        {
            fallFrames.Log(hex, -2f, 15f);
            var before = fallFrames.Between(-2f, 0f);
            var during = fallFrames.Between(0f, 15f);
            // With under ten frames on either side a median says little, so the check fails
            // outright instead of judging the timing.
            if (before.Count < 10 || during.Count < 10)
            {
                Check(false, $"{hex}: the fall's frames were read ({before.Count} before, {during.Count} during)");
                return;
            }
            double medianBefore = FallFrames.Median(before.Select(f => f.Ms));
            double medianFall = FallFrames.Median(during.Select(f => f.Ms));
            // Splits the fall's first 15 s into 30 half-second buckets, for example k = 4 covering
            // 2.0 to 2.5 s. It averages each bucket that has frames and keeps the bucket with the
            // highest average, with its start time.
            var (worstAt, worst) = Enumerable.Range(0, 30).Select(k => (k * 0.5f, fallFrames.Between(k * 0.5f, k * 0.5f + 0.5f))).Where(p => p.Item2.Count > 0)
                .Select(p => (p.Item1, Milliseconds: p.Item2.Average(f => f.Ms))).OrderByDescending(p => p.Milliseconds).First();
            // The fall's median may be at most 25% above the median before it, and the slowest
            // half second at most 60% above it. For example, a median of 16 ms before allows 20 ms
            // during the fall and 25.6 ms for the worst bucket.
            float limit = 1.25f;
            float stepLimit = 1.6f;
            string detail = $"{hex}: the fall holds the frame rate before it: median frame {medianFall:0.0} ms ({1000 / medianFall:0} fps) against {medianBefore:0.0} ms ({1000 / medianBefore:0} fps) before " +
                $"(limit x{limit:0.00}), slowest half second {worst:0.0} ms at {worstAt:0.0} s (limit x{stepLimit:0.00}); " +
                $"95th percentile {FallFrames.Percentile(during.Select(f => f.Ms), 0.95):0.0} ms, slowest frame {during.Max(f => f.Ms):0.0} ms";
            var compiled = fallFrames.CompiledSinceYes();
            // Entries starting with "compute " are counted as compute kernels; every other entry
            // counts as a shader variant, and only variants fail the check.
            int variants = compiled.Count(c => !c.StartsWith("compute ", StringComparison.Ordinal));
            // Only a development player logs the compilations; a release player's log has none.
            if (!Debug.isDebugBuild)
            {
                Skip($"{hex}: the raze compiles no shader variant", "a release player logs no shader compiles; the frame check covers it");
            }
            else
            {
                // Only the first twelve compiled entries are listed, which keeps the message short
                // when many compile.
                Check(variants == 0, $"{hex}: the raze compiles no shader variant (the site's warm-up drew each; a release player logs none): " +
                    (compiled.Count == 0 ? "none compiled" : $"{variants} variants, {compiled.Count - variants} compute kernels: {string.Join("; ", compiled.Take(12))}"));
            }
            // The compile check above has already run, so a saving run still judges compiles and
            // only the timing goes unjudged.
            if (saving)
            {
                // Saving frames costs frames of its own, so the timing is reported but not judged.
                Skip(detail, "-fallTrueFrames saves frames, which cost frames of their own");
                return;
            }
            // Both limits must hold: a good median with one slow half second still fails.
            Check(medianFall <= limit * medianBefore && worst <= stepLimit * medianBefore, detail);
        }

        /// <summary>
        /// Adds a virtual mouse and keyboard if none exist yet, and scales the panel to a 1600 px
        /// reference width (a 1920 px screen gives 1.2). It then waits up to 30 s of real time for
        /// a world snapshot and a connected session before the feedback steps run.
        /// </summary>
        private IEnumerator FeedbackTest()
        {
            Hud hud = bootstrap.Interface;
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            hud.Panel.scale = Screen.width / 1600f;
            float deadline = Time.realtimeSinceStartup + 30f;
            while ((bootstrap.View?.World == null || bootstrap.Controller.Session?.Connected != true) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;
            // Gives the world twenty frames to settle before the feedback dialog is driven.
            yield return Frames(20);

            // The outbox and the captures are confined to a folder of their own for the run, so no run leaves feedback behind on
            // the machine.
            string folder = Path.Combine(Application.temporaryCachePath, $"feedback-test-{DateTime.Now:yyyyMMdd-HHmmss}");
            // Both overrides point inside the run's own folder; Captures.Folder below resolves to
            // the capture override.
            FeedbackOutbox.FolderOverride = Path.Combine(folder, "Feedback");
            Captures.FolderOverride = Path.Combine(folder, "Captures");
            string pickedIn = null;
            string picture = null;
            string openedFolder = null;
            Directory.CreateDirectory(Captures.Folder);
            // Writes a 64 by 36 solid-colour PNG as the picture to attach; CheckPackage later
            // compares the packed attachment with this file byte for byte.
            picture = Path.Combine(Captures.Folder, "Screenshot 2026-10-08 at 14.02.11.png");
            var sample = new Texture2D(64, 36, TextureFormat.RGBA32, false);
            sample.SetPixels(Enumerable.Repeat(new Color(0.2f, 0.6f, 0.3f), 64 * 36).ToArray());
            File.WriteAllBytes(picture, sample.EncodeToPNG());
            // The picker hook records the folder the picker was opened in and returns the picture
            // instead of showing a dialog. The open-folder hook records the path instead of
            // opening it.
            Hud.FeedbackPickerOverride = folderIn => { pickedIn = folderIn; return new[] { picture }; };
            Hud.FeedbackOpenFolderOverride = opened => openedFolder = opened;
            // The remembered sender has to match what CheckPackage expects in feedback.json.
            FeedbackOutbox.RememberSender("Test Tester", "tester@example.com");
            Debug.Log($"SelfTest: feedback test, files in {folder}.");
            try
            {
                // The picked folder and the opened folder are passed as getters because the hooks
                // fill them only while the steps run.
                yield return FeedbackSteps(hud, picture, () => pickedIn, () => openedFolder);
            }
            finally
            {
                // Clears every hook once the steps end, so later tests use the real folders and
                // dialogs.
                FeedbackOutbox.FolderOverride = null;
                Captures.FolderOverride = null;
                Hud.FeedbackPickerOverride = null;
                Hud.FeedbackOpenFolderOverride = null;
            }
        }

        /// <summary>
        /// Unpacks the package file at path into a name-to-bytes map, then checks feedback.json's
        /// fields, its metadata, the attachment's bytes and the length of the log copy.
        /// </summary>
        private void CheckPackage(string path, string text, string picture)
        {
            // The package is gzip over plain tar: a 512-byte header (name at 0..99, the size in octal at 124..134) then the file
            // padded to 512 bytes, ended by empty headers.
            Dictionary<string, byte[]> Distil()
            {
                var entries = new Dictionary<string, byte[]>();
                using var gzip = new System.IO.Compression.GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress);
                using var memory = new MemoryStream();
                gzip.CopyTo(memory);
                var tar = memory.ToArray();
                // Stops at the first header whose first byte is zero, the end marker, or when
                // fewer than 512 bytes remain.
                for (int offset = 0; offset + 512 <= tar.Length && tar[offset] != 0; )
                {
                    string name = System.Text.Encoding.ASCII.GetString(tar, offset, 100).TrimEnd('\0');
                    // Reads eleven octal digits: "00000001750" gives 1000 bytes.
                    long size = Convert.ToInt64(System.Text.Encoding.ASCII.GetString(tar, offset + 124, 11), 8);
                    // A later entry with the same name replaces an earlier one.
                    entries[name] = tar.Skip(offset + 512).Take((int)size).ToArray();
                    // Skips the header and the data rounded up to whole blocks. A 1000-byte file
                    // takes (1000 + 511) / 512 = 1 block of 512 plus one more, so 1024 bytes, and
                    // the next header starts 1536 bytes on.
                    offset += 512 + (int)(((size + 511) / 512) * 512);
                }
                return entries;
            }
            var files = Distil();
            Check(files.ContainsKey("feedback.json") && files.ContainsKey("player-log.txt"),
                $"the package holds feedback.json and the log ({string.Join(", ", files.Keys)})");
            // Without feedback.json there is nothing more to read; the check above has already
            // failed.
            if (!files.TryGetValue("feedback.json", out var json)) return;
            var root = JObject.Parse(System.Text.Encoding.UTF8.GetString(json));
            Check((string)root["format"] == "torlavex-feedback" && (int)root["version"] == 1 && (string)root["text"] == text
                && (string)root["email"] == "tester@example.com", "feedback.json holds the format, the text and the email");
            var metadata = root["metadata"] as JObject;
            // Every key must be present; selectedHexes must be an array, and nearPlants an object
            // whose plants is an array and which has a total.
            bool named = metadata?["build"]?["identity"] != null && metadata["gpu"] != null && metadata["screen"] != null
                && metadata["site"] != null && metadata["camera"] != null && metadata["selectedHexes"] is JArray && metadata["timeOfDay"] != null
                && metadata["nearPlants"] is JObject near && near["total"] != null && near["plants"] is JArray;
            Check(named, $"the metadata names the build, device, site, camera, selection, time of day and nearPlants ({string.Join(", ", metadata?.Properties().Select(p => p.Name) ?? Array.Empty<string>())})");
            var attachment = root["attachments"] as JArray;
            var first = attachment?.FirstOrDefault();
            // The first attachment's path from feedback.json must name a packed entry whose bytes
            // equal the picture written by FeedbackTest.
            Check(first != null && files.TryGetValue((string)first["path"], out var packaged) && packaged.SequenceEqual(File.ReadAllBytes(picture)),
                "the attachment is in the package, byte for byte");
            string logCopy = files.TryGetValue("player-log.txt", out var logged) ? System.Text.Encoding.UTF8.GetString(logged) : "";
            // Counts pieces split on newlines, so a trailing newline adds one; between 11 and 500
            // pieces pass.
            Check(logCopy.Split('\n').Length > 10 && logCopy.Split('\n').Length <= 500, $"the log holds the last lines ({logCopy.Split('\n').Length})");
        }

        /// <summary>
        /// Runs FenceCostChecks and then always clears SiteController.FenceAroundOpenForTest, the
        /// hook those checks rely on.
        /// </summary>
        private IEnumerator FenceCostTest()
        {
            try
            {
                yield return FenceCostChecks();
            }
            finally
            {
                SiteController.FenceAroundOpenForTest = null;
            }
        }

        /// <summary>
        /// Paints one fence leg between two field hexes: the wood it costs is fence.buildWood per new line,
        /// FenceWood counts that wood spent once the leg is queued, and FenceWoodFree drops by it.
        /// </summary>
        private IEnumerator FenceCostChecks()
        {
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            long perLine = GameplayConfig.WorldValues(World)?["fence.buildWood"] ?? 0L;
            Check(perLine > 0, $"a fence line costs wood ({perLine})");
            var area = site.cells.FirstOrDefault(c => site.InField(c) && c.plantable);
            var (a, b, _) = area != null ? PathCells(area) : (null, null, null);
            Check(a != null, $"there is room for a fence leg near {area?.index}");
            if (a == null) yield break;
            var route = SiteRules.FenceRoute(a, b, site, new CellLocator(site), Torlavex.Net.WorldCells.Of(World), null).route;
            var standing = SiteRules.FenceLines(World);
            long need = route.Zip(route.Skip(1), SiteRules.SegmentKey).Distinct().Count(key => !standing.Contains(key)) * perLine;
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            Check(controller.FenceWoodFree() >= need, $"the free wood pays for the leg ({Materials.Tenths(controller.FenceWoodFree())} of {Materials.Tenths(need)})");
            if (controller.FenceWoodFree() < need) yield break;
            long spentBefore = SiteController.FenceWood(World, controller.Jobs.Handles, controller.ServerNowMs).Spent;
            long freeBefore = controller.FenceWoodFree();
            // One hex selected opens the fence line instead of fencing around it.
            SiteController.FenceAroundOpenForTest = false;
            controller.ClearSelection();
            yield return ClickHex(a, "the fence leg's start " + a.index);
            yield return Act(ToolButton(Verb.Fence), "Fence");
            yield return WaitFor(() => controller.PathActive, 3f);
            Check(controller.PathActive, $"Fence starts a fence line at {a.index} (problem {controller.LastProblem ?? "none"})");
            if (!controller.PathActive) yield break;
            int legs = controller.PathLegsBuilt;
            yield return FenceLegPress(b, "the fence leg's end " + b.index);
            yield return WaitFor(() => controller.PathLegsBuilt > legs, 3f);
            long spent = SiteController.FenceWood(World, controller.Jobs.Handles, controller.ServerNowMs).Spent - spentBefore;
            long dropped = freeBefore - controller.FenceWoodFree();
            Check(controller.PathLegsBuilt > legs, $"the fence leg {a.index} → {b.index} is building ({controller.LastProblem ?? "no problem"})");
            Check(spent == need, $"the leg's wood is what the controller reports spent ({Materials.Tenths(need)} wood for {route.Count - 1} lines; spent {Materials.Tenths(spent)})");
            Check(dropped == need, $"the free wood drops by the leg's cost ({Materials.Tenths(freeBefore)} → {Materials.Tenths(controller.FenceWoodFree())})");
            for (int i = 0; i < 3 && controller.PathActive; i++) yield return Press(Key.Escape);
        }

        /// <summary>
        /// Checks a site's open field: the drawn hexes, the camera's bounds, the gates, the walk through the back gate and the rocks.
        /// </summary>
        private void FieldChecks(SiteData site, int closedCount, bool rocks, string when)
        {
            // PlayableCount(true) is the open field's count; it must equal the drawn cells and
            // exceed the closed count passed in, so opening has to add hexes.
            int drawn = site.PlayableCount(true);
            Check(site.ProjectCellCount == drawn && drawn > closedCount,
                $"{when}: the drawn hexes are the playable ones ({site.ProjectCellCount} of {drawn}; {closedCount} while closed)");
            // Picks the first roadside, plantable hex inside the field; if none exists the check
            // fails.
            var openEdge = site.cells.FirstOrDefault(cell => cell.roadside && site.InField(cell) && cell.plantable);
            Check(openEdge != null && !site.DrawnAsSurroundings(openEdge),
                $"{when}: a field hex outside the parcel is drawn as the player's ({openEdge?.index})");
            int corners = site.stewardshipBoundary?.Count ?? 0;
            // The outline needs at least three corners to be an area, and the camera's pan area
            // must have as many points as the outline.
            Check(corners > 2 && bootstrap.CameraController.PanArea.Count == corners,
                $"{when}: the camera keeps within the stewardship outline ({bootstrap.CameraController.PanArea.Count} of {corners} points)");
            var swinging = SiteProps.Gates;
            // Four leaves, two per gate, must stand at an amount of about 1, that is, fully open.
            Check(swinging != null && swinging.LeafCount == 4 && Mathf.Approximately(swinging.Amount, 1f),
                $"{when}: both gates stand open ({swinging?.LeafCount ?? 0} leaves at {swinging?.Amount ?? 0f:0.00})");
            Check(BackGateWalks(site, out var end), $"{when}: the walk passes through the open back gate into the field (it got to {end})");
            // The rock field must be active exactly when the site had rocks, and absent otherwise.
            Check((Torlavex.Ground.RockField.Active != null) == rocks, $"{when}: the rocks are laid out again, as the site had them ({(rocks ? "rocks" : "no rocks")})");
        }

        /// <summary>
        /// Finds the back gate's outline among the site's animal obstacles and gets its gateway
        /// from SiteBootstrap.Gateway, using the outline's x and z. It walks the camera's eye from
        /// one side to the other, with the camera's obstacles and ground heights. The walk passes
        /// when it ends within 5 cm of its goal, and end reports where it stopped.
        /// </summary>
        private bool BackGateWalks(SiteData site, out Vector2 end)
        {
            end = Vector2.zero;
            var outline = site.animalObstacles?.FirstOrDefault(o => o.id == "backyard-back-gate");
            Check(outline?.points != null && outline.points.Count >= 3, $"{site.siteId} has the back gate's outline (animalObstacles backyard-back-gate)");
            if (outline?.points == null || outline.points.Count < 3) return false;
            var (gap1, gap2) = SiteBootstrap.Gateway(outline.points.Select(p => new Vector2(p.x, p.z)).ToArray());
            var camera = bootstrap.CameraController;
            // The two points lie on either side of gap1, each twice gap2 away: gap1 (10, 5) with
            // gap2 (0, 1) walks from (10, 7) to (10, 3).
            var from = gap1 + gap2 * 2f;
            var to = gap1 - gap2 * 2f;
            end = Torlavex.CameraControl.EyeLevel.Walk(from, to, p => camera.EyeY(p.x, p.y), camera.Obstacles, 0.35f, float.NegativeInfinity,
                p => camera.GroundY(p.x, p.y), p => camera.StandFeet(p.x, p.y));
            return Vector2.Distance(end, to) < 0.05f;
        }

        /// <summary>
        /// Travels to siteId, then waits up to 120 s of real time while the site builds, prepares
        /// or redraws its field. It then checks the field is open and drawn open before running the
        /// shared field checks.
        /// </summary>
        private IEnumerator FieldAfterTravel(string siteId, bool rocks)
        {
            yield return bootstrap.SwitchSiteSteps(siteId);
            float deadline = Time.realtimeSinceStartup + 120f;
            while ((bootstrap.Building || bootstrap.View?.World == null || bootstrap.PreparingWorld || bootstrap.View.ShowingWorld || bootstrap.FieldRedrawing) && Time.realtimeSinceStartup < deadline) yield return null;
            SiteData site = bootstrap.Site;
            Check(site != null && Tutorial.FieldOpen(site, bootstrap.Controller?.ConfirmedWorld) && site.FieldDrawnOpen, "after a travel the site lands with its field drawn open");
            // With no site there is nothing to inspect; the check above has already failed.
            if (site == null) yield break;
            // PlayableCount(false) serves as the closed count that the open field must exceed.
            FieldChecks(site, site.PlayableCount(false), rocks, "after the travel");
            if (bootstrap.LastFieldRedraw is var redraw && redraw != null)
                Debug.Log($"SelfTest: field: redraw at load: workers {redraw.Value.firstClosedAt:0} ms, {redraw.Value.framesClosed} frames, the longest {redraw.Value.redrawAt:0.0} ms ({redraw.Value.detectedVia}).");
        }

        /// <summary>
        /// Turns the camera controller off so it cannot move the camera, then places the camera at
        /// eye looking at at. It waits 90 frames for the view to settle, takes the snapshot, and
        /// then restores the near plane and the controller.
        /// </summary>
        private IEnumerator FieldShotFrom(string name, Vector3 eye, Vector3 at, float? nearClip, InterfaceLayout.Profile? device)
        {
            var cameraController = bootstrap.CameraController;
            var camera = cameraController.GetComponent<Camera>();
            float near = camera.nearClipPlane;
            cameraController.enabled = false;
            camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye, Vector3.up));
            // A null nearClip keeps the camera's current near plane.
            if (nearClip is { } clip) camera.nearClipPlane = clip;
            yield return Frames(90);
            // Any open dialog is closed first: its whole-screen dim would darken the capture.
            bootstrap.Interface.CloseDialogsForTest();
            yield return Frames(10);
            Debug.Log($"SelfTest: field: {name} from {eye} toward {at}.");
            yield return Snapshot(name, device);
            camera.nearClipPlane = near;
            cameraController.enabled = true;
        }

        /// <summary>
        /// Waits up to 3 s for the opening to start or report an end, then counts frames while it
        /// runs. The run is capped at 42.7 s of unscaled time and at four times that, 170.8 s, of
        /// real time. It then checks the outcome and, unless there was no sequence, every part of
        /// it.
        /// </summary>
        private IEnumerator FieldOpeningChecks(string context)
        {
            Hud hud = bootstrap.Interface;
            SiteData site = bootstrap.Site;
            SiteCameraController camera = bootstrap.CameraController;
            yield return WaitFor(() => hud.FieldOpeningRunningForTest || hud.FieldOpeningEndForTest != null, 3f);
            Check((hud.FieldOpenSendsForTest > 0), $"{context}: the field's opening is sent ({hud.FieldOpenSendsForTest} sends this session)");
            float limit = 42.7f;
            float at = Time.unscaledTime;
            float realAt = Time.realtimeSinceStartup;
            int frames = 0;
            float gateFrame = 0;
            // The game-time span is bounded by a real-time cap as well, so a stopped game clock cannot hold the loop forever.
            StallBegin("field-opening");
            while (hud.FieldOpeningRunningForTest && Time.unscaledTime - at < limit && Time.realtimeSinceStartup - realAt < 4f * limit)
            {
                // Sampled before the yield, so the frame in which the gate's time turns from NaN
                // to a number can be caught.
                float gateBefore = hud.FieldGatesAfterArrivalForTest;
                yield return null;
                // That frame's length is kept as slack for the gate-timing check, since the gate
                // may open anywhere within it.
                if (float.IsNaN(gateBefore) && !float.IsNaN(hud.FieldGatesAfterArrivalForTest)) gateFrame = Time.unscaledDeltaTime;
                frames++;
            }
            StallEnd("field-opening");
            float seconds = Time.unscaledTime - at;
            float realSeconds = Time.realtimeSinceStartup - realAt;
            // Gives the field up to 20 s to finish drawing open before its state is checked.
            yield return WaitFor(() => site.FieldDrawnOpen && !bootstrap.FieldRedrawing, 20f);
            string parts = string.Join(" ", hud.FieldOpeningPartsForTest);
            string end = hud.FieldOpeningEndForTest;
            Debug.Log($"SelfTest: field opening ({context}): {hud.FieldBirdsForTest} birds at the gate, {hud.FieldBirdsLandedForTest} landed, the gate opened {hud.FieldGatesAfterArrivalForTest:0.00} s after the view reached it.");
            Debug.Log($"SelfTest: field opening ({context}): {parts}; ended \"{end}\" after {seconds:0.0} s of the game's clock ({realSeconds:0.0} s of real time, {frames} frames, capture step {Time.captureDeltaTime:0.000} s, time scale {Time.timeScale:0.00}); the flip {hud.FieldFlipSecondsForTest:0.0} s; the interface's fade at the flip's middle {hud.FieldFlipFadeForTest:0.00}; gate view {(hud.FieldGateViewForTest is { } gate ? $"{gate.Distance:0.0} m at pitch {gate.Pitch:0.00}" : "none")}; the flip started at {hud.FieldFlipAtRiseForTest:0.00} of the rise ({hud.FieldFlipStartForTest ?? "none"}); high view {(hud.FieldHighViewForTest is { } high ? $"{high.Distance:0} m at pitch {high.Pitch:0.00}" : "none")}.");
            Check(bootstrap.Controller.LastFieldOpenOutcome is { Item2: true }, $"{context}: the authority accepted tutorial.openField ({bootstrap.Controller.LastFieldOpenOutcome?.Item3 ?? "no answer"})");
            Check(Tutorial.FieldOpen(site, bootstrap.Controller.ConfirmedWorld) && site.FieldDrawnOpen, $"{context}: the field is open in the world and drawn open");
            Check(SiteProps.Gates.LeafCount == 0 || SiteProps.Gates.Amount >= 1f,
                $"{context}: both gates are drawn open ({SiteProps.Gates.Amount:0.00}, {SiteProps.Gates.LeafCount} leaves)");
            // With no sequence only the outcome checks above apply.
            if (end == "no sequence") yield break;
            // The parts must run in exactly this order, and the sequence must have ended as
            // "arrived".
            Check(end == "arrived" && parts == "Descending Birds Gates Waiting Rising Flipping Holding Returning Idle",
                $"{context}: the field's opening runs through every part to its end ({parts}; \"{end}\")");
            Check(hud.FieldBirdsForTest == 3 && hud.FieldBirdsLandedForTest == hud.FieldBirdsForTest,
                $"{context}: three birds land on the wall by the gate before it opens ({hud.FieldBirdsLandedForTest} of {hud.FieldBirdsForTest} landed)");
            Check(hud.FieldBirdsSeenForTest, $"{context}: the birds' perches on the wall show in the gate's view");
            // The gate must open between 1 s and 2.95 s after the view arrives, plus the gate
            // frame's length: a 0.033 s frame allows up to 2.983 s.
            Check(hud.FieldGatesAfterArrivalForTest >= 1f && hud.FieldGatesAfterArrivalForTest <= 2.95f + gateFrame,
                $"{context}: the gate opens {hud.FieldGatesAfterArrivalForTest:0.00} s after the view reaches it (about 2 to 3 s; the gate's frame {gateFrame:0.00} s)");
            Check(hud.FieldGateViewForTest is { Distance: <= 16f } && hud.FieldGateSeenForTest, $"{context}: the view comes down to the gate and holds all of it as it swings ({(hud.FieldGateViewForTest is { } down ? $"{down.Distance:0.0} m" : "no gate view")}; whole gate shown {hud.FieldGateSeenForTest})");
            Check(hud.FieldFlipStartForTest == "the whole field in view", $"{context}: the hexes' wave starts once the whole field shows on the way up ({hud.FieldFlipStartForTest ?? "no flip"}, at {hud.FieldFlipAtRiseForTest:0.00} of the rise)");
            Check(hud.FieldFlipSecondsForTest > 1f, $"{context}: the field's hexes flip ({hud.FieldFlipSecondsForTest:0.0} s)");
            Check(hud.FieldFlipFadeForTest >= 0.99f, $"{context}: the interface is faded while the hexes flip ({hud.FieldFlipFadeForTest:0.00})");
            // Thirty frames let the interface fade back in before its fade is read.
            yield return Frames(30);
            Check(hud.SweepFadeForTest <= 0f, $"{context}: the interface shows again after the opening ({hud.SweepFadeForTest:0.00})");
            // With no return view the distance is infinite and the stored distance NaN, so the
            // check fails.
            float back = hud.FieldReturnViewForTest is { } v ? Vector3.Distance(camera.Target, v.Target) : float.PositiveInfinity;
            Check(back < 1f && Mathf.Abs(camera.Distance - (hud.FieldReturnViewForTest?.Distance ?? float.NaN)) < 1f,
                $"{context}: the view comes back to where it was ({back:0.0} m from its target, distance {camera.Distance:0.0} m for {hud.FieldReturnViewForTest?.Distance ?? float.NaN:0.0} m)");
        }

        /// <summary>
        /// Remembers the player's choice of flight controls, resets them, and runs the steps with
        /// the new controls.
        /// </summary>
        private IEnumerator FlightControlsTest()
        {
            // Run with the new controls and restore the player's own setting afterwards.
            bool current = FlightControls.Old;
            yield return ResetControls();
            FlightControls.Old = false;
            yield return FlightControlsSteps();
            // Leave no key held for what runs next.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
            FlightControls.Old = current;
            yield return Frames(2);
        }

        /// <summary>
        /// Turns the mouse wheel count times by notch at point, then runs During over a
        /// CameraWindow of HighlightPeriod.
        /// </summary>
        private IEnumerator FlightWheel(Vector2 point, float notch, int count)
        {
            // Each notch is held for at least two frames and a thirtieth of a second.
            for (int i = 0; i < count; i++)
            {
                // The event carries the pointer's position, so the scroll is read at point.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = new Vector2(0f, notch) }, -1);
                float until = Time.realtimeSinceStartup + 2f / 60f;
                // Holds each notch for at least two frames and at least 2/60 s of real time; at
                // 120 fps two frames last only about 17 ms, so the wait runs to about four frames.
                for (int frames = 0; frames < 2 || Time.realtimeSinceStartup < until; frames++) yield return null;
            }
            yield return During(new CameraWindow(HighlightPeriod), null);
        }
    }
}
