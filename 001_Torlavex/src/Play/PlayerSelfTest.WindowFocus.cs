// PlayerSelfTest — checks that a change of window focus passes no stale click,
// held key or held drag on to the game once focus returns.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that runs the whole focus test: it waits for a mouse, a keyboard and a world
        /// snapshot, makes sure the window has focus, then records a baseline drag turn in
        /// sweep.baseline. It then switches away and back four times, first with the Plant tool
        /// active, then before a click on the Brush button, then with W held, then during a right
        /// drag. Each time it queues synthetic Input System events and compares camera target, yaw,
        /// selection, pending jobs and Plant job ids with values captured before the switch. When a
        /// precondition fails it reports it, calls Finish and stops, so Finish ends every run.
        /// </summary>
        private IEnumerator FocusTest()
        {
            // A batch-mode player has no window to lose or regain focus, so the test records one
            // failed check and ends instead of running.
            if (Application.isBatchMode)
            {
                Check(false, "the focus test needs a real window (gb.sh self-test with WINDOWED=1)");
                Finish();
                yield break;
            }

            mouse = Mouse.current;
            keyboard = Keyboard.current;
            Check(mouse != null && keyboard != null, $"the player has a mouse ({mouse?.name}) and a keyboard ({keyboard?.name})");
            // The deadline is real time now plus LevelColourPlantElevation seconds, so timeScale
            // cannot stretch it; the loop polls once a frame until the snapshot arrives or the
            // deadline passes.
            float start = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < start) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // All three checks above are reported before this single guard ends the run, so one
            // log shows every missing precondition.
            if (mouse == null || keyboard == null || bootstrap.View?.World == null) { Finish(); yield break; }
            yield return Frames(30);

            if (!Application.isFocused)
            {
                // It lost the activation race; ask once more and wait for it to land.
                MakeActive(AppPath);
                yield return WaitFor(() => Application.isFocused, 10f);
            }
            // The message carries window size, canvas and runInBackground so that a failure log
            // shows the window's state.
            Check(Application.isFocused, $"the player window has focus (window {Screen.width}×{Screen.height}, canvas {FixedCanvas.Active}, runInBackground {Application.runInBackground})");
            if (!Application.isFocused) { Finish(); yield break; }
            yield return new WaitForSecondsRealtime(0.5f);
            // The sweep is wired to the bootstrap's camera, controller and HUD before it is reset
            // and used for the rest of the test.
            sweep.test = this;
            sweep.camera = bootstrap.CameraController;
            sweep.controller = bootstrap.Controller;
            sweep.hud = bootstrap.Interface;
            yield return Frames(10);
            sweep.FrameOrigin();
            yield return Frames(10);

            // Drag before any focus change, as a control on an unbanked yaw.
            Vector2? openAt = sweep.WindowPoint(new Vector2(FixedCanvas.Width * SwayCalmLevel, FixedCanvas.Height * GrassStreakRows));
            // Both points are fractions of the fixed canvas size; a null from Open fails the check
            // and ends the run.
            Vector2? open2At = sweep.WindowPoint(new Vector2(FixedCanvas.Width * PlinthPitch, FixedCanvas.Height * 0.42f));
            Check(openAt != null && open2At != null, $"two window points over open world ({openAt}, {open2At})");
            if (openAt == null || open2At == null) { Finish(); yield break; }
            Vector2 open = openAt.Value;
            Vector2 open2 = open2At.Value;
            // Zeroed first so a drag whose callback never fires leaves 0 and fails the check
            // below.
            sweep.baseline = 0f;
            yield return Drag(open2, ShotPanSpeed, delta => sweep.baseline = delta);
            // This baseline is the yardstick for the drags after each focus change, which must
            // match it within 2%: with a baseline of 0.300 rad they must land within 0.006 rad of
            // it.
            Check(sweep.baseline > 0.05f, $"a 100 px drag before any focus change turns the view ({sweep.baseline:0.000} rad)");
            sweep.FrameOrigin();
            yield return Frames(5);

            // Put a pouch slot on as the Plant tool, aimed at an empty plantable hex.
            var planted = OpenEmptyHex();
            Check(planted != null, "an empty plantable hex in open view");
            if (planted == null) { Finish(); yield break; }
            var (target, windowOpen) = planted.Value;
            // The first slot holding a species with seeds left; if there is none, RunVerb is
            // skipped and the check below fails.
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && p.Seeds > 0);
            if (slot != null) sweep.controller.RunVerb(Verb.Plant, slot.Index);
            Check(sweep.controller.ActiveBrush == Verb.Plant, $"a pouch slot is on as a tool ({sweep.controller.Species})");
            // Plant job ids taken now let HasNewJob tell jobs made by the later clicks from jobs
            // already there.
            HashSet<string> before = VerbJobIds(JobVerb.Plant);

            yield return Hover(open);
            yield return SaveWindow("focus-1-before");

            // Switch away and back, then click the hex to regain focus: that click
            // must not plant, select or move the camera.
            Vector3 heldTarget = sweep.camera.Target;
            // The target and pending count taken before the switch are what the refocusing click
            // is judged against.
            int heldJobs = sweep.controller.Session.Pending.Count;
            yield return SwitchAwayAndBack("with the Plant tool");
            // The same point is clicked twice; this call passes true and the ordinary click after
            // it passes false.
            yield return FocusClick(windowOpen, true);
            yield return Frames(5);
            yield return SaveWindow("focus-1-after-click");
            float drifted = Vector3.Distance(heldTarget, sweep.camera.Target);
            Check(drifted < 0.01f, $"the refocusing click at {windowOpen}, {Vector2.Distance(open, windowOpen):0} px from the last pointer at {open}, does not move the camera (moved {drifted:0.00} m at {sweep.camera.Distance:0} m)");
            Check(sweep.controller.Selection.Count == 0, $"the refocusing click selects no hex ({sweep.controller.Selection.Count} selected)");
            // Planting is ruled out three ways: no new Plant job id, an unchanged pending count,
            // and no species planted in the target hex.
            Check(!HasNewJob(JobVerb.Plant, before) && sweep.controller.Session.Pending.Count == heldJobs && !Planted(target, sweep.controller.Species), $"the refocusing click plants nothing in {target.index} (pending {heldJobs} → {sweep.controller.Session.Pending.Count})");

            // The second click, aimed at an empty plantable hex, does the tool's job.
            yield return FocusClick(windowOpen, false);
            yield return Frames(3);
            // Either a new job or a confirmed planting counts, since either shows the tool acted.
            Check(HasNewJob(JobVerb.Plant, before) || PlantedConfirmed(target, sweep.controller.Species), "the next click starts a planting");
            // The brush is stopped so the drag that follows turns the view instead of using the
            // Plant tool.
            sweep.controller.StopBrush();
            yield return WaitFor(sweep.Idle, 10f);
            sweep.afterClick = 0f;
            yield return Drag(open2, ShotPanSpeed, delta => sweep.afterClick = delta);
            Check(Mathf.Abs(sweep.afterClick - sweep.baseline) < sweep.baseline * 0.02f, $"the first drag after focus returns turns normally ({sweep.afterClick:0.000} rad; before the focus change {sweep.baseline:0.000} rad)");

            // The same on the Brush button: the refocusing click must not press it,
            // while a key and the next click still work.
            sweep.hud.ForceRefresh();
            yield return Frames(3);
            Button brush = sweep.hud.VerbButton(Verb.Brush);
            Check(brush != null, "the Brush button is present");
            if (brush != null)
            {
                Vector2 button = WindowOf(brush);
                // The pointer rests over open world before the switch, so only the refocusing
                // click lands on the button.
                yield return Hover(open);
                yield return SwitchAwayAndBack("before a click on Brush");
                yield return FocusClick(button, true);
                yield return Frames(4);
                Check(!sweep.controller.BrushSelect, $"the refocusing click on Brush at {button} does not press it");
                // G must still reach the game after focus returns; the check expects it to turn
                // Fertilize on.
                yield return Press(Key.G);
                Check(sweep.controller.ActiveBrush == Verb.Fertilize, $"G after focus returns turns Fertilize on (brush {sweep.controller.ActiveBrush})");
                sweep.controller.StopBrush();
                yield return FocusClick(button, false);
                yield return Frames(4);
                Check(sweep.controller.BrushSelect, "the next click on Brush turns it on");
                sweep.controller.StopBrush();
            }
            sweep.FrameOrigin();
            yield return Hover(open);

            // W held across a focus change must not pan the camera while focus is
            // away, nor once it returns.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return Frames(10);
            // The camera target is compared with the point 4 m above ground at the site origin and
            // must have moved more than 0.5 m from it.
            float held = Vector3.Distance(sweep.camera.Target, SiteFrame.ToUnity(0f, bootstrap.GroundY(0f, 0f) + 4f, 0f));
            Check(held > 0.5f, $"W held pans the camera ({held:0.00} m in 10 frames)");
            yield return SwitchAwayAndBack("with W held");
            // targetAtFocusLoss and targetAtFocusGain are read once SwitchAwayAndBack has
            // returned; their distance is the movement while focus was away.
            float while_ = Vector3.Distance(targetAtFocusLoss, targetAtFocusGain);
            Check(while_ < 0.01f, $"W held does not move the camera between focus loss and focus return (moved {while_:0.00} m)");
            yield return Frames(2);
            Vector3 at = sweep.camera.Target;
            yield return Frames(30);
            float after = Vector3.Distance(at, sweep.camera.Target);
            // The message also reports whether W still reads as held, so a failure shows whether
            // the key or the camera kept the pan going.
            Check(after < 0.01f, $"after focus returns, W no longer pans (moved {after:0.00} m in 30 frames; W reads {(keyboard.wKey.isPressed ? "held" : "released")})");
            // Releasing every key keeps W from leaking into the drag scenario.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);

            // A right drag still held when focus returns: the held button is ignored
            // until it is released, and a new press then drags normally.
            sweep.FrameOrigin();
            yield return Hover(open);
            // Right button pressed at open, then moved 20 px while still down, so a drag is
            // underway before focus leaves.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = open }.WithButton(MouseButton.Right));
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = open + new Vector2(20f, 0f) }.WithButton(MouseButton.Right));
            yield return Frames(2);
            // The delegate is saved so it can be restored once the held button has been checked.
            var held0 = RefocusClick.SystemButtonHeld;
            RefocusClick.SystemButtonHeld = () => true; // as if the system were holding the click back
            yield return SwitchAwayAndBack("during a drag");
            Check(RefocusClick.Ignoring, "the button held when focus returns is ignored");
            Vector3 heldEye = sweep.camera.Target;
            float heldYaw = sweep.camera.Yaw;
            // After 0.75 s of real time the still-held button is moved across the view; neither
            // camera target nor yaw may change.
            yield return new WaitForSecondsRealtime(0.75f);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = open2 }.WithButton(MouseButton.Right));
            yield return Frames(3);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = open2 + new Vector2(OfflineStartSeconds, 0f) }.WithButton(MouseButton.Right));
            yield return Frames(3);
            float dragged = Vector3.Distance(heldEye, sweep.camera.Target);
            float turned = FocusTurn(heldYaw, sweep.camera.Yaw);
            // Besides no movement or turn, the camera must not report a drag and the right button
            // must read up.
            Check(dragged < 0.01f && turned < 0.0001f && !sweep.camera.Dragging && !mouse.rightButton.isPressed, $"the held button does not drag {0.75f:0.00} s after focus returns (moved {dragged:0.00} m, turned {turned:0.000} rad; right button reads {(mouse.rightButton.isPressed ? "down" : "up")})");

            // Its release ends it and does nothing.
            RefocusClick.SystemButtonHeld = held0;
            // A state with no buttons at the last drag point is the release.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = open2 + new Vector2(OfflineStartSeconds, 0f) });
            yield return Frames(3);
            Check(!RefocusClick.Ignoring && Vector3.Distance(heldEye, sweep.camera.Target) < 0.01f && FocusTurn(heldYaw, sweep.camera.Yaw) < 0.0001f, "its release ends it and does nothing");
            sweep.afterDrag = 0f;
            // Zeroed and measured like the baseline, so the new drag must turn within 2% of it.
            yield return Drag(open2, ShotPanSpeed, delta => sweep.afterDrag = delta);
            Check(Mathf.Abs(sweep.afterDrag - sweep.baseline) < sweep.baseline * 0.02f, $"a new press then drags normally ({sweep.afterDrag:0.000} rad; baseline {sweep.baseline:0.000} rad)");
            Finish();
        }
    }
}
