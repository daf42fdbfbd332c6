/*
 * Runs in-game self-test coroutines that drive the HUD through its test hooks.
 * InstructionShotsTest opens each dialog or tool, waits a few frames, takes a named shot and
 * returns to the field. IntoField first waits for InterfaceSettled and for the camera to settle.
 * It then reframes the view so a plot lands clear of the interface before it is tapped.
 * KeyboardDialogClosedSteps reopens the screenshot dialog under a simulated keyboard and checks
 * that closing it hands back focus and keyboard room. All of them read the shared bootstrap, and
 * playTouch decides which layout name the shots carry.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Instruction shots: the seed bank, the pouch, the menu, the settings, the skills, the help,
        /// the start map, the decor tools and the server pickers, each shot and then closed again.</summary>
        IEnumerator InstructionShotsTest()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // A touch-layout argument turns on playTouch before anything else, so the layout read
            // below takes its name from that same argument; without it the shots are labelled
            // "desktop".
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            string layout = playTouch ? LaunchArguments.Value("-touchLayout") : "desktop";
            yield return WaitFor(() => bootstrap.View?.World != null, LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Check has already recorded the failure, so the rest of the test stops here instead
            // of opening dialogs on a missing world.
            if (bootstrap.View?.World == null) yield break;
            yield return WaitFor(() => hud.InterfaceRoot != null, 10f);
            // These thirty frames give the freshly built interface time to lay out before the
            // first shot.
            yield return Frames(30);
            Debug.Log($"SelfTest: instruction shots, window {Screen.width}×{Screen.height}, {layout}.");

            hud.OpenSeedBankForTest();
            yield return Frames(20);
            Check(Shows("sb-dialog"), "the Seed Bank opens");
            yield return Shot("1-seed-bank");
            yield return Back();

            hud.OpenSeedInventoryForTest();
            yield return Frames(12);
            yield return Shot("2-pouch");
            yield return Back();

            hud.OpenMenuPageForTest();
            yield return Frames(12);
            yield return Shot("3-menu");
            yield return Back();

            hud.OpenSettingsForTest();
            yield return Frames(12);
            yield return Shot("4-settings");
            yield return Back();

            // Skills are only shot when the skill source is enabled; otherwise a skip is logged
            // and the numbered sequence simply has no 5.
            if (hud.SkillSource.Enabled)
            {
                hud.OpenSkills(false);
                hud.SelectSkillForTest("fence-start");
                yield return Frames(20);
                yield return Shot("5-skills");
                yield return Back();
            }
            else Debug.Log("SelfTest: SKIP Skills: this authority has no progression (--features progression).");

            hud.OpenHelpFromOutside();
            yield return Frames(12);
            yield return Shot("6-help");
            // The help view is found as the first displayed ScrollView holding at least one
            // help-term label. Setting the offset to the content height scrolls toward the end for
            // a second shot.
            var help = InterfaceElement(e => e is ScrollView && Displayed(e) && e.Query<Label>(null, "help-term").ToList().Count > 0) as ScrollView;
            if (help != null)
            {
                help.scrollOffset = new Vector2(0f, help.contentContainer.layout.height);
                yield return Shot("6-help-end");
            }
            yield return Back();

            hud.OpenStartMapForTest();
            yield return Frames(12);
            yield return Shot("7-start-map");
            yield return Back();

            // Decor mode is shot twice, once placing and once after toggling to the edit tool, and
            // it is switched off before Back so the field is clear for the next step.
            controller.SetDecorMode(true);
            yield return Frames(15);
            yield return Shot("8-decor-place");
            controller.ToggleDecorTool();
            yield return Frames(10);
            yield return Shot("8-decor-edit");
            controller.SetDecorMode(false);
            yield return Back();

            // Server pickers are opened with do-nothing callbacks and destroyed directly rather
            // than through Back. The six frames let the destroyed object leave before the next one
            // opens.
            foreach (var purpose in new[] { ServerPicker.Purpose.FirstLaunch, ServerPicker.Purpose.Settings })
            {
                var picker = ServerPicker.Open(purpose, null, _ => { }, () => { });
                yield return Frames(15);
                yield return Shot("9-server-" + purpose.ToString().ToLowerInvariant());
                if (picker != null) Destroy(picker.gameObject);
                yield return Frames(6);
            }

            // These local functions capture hud and layout, so every shot in this test carries the
            // same layout label.
            IEnumerator Shot(string name) => SaveWindow($"instructions-{layout}-{name}");
            // Closes whatever is open and gives the field a few frames back.
            IEnumerator Back()
            {
                hud.CloseDialogsForTest();
                yield return Frames(6);
            }
            bool Shows(string className) => hud.InterfaceRoot?.Q(className: className) is VisualElement element && Displayed(element);
        }

        /// <summary>Waits until the panels keep their places for five frames in a row, two seconds at most.</summary>
        IEnumerator InterfaceSettled()
        {
            var root = bootstrap.Interface.InterfaceRoot;
            if (root == null) yield break;
            // The key joins the world bounds of the root's direct children. since counts
            // consecutive frames with an unchanged key, and any change resets it to 0; a panel
            // that moves on frame three starts the count over.
            string key = PanelsKey();
            int since = 0;
            float deadline = Time.realtimeSinceStartup + 2f;
            while (since < 5 && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                string c = PanelsKey();
                since = c == key ? since + 1 : 0;
                key = c;
            }
            // A timeout is only logged, not failed, so the caller carries on after two seconds
            // either way.
            if (since < 5) Debug.Log($"SelfTest: the panels still moved after 2 s ({key}).");

            string PanelsKey() => string.Join("|", root.Children().Select(child => child.worldBound.ToString()));
        }

        /// <summary>Moves the view until the plot shows in the field, clear of the interface, so a tap lands on it.</summary>
        IEnumerator IntoField(SiteData.Cell cell, string what)
        {
            var hud = bootstrap.Interface;
            yield return InterfaceSettled();
            var siteCamera = bootstrap.CameraController;
            // In Frame5 mode, with no eye weight and no follow target, the camera may still be
            // easing. The test waits up to ten seconds for that to finish before measuring where
            // the plot is.
            if (Hud.Frame5 && bootstrap.CameraController.EyeWeight <= 0f && !siteCamera.Following)
            {
                yield return WaitFor(() => siteCamera.Settled && !hud.Frame5EasePendingForTest, 10f);
                if (!siteCamera.Settled || hud.Frame5EasePendingForTest)
                    Debug.Log($"SelfTest: the view was still moving after 10 s when the player tapped {what} " +
                        $"(settled {siteCamera.Settled}, ease pending {hud.Frame5EasePendingForTest})");
            }
            var screen = ScreenOf(cell);
            // When the plot is already clear, nothing moves and nothing is logged.
            if (InField(screen)) yield break;
            string chain = PickChain(FingerTarget(screen));
            var cam = bootstrap.CameraController;
            var camera = cam.GetComponent<Camera>();
            // There are at most three reframing passes, and each is re-measured after the
            // interface settles.
            for (int step = 0; step < 3 && !InField(ScreenOf(cell)); step++)
            {
                var at = ScreenOf(cell);
                Vector2? free = null;
                // The stricter 34 px margin is tried first, then 18 px. The grid runs every 16 px
                // from 32 px inside the camera pixels to 24 px short of the far edge. The free
                // point kept is the one nearest the plot's current screen position.
                foreach (float reservation in new[] { 34f, 18f })
                {
                    float best = float.MaxValue;
                    var camPixels = CameraPixels;
                    for (float x = camPixels.xMin + 24f + 8f; x < camPixels.xMax - 24f; x += 16f)
                    for (float y = camPixels.yMin + 24f + 8f; y < camPixels.yMax - 24f; y += 16f)
                    {
                        var point = new Vector2(x, y);
                        float d = (point - at).sqrMagnitude;
                        if (d < best && Reserved(point, reservation) && InField(point)) { best = d; free = point; }
                    }
                    if (free != null) break;
                }
                // When no grid point is free, the view is left as it is and the final check
                // decides.
                if (free == null) break;
                var aim = free.Value;
                var ground = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
                var ray = camera.ScreenPointToRay(aim);
                // A nearly horizontal ray never meets the ground plane, so the pass stops rather
                // than dividing by almost zero.
                if (Mathf.Abs(ray.direction.y) < 0.0001f) break;
                // This is the ray parameter at the plot's ground height. An origin at y 20 with
                // direction y -0.5 and ground at y 0 gives t = 40.
                var under = ray.GetPoint((ground.y - ray.origin.y) / ray.direction.y);
                // Shifting the target by the x/z gap between the plot and the point under the aim
                // puts the plot under that screen point. Distance, pitch and yaw stay unchanged.
                cam.Frame(cam.Target + new Vector3(ground.x - under.x, 0f, ground.z - under.z),
                    cam.Distance, cam.Pitch, cam.Yaw);
                yield return Frames(3);
                yield return InterfaceSettled();
            }
            // This log is written whenever a move was attempted, even if a pass broke off early.
            Debug.Log($"SelfTest: {what} was at {screen}, at the edge or under the interface ({chain}); the view moved, and " +
                $"it shows at {ScreenOf(cell)}.");
            if (!InField(ScreenOf(cell)))
            {
                var at = ScreenOf(cell);
                // The diagnostic probes are the plot's point and four points 18 px away. Only
                // those with an element under the finger are listed, each with its pick chain.
                var probes = new[] { Vector2.zero, new Vector2(18f, 0f), new Vector2(-18f, 0f), new Vector2(0f, 18f), new Vector2(0f, -18f) }
                    .Where(shift => FingerTarget(at + shift) != null)
                    .Select(shift => $"{shift.x:0},{shift.y:0} {PickChain(FingerTarget(at + shift))}").ToList();
                Debug.Log($"SelfTest: {what} at {at}: inside the camera's pixels by 24 px {InCameraPixels(at, 24f)}; " +
                    $"the interface at {(probes.Count > 0 ? string.Join("; ", probes) : "none of the five probes")}");
            }
            Check(InField(ScreenOf(cell)), $"{what} shows in the field, clear of the interface ({ScreenOf(cell)})");

            // A point counts as in the field when it lies 24 px inside the camera pixels and no
            // interface element would take a finger there.
            bool InField(Vector2 point) => InCameraPixels(point, 24f) && FingerTarget(point) == null;
            bool Reserved(Vector2 point, float reservation) => InCameraPixels(point, reservation);
        }

        /// <summary>Opens the screenshot dialog again, focuses its note under a simulated keyboard, closes the dialog,
        /// and checks that the note gives up the focus and the keyboard's room comes back.</summary>
        IEnumerator KeyboardDialogClosedSteps(Hud hud, string device, float height)
        {
            yield return FromMenu("menu-send-shot", "Send screenshot");
            yield return WaitFor(() => hud.ReportDialogOpen, 15f);
            Check(hud.ReportDialogOpen, device + ": Send screenshot opens its dialog again");
            if (!hud.ReportDialogOpen) yield break;
            yield return Frames(6);
            // The mobile report dialog shows the note field only after Next, so that page is
            // reached first.
            if (hud.ReportMobileOpen)
            {
                yield return Press(hud.TopDialogForTest.Q<Button>("report-next"), "Next");
                yield return WaitFor(() => hud.ReportNoteField != null && Displayed(hud.ReportNoteField), 3f);
                Check(hud.ReportNoteField != null && Displayed(hud.ReportNoteField), device + ": the note field shows after Next");
                if (hud.ReportNoteField == null || !Displayed(hud.ReportNoteField)) yield break;
                yield return Frames(4);
            }
            var note = hud.ReportNoteField;
            note.Focus();
            // The keyboard height is simulated only after the note has the focus, as when a real
            // keyboard opens for a text field.
            KeyboardCover.Simulated = height;
            yield return Frames(6);
            Check(hud.FocusedElement == note,
                $"{device}: the note holds the focus before the dialog closes (the focus: {hud.FocusedElement?.GetType().Name ?? "none"})");
            bool focusOut = false;
            // The focus-out handler is registered before closing, so a focus loss during the close
            // itself is caught.
            note.RegisterCallback<FocusOutEvent>(_ => focusOut = true);
            hud.CloseTopDialogForTest();
            yield return Frames(2);
            Check(!hud.ReportDialogOpen, device + ": the dialog closes");
            // Both checks are needed. The note must have lost focus, and whatever now holds it
            // must not be a text box that would keep a keyboard open.
            Check(focusOut && !KeyboardCover.IsTextBox(hud.FocusedElement),
                $"{device}: the closed dialog's note gives up the focus, so its keyboard closes (focus-out {focusOut}; the focus: {hud.FocusedElement?.GetType().Name ?? "none"})");
            // Clearing the simulated keyboard first means any room still reserved after two
            // seconds is held by the dialogs.
            KeyboardCover.Simulated = null;
            yield return WaitFor(() => hud.KeyboardRoomForTest == 0f, 2f);
            Check(hud.KeyboardRoomForTest == 0f, $"{device}: the dialogs give the keyboard's room back ({hud.KeyboardRoomForTest:0.#} pt)");
        }
    }
}
