/*
 * A coroutine drives the photo-mode camera list through the player's own inputs, tapping on touch
 * devices and clicking on desktop, and records each expectation through Check rather than stopping
 * on the first failure. Each step first waits on a HUD test flag or a named element, then queries
 * the UI Toolkit tree by element name and compares visible text, bounds, enabled state and decoded
 * textures. State carries over from step to step: one standing camera with a two-photo film must
 * already exist, and the removal near the end turns it into a past film that the closing checks
 * depend on. The caller passes the expected camera number, and the filming flag chooses between
 * Snapshot and SaveWindow captures.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Timelapse camera list proof: a second Photo Mode entry shows Cameras (1) and the shortened New camera button;
        /// Cameras opens the list, which must fit on screen with row 0's Watch/Save/Remove enabled and its thumbnail decoded
        /// from the latest JPEG. Watch opens the film viewer, which auto-advances and steps back with Prev. Save copies a
        /// valid MP4 to disk. Remove opens a confirmation: Cancel keeps the camera, Confirm deletes it and leaves its film
        /// listed as a past film with Watch but no Remove. Closing the list brings the Photo Mode box back, then Photo Mode
        /// closes cleanly.
        /// </summary>
        private IEnumerator TimelapseListStep(Hud hud, VisualElement root, bool touch, bool filming, string device, long expectedCameraN)
        {
            // A local helper waits up to one second for the named button to exist and be enabled;
            // the null-conditional compared with true makes a missing button count as not ready
            // rather than throwing.
            IEnumerator WaitForButton(string name) => WaitFor(() => root.Q<Button>(name)?.enabledSelf == true, 1f);

            hud.EnterPhotoModeForTest();
            yield return WaitFor(() => PhotoMode.Active, 3f);
            Check(PhotoMode.Active, device + ": re-entered Photo Mode for camera list");
            // Photo mode never opened, so there is nothing to leave and the rest of the steps
            // would only fail against an absent box.
            if (!PhotoMode.Active) yield break;
            yield return Frames(4);

            var box = root.Q("photo-box");
            var boxButton = box?.Q<Button>("photo-timelapse-list");
            var setupButton = box?.Q<Button>("photo-timelapse");
            Check(ShownToPlayer(boxButton) && boxButton.text == "Cameras (1)",
                device + ": Photo Mode box shows Cameras (1) (\"" + (boxButton != null ? boxButton.text : null) + "\")");
            Check(ShownToPlayer(setupButton) && setupButton.text == "New camera",
                device + ": setup button shortens to New camera when cameras exist (\"" + (setupButton != null ? setupButton.text : null) + "\")");
            // Without the Cameras button the list cannot be reached, so photo mode is left and
            // given time to close before the step ends, leaving the next step a clean HUD.
            if (!ShownToPlayer(boxButton)) {
                hud.LeavePhotoModeForTest();
                yield return WaitFor(() => !PhotoMode.Active, 3f);
                yield break;
            }
            if (touch)
                yield return TapInterface(boxButton, device + ": Cameras (1)");
            else
                yield return ClickInterface(boxButton);

            // Open: the list shows and the Photo Mode box hides.
            yield return WaitFor(() => hud.TimelapseListOpenForTest, 2f);
            // The open flag can turn true before the rows are built, so this also waits for row
            // 0's Remove button before any row is inspected.
            yield return WaitForButton("timelapse-remove-0");
            Check(hud.TimelapseListOpenForTest, device + ": camera list opens");
            Check(!ShownToPlayer(box), device + ": Photo Mode box hides while camera list is open");
            var list = root.Q("timelapse-list");
            // The root's world rectangle stands in for the screen, and the list must sit inside it
            // with one point of slack on each edge to absorb rounding.
            var screen = root.worldBound;
            Check(ShownToPlayer(list), device + ": camera list panel is shown");
            if (list != null) {
                var bounds = list.worldBound;
                Check(bounds.xMin >= screen.xMin - 1f && bounds.yMin >= screen.yMin - 1f
                    && bounds.xMax <= screen.xMax + 1f && bounds.yMax <= screen.yMax + 1f,
                    $"{device}: camera list fits on screen ({bounds} in {screen})");
            }
            var header = root.Q<Label>("timelapse-list-count");
            // The braces interpolate a literal, so the expected header is exactly "1 / 5".
            Check(header?.text == $"1 / {5}",
                device + $": camera list header shows 1 / {5} (\"" + header?.text + "\")");

            var watchButton = root.Q<Button>("timelapse-watch-0");
            var saveButton = root.Q<Button>("timelapse-save-0");
            var removeButton = root.Q<Button>("timelapse-remove-0");
            var thumb = root.Q("timelapse-thumb-0");

            // Every button on row 0 is shown and enabled, and Save carries the platform's label.
            Check(ShownToPlayer(watchButton) && watchButton.enabledSelf, device + ": row 0 Watch is enabled");
            Check(ShownToPlayer(saveButton) && saveButton.enabledSelf, device + ": row 0 Save is enabled (\"" + saveButton?.text + "\")");
            Check(saveButton?.text == (touch ? "Save film to Photos" : "Save"), device + ": Save button matches platform label (\"" + saveButton?.text + "\")");
            Check(ShownToPlayer(removeButton) && removeButton.enabledSelf, device + ": row 0 Remove is enabled");
            if (touch && watchButton != null && saveButton != null && removeButton != null) {
                // The tolerance is one physical pixel expressed in points plus half a point. At 2
                // pixels per point that is 0.5 + 0.5 = 1, so each button must be at least 43
                // points tall. A missing panel falls back to a scale of 1, giving 1.5 and a floor
                // of 42.5, and Max keeps a zero scale from dividing by zero.
                float layoutGravity = 1f / Mathf.Max(0.01f, root.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
                Check(watchButton.worldBound.height >= 44f - layoutGravity
                    && saveButton.worldBound.height >= 44f - layoutGravity
                    && removeButton.worldBound.height >= 44f - layoutGravity,
                    $"{device}: touch row buttons are at least 44 pt tall ({watchButton.worldBound.height:0.0}, {saveButton.worldBound.height:0.0}, {removeButton.worldBound.height:0.0})");
            }

            // Row 0 decodes its latest JPEG into the thumbnail.
            yield return WaitFor(() => thumb != null && thumb.resolvedStyle.backgroundImage.texture != null, 3f);
            // WaitFor only gives the texture time to appear; this Check tests it again and records
            // the result, so a timeout shows up as a failure here.
            Check(thumb != null && thumb.resolvedStyle.backgroundImage.texture != null, device + ": row 0 thumbnail decoded from latest JPEG");

            // The nullable cast lets both branches of the conditional share one type, so touch
            // runs pass the simulated layout profile and desktop runs pass null.
            if (!filming) yield return Snapshot("timelapse-list", touch ? (Torlavex.UI.InterfaceLayout.Profile?)Torlavex.UI.InterfaceLayout.Simulated : null);
            else {
                yield return Frames(4);
                yield return SaveWindow("timelapse-list");
            }

            // Watch → the film viewer opens over the list.
            if (touch) yield return TapInterface(watchButton, device + ": Watch");
            else yield return ClickInterface(watchButton);
            yield return WaitFor(() => hud.TimelapseViewerOpenForTest, 2f);
            Check(hud.TimelapseViewerOpenForTest && !ShownToPlayer(list), device + ": film viewer opens and hides list");
            // The viewer counts frames from 1, so a two-photo film must open showing 1 of 2.
            Check(hud.TimelapseViewerTotalForTest == 2 && hud.TimelapseViewerFrameForTest == 1,
                device + $": film viewer starts on frame 1 of 2 ({hud.TimelapseViewerFrameForTest}/{hud.TimelapseViewerTotalForTest})");
            var viewerImg = root.Q("timelapse-viewer-image");
            yield return WaitFor(() => viewerImg?.resolvedStyle.backgroundImage.texture != null, 3f);
            Check(viewerImg != null && viewerImg.resolvedStyle.backgroundImage.texture != null, device + ": film viewer renders frame 1 texture");
            if (!filming) yield return Snapshot("timelapse-viewer", touch ? (Torlavex.UI.InterfaceLayout.Profile?)Torlavex.UI.InterfaceLayout.Simulated : null);
            else {
                yield return Frames(4);
                yield return SaveWindow("timelapse-viewer");
            }

            // The viewer auto-advances to frame 2.
            yield return WaitFor(() => hud.TimelapseViewerFrameForTest == 2, WeatherHoldSeconds);
            // The wait can last up to WeatherHoldSeconds, and this Check proves that the frame
            // advanced without any input.
            Check(hud.TimelapseViewerFrameForTest == 2, device + $": 1 fps viewer auto-advances to frame 2 ({hud.TimelapseViewerFrameForTest})");
            // Prev steps back to frame 1.
            var prevButton = root.Q<Button>("timelapse-viewer-prev");
            if (touch) yield return TapInterface(prevButton, device + ": viewer prev");
            else yield return ClickInterface(prevButton);
            // Three frames give the press time to take effect before the frame index is read
            // again.
            yield return Frames(3);
            Check(hud.TimelapseViewerFrameForTest == 1, device + $": Prev steps back to frame 1 ({hud.TimelapseViewerFrameForTest})");
            var closeViewer = root.Q("timelapse-viewer-close");
            if (touch) yield return TapInterface(closeViewer, device + ": close viewer");
            else yield return Press(Key.Backspace);
            yield return WaitFor(() => !hud.TimelapseViewerOpenForTest, 2f);
            // The list's buttons must be enabled again before Save is pressed, or the press could
            // land while the list is still returning.
            yield return WaitForButton("timelapse-save-0");
            Check(!hud.TimelapseViewerOpenForTest && ShownToPlayer(list), device + ": closing viewer returns to camera list");

            // Save film → a valid MP4 lands on disk.
            saveButton = root.Q<Button>("timelapse-save-0");
            if (touch) yield return TapInterface(saveButton, device + ": Save film");
            else yield return ClickInterface(saveButton);
            // The wait ends as soon as the last save reports Saved, and gives up after six
            // seconds.
            yield return WaitFor(() => hud.LastTimelapseSave != null && hud.LastTimelapseSave.Outcome == PhotoSaveOutcome.Saved, 6f);
            var filmSave = hud.LastTimelapseSave;
            // The path is tested for null or empty before File.Exists is called, and LooksLikeMp4
            // then inspects the file itself, so a file that exists is not enough on its own.
            Check(filmSave != null && filmSave.Outcome == PhotoSaveOutcome.Saved && !string.IsNullOrEmpty(filmSave.Where)
                && File.Exists(filmSave.Where) && TimelapseFilm.LooksLikeMp4(filmSave.Where),
                device + $": Save copies a valid MP4 ({filmSave?.Outcome}, {filmSave?.Where})");

            // Remove → confirmation → cancel returns to the camera list with the camera intact...
            yield return WaitForButton("timelapse-remove-0");
            removeButton = root.Q<Button>("timelapse-remove-0");
            if (touch) yield return TapInterface(removeButton, device + ": Remove");
            else yield return ClickInterface(removeButton);
            yield return Frames(3);
            var confirm = root.Q("timelapse-remove-confirm");
            var confirmTitle = root.Q<Label>("timelapse-remove-title");
            Check(ShownToPlayer(confirm) && !ShownToPlayer(list), device + ": Remove opens confirmation over list");
            // The camera number comes from the caller, so the title has to name that exact camera.
            Check(confirmTitle?.text == $"Remove Camera {expectedCameraN}?",
                device + $": Remove confirm names Camera {expectedCameraN} (\"" + confirmTitle?.text + "\")");
            if (!filming) yield return Snapshot("timelapse-remove-confirm", touch ? (Torlavex.UI.InterfaceLayout.Profile?)Torlavex.UI.InterfaceLayout.Simulated : null);
            else {
                yield return Frames(4);
                yield return SaveWindow("timelapse-remove-confirm");
            }
            var cancel = root.Q<Button>("timelapse-remove-cancel");
            if (touch) yield return TapInterface(cancel, device + ": Cancel remove");
            else yield return ClickInterface(cancel);
            yield return Frames(3);
            Check(!ShownToPlayer(confirm) && ShownToPlayer(list), device + ": Cancel remove returns to camera list");
            // The controller must still hold exactly one timelapse camera, which shows that Cancel
            // changed no data.
            Check(bootstrap.Controller.TimelapseCameras().Count == 1, device + ": Cancel remove keeps the standing camera");

            // ...and Confirm actually deletes it, leaving its film listed as a past film.
            removeButton = root.Q<Button>("timelapse-remove-0");
            if (touch) yield return TapInterface(removeButton, device + ": Remove again");
            else yield return ClickInterface(removeButton);
            yield return Frames(3);
            var confirmYes = root.Q<Button>("timelapse-remove-yes");
            if (touch) yield return TapInterface(confirmYes, device + ": Confirm remove", true);
            else yield return ClickInterface(confirmYes);
            yield return Frames(4);
            // After Confirm, the controller holds no cameras, but the checks below show that the
            // film itself survives.
            Check(bootstrap.Controller.TimelapseCameras().Count == 0, device + ": Confirm remove deletes the standing camera");
            // As in the earlier header check, the braces interpolate a literal, so "0 / 5" is
            // expected.
            Check(root.Q<Label>("timelapse-list-count")?.text == $"0 / {5}",
                device + $": list header updates to 0 / {5}");
            var pastName = root.Q<Label>("timelapse-name-0")?.text;
            var pastMeta = root.Q<Label>("timelapse-meta-0")?.text;
            // Both labels must match exactly. The removed camera's name is replaced by the fixed
            // text "Past film", and the meta line keeps its time and photo count.
            Check(pastName == "Past film" && pastMeta == "5 PM · 2 photos",
                device + ": removed camera's film stays listed as Past film / 5 PM · 2 photos (\"" + pastName + "\" / \"" + pastMeta + "\")");
            // The Remove check asks for null, so the element must be absent from the tree, not
            // merely hidden.
            Check(root.Q("timelapse-remove-0") == null // past film entries carry no Remove, but keep Watch
                && ShownToPlayer(root.Q("timelapse-watch-0")),
                device + ": past film keeps Watch and drops Remove");
            // Close the list; the Photo Mode box comes back and counts the remaining past film.
            var closeList = root.Q("timelapse-list-close");
            if (touch) yield return TapInterface(closeList, device + ": Close camera list");
            else yield return ClickInterface(closeList);
            yield return WaitFor(() => !hud.TimelapseListOpenForTest, 2f);
            Check(!hud.TimelapseListOpenForTest && ShownToPlayer(box),
                device + ": closing camera list brings Photo Mode box back");
            // The box button's label changes from Cameras to Films once only past films are left,
            // and the count stays at 1.
            Check((root.Q<Button>("photo-timelapse-list"))?.text == "Films (1)",
                device + ": box button shows Films (1) for remaining past film (\"" + root.Q<Button>("photo-timelapse-list")?.text + "\")");
            hud.LeavePhotoModeForTest();
            // The wait is four seconds here, one more than the three-second waits used when
            // opening and when leaving early.
            yield return WaitFor(() => !PhotoMode.Active, 4f);
            // All three flags are checked together, so a list or viewer still flagged open after
            // photo mode ends is reported as a failure.
            Check(!PhotoMode.Active && !hud.TimelapseListOpenForTest && !hud.TimelapseViewerOpenForTest, device + ": Photo Mode closes cleanly after camera list");
        }
    }
}
