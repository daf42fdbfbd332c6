/*
 * Runs the in-game self-test steps for Photo Mode's time-lapse camera, saved photos, interface
 * overlays, the tutorial wood switch and moving between screens, recording each result through
 * Check. TimelapseStep drives the time-lapse flow through the Photo Mode box: open, place, aim,
 * step the hour and confirm. Along the way it uses CheckTimelapseMarker and either Snapshot or
 * SaveWindow. CheckTimelapseFrame and CheckPhoto decode saved JPEGs and judge them against size
 * rules and brightness grids from Grid, RenderPlayView and Correlation. The navigation coroutines
 * call CloseDevPanel before pressing buttons, so the Dev panel never covers the button being
 * pressed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Opens each of the site's dialogs in turn and checks that nothing outside it
        /// (no overlay, label or badge) paints over the dialog layer.</summary>
        private IEnumerator OverlaysUnderDialogsTest()
        {
            foreach (var (name, visit) in SiteDialogs())
            {
                var hud = bootstrap.Interface;
                hud.CloseDialogsForTest();
                yield return Frames(4);
                dialogSkipped = false;
                yield return visit();
                if (dialogSkipped) continue;
                yield return WaitFor(() => hud.TopDialogForTest != null, 5f);
                yield return Frames(4);
                Check(hud.TopDialogForTest != null, name + " opens a dialog");
                if (hud.TopDialogForTest == null) continue;
                var over = DrawnOverDialog(hud.InterfaceRoot);
                Check(over.Count == 0, $"{name}: nothing draws over the dialog ({(over.Count == 0 ? "none" : string.Join(", ", over))})");
            }
            bootstrap.Interface.CloseDialogsForTest();
            yield return Frames(6);
        }

        /// <summary>
        /// True when the element draws something of its own: non-empty text, a background colour
        /// above 0.02 alpha, a background texture or vector image, or a visible top border. Only
        /// the top border is tested, so an element with just side or bottom borders counts as not
        /// painting.
        /// </summary>
        private static bool Paints(VisualElement element)
        {
            var style = element.resolvedStyle;
            if (element is TextElement text && !string.IsNullOrEmpty(text.text)
                || style.backgroundColor.a > 0.02f
                || style.backgroundImage.texture != null
                || style.backgroundImage.vectorImage != null)
                return true;
            return style.borderTopWidth > 0 && style.borderTopColor.a > 0.02f;
        }

        /// <summary>
        /// Lists elements that paint over the dialog layer. The walk is depth-first in tree order,
        /// and UI Toolkit draws later elements on top, so everything visited after the
        /// "dialog-layer" element is drawn above dialogs.
        /// </summary>
        private static System.Collections.Generic.List<string> DrawnOverDialog(VisualElement root)
        {
            var found = new System.Collections.Generic.List<string>();
            // When no element has the "dialog-layer" class this is null, "after" never turns true,
            // and the list comes back empty.
            var dialog = root.Q(null, "dialog-layer");
            bool after = false;
            void Walk(VisualElement e)
            {
                // The dialog's own subtree is not walked; only what comes after it in tree order
                // is collected.
                if (e == dialog) { after = true; return; }
                // Elements marked "above-dialogs" and hidden elements are skipped together with
                // all their children.
                if (e.ClassListContains("above-dialogs") || e.resolvedStyle.display == DisplayStyle.None)
                    return;
                if (after && Paints(e) && Drawn(e))
                    found.Add(Describe(e) + " \"" + (e as TextElement)?.text + "\"");
                foreach (var child in e.Children()) Walk(child);
            }
            Walk(root);
            return found;
        }

        /// <summary>
        /// Gives the type name and at most the first three USS classes, for example a label with
        /// classes "title" and "big" reads "Label[title big]".
        /// </summary>
        private static string Describe(VisualElement e)
            => e.GetType().Name + "[" + string.Join(" ", e.GetClasses().Take(3)) + "]";

        /// <summary>
        /// Reads the value passed with the "-packRetryTest" launch argument.
        /// </summary>
        public static string PackRetryCase => LaunchArguments.Value("-packRetryTest");

        /// <summary>
        /// Compares red, green and blue within 0.01 each and ignores alpha.
        /// </summary>
        private static bool Close(Color a, Color b)
            => Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;

        /// <summary>Sets up a time-lapse camera from Photo Mode's box: places it (on a roof when one is
        /// in view), aims it, steps the hour and confirms.</summary>
        private IEnumerator TimelapseStep(Hud hud, VisualElement root, bool touch, bool filming,
                                          string device, Action<string> placed)
        {
            var controller = bootstrap.Controller;

            var photoBox = root.Q("photo-box");
            var timelapseButton = photoBox?.Q("photo-timelapse");
            // Both checks are recorded even when they fail, so the log shows every reason, but the
            // flow only continues when the button is actually shown.
            Check(TimelapseCamera.Unlocked(controller.World), device + ": the time-lapse camera is unlocked (the skill, or God Mode)");
            Check(ShownToPlayer(timelapseButton)
                  && photoBox.worldBound.Contains(timelapseButton.worldBound.center),
                  $"{device}: Photo Mode's box shows Set up a time-lapse camera ({timelapseButton?.worldBound} in {photoBox?.worldBound})");
            if (!ShownToPlayer(timelapseButton)) yield break;

            // A mouse run needs a Mouse device. When the field holds none, one is added and made
            // current before ClickInterface is used.
            if (!touch)
            {
                if (mouse == null)
                {
                    mouse = InputSystem.AddDevice<Mouse>();
                    mouse.MakeCurrent();
                }
            }

            yield return touch
                ? TapInterface(timelapseButton, device + ": Time-lapse")
                : ClickInterface(timelapseButton);
            // The HUD reports its time-lapse stage as a string; "placing" means the tripod ghost
            // now follows the aim point.
            yield return WaitFor(() => hud.TimelapseStageForTest == "placing", 3f);
            Check(hud.TimelapseStageForTest == "placing",
                  $"{device}: Time-lapse asks for a position ({hud.TimelapseStageForTest})");
            if (hud.TimelapseStageForTest != "placing") yield break;

            // Picks the UI element under the grid toggle's centre. While placing, the Photo Mode
            // box must be disabled or hidden, and must not be what the pointer would hit.
            var photoGridButton = photoBox.Q("photo-grid-toggle");
            var pickedPlay = photoGridButton == null || root.panel == null ? null
                : root.panel.Pick(photoGridButton.worldBound.center);
            bool pickedBox = pickedPlay != null
                && (pickedPlay == photoBox || photoBox.Contains(pickedPlay));
            Check((!photoBox.enabledSelf || photoBox.resolvedStyle.display == DisplayStyle.None) && !pickedBox,
                  $"{device}: fading Photo Mode box ignores clicks during FadeOut (enabled {photoBox.enabledSelf}, display {photoBox.resolvedStyle.display}, picked {pickedPlay?.name ?? "none"})");

            Vector2? elevatedAim = null;
            // First tries to stand the tripod on a roof, so the elevated placement path is
            // exercised.
            if (controller.FieldCamera != null && bootstrap.Site?.infrastructure != null
                && bootstrap.View != null)
            {
                // Only structures at least 2.5 m tall and not of kind "solar" are tried. They are
                // ordered by horizontal distance of their centre from the site origin, nearest
                // first.
                var roofs = bootstrap.Site.infrastructure
                    .Where(s => s.heightMeters >= 2.5f && s.kind != "solar")
                    .OrderBy(s => new Vector2(s.center.x, s.center.z).sqrMagnitude)
                    .ToList();
                foreach (var structure in roofs)
                {
                    // The roof point is the ground height at the structure's centre plus its
                    // height, converted from site coordinates to Unity space.
                    Vector3 above = SiteFrame.ToUnity(structure.center.x, bootstrap.GroundY(structure.center.x, structure.center.z)
                                                      + structure.heightMeters, structure.center.z);
                    Vector3 view = controller.FieldCamera.WorldToScreenPoint(above);
                    // Skips roofs behind the camera (z not positive) or outside the middle of the
                    // screen. On 1920x1080, x must lie between 230.4 and 1689.6 and y between
                    // 194.4 and 918.
                    if (view.z <= 0
                        || view.x < Screen.width * 0.12f || view.x > Screen.width * 0.88f
                        || view.y < Screen.height * 0.18f || view.y > Screen.height * 0.85f) continue;
                    controller.AimTimelapseForTest(new Vector2(view.x, view.y));
                    yield return Frames(3);
                    var seen = controller.TimelapseGhost;
                    // A roof counts only when the ghost is not refused and reports a floor value,
                    // which means it stands on the structure rather than on the ground. The log
                    // shows the floor in centimetres.
                    if (seen.HasValue && seen.Value.Refusal == null && seen.Value.Floor.HasValue)
                    {
                        elevatedAim = new Vector2(view.x, view.y);
                        Debug.Log($"SelfTest: {device}: placed time-lapse camera on {structure.id} ({structure.kind}, floor={seen.Value.Floor} cm, foot={seen.Value.Foot})");
                        break;
                    }
                }
            }
            // No roof worked, so seven screen points are tried in turn. The first one that leaves
            // an unrefused ghost stays aimed; if none does, the last aim stays and the check below
            // fails.
            if (elevatedAim == null)
            {
                var aims = new[] { new Vector2(Screen.width * 0.5f, Screen.height * CloseLookDown),
                                   new Vector2(Screen.width * 0.5f, Screen.height * 0.52f),
                                   new Vector2(Screen.width * 0.35f, Screen.height * 0.45f),
                                   new Vector2(Screen.width * 0.65f, Screen.height * 0.45f),
                                   new Vector2(Screen.width / 2f, Screen.height * SwayCalmLevel),
                                   new Vector2(Screen.width * 0.28f, Screen.height * 0.35f),
                                   new Vector2(Screen.width * 0.72f, Screen.height * 0.35f) };
                foreach (var aim in aims)
                {
                    controller.AimTimelapseForTest(aim);
                    yield return Frames(6);
                    var seen = controller.TimelapseGhost;
                    if (seen.HasValue && seen.Value.Refusal == null) break;
                }
                yield return Frames(4);
            }
            else yield return Frames(5);
            var ghost = controller.TimelapseGhost;
            Check(ghost.HasValue && ghost.Value.Refusal == null,
                  $"{device}: the tripod's ghost stands free in view ({(ghost.HasValue ? ghost.Value.Refusal ?? "free" : "no ground")})");
            if (ghost.HasValue) CheckTimelapseMarker(hud, root, ghost.Value.Foot,
                $"{device}: while placing, the foot marker shows at the ghost's foot");
            // Without filming, a snapshot is taken, using the simulated interface layout on touch
            // runs. When filming, eight frames are waited first so the window capture shows the
            // settled view.
            if (!filming) { yield return Snapshot("timelapse-place",
                touch ? InterfaceLayout.Simulated : (InterfaceLayout.Profile?)null); }
            else
            {
                yield return Frames(8);
                yield return SaveWindow("timelapse-place");
            }

            // A refused or missing ghost cancels the time-lapse setup before leaving, so the HUD
            // is not left in the placing stage.
            if (!ghost.HasValue || ghost.Value.Refusal != null)
            {
                hud.CancelTimelapseForTest();
                yield break;
            }

            controller.PressTimelapseForTest();
            yield return WaitFor(() => hud.TimelapseStageForTest == "aiming"
                && PhotoMode.Host.Aiming, 3f);
            Check(PhotoMode.Host.Aiming, $"{device}: the view flies into the camera (Host.Aiming)");
            // Waits ClickRiseRatio seconds of unscaled time so the fly-in has moved before the aim
            // snapshot; the wait is not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            if (!filming) { yield return Snapshot("timelapse-aim",
                touch ? InterfaceLayout.Simulated : (InterfaceLayout.Profile?)null); }
            else
            {
                yield return Frames(8);
                yield return SaveWindow("timelapse-aim");
            }
            if (hud.TimelapseStageForTest != "aiming") yield break;

            var hourLater = root.Q("timelapse-hour-later");
            yield return touch ? TapInterface(hourLater, device + ": the hour's later arrow") : ClickInterface(hourLater);
            // These checks assume the hour starts at 12 and each press of the later arrow adds one
            // hour: one press gives 13, four more give 17.
            Check(hud.TimelapseHourForTest == 13, device + ": the hour steps once (" + TimelapseCamera.HourText(hud.TimelapseHourForTest) + ")");
            for (int i = 0; i < 4; i++) yield return touch ? TapInterface(hourLater, device + ": the hour's later arrow") : ClickInterface(hourLater);
            Check(hud.TimelapseHourForTest == 17, device + ": the hour steps to late afternoon (" + TimelapseCamera.HourText(hud.TimelapseHourForTest) + ")");

            // The foot's cell index is read before Confirm, because it is the value reported
            // through the placed callback at the end.
            var cell = controller.TimelapseFoot?.Cell.index;
            var settingUp = root.Q("timelapse-confirm");
            yield return touch ? TapInterface(settingUp, device + ": Confirm", true) : ClickInterface(settingUp);
            yield return WaitFor(() => hud.PhotoToastForTest == "Camera is set."
                                       && !PhotoMode.Host.Aiming, 4f);
            Check(hud.PhotoToastForTest == "Camera is set.", device + ": Confirm says \"Camera is set.\" (\""
                  + hud.PhotoToastForTest + "\")");
            Check(!PhotoMode.Host.Aiming && PhotoMode.Active, device + ": Confirm flies back up into Photo Mode");
            yield return Frames(3);
            // Waits three frames after the toast so the Photo Mode box has finished coming back
            // before it is judged shown.
            Check(ShownToPlayer(photoBox) && ShownToPlayer(timelapseButton), device + ": Confirm brings the Photo Mode box back");
            var set = controller.TimelapseFoot;
            if (set.HasValue) CheckTimelapseMarker(hud, root, set.Value.Foot,
                $"{device}: after Confirm, the foot marker shows at the placed camera");
            else
                Check(false, device + ": after Confirm, the placed camera's foot is kept for its marker");
            if (!filming) { yield return Snapshot("timelapse-set",
                touch ? InterfaceLayout.Simulated : (InterfaceLayout.Profile?)null); }
            else
            {
                yield return Frames(8);
                yield return SaveWindow("timelapse-set");
            }
            // The caller learns the camera's cell only when Confirm reported "Camera is set."; on
            // any earlier exit the callback is never called.
            if (hud.PhotoToastForTest == "Camera is set.") placed(cell);
        }

        /// <summary>The foot marker is shown and sits within 40 pixels of where the foot projects to
        /// now. It's judged against the projection, not against a remembered position.</summary>
        private void CheckTimelapseMarker(Hud hud, VisualElement root, Vector3 foot, string what)
        {
            // Item1 says whether the marker is shown and Item2 gives its position in panel
            // coordinates.
            var shown = hud.TimelapseMarkerForTest;
            var camera = bootstrap.Controller?.FieldCamera;
            if (camera == null || root.panel == null) { Check(false, what + " (no camera or panel)"); return; }
            // Converts the foot's screen projection to window space, flips y because screen space
            // counts up from the bottom while the panel counts down from the top, scales by
            // ActionToast.CaptureScale, and then maps the result into panel coordinates.
            var onCanvas = FixedCanvas.ToWindow((Vector2)camera.WorldToScreenPoint(foot));
            var projected = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(onCanvas.x, Screen.height - onCanvas.y) * ActionToast.CaptureScale);
            float slip = Vector2.Distance(shown.Item2, projected);
            // The foot must also be in front of the camera (z above zero). A marker pinned to a
            // point behind the view fails even if it lies near the projected spot.
            Check(shown.Item1 && camera.WorldToScreenPoint(foot).z > 0 && slip <= SwayPopLimit,
                  $"{what} (shown {shown.Item1}, {slip:0} px from the foot)");
        }

        /// <summary>A time-lapse JPEG is a real picture: it decodes, it has the device's shot size (or
        /// the stepped-down one), never below 1920x1080, and the image has contrast.</summary>
        private void CheckTimelapseFrame(string path, string device, string label, string captureCopyName)
        {
            bool exists = File.Exists(path);
            Check(exists, $"{device}: time-lapse {label} JPEG exists ({path})");
            if (!exists) return;
            var bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the JPEG's own size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            bool decodes = ImageConversion.LoadImage(texture, bytes);
            Check(decodes, $"{device}: time-lapse {label} JPEG decodes ({bytes.Length / 1024} KB)");
            if (decodes)
            {
                var forced = LaunchArguments.Value("-timelapseSize");
                // Both sizes come from the same rules, with the "-timelapseSize" argument able to
                // force them. The stepped-down size is accepted only when the time-lapse reports
                // that it stepped down.
                var (fullWide, fullHigh) = TimelapseCamera.ShotSize(Application.isMobilePlatform, false, forced);
                var (steppedWide, steppedHigh) = TimelapseCamera.ShotSize(Application.isMobilePlatform, true, forced);
                bool steppedDown = bootstrap.Timelapse?.SteppedDown ?? false;
                bool wide = texture.width == fullWide && texture.height == fullHigh
                            || (steppedDown && texture.width == steppedWide && texture.height == steppedHigh);
                Check(wide, $"{device}: time-lapse {label} frame is {texture.width}x{texture.height}, expected {fullWide}x{fullHigh}"
                             + (steppedDown ? $" or stepped {steppedWide}x{steppedHigh}" : ""));
                Check(texture.width >= 1920 && texture.height >= 1080,
                      $"{device}: time-lapse {label} frame is never below 1920x1080 ({texture.width}x{texture.height})");
                // Contrast is measured on the brightness grid; the darkest and brightest cells
                // must differ by more than 0.05.
                var grid = Grid(texture, false);
                float darkest = grid.Min(), brightest = grid.Max();
                Debug.Log($"SelfTest: {device}: time-lapse {label} {texture.width}x{texture.height}, {bytes.Length / 1024} KB, luma {darkest:0.00}..{brightest:0.00}");
                Check(brightest - darkest > 0.05f, $"{device}: time-lapse {label} frame has real scene contrast ({darkest:0.00}..{brightest:0.00})");
                // The frame is copied into the capture directory only when the caller gave a copy
                // name and a capture directory is set; an existing copy is overwritten.
                if (captureCopyName != null && CaptureDirectory != null)
                    File.Copy(path, Path.Combine(CaptureDirectory, captureCopyName), true);
            }
            // Runs whether or not the JPEG decoded, so the texture is never left alive.
            UnityEngine.Object.Destroy(texture);
        }

        /// <summary>The newest time-lapse camera record among the cell's decor items.</summary>
        private JObject TimelapseRecord(string cell)
        {
            // Returns null when the world, the cell, its "decor" object or its "items" array is
            // missing. Among matching items, the one that comes last in the array is returned.
            var items = (WorldCells.Hex(bootstrap.View?.World, cell) as JObject)?["decor"]?["items"] as JArray;
            return items?.OfType<JObject>().LastOrDefault(v => (string)v["item"] == "timelapse-camera");
        }

        /// <summary>
        /// Touch runs use a point just below the screen's centre; mouse runs use a point at 20% of
        /// the width and GrassStreakRows of the height.
        /// </summary>
        static Vector2 PhotoMiddle(bool touch = true) => touch
            ? new Vector2(Screen.width * 0.5f, Screen.height * 0.6f)
            : new Vector2(Screen.width * 0.2f, Screen.height * GrassStreakRows);

        /// <summary>The saved photo decodes to the screen's PhotoSize, with at least the screen's pixels
        /// and a short side of 1080, and is upright: it matches the play camera's view better than the
        /// same view upside down.</summary>
        private IEnumerator CheckPhoto(string path, Camera lens, string device)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            bool decodes = ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            Check(decodes, device + ": the JPEG decodes (" + path + ")");
            // On a failed decode the texture is destroyed before the coroutine ends, so it is
            // freed on this path too.
            if (!decodes) { UnityEngine.Object.Destroy(texture); yield break; }
            var (wantWide, wantHigh) = PhotoRules.PhotoSize(Screen.width, Screen.height);
            Debug.Log($"SelfTest: {device}: photo {texture.width}x{texture.height}, screen {Screen.width}x{Screen.height}, PhotoSize {wantWide}x{wantHigh}, {new FileInfo(path).Length / 1024} KB");
            Check(texture.width == wantWide && texture.height == wantHigh,
                  $"{device}: the photo is {texture.width}x{texture.height}, PhotoSize of the screen is {wantWide}x{wantHigh}");
            Check(texture.width >= Screen.width && texture.height >= Screen.height
                      && Mathf.Min(texture.width, texture.height) >= 1080,
                  $"{device}: the photo has the screen's pixels or more and a short side of 1080 or more ({texture.width}x{texture.height})");
            if (CaptureDirectory != null) File.Copy(path, Path.Combine(CaptureDirectory, "photo.jpg"), true);
            // Renders the play camera at the photo's aspect, so the two brightness grids sample
            // the same parts of the scene.
            var viewed = RenderPlayView(lens, (float)texture.width / texture.height);
            var seen = Grid(texture, false);
            float upright = Correlation(seen, Grid(viewed, false));
            float flipped = Correlation(seen, Grid(viewed, true));
            Debug.Log($"SelfTest: {device}: the photo's brightness grid against the play camera's: {upright:0.00} upright, {flipped:0.00} upside down");
            // The upright correlation must pass SwayCalmLevel and also beat the upside-down one by
            // DecorFarMostInOneBin. A symmetric scene that matches both ways still fails.
            Check(upright > SwayCalmLevel && upright > flipped + DecorFarMostInOneBin,
                  $"{device}: the photo is upright (it matches the view {upright:0.00}, the view upside down {flipped:0.00})");
            UnityEngine.Object.Destroy(viewed);
            UnityEngine.Object.Destroy(texture);
            yield return null;
        }

        /// <summary>
        /// Renders one frame of the camera into a 256x144 texture. The camera's aspect is set
        /// separately, so the image is squeezed to that size; Grid samples by normalised
        /// coordinates, so the grids still line up.
        /// </summary>
        private static Texture2D RenderPlayView(Camera lens, float aspect)
        {
            var view = new RenderTexture(256, 144, 24, RenderTextureFormat.ARGB32);
            lens.targetTexture = view;
            lens.aspect = aspect;
            // The rect returned here, before rendering, is assigned back to the camera once Render
            // has run.
            var wholes = BatchDeviceScreen.WholeTexture(lens);
            lens.Render();
            lens.rect = wholes;
            // Puts the camera back on screen output with its own aspect, then lets FixedCanvas
            // restore its settings, so play continues with the same view.
            lens.targetTexture = null;
            lens.ResetAspect();
            FixedCanvas.RestoreCamera(lens);
            var texture = new Texture2D(view.width, view.height, TextureFormat.RGB24, false);
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = view;
            texture.ReadPixels(new Rect(0, 0, view.width, view.height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            view.Release();
            UnityEngine.Object.Destroy(view);
            return texture;
        }

        /// <summary>
        /// Same as RenderPlayView but at the screen's aspect, returning only the brightness grid;
        /// the texture is destroyed here.
        /// </summary>
        private static float[] PlayViewGrid(Camera lens)
        {
            var texture = RenderPlayView(lens, (float)Screen.width / Screen.height);
            var grid = Grid(texture, false);
            UnityEngine.Object.Destroy(texture);
            return grid;
        }

        /// <summary>
        /// Samples grayscale brightness at the centre of each cell of a PhotoGridWide by
        /// PhotoGridHigh grid, stored row by row. Texture v runs from the bottom, so row 0 is the
        /// bottom row. With flipped set, v is mirrored and the grid reads the image upside down.
        /// </summary>
        private static float[] Grid(Texture2D texture, bool flipped)
        {
            const int wide = PhotoGridWide, high = PhotoGridHigh;
            var grid = new float[wide * high];
            for (int y = 0; y < high; y++)
                for (int x = 0; x < wide; x++)
                    grid[y * wide + x] = texture.GetPixelBilinear(
                        (x + 0.5f) / wide,
                        flipped ? 1 - (y + 0.5f) / high : (y + 0.5f) / high).grayscale;
            return grid;
        }

        /// <summary>
        /// Pearson correlation of two grids: 1 for the same pattern, -1 for an inverted pattern. It
        /// loops over a's length, so both grids must have the same size.
        /// </summary>
        private static float Correlation(float[] a, float[] b)
        {
            float ma = a.Average(), mb = b.Average();
            float numerator = 0, denominatorA = 0, denominatorB = 0;
            for (int i = 0; i < a.Length; i++)
            {
                numerator += (a[i] - ma) * (b[i] - mb);
                denominatorA += (a[i] - ma) * (a[i] - ma);
                denominatorB += (b[i] - mb) * (b[i] - mb);
            }
            // A flat grid has no variance, and this returns 0 rather than dividing by zero.
            return denominatorA > 0 && denominatorB > 0
                ? numerator / Mathf.Sqrt(denominatorA * denominatorB) : 0;
        }

        private static bool ShownToPlayer(VisualElement element)
        {
            // An element with zero width, or one that is not visible, counts as not shown.
            if (element == null || element.worldBound.width <= 0 || element.resolvedStyle.visibility != Visibility.Visible)
                return false;
            // resolvedStyle opacity belongs to each element alone, so every ancestor is checked.
            // Any display other than Flex, or an opacity below 0.95 (for example mid-fade), hides
            // the element.
            for (var ancestor = element; ancestor != null; ancestor = ancestor.parent)
                if (ancestor.resolvedStyle.display != DisplayStyle.Flex
                    || ancestor.resolvedStyle.opacity < 0.95f)
                    return false;
            return true;
        }

        /// <summary>Before Soldera's win the wood switch is locked with the chipper off; from it, the
        /// switch is open.</summary>
        private void CheckSolderaWoodSwitch(bool locked)
        {
            // Touch tutorials use the frame's wood switch; other runs use the land chipper
            // control.
            var wood = tutorialsTouch ? bootstrap.Interface.Frame5WoodSwitchForTest : bootstrap.Interface.LandChipperForTest;
            bool closed = wood != null && wood.ClassListContains("tutorial-locked");
            bool dead = wood != null && wood.ClassListContains("switch-dead");
            string detail = $"step {bootstrap.Controller.Tutorial?.Step}, closed {closed}, takes input {wood?.enabledInHierarchy}, dead {dead}, chipper on {bootstrap.Controller.ChipperOn}";
            // Locked means the "tutorial-locked" class, no input in the hierarchy, and the chipper
            // off. Open means no lock class, and input accepted unless the switch carries
            // "switch-dead".
            if (locked)
                Check(closed && wood.enabledInHierarchy == false && !bootstrap.Controller.ChipperOn, "before Soldera's win the wood switch is locked with the chipper off (" + detail + ")");
            else
                Check(wood != null && !closed && wood.enabledInHierarchy == !dead, "from Soldera's win the wood switch is open (" + detail + ")");
        }

        /// <summary>Opens the project list with Explore projects.</summary>
        private IEnumerator ExploreProjects(Globe.GameDirector director)
        {
            // The Dev panel is closed first so it cannot cover the Explore button.
            yield return CloseDevPanel();
            yield return TutorialsButtonShown(director);
            // Explore is pressed only when the project list is not already open, so a second press
            // never closes it again.
            if (!director.Interface.PickerShown)
                yield return Press(director.Interface.ExploreButton, "Explore projects");
            yield return WaitFor(() => director.Interface.PickerShown, 3f);
            // Waits up to three seconds for the list, then five frames so it has laid out before
            // the check.
            yield return Frames(5);
            Check(director.Interface.PickerShown, "Explore projects opens the project list");
        }

        /// <summary>Closes the Dev panel the way the player would, if it is still open after a few
        /// frames.</summary>
        private IEnumerator CloseDevPanel()
        {
            var hud = bootstrap.Interface;
            // Nothing to do when there is no HUD or the panel is already closed.
            if (hud == null || !hud.DevPanelOpen) yield break;
            // Waits five frames and looks again; when the panel has closed by then, no press is
            // made.
            yield return Frames(5);
            if (!hud.DevPanelOpen) yield break;
            var toggle = InterfaceElementAny(e => e is Button && e.ClassListContains("dev-toggle"));
            // The toggle is pressed only when it is found and visible. Otherwise the panel stays
            // open and the check below fails.
            if (toggle != null && Visible(toggle)) yield return Press(toggle, "Dev (to close it)");
            yield return Frames(5);
            Check(!hud.DevPanelOpen, "the Dev panel closes");
        }

        private IEnumerator GlobeButton(string how)
        {
            // Pages and the Dev panel are closed first so neither covers the globe control.
            yield return ClosePages();
            yield return CloseDevPanel();
            // Touch runs on Frame5 reach the globe through the "menu-globe" menu card. Other touch
            // runs press the "frame-globe" cell, and mouse runs press the "brand-button" element.
            if (tutorialsTouch && Hud.Frame5)
                yield return PressOnMenuCard("menu-globe", how, Press);
            else
                yield return Press(tutorialsTouch ? FrameCell("frame-globe")
                    : InterfaceElementAny(e => e.ClassListContains("brand-button")), how);
            yield return BackOnGlobe(how);
        }
    }
}
