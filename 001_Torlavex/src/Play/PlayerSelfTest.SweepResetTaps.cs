/*
 * Brings the game back to a clean state between self-test steps, and drives interface taps with
 * checks on what they reach. SweepReset closes HUD dialogs and stops any recording, waiting for it
 * to finish. It then closes menus, panels, the server picker and open dropdowns, and either resets
 * the controls or waits two frames. SweepRestorePouch compares the pouch with an earlier snapshot,
 * reassigns what changed, waits for the carried item to stand, then checks the result.
 * TapInterface and TapToggle ask the panel what lies under the tap point, tap there, and activate
 * the element directly when the tap did not. All four are coroutines, so their waits only hold
 * when the caller yields them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        private IEnumerator SweepReset()
        {
            // The HUD may be missing, so every HUD step is guarded; the picker, dropdown and
            // control steps below still run without it.
            var hud = bootstrap.Interface;
            if (hud != null)
            {
                hud.CloseDialogsForTest();
                if (ClipRecorder.Recording) ClipRecorder.Stop();
                // The clip stopped above finishes a few frames later;
                // the wait also stays sane if a recording cannot be
                // stopped at all.
                if (hud.ReportGrabbing || ClipRecorder.Finishing)
                    yield return WaitFor(() => !hud.ReportGrabbing && !ClipRecorder.Finishing, 10f);
            }
            // A dialog that reopens once the recording ends would
            // swallow the taps of the reset below.
            if (hud != null && hud.DialogOpen) hud.CloseDialogsForTest();
            // The finished clip gets a wait of up to 5 seconds to clear before the menus close.
            if (hud != null && hud.HasFinishedClipForTest)
                yield return WaitFor(() => !hud.HasFinishedClipForTest, 5f);
            if (hud != null)
            {
                // A dialog can come back while the finished clip is handled, so this is the third
                // close before the menus and panels.
                if (hud.DialogOpen) hud.CloseDialogsForTest();
                hud.CloseFilterMenu();
                hud.OpenCaptureMenuForTest(false);
                // Left open, the dev bar's "more" menu paints in every
                // later capture, so it stays closed as well.
                hud.OpenDevBarMoreForTest(false);
                // A settings popover left open shows its toggles in
                // every later capture, so every one of them closes
                // here too.
                hud.GraphicsPanelOpen = false;
                hud.InterfacePanelOpen = false;
                hud.AnimalsPanelOpen = false;
                hud.SoundsPanelOpen = false;
                hud.MusicPanelOpen = false;
                hud.ResetPanelOpen = false;
                hud.DevPanelOpen = false;
                // Diagnostics are switched off only when they are shown.
                if (hud.DiagnosticsShown) hud.DiagnosticsOpen = false;
                // A dev menu left open by a test step paints in every
                // later capture.
                hud.CloseDevMenusForTest();
            }
            // The server picker is no HUD dialog, so
            // CloseDialogsForTest above does not take it down; left
            // up, it would swallow every later tap.
            bootstrap.Director?.Interface?.ClosePickerForCapture();
            // Unity destroys the object at the end of the frame, so the picker is gone from the
            // next frame on.
            if (ServerPicker.Current != null) UnityEngine.Object.Destroy(ServerPicker.Current.gameObject);
            foreach (var doc in SweepTrees())
            {
                // A dropdown left open by a test step paints its popup
                // list in the next capture, so its base closes before
                // the reset.
                foreach (var pick in doc.Query<VisualElement>(className: "unity-base-dropdown").ToList())
                {
                    // Each dropdown base gets a press and a release at the same point (1, 1), so
                    // it sees a complete click.
                    InterfaceClick.Pointer(pick, EventType.MouseDown, new Vector2(1f, 1f));
                    InterfaceClick.Pointer(pick, EventType.MouseUp, new Vector2(1f, 1f));
                }
            }
            // With a controller present and the mode anything but Globe, ResetControls finishes
            // the reset and the two-frame wait is skipped.
            if (bootstrap.Controller != null && bootstrap.Director?.Current != GameDirector.Mode.Globe)
            {
                yield return ResetControls();
                yield break;
            }
            yield return Frames(2);
        }

        /// <summary>
        /// before holds (id, species) pairs taken earlier by SweepPouch; pairs with a null species
        /// are skipped here and in the final check.
        /// </summary>
        private IEnumerator SweepRestorePouch(List<(string, string)> before)
        {
            var now = SweepPouch();
            var changed = false;
            // Example: before holds (a, fox) and now holds (a, owl); no entry matches both id and
            // species, so a is assigned fox again and changed is set.
            foreach (var (id, species) in before.Where(b => b.Item2 != null))
                if (!now.Any(s => s.Item1 == id && s.Item2 == species))
                {
                    if (species == null) bootstrap.Controller.ClearPouch(id);
                    else bootstrap.Controller.AssignPouch(id, species);
                    changed = true;
                }
            // When nothing changed, the method ends at once with no wait and no check.
            if (!changed) yield break;
            // Only the first snapshot entry is watched. The wait ends once the pouch holds that
            // slot again, with its species when one is set, or after 5 seconds.
            yield return WaitFor(() => SweepPouch().Any(s => s.Item1 == before[0].Item1
                && (before[0].Item2 == null || s.Item2 == before[0].Item2)), 5f);
            var restored = SweepPouch();
            // Every non-null snapshot pair must be back in the pouch; extra entries do not fail
            // the check. The message lists both sides as id=species.
            if (!before.Where(b => b.Item2 != null).All(b =>
                    restored.Any(s => s.Item1 == b.Item1 && s.Item2 == b.Item2)))
                Check(false,
                    $"the sweep put the pouch back ({string.Join(", ", before.Select(b => $"{b.Item1}={b.Item2}"))}; now {string.Join(", ", restored.Select(b => $"{b.Item1}={b.Item2}"))})");
        }

        /// <summary>
        /// Taps an interface element with a real touch, checks that
        /// the touch picks it and does not reach the world, and
        /// activates it directly where the touch did not.
        /// </summary>
        private IEnumerator TapInterface(VisualElement element, string what,
            bool worldMayChange = false, bool mustReach = false, Vector2? panelPoint = null,
            Func<bool> took = null)
        {
            // A missing element fails this check and the tap ends without touching anything.
            Check(element != null, $"{what} is present");
            if (element == null) yield break;
            // The cold start of the boot reaches the interface before
            // the HUD has painted its first frames.
            if (Hud.Frame5) yield return WaitFor(() => Hud.Frame5, 3f);
            // A rebuild leaves the element this returns detached one
            // frame later, so the take is checked against the live
            // element of the same name.
            if (element.panel == null)
            {
                element = Replacement(element);
                // fresh is never reassigned, so the wait below captures a fixed element.
                var fresh = element;
                if (fresh == null)
                {
                    Check(false, $"{what} is still on the interface after the camera settled (the HUD replaced it with no element of its name)");
                    yield break;
                }
                // The point below is taken from the element, so the wait lasts until layout gives
                // it a real width and position, for up to a second.
                yield return WaitFor(() => fresh.worldBound.width > 0f
                    && !float.IsNaN(fresh.worldBound.x), 1f);
            }
            // The panel's own test for what is under a point: it needs
            // no rendered geometry and no collider.
            var panel = element.panel;
            var point = panelPoint ?? PanelCenter(element);
            // A given panelPoint is in panel space and is converted; the PanelCenter result is
            // used as window coordinates directly.
            var window = panelPoint.HasValue ? PanelToWindow(panel, point) : point;
            Vector2 screen = window;
            // Unity screen y grows upward and window y downward, so y is flipped: on a 1080-high
            // screen, window y 100 becomes 980.
            var pointed = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(screen.x, Screen.height - screen.y)));
            // A pick often lands on a label inside a button, so the nearest Button ancestor counts
            // as the button hit.
            var button = pointed as Button ?? pointed?.GetFirstAncestorOfType<Button>();
            // A Button target must resolve to that very button; any other element accepts itself
            // or any of its descendants.
            var onElement = element is Button ? button == element
                : pointed != null && (pointed == element || element.Contains(pointed));
            Check(onElement, $"a finger on {what} picks it (picked {pointed?.GetType().Name} '{pointed?.name}' [{string.Join(" ", pointed?.GetClasses() ?? Array.Empty<string>())}]{(onElement ? "" : "; " + PickChain(pointed, RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y))))} at {screen}{(onElement ? "" : $"; {what} at {element.worldBound} pt")})");
            // These four values are taken before the tap, for the world check that follows it.
            var wasSelected = bootstrap.Controller.SelectedCell;
            var wasTarget = bootstrap.CameraController.Target;
            var wasMove = bootstrap.CameraController.LastPlayerMoveAt;
            var wasGuiding = bootstrap.CameraController.Guiding;
            var touched = false;
            Action handler = () => touched = true;
            // The handler marks only a real activation by the tap, and it is removed after the tap
            // frames so later clicks are not counted.
            if (element is Button b) b.clicked += handler;
            StallBegin("tap");
            yield return InterfaceTap(screen);
            StallEnd("tap");
            yield return Frames(3);
            if (element is Button subscribed) subscribed.clicked -= handler;
            if (took != null)
            {
                // The response can come a frame or two later than the
                // press; the travel's click confirmation stretches to
                // a few frames on a loaded device.
                var limit = Time.unscaledTime + SwayCalmLevel;
                while (!took() && Time.unscaledTime < limit) yield return null;
                // took is read once more after the loop, so a response that lands on the last
                // frame still counts.
                touched |= took();
            }
            // Travel, globe mode, a field opening or a game-driven camera move may shift the
            // camera target; the selected cell must stay the same in every case unless
            // worldMayChange is set.
            var moving = bootstrap.Director != null && (bootstrap.Director.Traveling
                || bootstrap.Director.Current == GameDirector.Mode.Globe);
            var fieldOpening = bootstrap.Interface != null && bootstrap.Interface.FieldOpeningRunningForTest;
            // gameMove needs no player move since the tap, and either guiding still on or a guide
            // that ended with "arrived".
            var gameMove = bootstrap.CameraController.LastPlayerMoveAt == wasMove
                && (bootstrap.CameraController.Guiding || (wasGuiding && bootstrap.CameraController.GuideEnd == "arrived"));
            Check(worldMayChange || bootstrap.Controller.SelectedCell == wasSelected
                && (moving || fieldOpening || gameMove || bootstrap.CameraController.Target == wasTarget),
                $"a touch on {what} does not reach the world (selected {wasSelected?.index} then {bootstrap.Controller.SelectedCell?.index}; camera target {wasTarget} then {bootstrap.CameraController.Target}; a game move {gameMove})");
            // In batch mode, or where reaching is not required, a tap
            // that does not reach the element activates it directly
            // instead of failing the run.
            if (mustReach && !Application.isBatchMode)
                Check(touched, $"the touch on {what} activates it");
            else
                Debug.Log($"SelfTest: the touch on {what} {(touched ? "activated it" : "did not reach it; the test activates it")}.");
            // The direct click runs only for a Button that the pick resolved to some button and
            // that the tap left unactivated.
            if (element is Button pressed && button != null && !touched)
            {
                InterfaceClick.Click(pressed);
                yield return Frames(5);
            }
        }

        private IEnumerator TapToggle(Toggle toggle, string what)
        {
            var was = toggle.value;
            var point = PanelCenter(toggle);
            Vector2 screen = point;
            var pointed = toggle.panel.Pick(RuntimePanelUtils.ScreenToPanel(toggle.panel,
                new Vector2(screen.x, Screen.height - screen.y)));
            Check(pointed == toggle || pointed != null && toggle.Contains(pointed),
                $"a finger on {what} picks it (picked {pointed?.GetType().Name} [{string.Join(" ", pointed?.GetClasses() ?? Array.Empty<string>())}])");
            yield return Tap(NextInterfaceTouch(), point);
            yield return Frames(3);
            // A toggle shows the tap reached it by a changed value. When the value is unchanged,
            // it is clicked directly, even if the pick check failed.
            if (toggle.value == was)
            {
                InterfaceClick.Click(toggle);
                yield return Frames(3);
            }
        }
    }
}
