/*
 * Drives the capture menu through one scripted coroutine, checking each result with Check and
 * waiting a few frames between steps so layout and resolved styles can settle. CapturesSteps walks
 * the menu from opening to closing. It hands the Hide UI Esc rules to HideUiEsc and uses
 * SaveCapture and RecordFor to click a control, wait for the Hud's LastCapturePath to change and
 * check the file that appears. Pixel checks read the decoded screenshot, converting logical
 * interface units to image pixels through the ratio of Captures.WholeWindow to the root layout, as
 * RegionPixels and ShowsMenu do. Mp4Size reads the video's dimensions straight from the file's
 * bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The steps run in an order later steps depend on: the menu must be open before its
        /// buttons are found, and a red marker added to the root stays through all three screenshot
        /// checks. Recording comes last because a recording problem ends the run early. The opened
        /// delegate returns the folder that Files… last asked to open.
        /// </summary>
        System.Collections.IEnumerator CapturesSteps(Hud hud, Func<string> opened)
        {
            var root = hud.InterfaceRoot;
            var bar = root.Q(className: "developer-bar");
            var group = root.Q(className: "feedback-group");

            // Without the bar or the group there is nothing to position the menu against, so the
            // run stops at the next line if either is missing.
            Check(bar != null && Displayed(bar) && group != null && Displayed(group),
                "the Dev bar shows the feedback group");
            if (bar == null || group == null) yield break;
            // Centring allows a drift of 8% of the bar's width: on a 1000-unit bar the two centres
            // may differ by up to 80 units.
            Check(Mathf.Abs(group.worldBound.center.x - bar.worldBound.center.x)
                    <= 0.08f * bar.worldBound.width,
                string.Format("the group is in the centre of the bar ({0:0} of {1:0} units off)",
                    Mathf.Abs(group.worldBound.center.x - bar.worldBound.center.x),
                    bar.worldBound.width));
            // The yellow is tested per channel on the resolved background, with the same
            // thresholds ShowsMenu uses to find the menu in a screenshot.
            Check(group.resolvedStyle.backgroundColor.r > 0.9f
                    && group.resolvedStyle.backgroundColor.g > 0.75f
                    && group.resolvedStyle.backgroundColor.b < 0.2f,
                string.Format("the group is bright yellow ({0})",
                    group.resolvedStyle.backgroundColor));

            yield return Activate(Find(e => e is Button button
                && button.text == "Screenshot / Recording"), "Screenshot / Recording");
            Check(hud.CaptureMenuOpen, "the button opens the capture menu");
            yield return Frames(5);

            var menu = hud.CaptureMenuElement;
            // The menu's bottom may overlap the group's top by at most one unit.
            Check(menu.worldBound.yMax <= group.worldBound.yMin + 1f,
                "the menu sits above the group");
            yield return SaveWindow("captures-menu");
            yield return Activate(Find(e => e is Button button && button.text == "Files…"), "Files…");
            // The delegate's answer and the folder on disk must both match, so asking to open a
            // folder that was never created fails.
            Check(opened() == Captures.Folder && Directory.Exists(Captures.Folder),
                "Files… opens the captures folder (" + opened() + ")");

            // A red square at the top-left of the window.
            var marker = new VisualElement {
                name = "capture-test-marker",
                pickingMode = PickingMode.Ignore
            };
            marker.style.position = Position.Absolute;
            marker.style.left = 0f;
            marker.style.top = 0f;
            marker.style.width = 60f;
            marker.style.height = 60f;
            marker.style.backgroundColor = Color.red;
            // Adding the marker to the interface root makes it part of the interface: it must
            // appear in a normal screenshot and vanish when Hide UI is on.
            root.Add(marker);
            yield return Frames(3);

            // The camera element is found once and reused for every screenshot and box selection
            // below.
            var camera = Find(e => e.ClassListContains("capture-camera"));
            var whole = Captures.WholeWindow();
            Texture2D shot = null;
            // shot stays null when no file was saved or it did not decode, and the pixel checks
            // below are then skipped.
            yield return SaveCapture(hud, () => Submit(camera), ".png", "the camera",
                texture => shot = texture);
            if (shot != null)
            {
                Check(shot.width == whole.width && shot.height == whole.height,
                    string.Format("the screenshot is the whole window ({0}×{1}, window area {2}×{3})",
                        shot.width, shot.height, whole.width, whole.height));
                // scale converts logical units to screenshot pixels: a 2880-pixel window over a
                // 1440-unit root gives 2, so a sample 20 units into the 60-unit marker lands at
                // pixel 40. The Max guard keeps a zero-width layout from dividing by zero.
                var scale = whole.width / Mathf.Max(1f, root.layout.width);
                // GetPixel counts rows from the bottom, so the top row is height - 1; a picture
                // saved upside down would show the red at the bottom-left sample instead.
                var topLeft = shot.GetPixel(Mathf.RoundToInt(20f * scale),
                    shot.height - 1 - Mathf.RoundToInt(20f * scale));
                var bottomLeft = shot.GetPixel(Mathf.RoundToInt(20f * scale),
                    Mathf.RoundToInt(20f * scale));
                Check(Red(topLeft) && !Red(bottomLeft),
                    string.Format("the screenshot is the right way up: red marker at the top left ({0}), not at the bottom left ({1})",
                        topLeft, bottomLeft));
                Check(!ShowsMenu(shot, hud),
                    "the screenshot does not show the capture menu");
            }

            yield return Activate(Find(e => e is Button button && button.text == "Hide UI"),
                "Hide UI");
            yield return Frames(5);
            Check(hud.InterfaceHiddenForCapture, "Hide UI is on");
            var stillShown = 0;
            // Counts panels that are displayed and visible, leaving out the menu itself, the
            // region layer and any region outline, which may stay while the rest is hidden.
            foreach (var element in hud.InterfacePanels())
                if (element != menu
                    && element != hud.CaptureRegionLayer
                    && element.resolvedStyle.display != DisplayStyle.None
                    && element.resolvedStyle.visibility == Visibility.Visible
                    && !element.ClassListContains("capture-region-outline"))
                    stillShown += 1;
            Check(stillShown == 0, string.Format("every other panel is hidden ({0} still visible)", stillShown));

            // A synthetic pointer move near the top middle of the root is sent straight to it; the
            // event comes from a pool, so the using block returns it after dispatch.
            using (var moved = PointerMoveEvent.GetPooled(new Event {
                       type = EventType.MouseMove,
                       mousePosition = new Vector2(root.layout.width / 2f, 40f) }))
            {
                moved.target = root;
                root.SendEvent(moved);
            }
            yield return Frames(5);
            // After the move the menu must still be visible, at an opacity between 0.4 and 0.6,
            // and carry the faded class.
            Check(menu.resolvedStyle.visibility == Visibility.Visible
                    && menu.resolvedStyle.opacity > 0.4f
                    && menu.resolvedStyle.opacity < 0.6f
                    && menu.ClassListContains("faded"),
                string.Format("the capture menu stays, faded to half ({0:0.00})",
                    menu.resolvedStyle.opacity));
            // Where the capture needs it: with Hide UI the menu rides out the screenshot
            // on the window's bottom edge, in the middle.
            var rootBounds = root.worldBound;
            Check(Mathf.Abs(menu.worldBound.yMax - (rootBounds.yMax - 8f)) < 1.5f
                    && Mathf.Abs(menu.worldBound.center.x - group.worldBound.center.x) < 2f,
                string.Format("with Hide UI the capture menu stands on the window's bottom edge, in the middle (bottom {0:0} of {1:0}, centre {2:0}, group {3:0})",
                    menu.worldBound.yMax, rootBounds.yMax,
                    menu.worldBound.center.x, group.worldBound.center.x));
            yield return SaveWindow("captures-hidden-ui");
            Texture2D hiddenShot = null;
            yield return SaveCapture(hud, () => Submit(camera), ".png",
                "the camera with the interface hidden", texture => hiddenShot = texture);
            // The marker belongs to the interface, so a red sample at its spot would mean the
            // interface was captured.
            if (hiddenShot != null)
            {
                var scale = whole.width / Mathf.Max(1f, root.layout.width);
                var corner = hiddenShot.GetPixel(Mathf.RoundToInt(20f * scale),
                    hiddenShot.height - 1 - Mathf.RoundToInt(20f * scale));
                Check(!Red(corner),
                    string.Format("with Hide UI the screenshot has no interface (no marker: {0})", corner));
            }
            yield return Activate(Find(e => e is Button button && button.text == "Show UI"),
                "Show UI");
            yield return Frames(5);
            // The marker is checked as well, since it left the hidden screenshot along with the
            // panels.
            Check(!hud.InterfaceHiddenForCapture
                    && bar.resolvedStyle.visibility == Visibility.Visible
                    && marker.resolvedStyle.visibility == Visibility.Visible,
                "Show UI brings the panels back");
            Check(menu.worldBound.yMax <= group.worldBound.yMin + 1f,
                string.Format("the menu stands above the group again ({0:0} ≤ {1:0})",
                    menu.worldBound.yMax, group.worldBound.yMin));
            // World only, checked where the capture menu is up: its panel must go with the rest.
            hud.SetWorldOnlyForCapture();
            yield return Frames(5);
            var left = 0;
            // Every UIDocument in the scene is scanned, not only the Hud's panels, counting any
            // element that is displayed, visible and has area. World-only passes only at zero,
            // with the menu hidden too.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(
                         FindObjectsSortMode.None))
            {
                var documentRoot = document.rootVisualElement;
                if (documentRoot == null) continue;
                documentRoot.Query<VisualElement>().ForEach(e => {
                    if (e.resolvedStyle.display != DisplayStyle.None
                        && e.resolvedStyle.visibility == Visibility.Visible
                        && e.worldBound.width > 0f && e.worldBound.height > 0f)
                        left += 1;
                });
            }
            Check(hud.WorldOnlyForCapture && left == 0 && menu.resolvedStyle.visibility != Visibility.Visible,
                string.Format("world-only hides every interface element ({0} still visible)", left));
            // Turning the test hide off must also end world-only, as the next check requires.
            hud.SetInterfaceHiddenForTest(false);
            yield return Frames(5);
            Check(!hud.WorldOnlyForCapture && bar.resolvedStyle.visibility == Visibility.Visible
                    && menu.resolvedStyle.visibility == Visibility.Visible,
                "leaving world-only brings the panels back");

            // Runs with the menu open and the marker still on screen, and ends with the interface
            // shown again.
            yield return HideUiEsc(hud, menu, group, bar, camera);

            // With Shift held, the camera starts a box instead of taking a shot; a single Esc must
            // close the box but not the menu.
            ShiftClick(camera, "the camera");
            yield return Frames(3);
            Check(hud.CaptureSelecting && Displayed(hud.CaptureRegionLayer),
                "Shift-click on the camera starts a box selection");
            yield return Press(Key.Escape);
            Check(!hud.CaptureSelecting && hud.CaptureMenuOpen,
                "Esc cancels the box and keeps the menu");

            ShiftClick(camera, "the camera");
            yield return Frames(3);
            const float width = 400f, height = 250f;
            // The drag from (10,10) to (410,260) in logical units makes a 400 × 250 box over the
            // marker's corner; 2 units of tolerance absorb rounding.
            hud.DragCaptureRegionForTest(new Vector2(10f, 10f),
                new Vector2(10f + width, 10f + height));
            yield return Frames(3);
            Check(hud.CaptureRegion.HasValue
                    && Mathf.Abs(hud.CaptureRegion.Value.width - width) < 2f
                    && Mathf.Abs(hud.CaptureRegion.Value.height - height) < 2f,
                string.Format("the drag makes a 400 × 250 box ({0})", hud.CaptureRegion));
            yield return SaveWindow("captures-region");
            var box = hud.CaptureRegion;
            // The screenshot's size in its own pixels — what the box maps to.
            var expected = box.HasValue ? RegionPixels(hud, box.Value) : default(Vector2Int);
            Texture2D regionShot = null;
            yield return SaveCapture(hud, () => Submit(camera), ".png", "the camera on the box",
                texture => regionShot = texture);
            if (regionShot != null)
            {
                // One pixel of slack allows for the rounding in RegionPixels.
                Check(Mathf.Abs(regionShot.width - expected.x) <= 1
                        && Mathf.Abs(regionShot.height - expected.y) <= 1,
                    string.Format("the box screenshot has the box's size ({0}×{1}, expected {2}×{3})",
                        regionShot.width, regionShot.height, expected.x, expected.y));
                // The box starts on the marker, so the picture's top-left must be red.
                Check(Red(regionShot.GetPixel(4, regionShot.height - 5)),
                    "the box screenshot shows the marker at its top left");
                // Taking the box screenshot must also end the selection.
                Check(!hud.CaptureSelecting, "the selection closes after the capture");
            }
            // The marker has served all three screenshot checks and is removed before the
            // recordings.
            marker.RemoveFromHierarchy();

            // A non-null RecordingProblem fails the run and ends the coroutine here, with the
            // capture menu still open.
            var problem = Captures.RecordingProblem;
            if (problem != null)
            {
                Check(false, "recording is available on this Mac (" + problem + ")");
                yield break;
            }
            var record = Find(e => e.ClassListContains("capture-record"));
            // The whole-window video is expected at the size Captures.VideoSize gives for the full
            // window in pixels.
            yield return RecordFor(hud, () => Submit(record), record, "the window",
                Captures.VideoSize(whole.width, whole.height));
            // Shift-click on record starts a box as it does on the camera. The drag from (200,150)
            // to (520,330) makes a 320 × 180-unit box, and its pixel size decides the expected
            // video size.
            ShiftClick(record, "record");
            yield return Frames(3);
            hud.DragCaptureRegionForTest(new Vector2(200f, 150f), new Vector2(520f, 330f));
            yield return Frames(3);
            var chosen = hud.CaptureRegion;
            var chosenPixels = chosen.HasValue ? RegionPixels(hud, chosen.Value) : default(Vector2Int);
            yield return RecordFor(hud, () => Submit(record), record, "the box",
                Captures.VideoSize(chosenPixels.x, chosenPixels.y));
            // The same button toggles the menu, so a second activation must close it.
            yield return Activate(Find(e => e is Button button
                && button.text == "Screenshot / Recording"), "Screenshot / Recording");
            Check(!hud.CaptureMenuOpen, "the button closes the capture menu");
        }

        /// <summary>
        /// Esc is the keyboard's return from displaced interface — Hide UI is one.
        /// One press shows it again (the selection survives it), the next deselects,
        /// and cancelling a box leaves the interface hidden and takes two presses.
        /// </summary>
        IEnumerator HideUiEsc(Hud hud, VisualElement menu, VisualElement group, VisualElement bar,
            VisualElement camera)
        {
            // Picks the first bare plantable cell of the site. If there is none, nothing is
            // selected and the selection checks pass without testing anything.
            var controller = bootstrap.Controller;
            var soil = bootstrap.Site.cells.FirstOrDefault(
                cell => SoilValue.BarePlantable(cell));

            yield return Activate(Find(e => e is Button button
                && button.text == "Hide UI"), "Hide UI");
            yield return Frames(5);
            Check(hud.InterfaceHiddenForCapture, "Hide UI is on again");
            if (soil != null) controller.SelectCell(soil);
            yield return Frames(3);
            var selected = controller.SelectedCell;

            // With the interface hidden, this first Esc must only show it again, leaving any
            // selection as it was.
            yield return Press(Key.Escape);
            yield return Frames(5);
            Check(!hud.InterfaceHiddenForCapture
                    && bar.resolvedStyle.visibility == Visibility.Visible,
                "with Hide UI on, Esc shows the interface again");
            Check(selected == null || controller.SelectedCell == selected,
                "that Esc only shows the interface: the selection stays ("
                + (controller.SelectedCell != null ? controller.SelectedCell.index.ToString() : "none") + ")");
            // Showing the interface by Esc must also put the menu back above the group.
            Check(menu.worldBound.yMax <= group.worldBound.yMin + 1f,
                $"the menu stands above the group again after Esc ({menu.worldBound.yMax:0} ≤ {group.worldBound.yMin:0})");
            // The next press deselects, as with the interface up.
            if (selected != null)
            {
                yield return Press(Key.Escape);
                yield return Frames(5);
                Check(controller.SelectedCell == null && !hud.InterfaceHiddenForCapture,
                    "with the interface shown, Esc deselects as before");
            }

            // Hiding again and starting a box gives two handlers for the next Esc; the box must
            // win, so the interface takes two presses to return.
            yield return Activate(Find(e => e is Button button
                && button.text == "Hide UI"), "Hide UI");
            yield return Frames(5);
            ShiftClick(camera, "the camera");
            yield return Frames(3);
            Check(hud.CaptureSelecting && hud.InterfaceHiddenForCapture,
                "Shift-click on the camera starts a box with the interface hidden");
            // The box answers first: it closes, the interface stays.
            yield return Press(Key.Escape);
            yield return Frames(5);
            Check(!hud.CaptureSelecting && hud.InterfaceHiddenForCapture,
                "Esc cancels the box first, and the interface stays hidden");
            yield return Press(Key.Escape);
            yield return Frames(5);
            Check(!hud.InterfaceHiddenForCapture
                    && bar.resolvedStyle.visibility == Visibility.Visible,
                "the next Esc shows the interface");
        }

        /// <summary>
        /// Clicks through the given action, then waits up to 15 seconds for a new LastCapturePath
        /// or a status text containing "not", so a reported failure ends the wait early. A capture
        /// counts only if the path changed, exists, has the extension and lies directly in
        /// Captures.Folder.
        /// </summary>
        IEnumerator SaveCapture(Hud hud, Action click, string extension, string what,
            Action<Texture2D> loaded)
        {
            var before = hud.LastCapturePath;
            click();
            yield return WaitFor(
                () => hud.LastCapturePath != before
                    || (hud.CaptureStatusText?.Contains("not") ?? false), 15f);
            var path = hud.LastCapturePath;
            Check(path != before && File.Exists(path) && path.EndsWith(extension)
                    && Path.GetDirectoryName(path) == Captures.Folder,
                what + " saves a file in the captures folder (" + (path != before
                    ? Path.GetFileName(path) : hud.CaptureStatusText) + ")");
            Check(hud.CaptureStatusText?.StartsWith("Saved “") ?? false,
                "the menu says what it saved (" + hud.CaptureStatusText + ")");
            // With no new file there is nothing to copy or decode, and loaded is never called.
            if (path == before || !File.Exists(path)) yield break;

            // When CaptureDirectory is set, a copy is kept there under a "captures-" name with
            // spaces turned into hyphens, replacing any earlier copy of the same name.
            var directory = CaptureDirectory;
            if (directory != null)
                File.Copy(path, Path.Combine(directory, "captures-"
                    + Path.GetFileName(path).Replace(' ', '-')), true);

            // Only PNGs are decoded. The 2×2 texture is a placeholder that LoadImage resizes to
            // the image's own size.
            if (extension != ".png") yield break;
            var texture = new Texture2D(2, 2);
            Check(ImageConversion.LoadImage(texture, File.ReadAllBytes(path)),
                $"the PNG decodes ({texture.width}×{texture.height})");
            loaded(texture);
        }

        /// <summary>
        /// The first click must start recording and turn the button red. A 2.2-second realtime
        /// wait, unaffected by Time.timeScale, lets the elapsed-time label reach 0:02 before a
        /// second click stops it.
        /// </summary>
        IEnumerator RecordFor(Hud hud, Action click, VisualElement record, string what,
            Vector2Int expectedSize)
        {
            var before = hud.LastCapturePath;
            click();
            yield return Frames(3);
            Check(Captures.Recording && record.ClassListContains("recording"),
                "record starts recording " + what + " and turns red (" + hud.CaptureStatusText + ")");
            if (!Captures.Recording) yield break;
            yield return new WaitForSecondsRealtime(2.2f);
            var time = record.Q<Label>(null, "capture-record-time")?.text;
            Check(time == "0:02", "the button shows the recording time (" + time + ")");
            yield return SaveWindow("captures-recording");
            click();
            // Stopping waits up to 35 seconds for both Recording and Finishing to clear, then up
            // to 5 more for the new path to appear.
            yield return WaitFor(() => !Captures.Recording && !Captures.Finishing, 35f);
            Check(!Captures.Recording && !Captures.Finishing
                    && !record.ClassListContains("recording"),
                "a second click stops the recording");
            yield return WaitFor(() => hud.LastCapturePath != before, 5f);
            var video = hud.LastCapturePath;
            // The video must end in .mp4, exist and be over 10000 bytes.
            Check(video != before && video.EndsWith(".mp4")
                    && File.Exists(video) && new FileInfo(video).Length > 10000,
                "the recording of " + what + " is an MP4 in the captures folder ("
                + (video != before ? $"{Path.GetFileName(video)}, {new FileInfo(video).Length / 1024} KB"
                    : hud.CaptureStatusText) + ")");
            var counts = Captures.LastCounts;
            // Item1 must reach 30 frames; the dropped count in Item2 only appears in the message.
            Check(counts.Item1 >= 30,
                $"the recording holds frames ({counts.Item1} frames, {counts.Item2} dropped)");
            // The size the menu chose when it pressed record.
            if (video == before || !File.Exists(video)) yield break;
            // The size read from the file must match the expected size exactly.
            var size = Mp4Size(video);
            Check(size == expectedSize,
                $"the video is {expectedSize.x}×{expectedSize.y} ({size.x}×{size.y})");

            var directory = CaptureDirectory;
            if (directory != null)
                File.Copy(video, Path.Combine(directory, "captures-"
                    + Path.GetFileName(video).Replace(' ', '-')), true);
        }

        /// <summary>
        /// Where the screenshot box lands in the screenshot's own pixels: the box in
        /// logical window units, scaled by the screenshot's resolution.
        /// </summary>
        static Vector2Int RegionPixels(Hud hud, Rect box)
        {
            // Width and height are scaled separately: a 320 × 180 box over a 1440 × 900 root, with
            // a 2880 × 1800 window, gives 640 × 360.
            var whole = Captures.WholeWindow();
            var root = hud.InterfaceRoot;
            return new Vector2Int(
                Mathf.RoundToInt(box.width * whole.width / root.layout.width),
                Mathf.RoundToInt(box.height * whole.height / root.layout.height));
        }

        /// <summary>
        /// Pure red passes, and the yellow menu fails on its green channel, so the two cannot be
        /// mistaken for each other.
        /// </summary>
        static bool Red(Color c) => c.r > 0.8f && c.g < 0.25f && c.b < 0.25f;

        /// <summary>
        /// Whether the screenshot shows the capture menu: the pixel just inside its
        /// left edge is yellow.
        /// </summary>
        static bool ShowsMenu(Texture2D shot, Hud hud)
        {
            var root = hud.InterfaceRoot;
            var menu = hud.CaptureMenuElement.worldBound;
            // x and y get their own scales. The sample lies 3 units inside the menu's left edge at
            // its vertical centre, with the row flipped because GetPixel counts from the bottom.
            var scale = shot.width / Mathf.Max(1f, root.layout.width);
            var scaleY = shot.height / Mathf.Max(1f, root.layout.height);
            var inside = shot.GetPixel(Mathf.RoundToInt((menu.xMin + 3f) * scale),
                shot.height - 1 - Mathf.RoundToInt(menu.center.y * scaleY));
            return inside.r > 0.9f && inside.g > 0.75f && inside.b < 0.2f;
        }

        /// <summary>
        /// The check fails when InterfaceClick.Click returns null for the Shift-held click.
        /// </summary>
        void ShiftClick(VisualElement button, string what) =>
            Check(InterfaceClick.Click(button, EventModifiers.Shift, 1) != null,
                "the pointer reaches " + what + " with Shift held");

        /// <summary>
        /// The video's width and height from the first track header (tkhd) in the MP4:
        /// 16.16 fixed-point values in the box's last eight bytes.
        /// </summary>
        static Vector2Int Mp4Size(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // Reads four bytes big-endian and shifts right 16, dropping the fractional half: bytes
            // 07 80 00 00 give 1920.
            int Fixed(int at) => (bytes[at] << 24 | bytes[at + 1] << 16
                | bytes[at + 2] << 8 | bytes[at + 3]) >> 16;
            // The scan starts at offset 4 so the four size bytes before the box type can be read;
            // the first "tkhd" found is used.
            for (var o = 4; o + 4 <= bytes.Length; o++)
            {
                if (bytes[o] != (byte)'t' || bytes[o + 1] != (byte)'k' || bytes[o + 2] != (byte)'h'
                    || bytes[o + 3] != (byte)'d')
                    continue;
                var at = o - 4;
                var length = bytes[at] << 24 | bytes[at + 1] << 16
                    | bytes[at + 2] << 8 | bytes[at + 3];
                // A size under 24 or one that runs past the end of the file gives (0, 0).
                if (length < 24 || at + length > bytes.Length) return default;
                // tkhd: version/flags(4), times(8), track id(4), reserved(4), duration(4),
                // reserved(8), layer+alt(4), volume+pad(4), matrix(36), width, height.
                return new Vector2Int(Fixed(at + length - 8), Fixed(at + length - 4));
            }
            // A file with no track header also gives (0, 0).
            return default;
        }

        /// <summary>When a problem is shown, its window is saved where the copies go.</summary>
        IEnumerator SaveProblem()
        {
            // Does nothing unless a copy directory is set. Otherwise it waits up to 10 seconds for
            // a problem title, lets 10 frames pass, then saves the window.
            if (CaptureDirectory == null) yield break;
            yield return WaitFor(() => bootstrap.Interface?.ProblemTitle != null, 10f);
            yield return Frames(10);
            yield return SaveWindow("catch-up-problem");
        }

        /// <summary>
        /// The player is on this site, in site mode, not traveling, with the view's
        /// world up.
        /// </summary>
        bool Landed(GameDirector director, string id)
        {
            // All four conditions must hold; a null View counts as not landed.
            return director.Current == GameDirector.Mode.Site && !director.Traveling
                && bootstrap.siteId == id && bootstrap.View?.World != null;
        }
    }
}
