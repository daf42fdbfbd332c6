/*
 * Drives the HUD's feedback and report dialogs through scripted coroutine steps and records a
 * Check for each thing it expects. The keyboard is either a simulated height handed in by the
 * caller or the device's own keyboard. Each step yields to a helper before it reads or presses the
 * next element. The helpers open menus, wait, press, touch, put the keyboard under an element and
 * close it again. The static KeyboardCover.Simulated is shared across steps, and the report steps
 * set it to null before they close their dialog. Whenever a dialog fails to open, the routine
 * records the failed check and stops, because every later step queries that dialog.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Torlavex.UI;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {

        /// <summary>
        /// Opens Give feedback and gives the keyboard to each text box in turn, with Submit and the
        /// × as the elements that must stay visible. The device label and simulated height are only
        /// passed through to the helpers.
        /// </summary>
        IEnumerator KeyboardFeedbackSteps(Hud hud, string device, float height)
        {
            yield return FromMenu("menu-feedback", "Give feedback");
            yield return WaitFor(() => hud.FeedbackOpen, 10f);
            Check(hud.FeedbackOpen, $"{device}: Give feedback opens its dialog");
            // The failed Check above already records the miss, and everything below reads the top
            // dialog's elements, so the routine stops here.
            if (!hud.FeedbackOpen) yield break;
            yield return Frames(6);
            var dialog = hud.TopDialogForTest;
            // The Submit button is found by class name (the second argument of Q), while the × is
            // found by element name.
            var submit = dialog.Q<Button>(null, "feedback-submit");
            var cross = dialog.Q<VisualElement>("dialog-close");
            var boxes = dialog.Query<TextField>().ToList();
            Check(boxes.Count > 0, $"{device}: the feedback dialog has text boxes ({boxes.Count})");
            Check(!KeyboardCover.IsTextBox(hud.FocusedElement), $"{device}: Give feedback opens with no text box focused, so no keyboard rises (the focus: {hud.FocusedElement?.GetType().Name ?? "none"})");
            for (var i = 0; i < boxes.Count; i++)
            {
                yield return KeyboardUnder(boxes[i], $"the feedback dialog's box {i + 1} of {boxes.Count}", device, height,
                    (submit, "Submit"), (cross, "the dialog's ×"));
                // Only the last box saves a capture, so three boxes give a single
                // "keyboard-<device>-feedback" image after box 3.
                if (i == boxes.Count - 1) yield return SaveReportWindow($"keyboard-{device}-feedback");
                // The keyboard is closed before the loop moves on, so every box starts from a
                // lowered keyboard.
                yield return KeyboardClosed(hud);
            }
            yield return Press(cross, "the feedback dialog's ×");
            yield return WaitFor(() => !hud.FeedbackOpen, 2f);
        }

        /// <summary>
        /// Runs on a real device with no simulated height: a person must tap the note. The routine
        /// opens the screenshot dialog directly, steps past the mobile Step 1 if shown, then polls
        /// for up to 90 seconds of real time while the dialog stays open.
        /// </summary>
        IEnumerator KeyboardRealSteps(Hud hud)
        {
            hud.SendScreenshot();
            yield return WaitFor(() => hud.ReportDialogOpen, 15f);
            Check(hud.ReportDialogOpen, "Send screenshot opens its dialog");
            if (!hud.ReportDialogOpen) yield break;
            yield return Frames(HudJobsStopAsksAbove);
            var dialog = hud.TopDialogForTest;
            if (hud.ReportMobileOpen)
            {
                yield return Press(dialog.Q<Button>("report-next"), "Next");
                yield return WaitFor(() => hud.ReportStepForTest == 1, 3f);
                yield return Frames(4);
            }
            var note = hud.ReportNoteField;
            var send = dialog.Q<Button>(null, "report-send");
            // When the layout has no report-cancel button, the × stands in as the close element
            // that is checked.
            var cancel = dialog.Q<Button>(null, "report-cancel") ?? dialog.Q<VisualElement>("dialog-close");
            var scale = hud.Panel.scale;
            var window = note.worldBound;
            // The panel's world rectangle is in points, so multiplying by the panel scale gives
            // pixels: a centre at (200, 400) with scale 3 is logged as 600 1200.
            var tap = window.center * scale;
            Debug.Log($"SelfTest: keyboard: tap the note at {Mathf.RoundToInt(tap.x)} {Mathf.RoundToInt(tap.y)} px (screen {Screen.width}×{Screen.height} px, {scale:0.###} px a point).");
            var highest = 0f;
            // realtimeSinceStartup ignores Time.timeScale, so a paused game cannot stretch the
            // 90-second window.
            var deadline = Time.realtimeSinceStartup + 90f;
            var nextLog = 0f;
            while (Time.realtimeSinceStartup < deadline && hud.ReportDialogOpen)
            {
                yield return null;
                var height = KeyboardCover.Height(scale);
                var typing = height > 0f && KeyboardCover.IsTextBox(hud.FocusedElement);
                // Before nextLog the frame is skipped unless the keyboard is up over a text box
                // and no height has been recorded yet. That first typing frame is handled at once,
                // and later ones at most every 3 seconds.
                if (Time.realtimeSinceStartup < nextLog && (!typing || highest != 0f)) continue;
                nextLog = Time.realtimeSinceStartup + 3f;
                Debug.Log($"SelfTest: keyboard: {height:0.#} pt; focus {hud.FocusedElement?.GetType().Name ?? "none"}; room {hud.KeyboardRoomForTest:0.#} pt; note {note.worldBound}; Send {send.worldBound}.");
                // Checks run only while a text box has the keyboard and the HUD reports room made
                // for it; otherwise this pass only logs.
                if (!typing || hud.KeyboardRoomForTest <= 0f) continue;
                yield return Frames(HudJobsStopAsksAbove);
                // The height is read again after the wait, so the checks and the recorded maximum
                // use the settled value rather than the one that triggered them.
                height = KeyboardCover.Height(scale);
                highest = Mathf.Max(highest, height);
                var panel = hud.InterfaceRoot.worldBound;
                CheckAboveKeyboard(note, "the note", "this device", panel, height);
                CheckAboveKeyboard(send, "Send", "this device", panel, height);
                CheckAboveKeyboard(cancel, "Close", "this device", panel, height);
            }
            // highest stays 0 unless at least one pass reached the checks, so this fails when
            // nobody tapped the note within 90 seconds.
            Check(highest > 0f, $"the device's keyboard showed under the note ({highest:0.#} pt; tap the note at the logged place)");
        }

        /// <summary>
        /// Walks the mobile report dialog for a screenshot or, when clip is true, a recorded clip.
        /// The clip route starts recording, waits for the chip to show and then ClickRiseRatio
        /// seconds of real time, and presses the chip. Both routes then check Step 1, go to Step 2
        /// and put the keyboard under the note.
        /// </summary>
        IEnumerator KeyboardReportSteps(Hud hud, string device, float height, bool clip)
        {
            var title = clip ? "Send clip" : "Send screenshot";
            if (!clip) yield return FromMenu("menu-send-shot", "Send screenshot");
            else
            {
                yield return FromMenu("menu-record-clip", "Record clip");
                yield return WaitFor(() => hud.ClipChipForTest != null && hud.ClipChipForTest.resolvedStyle.display == DisplayStyle.Flex, 3f);
                var started = Time.realtimeSinceStartup + ClickRiseRatio;
                while (Time.realtimeSinceStartup < started)
                {
                    yield return null;
                }
                yield return Press(hud.ClipChipForTest, "the clip chip");
            }
            yield return WaitFor(() => hud.ReportDialogOpen, 15f);
            Check(hud.ReportDialogOpen, $"{device}: {title} opens its dialog");
            if (!hud.ReportDialogOpen) yield break;
            yield return Frames(6);
            var dialog = hud.TopDialogForTest;
            var cross = dialog.Q<VisualElement>("dialog-close");
            Check(hud.ReportMobileOpen && hud.ReportStepForTest == 0,
                $"{device}: {title} opens on mobile Step 1 (mobile={hud.ReportMobileOpen}, step={hud.ReportStepForTest})");
            Check(!KeyboardCover.IsTextBox(hud.FocusedElement),
                $"{device}: {title} opens on Step 1 with no text box focused (the focus: {hud.FocusedElement?.GetType().Name ?? "none"})");
            if (!clip)
            {
                yield return SaveReportWindow($"report-{device}-step1");
                yield return Press(dialog.Q<Button>("report-zoom-in"), "+ zoom");
                yield return Press(dialog.Q<Button>("report-zoom-in"), "+ zoom again");
                yield return Frames(4);
                // After two presses the zoom must reach at least 1.9. The reset below must land
                // within 0.05 of 1.
                Check(hud.ReportZoomForTest >= 1.9f, $"{device}: zoom + enlarges Step 1 screenshot ({hud.ReportZoomForTest:0.#}×)");
                yield return SaveReportWindow($"report-{device}-step1-zoomed");
                yield return Press(dialog.Q<Button>("report-zoom-reset"), "reset zoom");
                yield return Frames(4);
                Check(Mathf.Abs(hud.ReportZoomForTest - 1f) < 0.05f, $"{device}: tapping the zoom value resets to 1× ({hud.ReportZoomForTest:0.#}×)");
            }

            yield return Press(dialog.Q<Button>("report-next"), "Next");
            yield return WaitFor(() => hud.ReportStepForTest == 1, 3f);
            yield return Frames(4);
            Check(hud.ReportStepForTest == 1, $"{device}: Next slides to Step 2");

            var note = hud.ReportNoteField;
            var send = dialog.Q<Button>(null, "report-send");
            var back = dialog.Q<Button>("report-back");
            var thumb = dialog.Q<Button>("report-thumb");
            // The dialog's place is taken before any keyboard, so the clip route can later require
            // its centre to return within 1 point.
            var dialogRect = dialog.worldBound;
            Check(!KeyboardCover.IsTextBox(hud.FocusedElement), $"{device}: {title} Step 2 opens with no text box focused (the focus: {hud.FocusedElement?.GetType().Name ?? "none"})");
            // A height of 0 checks Send against the whole panel with no keyboard, as a baseline.
            CheckAboveKeyboard(send, "Send, with no keyboard,", device, hud.InterfaceRoot.worldBound, 0f);
            if (!clip) yield return SaveReportWindow($"report-{device}-step2-down");

            yield return KeyboardUnder(note, $"{title}'s note", device, height,
                (send, "Send"), (cross, "the dialog's ×"), (back, "‹ Screenshot"), (thumb, "the thumbnail"));
            Check(hud.KeyboardRoomForTest > 0f, $"{device}: the dialogs make room for the keyboard ({hud.KeyboardRoomForTest:0.#} pt)");

            if (!clip)
            {
                note.value = "The hose reel by the house porch looks slightly clipped into the wall when you zoom in near the ti plants.";
                // An empty selection at the end puts the caret after the last character before the
                // capture.
                note.SelectRange(note.value.Length, note.value.Length);
                yield return Frames(4);
                yield return SaveReportWindow($"keyboard-{device}-screenshot");
            }
            else
            {
                yield return SaveReportWindow($"keyboard-{device}-clip");
                yield return KeyboardClosed(hud);
                yield return Frames(6);
                Check(Vector2.Distance(dialog.worldBound.center, dialogRect.center) < 1f,
                    $"{device}: {title}'s dialog goes back to its place when the keyboard closes ({dialogRect} → {dialog.worldBound})");
                yield return Press(cross, "the dialog's ×");
                yield return WaitFor(() => !hud.ReportDialogOpen, 2f);
                // The clip route ends here and never reaches the back-and-forward checks below.
                yield break;
            }

            // The keyboard is cleared before Back is pressed, so Step 1 is reached with no
            // keyboard up.
            KeyboardCover.Simulated = null;
            HideKeyboardBand();
            yield return Press(back, "‹ Screenshot");
            yield return WaitFor(() => hud.ReportStepForTest == 0, 3f);
            yield return Frames(4);
            Check(!KeyboardCover.IsTextBox(hud.FocusedElement), $"{device}: returning to Step 1 blurs the note");

            // Going back to Step 1 and forward again keeps the typed note and the interface choice.
            yield return Press(dialog.Q<Button>("report-with-interface"), "With UI");
            yield return Frames(2);
            Check(hud.ReportShowsInterface, $"{device}: With UI selects the interface picture on Step 1");
            yield return Press(dialog.Q<Button>("report-next"), "Next again");
            yield return WaitFor(() => hud.ReportStepForTest == 1, 3f);
            yield return Frames(4);
            // The note is compared with the exact text typed above, so both literals must change
            // together.
            Check(hud.ReportNoteField.value == "The hose reel by the house porch looks slightly clipped into the wall when you zoom in near the ti plants.",
                $"{device}: going back to Step 1 and forward again keeps the typed note");
            Check(hud.ReportShowsInterface, $"{device}: going back to Step 1 and forward again keeps the With UI choice");
            yield return KeyboardUnder(note, $"{title}'s note again", device, height,
                (send, "Send"), (cross, "the dialog's ×"));

            // A finger on Send: the button holds still while the keyboard closes, and the finger then slides off.
            var sendPlace = send.worldBound;
            // The finger lands on Send's centre, and Send's rectangle is compared before and after
            // four frames: it must move less than half a point.
            var press = PanelCenter(send);
            var fingerId = NextInterfaceTouch();
            yield return TouchEvent(fingerId, press, TouchPhase.Began);
            yield return Frames(4);
            var held = send.worldBound;
            Debug.Log($"SelfTest: a finger on Send; the focus is on {hud.FocusedElement?.GetType().Name ?? "nothing"}.");
            Check(Vector2.Distance(sendPlace.position, held.position) < 0.5f,
                $"{device}: Send stands still under the finger while the keyboard closes ({sendPlace.position} → {held.position})");
            // The touch moves to (2, 2) and ends there, away from Send's place, then the × closes
            // the dialog.
            var away = new Vector2(2f, 2f);
            yield return TouchEvent(fingerId, away, TouchPhase.Moved);
            yield return Frames(1);
            yield return TouchEvent(fingerId, away, TouchPhase.Ended);
            yield return Frames(2);
            yield return Press(cross, "the dialog's ×");
            // The simulated keyboard is dropped after the × press, and the band is hidden four
            // frames later.
            KeyboardCover.Simulated = null;
            yield return Frames(4);
            HideKeyboardBand();
            yield return WaitFor(() => !hud.ReportDialogOpen, 2f);
            Check(!hud.ReportDialogOpen, $"{device}: the press on × closes the dialog");
            // A KeyboardRoomForTest still above 0 after 2 seconds fails the last check.
            yield return WaitFor(() => hud.KeyboardRoomForTest == 0f, 2f);
            Check(hud.KeyboardRoomForTest == 0f, $"{device}: the dialogs give the keyboard's room back ({hud.KeyboardRoomForTest:0.#} pt)");
        }

    }
}
