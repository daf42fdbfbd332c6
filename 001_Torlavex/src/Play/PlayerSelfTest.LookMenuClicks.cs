/*
 * Drives camera look and interface presses with synthetic input, then asserts the outcome through
 * Check and Skip. MeasureLook resets the look to zero before each stage. It measures degrees per
 * point from a horizontal and a vertical drag and checks the full-turn length and the catch-up
 * time. It then pushes pitch to both limits, sweeps a grid of drag starts, and tests either the
 * stand hint and scroll (mouse) or a two-finger tilt (touch). MenuClickWorldTap and
 * MenuClicksThroughDialog press a point and compare selection, focus and the Tones counters before
 * and after. Each step is a coroutine that waits frames so queued input is processed before
 * results are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>
    /// Drives the player build's interface with synthetic input and asserts on what it did
    /// to the game.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for one named rest; every stage starts from a zero look and the routine leaves
        /// the look at zero when it ends.
        /// </summary>
        IEnumerator MeasureLook(RestSit rest, string name)
        {
            var cameraControl = bootstrap.CameraController;
            var view = cameraControl.GetComponent<Camera>();
            // Clamped to at least 0.01 so the later divisions by scale can never divide by zero or
            // flip sign.
            var scale = Mathf.Max(0.01f, cameraControl.InterfaceScale());
            rest.SetLookForTest(Vector2.zero);
            // Two frames let the reset settle before the goal is read as the drag's result.
            yield return Frames(2);
            var dragX = Screen.width * WallStartMeters;
            yield return DragLook(new Vector2(dragX, 0f), MouseButton.Left, from: new Vector2(Screen.width * 0.1f, Screen.height * GrassStreakRows));
            // The goal, not Look, is read because Look eases toward the goal over later frames.
            var turned = Mathf.Abs(rest.LookGoalForTest.x);
            // Despite its name this holds the drag length in points: raw pixels on touch,
            // otherwise the FixedCanvas.Pointer distance between the drag's ends, both divided by
            // scale. For example, a 90° turn over 300 points gives 0.3°/pt on the next line.
            var pointsPerDegree = (restTouch ? dragX : FixedCanvas.Pointer(new Vector2(dragX, 0f)).x - FixedCanvas.Pointer(Vector2.zero).x) / scale;
            var dragScreen = turned / pointsPerDegree;
            var dragged = 0f;
            // Measures how long Look takes to come within 1° of the goal, capped at 3 s. Each
            // frame adds at most 0.05 s, so one long hitch cannot use up the budget.
            while (Mathf.Abs(rest.Look.x - rest.LookGoalForTest.x) >= 1f && dragged < 3f)
            {
                yield return null;
                dragged += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            }
            rest.SetLookForTest(Vector2.zero);
            yield return Frames(2);
            var dragScreenY = Screen.height * WallStartMeters;
            yield return DragLook(new Vector2(0f, dragScreenY), MouseButton.Left, from: new Vector2(Screen.width * 0.5f, Screen.height * 0.1f));
            var tilted = Mathf.Abs(rest.LookGoalForTest.y);
            // Vertical degrees per point; it is only logged, not checked.
            var pitchMeasuredDegrees = tilted / (dragScreenY / scale);
            Debug.Log($"SelfTest: look measure ({name}, {(restTouch ? "touch" : "mouse")}): window {Screen.width}x{Screen.height}, interface scale {scale:0.00}, field of view {view.fieldOfView:0.0}. " +
                      $"A drag of {dragX:0} px turned {turned:0.0}° ({dragScreen:0.000}°/pt), one of {dragScreenY:0} px tilted {tilted:0.0}° ({pitchMeasuredDegrees:0.000}°/pt). " +
                      $"A full turn takes {360f / Mathf.Max(DecorFarMostChanged, dragScreen):0} pt of drag. View caught the drag in {dragged:0.00} s.");
            // The Max keeps the divisor positive when the drag turned nothing. For example,
            // 0.34°/pt gives about 1059 points, inside the 1000 to 1150 range.
            var turnPoints = 360f / Mathf.Max(DecorFarMostChanged, dragScreen);
            Check(turnPoints >= 1000f && turnPoints <= 1150f,
                $"a full turn takes about 1,050 points of drag ({name}: {turnPoints:0})");
            Check(dragged < SwayCalmLevel, $"the view catches a drag soon ({name}: {dragged:0.00} s)");
            // Two very large vertical middle-button drags, up then down, each from a zero look;
            // each must leave the seated pitch (SeatedPitch plus the look) at 79° or more in
            // magnitude.
            var limits = new[] { new Vector2(0f, 60000f), new Vector2(0f, -60000f) };
            for (var k = 0; k < limits.Length; k++)
            {
                rest.SetLookForTest(Vector2.zero);
                yield return Frames(2);
                var delta = limits[k];
                yield return DragLook(delta, button: MouseButton.Middle);
                // Waits up to 3 s for both the goal and the eased view to reach 79°.
                yield return WaitFor(() => Mathf.Abs(RestSit.SeatedPitch + rest.LookGoalForTest.y) >= 79f && Mathf.Abs(RestSit.SeatedPitch + rest.Look.y) >= 79f, 3f);
                yield return Frames(2);
                Check(Mathf.Abs(RestSit.SeatedPitch + rest.Look.y) >= 79f,
                    $"a long drag of {delta.y:0} px tilts the view to the limit ({name}: pitch {RestSit.SeatedPitch + rest.Look.y:0.0}°)");
            }
            var trimmed = new List<string>();
            // A 5 by 4 grid of starts, x from 0.1 to 0.9 of the width and y from 0.14 to 0.86 of
            // the height; at most one point may fail to turn.
            for (var j = 0; j < 4; j++) for (var i = 0; i < 5; i++)
            {
                var start = new Vector2(Screen.width * (0.1f + 0.2f * i), Screen.height * (0.14f + 0.24f * j));
                var before = rest.LookGoalForTest;
                yield return DragLook(new Vector2(SwayPopLimit, 0f), MouseButton.Left, from: start);
                // A start counts as taking no look when the goal's yaw moved less than 0.01°.
                if (Mathf.Abs(rest.LookGoalForTest.x - before.x) < 0.01f)
                    trimmed.Add($"({start.x:0}, {start.y:0})");
            }
            Check(trimmed.Count <= 1,
                $"a drag anywhere on the field looks ({name}: {trimmed.Count} of 20 grid points take none: {string.Join(" ", trimmed)})");
            if (!restTouch)
            {
                rest.SetLookForTest(Vector2.zero);
                yield return Frames(2);
                var hint = PanelCenter(bootstrap.Interface.RestHintForTest);
                // A field point offset from the hint's centre by SwayCalmLevel of the screen
                // height.
                var field = hint + new Vector2(0f, Screen.height * SwayCalmLevel);
                var goal = rest.LookGoalForTest;
                // Drags from the field point onto the hint, so the pointer ends over the hint.
                yield return DragLook(hint - field, MouseButton.Left, from: field);
                Check(Mathf.Abs(rest.LookGoalForTest.y - goal.y) > 1f,
                    $"a drag from the field keeps looking across the stand hint ({name}: {goal.y:0.0} to {rest.LookGoalForTest.y:0.0})");
                goal = rest.LookGoalForTest;
                yield return DragLook(new Vector2(0f, OfflineStartSeconds), MouseButton.Left, from: hint);
                Check(rest.LookGoalForTest != goal, $"a drag that starts on the stand hint looks too ({name})");
                goal = rest.LookGoalForTest;
                // One scroll state followed by a zero-scroll state, so the scroll applies once;
                // both axes of the goal must change.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = field, scroll = new Vector2(10f, 5f) });
                yield return Frames(2);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = field });
                yield return Frames(2);
                Check(Mathf.Abs(rest.LookGoalForTest.x - goal.x) > 0.1f && Mathf.Abs(rest.LookGoalForTest.y - goal.y) > 0.1f,
                    $"scroll looks ({name}: {goal} to {rest.LookGoalForTest})");
            }
            else
            {
                rest.SetLookForTest(Vector2.zero);
                yield return Frames(2);
                // A middle-button drag with a Second offset of a fifth of the width, which the
                // check message calls two fingers side by side.
                yield return DragLook(new Vector2(0f, -Screen.height * SwayCalmLevel), button: MouseButton.Middle, from: new Vector2(Screen.width * CloseLookDown, Screen.height * 0.7f),
                    fingerGap: new Vector2(Screen.width * 0.2f, 0f));
                Check(Mathf.Abs(rest.LookGoalForTest.y) > 1f, $"two fingers side by side tilt the view ({name}: {rest.LookGoalForTest.y:0.0})");
            }
            rest.SetLookForTest(Vector2.zero);
            yield return Frames(2);
        }

        /// <summary>
        /// Expects a tap on open field to select the hex beneath it without any click sound.
        /// </summary>
        IEnumerator MenuClickWorldTap(bool touch = false)
        {
            yield return null;
            var panel = bootstrap.Interface.InterfaceRoot.panel;
            // The panel's visual-tree centre is converted to window coordinates and passed to
            // WorldTap.OpenFieldPoint.
            var point = PanelToWindow(panel, panel.visualTree.worldBound.center);
            var tap = WorldTap.OpenFieldPoint(bootstrap, point);
            // Null means no open field point was found; the check fails and the routine stops.
            if (tap is null)
            {
                Check(false, $"menu clicks: a world tap finds a field point under no interface near the middle ({point})");
                yield break;
            }
            var window = tap.Value;
            // The y value is flipped against Screen.height before ScreenToPanel, so pick and press
            // use panel coordinates.
            var local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, Screen.height - window.y));
            var hit = panel.Pick(local);
            var chrome = bootstrap.Interface.InterfaceAt(window);
            // The expected hex is read before the tap so the check compares against it.
            var cell = bootstrap.Controller.CellAt(FixedCanvas.Pointer(window))?.index;
            Debug.Log($"SelfTest: menu clicks world tap at window {window} (middle {point}), panel {(local)}: the panel picks {hit?.GetType().Name}#{hit?.name}, InterfaceAt {chrome}, the hex there {cell}");
            bootstrap.Controller.ClearSelection();
            yield return Frames(3);
            // Counter snapshots let only the sounds from this tap be counted.
            int clicks0 = Tones.Clicks, softClicks0 = Tones.SoftClicks;
            var via = Application.isBatchMode ? "pointer events" : touch ? "a touch" : "the mouse";
            // Batch mode uses WorldTap.Tap instead of a device press.
            if (Application.isBatchMode)
                WorldTap.Tap(bootstrap, window);
            else if (touch)
            {
                yield return NoDoubleTap();
                yield return DeviceTap(panel, local);
            }
            else
                yield return DeviceClick(panel, local);
            // Waits up to 1 s for the selection to reach the expected hex.
            yield return WaitFor(() => bootstrap.Controller.SelectedCell?.index == cell, 1f);
            yield return Frames(3);
            int clicks = Tones.Clicks - clicks0, softs = Tones.SoftClicks - softClicks0;
            Debug.Log($"SelfTest: menu clicks world tap selected {bootstrap.Controller.SelectedCell?.index} (want {cell})");
            // The null test stops a missing hex from passing as null equals null.
            Check(cell is not null && bootstrap.Controller.SelectedCell?.index == cell,
                $"menu clicks: a world tap ({via}) on the open field selects the hex under it ({bootstrap.Controller.SelectedCell?.index}; the hex there {cell}; the panel picks {hit?.GetType().Name}#{hit?.name} there, InterfaceAt {chrome})");
            Check(clicks == 0 && softs == 0,
                $"menu clicks: a world tap ({via}): clicks +{clicks}, soft +{softs} (want +0, +0)");
        }

        /// <summary>
        /// Expects a press on a dialog button to close the dialog, reach no button beneath it, and
        /// sound exactly once.
        /// </summary>
        IEnumerator MenuClicksThroughDialog(bool touch = false)
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            hud.CloseDialogsForTest();
            yield return Frames(5);
            // Skipped in batch mode for the reason given in the message.
            if (Application.isBatchMode)
            {
                Skip("through a dialog", "batch pointer events target the dialog's button itself; run it with WINDOWED=1");
                yield break;
            }
            var pointers = touch ? new[] { "a touch" } : new[] { "the mouse" };
            foreach (var pointer in pointers)
            {
                hud.SendScreenshot();
                yield return WaitFor(() => hud.ReportDialogOpen, 15f);
                Check(hud.ReportDialogOpen, $"through a dialog ({pointer}): Send screenshot opens its dialog");
                if (!hud.ReportDialogOpen) yield break;
                yield return Frames(10);
                var dialog = hud.TopDialogForTest;
                // Prefers non-empty pouch-card buttons; otherwise falls back to any button at
                // least 24 by 24.
                var offered = hud.InterfaceRoot.Query<Button>(null, "pouch-card").Where(b => !b.ClassListContains("pouch-card-empty")).ToList();
                if (offered.Count == 0)
                    offered = hud.InterfaceRoot.Query<Button>().Where(b => b.worldBound.width >= 24f && b.worldBound.height >= 24f).ToList();
                Button beneath = null, clicked = null;
                var overlap = Rect.zero;
                // Tries Cancel first, then the close button. The first pair overlapping more than
                // 2 by 2 wins, and once clicked is set every later pair is passed over.
                foreach (var behind in new[] { dialog.Q<Button>(null, "report-cancel"), dialog.Q<Button>("dialog-close", null) })
                {
                    foreach (var on in offered)
                    {
                        if (behind is null || clicked is not null) continue;
                        var common = Intersect(behind.worldBound, on.worldBound);
                        if (common.width > 2f && common.height > 2f)
                        {
                            clicked = behind;
                            beneath = on;
                            overlap = common;
                        }
                    }
                }
                // Used only in the skip message.
                var target = dialog.Q<Button>(null, "report-cancel") ?? dialog.Q<Button>("dialog-close", null);
                if (clicked is null)
                {
                    Skip($"through a dialog ({pointer})", $"no dialog button overlaps a button beneath at {Screen.width}×{Screen.height} (Cancel {target?.worldBound}, {offered.Count} buttons beneath)");
                    hud.CloseDialogsForTest();
                    yield return Frames(5);
                    continue;
                }
                // The centre of the overlap lies on both buttons, so the press hits a point where
                // the button beneath is covered.
                var at = overlap.center;
                var panel = dialog.panel;
                var hit = panel.Pick(at);
                var presses = 0;
                // Counts clicks on every button beneath; the handler is removed again after the
                // wait.
                Action press = () => presses++;
                foreach (var item in offered) item.clicked += press;
                var focusBefore = controller.Focus;
                var cellBefore = controller.SelectedCell?.index;
                // Clicks and soft clicks are summed; the press must raise the sum by exactly one.
                var sinceClicks = Tones.Clicks + Tones.SoftClicks;
                var frame = Time.frameCount;
                if (pointer == "the mouse")
                    yield return DeviceClick(panel, at);
                else
                    yield return DeviceTap(panel, at);
                yield return Frames(10);
                foreach (var item in offered) item.clicked -= press;
                var soundAndSelection = Tones.Clicks + Tones.SoftClicks - sinceClicks;
                Debug.Log($"SelfTest: through a dialog ({pointer}): pressed {clicked.name}/{string.Join(" ", clicked.GetClasses())} at {at} over {beneath.name}/{string.Join(" ", beneath.GetClasses())} ({beneath.worldBound}); the panel picks {hit?.GetType().Name}#{hit?.name} there; window {Screen.width}×{Screen.height}; last click frame {Tones.LastClickFrame}, press frame {frame}.");
                Check(!hud.ReportDialogOpen, $"through a dialog ({pointer}): the press on {clicked.name} closes the dialog");
                // Equals compares the two focus values and also accepts both being null.
                Check(presses == 0 && Equals(controller.Focus, focusBefore) && controller.SelectedCell?.index == cellBefore,
                    $"through a dialog ({pointer}): the press reaches no button beneath ({beneath.name} and the rest: clicks {presses}, focus {focusBefore} to {controller.Focus}, cell {cellBefore} to {controller.SelectedCell?.index})");
                Check(soundAndSelection == 1,
                    $"through a dialog ({pointer}): one press, one click (clicks and soft clicks +{soundAndSelection})");
                // Closing the dialog and clearing the selection lets the next pointer start clean.
                hud.CloseDialogsForTest();
                controller.ClearSelection();
                yield return Frames(10);
            }
        }
    }
}
