/*
 * Drives a running game through interface scenarios as coroutines, checks what the player would
 * see, and records pictures of it. Each test coroutine works through the shared bootstrap's
 * controller, camera and interface, asserts with Check, and calls Snapshot for pictures. Snapshot
 * renders the scene camera and the interface panel into separate textures, composites them, and
 * writes a PNG to CaptureDirectory. That folder is read once from the launch arguments and cached
 * in static fields; when it is null nothing is saved. Load waits tick a shared loadWait through
 * LoadGaveUp. During the blocked-planting tests, CountBlocked is subscribed to the controller's
 * ActionBlocked to count refusals into blockedEvents, and it is unsubscribed before each test
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;
using Mouse = UnityEngine.InputSystem.Mouse;

namespace Torlavex.Play
{
    /// <summary>
    /// Automated play-through of the interface: checks what the player sees and captures it.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        static bool captureDirectoryRead;
        static string captureDirectory;

        /// True once the startup gave up: a fault cancelled it or the load never finished.
        bool LoadGaveUp()
        {
            // The director may still be null early in startup. When it gives no travel progress,
            // the load screen's progress bar is used instead.
            var director = bootstrap.Director;
            var travel = director != null ? director.TravelProgress : null;
            if (travel == null && loadScreen != null) travel = loadScreen.Progress;
            // A failure reported by the load screen is handed to the wait, so the wait's Failure
            // carries the reason and LoadEnd can show it.
            if (loadScreen != null && loadScreen.Failure != null) loadWait.GiveUp("the startup failed: " + loadScreen.Failure);
            // Builds a one-line description of where the startup stands, passed to Tick for its
            // report, such as "travel …, …, cover on, bar, site none".
            var state = director != null
                ? $"travel {director.TravelPhase}, {director.Current}, cover {(director.Cover.Active ? "on" : "off")}"
                : "no director";
            state += $", {(travel != null ? "bar" : "no bar")}, site {bootstrap.siteId ?? "none"}{(bootstrap.Building ? ", building" : "")}";
            // Ticks by unscaled time, so a paused or slowed time scale does not stretch the wait.
            return loadWait.Tick(Time.unscaledDeltaTime, state, LoadingStatus.Step, travel, LoadingStatus.Work);
        }
        IEnumerator WaitForLoad(Func<bool> condition)
        {
            // Starts the wait, then polls once per frame. The condition is tested first, so a
            // frame where it already holds ends the loop without ticking the wait.
            BeginLoad();
            while (!condition() && !LoadGaveUp()) yield return null;
        }
        /// <summary>How this run's load wait ended, for a test's own "finished" message: empty when
        /// it finished, ": " and the failure otherwise.</summary>
        string LoadEnd => loadWait?.Failure == null ? "" : ": " + loadWait.Failure;

        IEnumerator CaptureAccessions(string name)
        {
            // Forces the interface to rebuild, then gives it six frames before the picture is
            // taken.
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
            SaveSized(name);
        }

        /// <summary>
        /// Checks the accessions card sits inside the Seed Bank and its text fits, then captures it.
        /// </summary>
        IEnumerator AccessionsPlace(string where, string capture)
        {
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
            // The card and its dialog are found by their USS classes, not by name.
            VisualElement card = InterfaceElement(e => e.ClassListContains("sb-modal"));
            VisualElement dialog = InterfaceElement(e => e.ClassListContains("sb-dialog"));
            // Rect.Contains excludes the right and bottom edges, so the card's max corner is
            // pulled in by one pixel. For example, a card ending exactly at a dialog's edge of 400
            // is tested at 399 and passes. A missing card or dialog fails the check, and its
            // bounds print as empty in the message.
            Check(card != null && dialog != null && dialog.worldBound.Contains(card.worldBound.min)
                && dialog.worldBound.Contains(card.worldBound.max - Vector2.one),
                $"{where}: the accession card is inside the Seed Bank ({card?.worldBound} in {dialog?.worldBound})");
            // With no card, an empty list lets the fit check pass, since the placement check above
            // has already failed.
            var overflow = card != null ? InterfaceOverflow.Find(card) : new List<InterfaceOverflow.Problem>();
            // At most the first four overflow problems are listed in the message.
            Check(overflow.Count == 0, where + ": the accession text fits (" + string.Join(" | ", overflow.Take(4)) + ")");
            SaveSized(capture);
        }

        void SaveOffscreenRender(Camera camera, int width, int height, float aspect, string file)
        {
            // Sets the requested aspect before rendering; the aspect is not put back in this
            // method.
            camera.aspect = aspect;
            var oldTarget = camera.targetTexture;
            // Colour target with a 24-bit depth buffer and 4× multisampling. The readback image is
            // RGB24, so no alpha is kept.
            var color = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            camera.targetTexture = color;
            // Keeps the viewport rect that WholeTexture returns and puts it back after the render.
            var strip = BatchDeviceScreen.WholeTexture(camera);
            camera.Render();
            // Restored before the viewport is read back, so a test's view of the camera doesn't
            // persist past the test.
            camera.rect = strip;
            // ReadPixels reads from the active render texture, so it is set for the read and
            // cleared after it.
            RenderTexture.active = color;
            image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            image.Apply();
            RenderTexture.active = null;
            // The camera gets back whatever target it had before.
            camera.targetTexture = oldTarget;
            // The render and readback happen even when no folder was asked for; only the write is
            // skipped.
            var directory = CaptureDirectory;
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, file + ".png"), image.EncodeToPNG());
                Debug.Log($"SelfTest: saved {file}.png ({width}×{height}).");
            }
            // Both textures are destroyed on every path, saved or not.
            Destroy(color);
            Destroy(image);
        }

        /// <summary>
        /// Where this run's pictures go, or null when no folder was asked for:
        /// <c>-selfTestCaptures &lt;dir&gt;</c>. Read once; the chosen folder is written to the log.
        /// </summary>
        static string CaptureDirectory
        {
            get
            {
                // The flag, not a null check, guards the cache, so a run with no folder also
                // parses the arguments and logs its note only once.
                if (captureDirectoryRead) return captureDirectory;
                captureDirectoryRead = true;
                captureDirectory = CaptureDirectoryFor(LaunchArguments.All, Application.persistentDataPath, out var note);
                if (note != null) Debug.Log("SelfTest: " + note);
                return captureDirectory;
            }
        }

        /// <summary>
        /// <b>Where this run's pictures go, or null when no folder was asked for.</b> A bare
        /// <c>-selfTestCaptures</c> (no folder after it) still wants pictures, beside the log when
        /// -logFile was given, else in a folder of its own under the save folder, and says where in
        /// the note.
        /// </summary>
        public static string CaptureDirectoryFor(string[] args, string persistentDataPath, out string note)
        {
            note = null;
            // Array.IndexOf needs an exact, case-sensitive match and takes the first occurrence.
            int index = Array.IndexOf(args, "-selfTestCaptures");
            if (index < 0) return null;
            // The next argument counts as the folder only when it exists, is not empty and does
            // not start with "-". For example, "-selfTestCaptures out -batchmode" gives the full
            // path of "out" against the current directory.
            if (index + 1 < args.Length && !string.IsNullOrEmpty(args[index + 1]) && !args[index + 1].StartsWith("-"))
            {
                var full = Path.GetFullPath(args[index + 1]);
                note = "pictures (-selfTestCaptures) go to " + full + ".";
                return full;
            }
            int logIndex = Array.IndexOf(args, "-logFile");
            // A -logFile value is used only when one follows it that does not start with "-".
            string log = logIndex >= 0 && logIndex + 1 < args.Length && !args[logIndex + 1].StartsWith("-")
                ? args[logIndex + 1]
                : null;
            // For example, "-selfTestCaptures -logFile logs/run.log" gives the full path of
            // "logs/captures". With no log, the folder is "selftest-captures" under the save
            // folder.
            string directory = log != null
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(log)), "captures")
                : Path.Combine(persistentDataPath, "selftest-captures");
            note = "-selfTestCaptures has no folder after it, so the pictures go to " + directory + ".";
            return directory;
        }

        void ReportCaptures()
        {
            var directory = CaptureDirectory;
            if (directory == null) return;
            // Counts PNGs in the folder and its subfolders written at or after runStartedUtc, so
            // pictures left by earlier runs in the same folder are not counted.
            int count = Directory.Exists(directory)
                ? Directory.GetFiles(directory, "*.png", SearchOption.AllDirectories)
                    .Count(file => File.GetLastWriteTimeUtc(file) >= runStartedUtc)
                : 0;
            Debug.Log(count > 0
                ? $"SelfTest: saved {count} picture(s) in {directory}."
                : $"SelfTest: -selfTestCaptures was given, but this run saved no pictures in {directory}: this mode takes none, or it stopped before them.");
        }

        /// <summary>A cell the strict rules refuse to sow: empty, with no pasture, canopy or goat on it and not fertilized; lowest gaf first, then nearest the centre.</summary>
        Torlavex.World.SiteData.Cell UnplantableCell()
        {
            // Goat positions come from each goat's third item, "currentIndex". A goat without that
            // item adds null to the set, which matches no cell.
            var goats = new HashSet<string>(bootstrap.View.Goats.Select(g => (string)g.Item3?["currentIndex"]));
            // Only project cells are searched. A cell with no hex in the world counts as not
            // fertilized. The order is gaf first, then squared distance from the site origin, and
            // the result is null when no cell qualifies.
            return bootstrap.Site.ProjectCells
                .Where(c => c.pasture == null && c.canopies.Count == 0 && Empty(c) && !goats.Contains(c.index) && PlantingBlockerRank(c) < 3
                    && (bool?)WorldCells.Hex(World, c.index)?["fertilized"] != true)
                .OrderBy(PlantingBlockerRank).ThenBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault();
        }

        /// <summary>Why planting on the cell is refused, by the rules alone.</summary>
        static string RefusalOf(Torlavex.World.SiteData.Cell cell)
        {
            // Only the cell is given; the remaining arguments are null or false, so the answer
            // depends on the cell alone.
            return SiteRules.PlantingBlocker(cell, null, false, null);
        }

        /// <summary>The cell with infrastructure nearest the centre, or null.</summary>
        Torlavex.World.SiteData.Cell BuildingCell()
        {
            // Searches every cell, not just the project cells, and is null when no cell has
            // infrastructure.
            return bootstrap.Site.cells
                .Where(c => c.infrastructure.Count > 0)
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault();
        }

        /// <summary>Refusals counted by CountBlocked.</summary>
        int blockedEvents;

        void CountBlocked(Torlavex.World.SiteData.Cell cell, string reason)
        {
            // Counts every refusal the controller raises; tests compare this count before and
            // after an action to tell a refusal from a soft "no".
            blockedEvents++;
        }

        /// True, and reported as a failed check, when the window does not have the simulated
        /// device's shape, so the capture can skip itself rather than saving a picture of the window
        /// dressed as the device. Batchmode and a sized target are exempt.
        bool WrongShapedWindow(string name)
        {
            // Short-circuits in order: batch mode, a sized target, no simulated device, or a
            // window already of the device's shape each return false without a check.
            if (Application.isBatchMode || sizedTarget != null || Torlavex.UI.InterfaceLayout.Simulated is not { } wanted
                || HasDeviceShape(Screen.width, Screen.height, wanted))
                return false;
            Check(false, $"the capture {name}: the {Screen.width}×{Screen.height} window does not have the shape of {wanted.Name}, {wanted.Width}×{wanted.Height}");
            return true;
        }

        IEnumerator BlockedDesktop()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // The test needs a cell the rules refuse; without one it fails its check and stops.
            var bare = UnplantableCell();
            Check(bare != null, "found an empty hex where nothing may be planted");
            if (bare == null) yield break;
            var refusal = RefusalOf(bare);
            // Subscribed only after the early exit, so leaving at that point leaves no handler
            // behind.
            controller.ActionBlocked += CountBlocked;

            // Seen over the hex, as the player reaches it.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(bare.x, bootstrap.GroundY(bare.x, bare.z) + 4f, bare.z), distance: 110f, pitch: 0.9f, yaw: 0f);
            yield return Frames(5);

            // With nothing selected, the first pouch card keeps Plant on as a brush.
            controller.ClearSelection();
            controller.RunVerb(Verb.Plant, 0, keepOn: false, click: true);
            yield return Frames(3);
            Check(controller.ActiveBrush == Verb.Plant, $"the first pouch card with nothing selected keeps Plant on as a brush ({controller.ActiveBrush})");

            // Hover: the mouse comes to rest over the hex before its colour is read.
            yield return MoveMouse(ScreenOf(bare));
            yield return Frames(5);
            // The hover reason must be exactly the string the rules give for this cell.
            Check(controller.HoverBlock == refusal, $"Plant over the hex shows it blocked (reason {controller.HoverBlock ?? "none"}, expected {refusal})");
            // The hover label shows the short form of the reason, and that form must not be empty.
            Check(hud.Toast.HintText.Length > 0 && hud.Toast.HintText == GameText.ShortProblem(refusal, null),
                $"the hover label names the reason (\"{hud.Toast.HintText}\")");
            Check(bootstrap.BlockedHexes.HoverShown, "the blocked hex has the red fill");
            yield return Snapshot("desktop-plant-hover-unplantable");

            // Counters are taken just before the click, so each check sees only this click. For
            // example, a soft-"no" count of 2 must become exactly 3, and the refusal count must
            // not change.
            int events = blockedEvents, softNos = controller.SoftNoCount, shakes = hud.PouchShakes,
                flashes = bootstrap.BlockedHexes.OutlineFlashes;
            yield return Click(ScreenOf(bare));
            yield return Frames(3);
            Check(controller.SoftNoCount == softNos + 1 && blockedEvents == events,
                $"a Plant click on the hex gives the soft \"no\", not a refusal ({controller.SoftNoCount - softNos} soft, {blockedEvents - events} refused)");
            Check(hud.PouchShakes == shakes + 1, $"the pouch card shakes once ({hud.PouchShakes - shakes})");
            Check(bootstrap.BlockedHexes.OutlineFlashes == flashes + 1 && bootstrap.BlockedHexes.Outlined.Contains(bare),
                "the hex's outline flashes red");
            yield return Snapshot("desktop-plant-click-refused");
            // No planting for this cell may be waiting in the session's outgoing queue.
            Check(!controller.Session.Pending.Any(p => (string)p["type"] == "plant" && (string)p["cell"] == bare.index), "the refused click sends no planting");
            Check(Empty(bare), "the hex stays unplanted");
            // The full problem text must not be shown as a toast, since the refusal is meant to be
            // soft.
            Check(hud.Toast.Text != GameText.Problem(refusal), $"no toast gives the reason (\"{hud.Toast.Text}\")");

            // Fertilizer reaches any hex, so the hover shows no block.
            controller.RunVerb(Verb.Fertilize, -1, keepOn: false, click: true);
            yield return Frames(3);
            // Moves two pixels off the earlier point, still over the hex, so the pointer position
            // changes before the hover is read again.
            yield return MoveMouse(ScreenOf(bare) + new Vector2(2, 0));
            yield return Frames(5);
            Check(controller.HoverBlock == null, $"Fertilizer over the hex is not blocked (reason {controller.HoverBlock ?? "none"})");
            yield return Snapshot("desktop-fertilizer-hover-unplantable");
            yield return Click(ScreenOf(bare));
            yield return Frames(3);
            // The fertilized flag may arrive frames after the click, so this waits up to five
            // seconds; the check that follows reports if it never came.
            yield return WaitFor(() => (bool?)WorldCells.Hex(World, bare.index)?["fertilized"] == true, 5f);
            Check((bool?)WorldCells.Hex(World, bare.index)?["fertilized"] == true, "a click fertilizes the hex");

            yield return Press(Key.Escape);   // off again: no stray tool for the next test
            // Unsubscribed last, matching the subscription above.
            controller.ActionBlocked -= CountBlocked;
        }

        IEnumerator BlockedTouch(string layout)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var bare = UnplantableCell();
            Check(bare != null, "found an empty hex where nothing may be planted");
            if (bare == null) yield break;
            var refusal = RefusalOf(bare);
            controller.ActionBlocked += CountBlocked;
            // Clears any selection so the pouch slot acts as a tool rather than on a selected
            // thing.
            controller.Deselect();

            bootstrap.CameraController.Frame(SiteFrame.ToUnity(bare.x, bootstrap.GroundY(bare.x, bare.z) + 4f, bare.z), distance: 110f, pitch: 0.9f, yaw: 0f);
            // Uses the first pouch slot that holds a species and has seeds left.
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && p.Seeds > 0);
            Check(slot != null, "a pouch slot with seeds");
            // The handler is already subscribed here, so it is removed before leaving.
            if (slot == null) { controller.ActionBlocked -= CountBlocked; yield break; }

            // With nothing selected the pouch slot stays on as a tool, so the overlay shows which
            // hexes it may not change.
            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), "a pouch slot");
            Check(controller.ActiveBrush == Verb.Plant,
                $"with nothing selected, a pouch slot stays on as a tool (brush {controller.ActiveBrush})");
            // The overlay may fill in over several frames, so this waits up to five seconds for
            // the hex to be marked.
            yield return WaitFor(() => bootstrap.BlockedHexes.NearbyBlocked.Contains(bare.index), 5f);
            Check(bootstrap.BlockedHexes.NearbyBlocked.Contains(bare.index),
                $"the overlay marks the blocked hex ({layout}, {refusal}, {bootstrap.BlockedHexes.NearbyBlocked.Count} blocked hexes nearby)");
            yield return Snapshot($"{layout}-plant-overlay");

            // Baselines taken just before the tap, so the checks count only its effects.
            int events = blockedEvents, softNos = controller.SoftNoCount, flashes = bootstrap.BlockedHexes.OutlineFlashes;
            yield return Tap(1, ScreenOf(bare));
            yield return Frames(4);
            Check(controller.SoftNoCount == softNos + 1 && blockedEvents == events,
                $"a tap on the blocked hex gives the soft \"no\", not a refusal ({refusal}, {controller.SoftNoCount - softNos} soft, {blockedEvents - events} refused)");
            Check(bootstrap.BlockedHexes.OutlineFlashes == flashes + 1 && bootstrap.BlockedHexes.Outlined.Contains(bare),
                "the hex's outline flashes red");
            yield return Snapshot($"{layout}-plant-tap-refused");
            Check(!controller.Session.Pending.Any(p => (string)p["type"] == "plant" && (string)p["cell"] == bare.index), "the refused tap sends no planting");
            Check(Empty(bare), "the hex stays unplanted");
            Check(hud.Toast.Text != GameText.Problem(refusal), $"no toast gives the reason (\"{hud.Toast.Text}\")");

            // Choose the other tool, as the player does. On the new frame there is no button for it,
            // so the verb runs by the F key's path.
            if (Hud.Frame5)
            {
                UnityEngine.Debug.Log(
                    "SelfTest: Fertilize as a tool with nothing selected has no touch way in on the new frame " +
                    "(r1087); it starts by the F key's path.");
                controller.RunVerb(Verb.Fertilize, -1, keepOn: false, click: true);
                yield return Frames(3);
            }
            else yield return TapInterface(FrameCell("frame-fertilize"), "Fertilize");
            Check(controller.ActiveBrush == Verb.Fertilize, $"Fertilize replaces the pouch slot as the tool (brush {controller.ActiveBrush})");
            // Waits HudJobsStopAsksAbove frames before the overlay is read.
            yield return Frames(HudJobsStopAsksAbove);
            // The Fertilizer reaches any hex: this hex is now a target rather than refused.
            Check(!bootstrap.BlockedHexes.NearbyBlocked.Contains(bare.index), "the Fertilizer overlay leaves the hex unmarked (any hex takes fertilizer)");
            yield return Snapshot($"{layout}-fertilizer-overlay");
            // Under the Fertilizer the same tap is accepted, in contrast to the refused tap above.
            yield return Tap(1, ScreenOf(bare));
            yield return Frames(4);
            yield return WaitFor(() => (bool?)WorldCells.Hex(World, bare.index)?["fertilized"] == true, 5f);
            Check((bool?)WorldCells.Hex(World, bare.index)?["fertilized"] == true, "a tap fertilizes the hex");

            // Taps the Fertilize button on both frames; a second tap on the active tool turns it
            // off.
            yield return TapInterface(FrameCell("frame-fertilize"), "Fertilize again");
            yield return Frames(3);
            Check(controller.ActiveBrush == null, $"Fertilize again turns the tool off (brush {controller.ActiveBrush})");
            // With no tool active, the blocked overlay must be empty.
            Check(bootstrap.BlockedHexes.NearbyBlocked.Count == 0, "with no tool on, no blocked overlay shows");
            controller.ActionBlocked -= CountBlocked;
        }

        IEnumerator Snapshot(string name)
        {
            // With no device, the capture is taken at twice the window's size and is subject to
            // the window-shape check.
            return Snapshot(name, null);
        }

        /// <summary>
        /// Renders the world and the interface, with the exposure settled, to <c>name.png</c>: at a
        /// target device's pixel size and scale when one is given, else at twice the window's size.
        /// Without a target, a window of the wrong shape skips the capture.
        /// </summary>
        IEnumerator Snapshot(string name, InterfaceLayout.Profile? device)
        {
            var directory = CaptureDirectory;
            if (directory == null)
                yield break;
            // A capture for a named device skips the window-shape check.
            if (device == null && WrongShapedWindow(name))
                yield break;
            Directory.CreateDirectory(directory);
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            var panel = bootstrap.Interface.Panel;
            // For example, a 1280×720 window with no device gives a 2560×1440 capture.
            int width = device is { } d ? Mathf.RoundToInt(d.Width * d.Scale) : Screen.width * 2, height = device is { } e ? Mathf.RoundToInt(e.Height * e.Scale) : Screen.height * 2;
            var scene = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            // The interface texture has no multisampling, unlike the scene texture.
            var overlay = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            // The panel renders into its own texture at the target's scale and the scene camera takes
            // the target's aspect; both are restored after the capture.
            float panelScale = panel.scale;
            // Without a device, the panel's scale is doubled to match the doubled pixel size.
            panel.scale = device?.Scale ?? panelScale * 2f;
            var panelTarget = panel.targetTexture;
            var panelClearValue = panel.colorClearValue;
            panel.targetTexture = overlay;
            panel.clearColor = true;
            panel.colorClearValue = Color.clear;
            // For example, 2560 / 1280 gives 2. It is reset to 1 once the file is written.
            ActionToast.CaptureScale = (float)width / Screen.width;   // the label at its on-screen size, not 2x
            for (int i = 0; i < 3; i++) yield return null;   // a few frames before the exposure settles
            yield return ExposureSettle.Until(camera, bootstrap.Lighting);
            // The camera renders into the scene texture at the capture's aspect, not the window's.
            camera.targetTexture = scene;
            camera.aspect = (float)width / height;
            // The rect WholeTexture returns is put back right after the render.
            var saved = BatchDeviceScreen.WholeTexture(camera);
            camera.Render();
            camera.rect = saved;
            // ResetAspect returns the aspect to the screen's; FixedCanvas then puts back its own
            // camera settings.
            camera.ResetAspect();
            FixedCanvas.RestoreCamera(camera);
            // The scene is read as RGB24, but the interface keeps alpha as RGBA32 so that
            // Composite can lay it over the scene.
            var sceneImage = new Texture2D(width, height, TextureFormat.RGB24, false);
            var interfaceImage = new Texture2D(width, height, TextureFormat.RGBA32, false);
            RenderTexture.active = scene;
            sceneImage.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            sceneImage.Apply();
            RenderTexture.active = overlay;
            interfaceImage.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            interfaceImage.Apply();
            RenderTexture.active = null;
            var composite = PlayerCapture.Composite(sceneImage, interfaceImage);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), composite.EncodeToPNG());
            // Undoes every change made to the panel and the toast before the capture.
            ActionToast.CaptureScale = 1f;
            panel.targetTexture = panelTarget;
            panel.clearColor = false;
            panel.colorClearValue = panelClearValue;
            panel.scale = panelScale;
            // Release frees both render textures' GPU memory, and Destroy frees every texture made
            // for the capture.
            scene.Release();
            overlay.Release();
            Destroy(scene);
            Destroy(overlay);
            Destroy(sceneImage);
            Destroy(interfaceImage);
            Destroy(composite);
            Debug.Log($"SelfTest: saved {name}.png");
            yield return null;
        }

        /// <summary>
        /// Restarts the tutorial, closes its first card, moves it to its last step with a dev action
        /// so that it is won, closes the win's dialog and, unless <paramref name="keepOpening"/>,
        /// waits for the field's opening to end.
        /// </summary>
        IEnumerator BonusWonYard(string when, bool keepOpening = false)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            controller.RestartTutorial();
            // Waits up to 30 seconds until both the controller's tutorial and the one derived from
            // the site and the confirmed world show step 1, not won.
            yield return WaitFor(() => controller.Tutorial is { Step: 1, Won: false }
                && Tutorial.Of(bootstrap.Site, controller.ConfirmedWorld) is { Won: false }, 30f);
            var lesson = controller.Tutorial;
            Check(lesson is { Step: 1, Won: false },
                $"{when}: the tutorial starts over");
            yield return CloseTeachCard(when, 3f);
            // Jumps to the tutorial's step count, or to 9 when the controller has no tutorial.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = controller.Tutorial?.StepCount ?? 9 });
            yield return WaitFor(() => Tutorial.Of(bootstrap.Site, controller.ConfirmedWorld) is { Won: true }, 20f);
            var won = Tutorial.Of(bootstrap.Site, controller.ConfirmedWorld);
            // The win must carry its calendar time, not only the Won flag.
            Check(won is { Won: true, WonCalendarMs: not null }, $"{when}: Dev › Finish won it, with the win's time");
            // Waits until the interface reports the win was shown and a dialog is open, then
            // closes every dialog and lets thirty frames pass.
            yield return WaitFor(() => hud.WinShownForTest && hud.DialogOpen, 30f);
            hud.CloseDialogsForTest();
            yield return Frames(30);
            if (keepOpening) yield break;   // the caller checks the field's opening itself
            // Waits up to 40 seconds for the field's opening to finish; the check reports which
            // part it reached if it did not.
            yield return WaitFor(() => !hud.FieldOpeningRunningForTest, 40f);
            Check(!hud.FieldOpeningRunningForTest,
                $"{when}: the field's opening after the win's dialog ends (part {hud.FieldOpeningForTest})");
        }

        /// <summary>What is lit with the tutorial highlight this frame: each element's name, else its
        /// first classes in brackets; "none" when nothing is lit.</summary>
        string GlowingNow() => bootstrap.Interface is { } hud && hud.InterfaceRoot is { } root
            && root.Query<VisualElement>(null, "tutorial-highlight").ToList() is { Count: > 0 } lit
            ? string.Join(", ",
                lit.Select(element => string.IsNullOrEmpty(element.name)
                    ? $"[{string.Join(" ", element.GetClasses().Take(3))}]"
                    : element.name))
            : "none";

        /// The visible (attached and displayed) copy of a named interface element, or null.
        VisualElement FindVisible(string name) => bootstrap.Interface is { } hud && hud.InterfaceRoot is { } root
            ? root.Query(name).ToList().FirstOrDefault(element => element.panel != null && Displayed(element))
            : null;

        /// <summary>Yields a frame at a time, running <paramref name="each"/> after every frame, for as
        /// long as the window lasts.</summary>
        static IEnumerator During(CameraWindow window, System.Action each = null)
        {
            // A do-while, so at least one frame passes and the action runs once even when the
            // window has no further step; Next is asked only after each action.
            do { yield return null; each?.Invoke(); } while (window.Next());
        }

        /// <summary>An invariant number string: a desktop culture may write 0.72 as "0,72".</summary>
        static string Num(float value, string format = "0.00") => value.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>The site's flat x and z of a Unity position.</summary>
        Vector2 FlatXZ(Vector3 unity)
        {
            // Converts the Unity position to the site's frame and keeps only x and z.
            var (x, z) = SiteFrame.FromUnity(unity);
            return new Vector2(x, z);
        }
    }
}
