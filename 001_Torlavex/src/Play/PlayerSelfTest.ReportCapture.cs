/*
 * Drives a windowed client through sending a screenshot and then a recorded clip as reports, using
 * taps and menu entries for the touch layout or clicks for the desktop. ReportCaptureTest is the
 * entry point: it refuses batch mode, installs a virtual mouse and keyboard, waits for a world and
 * a connection, points CaptureReports.FolderOverride at a folder for this run and then runs
 * ReportCaptureSteps, clearing the override afterwards. ReportCaptureSteps goes through the
 * dialog, confirms each stored report on the server, logs frame times with and without a
 * recording, and ends with desktop-only shortcut and cancel checks. hud.LastReportId is the shared
 * state that tells one sent report from the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs every report step in order, with touch choosing the path. Each step that depends on
        /// an earlier one stops the coroutine with yield break when that one fails, so nothing is
        /// pressed in a dialog that never opened and nothing is fetched for a report the server
        /// never kept.
        /// </summary>
        IEnumerator ReportCaptureSteps(Hud hud, bool touch)
        {
            // The same client supplies the BaseUrl compared with the report destination and is
            // handed to every CheckServerReport call.
            var client = bootstrap.Controller.Session.Client;
            var layout = CaptureReports.LayoutName;
            // A run with its own token file sends its reports to its own authority.
            Check(CaptureReports.Destination(client.BaseUrl) == client.BaseUrl,
                "a run with -tokenFile sends its reports to its own authority ("
                    + CaptureReports.Destination(client.BaseUrl) + ")");

            // The touch layout reaches the send action through its menu. The desktop opens the
            // capture menu first and then presses its send button, with a check in between.
            if (touch) {
                yield return FromMenu("menu-send-shot", "Send screenshot");
            } else {
                yield return Press(Find(e => e is Button b && b.text == "Screenshot / Recording"), "Screenshot / Recording");
                Check(hud.CaptureMenuOpen, "“Screenshot / Recording” opens the capture menu");
                yield return Press(Find(e => e is Button && e.ClassListContains("capture-send-shot")), "Send screenshot");
            }
            // The wait has a limit, so the condition is checked again afterwards to record a
            // timeout as a failure.
            yield return WaitFor(() => hud.ReportDialogOpen, 10f);
            Check(hud.ReportDialogOpen, "Send screenshot opens the send dialog");
            if (!hud.ReportDialogOpen) yield break;
            // Step 1 shows the game with nothing of the interface over it, and
            // offers “With the interface” / “Game only” to choose otherwise.
            Check(!hud.ReportShowsInterface, "the picture shows the game only at first");
            // The null-conditional makes a missing picture element fail the check instead of
            // throwing.
            Check(Find(e => e.name == "report-picture")?.resolvedStyle.backgroundImage.texture != null,
                "the dialog shows the picture");
            CheckReportDialogOnScreen(touch ? "the send dialog (Step 1)" : "the send dialog");
            yield return SaveReportWindow(touch
                ? "report-" + layout + "-screenshot-step1"
                : "report-" + layout + "-screenshot-dialog");
            if (touch)
            {
                // On a touch device the screenshot zooms with its plus and minus
                // buttons: zoom in twice, drag to pan the zoomed picture, zoom out,
                // then reset to 1x.
                yield return Press(Find(e => e.name == "report-zoom-in"), "zoom +");
                // The two presses must reach at least 1.9×, which allows a little below an exact
                // 2×.
                yield return Press(Find(e => e.name == "report-zoom-in"), "zoom + again");
                // A few frames let the zoom settle before ReportZoomForTest is read.
                yield return Frames(4);
                float zoomed = hud.ReportZoomForTest;
                Check(zoomed >= 1.9f, $"zoom + enlarges the screenshot ({zoomed:0.#}×)");
                var stage = Find(e => e.name == "report-stage");
                if (stage != null)
                {
                    // The drag starts at the stage's centre, moves 60 left and 30 up, and ends
                    // there. Any pan with a squared length over 1 counts as panning.
                    var mid = PanelCenter(stage);
                    var from = mid + new Vector2(-60f, -30f);
                    int drag = NextInterfaceTouch();
                    yield return TouchEvent(drag, mid, TouchPhase.Began);
                    yield return TouchEvent(drag, from, TouchPhase.Moved);
                    yield return TouchEvent(drag, from, TouchPhase.Ended);
                    yield return Frames(3);
                    Check(hud.ReportPanForTest.sqrMagnitude > 1f,
                        $"dragging while zoomed pans the screenshot ({hud.ReportPanForTest})");
                }
                yield return Press(Find(e => e.name == "report-zoom-out"), "zoom −");
                yield return Frames(3);
                // Zoom out must land at least 0.1 below the zoomed value. From 2.0×, for example,
                // it must end below 1.9×.
                Check(hud.ReportZoomForTest < zoomed - 0.1f,
                    $"zoom − reduces the zoom ({zoomed:0.#}× → {hud.ReportZoomForTest:0.#}×)");
                yield return Press(Find(e => e.name == "report-zoom-reset"), "zoom reset");
                yield return Frames(4);
                // Reset passes within 0.05 of 1×, so a value from 0.95× to 1.05× is accepted.
                Check(Mathf.Abs(hud.ReportZoomForTest - 1f) < 0.05f,
                    $"zoom reset returns to 1× ({hud.ReportZoomForTest:0.#}×)");
            }
            // Switching to the interface and back leaves Game only selected, which the touch
            // path's round-trip check later expects.
            yield return Press(Find(e => e.name == "report-with-interface"), "“With the interface”");
            Check(hud.ReportShowsInterface, "“With the interface” shows the picture with the interface");
            yield return Press(Find(e => e.name == "report-game-only"), "“Game only”");
            Check(!hud.ReportShowsInterface, "“Game only” shows the game only again");
            // Going back from Step 2 to Step 1 and forward again keeps the note.
            var shotNote = "Self-test screenshot (" + layout + ")";
            if (touch)
            {
                yield return Press(Find(e => e.name == "report-next"), "Next");
                yield return WaitFor(() => hud.ReportStepForTest == 2, 3f);
                yield return Frames(4);
                CheckReportDialogOnScreen("the send dialog (Step 2)");
                yield return SaveReportWindow("report-" + layout + "-screenshot-dialog");
                // The note is written straight into the field instead of being typed, and is then
                // expected to survive the trip back to Step 1 and forward.
                hud.ReportNoteField.value = shotNote;
                yield return Press(Find(e => e.name == "report-thumb"), "Step 2 thumbnail");
                yield return WaitFor(() => hud.ReportStepForTest != 2 && hud.ReportShowsInterface, 3f);
                yield return Press(Find(e => e.name == "report-next"), "Next again");
                // Waiting also ends on ReportProblem, so a failed step does not hold the test for
                // the full three seconds.
                yield return WaitFor(() => hud.ReportStepForTest == 2 || hud.LastReportProblem != null, 3f);
                Check(hud.ReportNoteField.value == shotNote && !hud.ReportShowsInterface,
                    "returning to Step 1 and forward keeps the note and Game only choice");
            }
            else
            {
                hud.ReportNoteField.value = shotNote;
            }
            yield return Press(Find(e => e is Button && e.ClassListContains("report-send")), "Send");
            // This is checked straight after the press with no wait, because the send carries on
            // after the dialog has closed.
            Check(!hud.ReportDialogOpen, "Send closes the dialog at once");
            // The report counts as done when either an id or a problem appears. The message's 60 s
            // names the limit OfflineStartSeconds stands for.
            yield return WaitFor(() => hud.LastReportId != null || hud.LastReportProblem != null, OfflineStartSeconds);
            string shotId = hud.LastReportId;
            Check(shotId != null, "the server keeps the screenshot ("
                + (shotId ?? hud.LastReportProblem ?? "no answer in 60 s") + ")");
            if (shotId == null) yield break;
            // The callback gets the stored bytes. The PNG must decode to exactly the HUD's window
            // width and height.
            // A PNG's size, from its header's width and height (big-endian, at bytes 16 and 20).
            static bool PngSize(byte[] png, out int width, out int height)
            {
                width = height = 0;
                if (png == null || png.Length < 24 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G') return false;
                width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
                height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
                return true;
            }
            yield return CheckServerReport(client, shotId, "screenshot", "Self-test screenshot (" + layout + ")", layout,
                (img, _) => Check(PngSize(img, out var sw, out var sh) && sw == Screen.width && sh == Screen.height,
                    "the stored picture decodes and is the screen's size (" + sw + "×" + sh + ")"));
            if (touch)
            {
                yield return CapturePanelSteps(hud, client, layout);
                // CapturePanelSteps can send another report, so shotId moves to the newest id. The
                // clip wait below then compares against the right report.
                shotId = hud.LastReportId ?? shotId;
            }
            // Thirty frames pass before timing so that the earlier steps' work does not distort
            // the samples.
            yield return Frames(30);
            // Frame times are measured for three seconds without a clip, then
            // while one records.
            var layoutFrames = new List<float>();
            // Samples cover three seconds of real time, stored in milliseconds. A delta of 0.0167
            // s, for example, is stored as 16.7.
            float layoutUntil = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < layoutUntil)
            {
                yield return null;
                layoutFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            if (touch)
            {
                yield return FromMenu("menu-record-clip", "Record clip");
            }
            else
            {
                yield return Press(Find(e => e is Button && e.ClassListContains("capture-send-clip")), "Record clip");
            }
            yield return WaitFor(() => ClipRecorder.Recording, 3f);
            Check(ClipRecorder.Recording, "Record clip starts a clip");
            yield return WaitFor(() => hud.ClipChipShown, 3f);
            // Let the clip run a few seconds, then stop it by tapping the chip.
            Check(hud.ClipChipShown, "the red chip shows while the clip records");
            // The clock starts only after the chip appears, while the recording began earlier.
            // After 3.6 s here the chip therefore reads 0:03 or 0:04, which is what the check
            // below accepts.
            float recordedUntil = Time.realtimeSinceStartup;
            var clipFrames = new List<float>();
            while (Time.realtimeSinceStartup - recordedUntil < 3.6f)
            {
                yield return null;
                clipFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            Debug.Log($"SelfTest: frame times on this host ({QualityTier.Current} tier, {layout}, window {Screen.width}×{Screen.height}): " +
                $"without a clip {FrameTimes(layoutFrames)}; while a clip records {FrameTimes(clipFrames)}.");
            // The chip shows the recording time while the clip is still recording.
            string chipText = hud.ClipChipForTest?.Q<Label>(null, "clip-chip-text")?.text ?? "";
            Check(chipText.StartsWith("Clip 0:03") || chipText.StartsWith("Clip 0:04"), $"the chip shows the clip's time ({chipText})");
            yield return SaveReportWindow("report-" + layout + "-clip-chip");
            yield return Press(hud.ClipChipForTest, "the clip chip");
            // The longer 15 s wait leaves time for the recording to be stopped and its first frame
            // shown.
            yield return WaitFor(() => hud.ReportDialogOpen, 15f);
            Check(hud.ReportDialogOpen, "the chip stops the clip and opens the send dialog");
            if (!hud.ReportDialogOpen) yield break;
            Check(Find(e => e.name == "report-picture")?.resolvedStyle.backgroundImage.texture != null,
                "the dialog shows the clip's first frame");
            if (touch)
            {
                CheckReportDialogOnScreen("the clip dialog (Step 1)");
            }
            yield return SaveReportWindow("report-" + layout + "-clip-dialog");
            if (touch)
            {
                yield return Press(Find(e => e.name == "report-next"), "Next");
                yield return WaitFor(() => hud.ReportStepForTest == 2, 3f);
                yield return Frames(4);
                CheckReportDialogOnScreen("the clip dialog (Step 2)");
            }
            hud.ReportNoteField.value = "Self-test clip (" + layout + ")";
            yield return Press(Find(e => e is Button && e.ClassListContains("report-send")), "Send");
            // The clip's report is recognised by an id different from the screenshot's. If the id
            // is unchanged, clipId becomes null and the problem text is reported.
            yield return WaitFor(() => hud.LastReportId != shotId || hud.LastReportProblem != null, OfflineStartSeconds);
            string clipId = hud.LastReportId != shotId ? hud.LastReportId : null;
            Check(clipId != null, "the server keeps the clip ("
                + (clipId ?? hud.LastReportProblem ?? "no answer in 60 s") + ")");
            if (clipId == null) yield break;
            var captureSize = Captures.WholeWindow();
            // The expected width, height and frame count come from ClipRecorder.ClipSize applied
            // to a whole-window capture, the same size source the stored clip is compared against.
            var expected = ClipRecorder.ClipSize(captureSize.width, captureSize.height);
            yield return CheckServerReport(client, clipId, "clip", "Self-test clip (" + layout + ")", layout,
                (buf, meta) =>
                {
                    // The movie's header, read by the product's own reader; the clip's own figures are in the report.
                    var clip = meta["metadata"]?["clip"];
                    MovWriter.Summary movie = default;
                    bool parsed;
                    try { movie = MovWriter.Read(buf); parsed = true; } catch (Exception) { parsed = false; }
                    var (w, h, duration, frames) = (movie.Width, movie.Height, movie.DurationMs, movie.Frames);
                    // durationText is used only in the message. When the header cannot be read,
                    // the message says so instead of printing a meaningless duration.
                    string durationText = parsed ? $"{duration} ms in all" : "not a movie";
                    Check(parsed && Math.Abs(duration - ((double?)clip?["seconds"] ?? 0) * 1000) <= 1000 / ClipRecorder.Fps
                            && frames == ((int?)clip?["frames"] ?? -1) && w == expected.x && h == expected.y,
                        $"the clip is stored as {movie.Codec} at the playback timing it recorded, size and frame count " +
                        $"({w}×{h}, {durationText}, {frames}/{clip?["frames"]} frames)");
                });

            // The shortcut and Cancel checks below run on the desktop only.
            if (touch) yield break;
            // On the desktop ⌘⇧P opens the send dialog without moving the camera,
            // and Cancel closes it without sending anything.
            string beforeId = hud.LastReportId;
            var cameraBefore = bootstrap.CameraController.Target;
            yield return CommandShift(Key.P);
            yield return WaitFor(() => hud.ReportDialogOpen, 10f);
            Check(hud.ReportDialogOpen, "⌘⇧P opens the send dialog");
            // The camera target may move by less than 0.01 m, and the distance moved goes into the
            // message.
            Check(Vector3.Distance(cameraBefore, bootstrap.CameraController.Target) < 0.01f,
                $"⌘⇧P leaves the camera where it was (moved {Vector3.Distance(cameraBefore, bootstrap.CameraController.Target):0.00} m)");
            yield return Press(Find(e => e is Button && e.ClassListContains("report-cancel")), "Cancel");
            // ReportSending must also be false, so a send still running in the background counts
            // as sending something.
            Check(!hud.ReportDialogOpen && hud.LastReportId == beforeId && !hud.ReportSending,
                "Cancel closes the dialog and sends nothing");
            yield return ZoomedScreenshotSteps(hud, client, layout);
        }

        IEnumerator ReportCaptureTest()
        {
            var hud = bootstrap.Interface;
            // A capture needs a real window, so a batch-mode run fails at once.
            if (Application.isBatchMode)
            {
                Check(false, "-reportCaptureTest needs a window (run it with WINDOWED=1)");
                yield break;
            }
            // The devices are added only when missing, so a repeated run reuses them. MakeCurrent
            // makes them the current mouse and keyboard.
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            // A run with -touchLayout checks the touch layout's path instead.
            bool touch = LaunchArguments.Value("-touchLayout") != null;
            yield return TouchLayoutForTutorials();
            // Polls every frame for up to 25 seconds of real time until both a world and a
            // connected session exist.
            float deadline = Time.realtimeSinceStartup + 25f;
            while ((bootstrap.View?.World == null || bootstrap.Controller.Session?.Connected != true)
                && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.View?.World != null && bootstrap.Controller.Session?.Connected == true,
                "world snapshot received and connected");
            if (bootstrap.View?.World == null) yield break;
            // Twenty frames give the world time to draw before the first capture.
            yield return Frames(20);
            // The captures go to a folder of this run's own.
            var root = System.IO.Path.Combine(Application.temporaryCachePath,
                $"report-test-{DateTime.Now:yyyyMMdd-HHmmss}");
            CaptureReports.FolderOverride = root;
            Debug.Log($"SelfTest: capture reports, {(touch ? "taps on the " + CaptureReports.LayoutName + " layout" : "clicks on the desktop")}, window {Screen.width}×{Screen.height}, files in {root}.");
            // The finally block clears the override once the steps end, including when they stop
            // early with yield break.
            try
            {
                yield return ReportCaptureSteps(hud, touch);
            }
            finally
            {
                CaptureReports.FolderOverride = null;
            }
        }
    }
}
