/*
 * Three coroutines of the self-test run scripted checks through virtual input and controller test
 * hooks, and each records its outcome with Check. MoundHighest pushes a decoration past its height
 * limit in two ways: once as a direct edit request, and once through the Height tool's stepping.
 * MouseLookTest frames the camera over open ground, then drives drags, held keys and clicks. It
 * compares yaw, pitch and target before and after each one. MoveTest creates the virtual mouse and
 * keyboard that the input helpers use, plants a tree by clicking its hex, and runs MoveTreeByKeys
 * twice. It calls Finish on every path that leaves it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using Button = UnityEngine.UIElements.Button;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The caller supplies the highest lift in centimetres for record n at cell at. With
        /// highest 40, the edit asks for 41, and the record must still read 40 afterwards.
        /// </summary>
        private IEnumerator MoundHighest(SiteController controller, string at, long n, int highest)
        {
            controller.Submit(new JObject { ["type"] = "decor.edit", ["cell"] = at,
                ["n"] = n, ["lift"] = highest + 1 }, null, true);
            // The wait uses real time, with a 15 s cap so a session that never clears cannot stall
            // the run. If the cap is reached, the check below still runs and fails.
            float until = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                yield return null;
            // These extra frames let the reply reach the record that Mounded reads before the
            // comparison.
            yield return Frames(4);
            Check(Mounded(n) == highest, $"a lift of {highest + 1} cm, past the stump seat's highest, is refused: the record keeps {Mounded(n)} (\"{controller.LastProblem}\")");

            // This half tries the same limit through the tool. Each setting gets a few frames
            // before the next, so the controller handles them in order.
            controller.SetDecorMode(true);
            controller.SetDecorTool(DecorTool.Edit);
            yield return Frames(2);
            controller.SelectDecorForTest(at, n);
            yield return Frames(2);
            controller.StartDecorHeight();
            yield return Frames(3);
            // The record already sits at highest, so both steps of 5 would go past it.
            // DecorHeightShown must stay clamped at highest.
            controller.StepDecorHeight(5); controller.StepDecorHeight(5);
            // The interface is refreshed so the status label shows the clamped state before it is
            // read.
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);
            string status = (InterfaceElementAny(e => e.name == "decor-status") as Label)?.text;
            Check(controller.DecorHeightShown.HasValue && controller.DecorHeightShown.Value.Item2 == highest,
                $"Height's ] stops at the stump seat's highest ({controller.DecorHeightShown?.Item2} cm, highest {highest})");
            Check($"{status}".EndsWith(" - Max height reached"), $"the status line says \"Max height reached\" ({status})");
            // Cancelling, clearing the selection and going back to Select undoes the tool state.
            // The last check proves that cancelling wrote nothing to the record.
            controller.CancelDecorHeight();
            controller.SelectDecorForTest(null, 0);
            controller.SetDecorTool(DecorTool.Edit);
            yield return Frames(3);
            Check(Mounded(n) == highest, $"Esc leaves the record at its highest ({Mounded(n)})");

            // The record's lift, in whole centimetres.
            long? Mounded(long item) => (long?)(Torlavex.Net.WorldCells.Hex(controller.World, at)?["decor"]?["items"] as JArray)?
                .OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == item)?["lift"];
        }

        private IEnumerator MouseLookTest()
        {
            Torlavex.CameraControl.SiteCameraController camera = bootstrap.CameraController;
            Hud hud = bootstrap.Interface;
            yield return ResetControls();
            SiteData.Cell at = OpenArea();
            Check(at != null, "found an open area of empty plantable hexes");
            if (at == null) yield break;
            // The camera is framed 4 m above the ground of the open cell, keeping the current yaw.
            camera.Frame(SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.z) + 4f, at.z), 0.9f, 0.9f, camera.Yaw);
            yield return WaitFor(() => camera.Settled);
            Check(camera.Settled, "the camera settles after the framing");
            Rect view = camera.GetComponent<Camera>().pixelRect;
            Vector2 middle = FixedCanvas.ToWindow(view.center);
            // Drag lengths scale with the camera's pixel rect. A 1920 x 1080 view gives 240 px
            // right and 130 px down (129.6 rounded). A negative y moves down.
            Vector2 right = new Vector2(Mathf.Round(view.width * 0.125f), 0);
            Vector2 down = new Vector2(0, -Mathf.Round(view.height * 0.12f));
            Rect window = new Rect(0, 0, Screen.width, Screen.height);
            Check(window.Contains(middle) && window.Contains(middle + right + down),
                $"the drags stay on the screen ({middle} to {middle + right + down} in {Screen.width} x {Screen.height})");
            // If a panel covered the middle, the drags would reach the interface instead of the
            // view.
            Check(!hud.InterfaceAt(middle), $"the middle of the view shows the land, not a panel ({middle})");
            yield return MoveMouse(middle);
            // The scale is kept at 0.01 or more so the expected turn below never divides by zero.
            float unit = Mathf.Max(0.01f, camera.InterfaceScale());
            // Filming and the pointer overlay run only when a capture directory is set and the
            // game is not in batch mode. Every use of marks checks it for null.
            FilmFrames filmed = CaptureDirectory != null && !Application.isBatchMode
                ? new FilmFrames(this, CaptureDirectory, "mouse-look") : null;
            MouseLookMarks marks = filmed != null ? gameObject.AddComponent<MouseLookMarks>() : null;
            if (marks != null) marks.Pointer = mouse;
            filmed?.Begin();
            Step(null);
            yield return Frames(20);

            Step("Right drag: turn and tilt the view");
            float startYaw = camera.Yaw, startPitch = camera.Pitch;
            Vector3 startTarget = camera.Target;
            yield return MouseLookDrag(MouseButton.Right, middle, middle + right, 60, marks);
            float turn = MouseLookTurn(startYaw, camera.Yaw);
            // The expected turn is the pointer distance in canvas units, divided by the interface
            // scale, times 0.006 rad. At scale 1, a 240-unit drag gives 1.44 rad, and the
            // tolerance is 0.058 rad.
            float expected = (FixedCanvas.Pointer(middle + right).x - FixedCanvas.Pointer(middle).x) / unit * 0.006f;
            Check(Mathf.Abs(turn - expected) < 0.058f && Vector3.Distance(startTarget, camera.Target) < 0.05f,
                $"a right drag turns the view at the middle drag's rate and does not pan ({turn:0.000} rad, expected {expected:0.000}; moved {Vector3.Distance(startTarget, camera.Target):0.00} m)");
            // This drag starts where the first one ended, so only the pitch should change.
            yield return MouseLookDrag(MouseButton.Right, middle + right, middle + right + down, 22, marks);   // and down a little
            Check(Mathf.Abs(camera.Pitch - startPitch) > 0.05f && Vector3.Distance(startTarget, camera.Target) < 0.05f,
                $"a right drag down tilts the view and does not pan ({startPitch:0.000} → {camera.Pitch:0.000} rad; moved {Vector3.Distance(startTarget, camera.Target):0.00} m)");
            yield return MoveMouse(middle);                 // away from the drags' final position
            yield return Frames(25);
            // The baselines are reset after the settle frames. The yaw saved here is also the
            // baseline for the D check.
            startYaw = camera.Yaw; startTarget = camera.Target;
            Step("W: move forward");
            yield return Hold(Key.W, 25);
            float forward = Vector3.Distance(startTarget, camera.Target);
            Check(forward > 1.0f, $"W moves the view ({forward:0.0} m)");
            yield return Frames(10);

            startTarget = camera.Target;
            Step("D: move right");
            yield return Hold(Key.D, 20);
            // D must move the target more than 1 m while leaving the yaw unchanged.
            Check(Vector3.Distance(startTarget, camera.Target) > 1f && MouseLookTurn(startYaw, camera.Yaw) < 0.0001f,
                $"D moves the view sideways and turns nothing ({Vector3.Distance(startTarget, camera.Target):0.0} m)");
            yield return Frames(25);

            Vector2? hex = ProjectHexNear(middle, window);
            Check(hex.HasValue, $"a project hex shows near the middle of the view ({hex})");
            // Without a hex, the middle is used so the remaining steps still run and their checks
            // fail.
            Vector2 pixel = hex ?? middle;

            Step("Right click: the hex's menu");
            yield return MoveMouse(pixel);
            yield return Frames(20);
            startYaw = camera.Yaw; startPitch = camera.Pitch;
            // Pressed only changes the overlay's look while the click is filmed.
            if (marks != null) marks.Pressed = true;
            yield return Click(pixel, MouseButton.Right);
            if (marks != null) marks.Pressed = false;
            Check(hud.FieldMenuOpen, "a right click without a drag on the land opens the hex's menu");
            Check(MouseLookTurn(startYaw, camera.Yaw) < 0.0001f && Mathf.Abs(camera.Pitch - startPitch) < 0.0001f,
                "the right click does not turn the view");
            yield return Frames(60);

            Step("Esc closes it");
            yield return Press(Key.Escape);
            yield return Frames(15);
            filmed?.End();
            if (marks != null) Destroy(marks);
            Check(!hud.FieldMenuOpen, "Esc closes the hex's menu");

            startYaw = camera.Yaw;
            yield return new WaitForSecondsRealtime(0.9f);
            Mouse pointer = mouse;
            // Raw state events press the right button, move 3 px with it still held, then release.
            // The check below requires this small wobble to count as a click and not as a drag.
            InputSystem.QueueStateEvent(pointer, new MouseState { position = pixel }.WithButton(MouseButton.Right, true));
            yield return Frames(2);
            pointer = mouse;
            InputSystem.QueueStateEvent(pointer, new MouseState { position = pixel + new Vector2(3, 0) }.WithButton(MouseButton.Right, true));
            yield return Frames(2);
            pointer = mouse;
            InputSystem.QueueStateEvent(pointer, new MouseState { position = pixel + new Vector2(3, 0) });
            yield return Frames(3);
            Check(hud.FieldMenuOpen && MouseLookTurn(startYaw, camera.Yaw) < 0.0001f,
                "a right click that wobbles 3 px still opens the hex's menu and turns nothing");
            yield return Press(Key.Escape);
            yield return Frames(3);

            // Each drag gets its own yaw baseline. The middle drag must turn more than 0.1 rad,
            // and the right drag must land within 0.049 rad of it.
            startYaw = camera.Yaw;
            yield return MouseLookDrag(MouseButton.Middle, middle, middle + right, 20, null);
            float middleYaw = MouseLookTurn(startYaw, camera.Yaw);
            startYaw = camera.Yaw;
            yield return MouseLookDrag(MouseButton.Right, middle, middle + right, 20, null);
            float rightYaw = MouseLookTurn(startYaw, camera.Yaw);
            Check(middleYaw > 0.1f && Mathf.Abs(rightYaw - middleYaw) < 0.049f,
                $"a right drag turns as far as a middle drag of the same length ({rightYaw:0.000} and {middleYaw:0.000} rad, {right.x} px)");
            yield return MoveMouse(middle);

            // The filmed overlay's caption for the step now under way (none for null).
            void Step(string caption)
            {
                if (marks != null) marks.Caption = caption;
            }
        }

        private IEnumerator MoveTest()
        {
            // These devices are stored in the mouse and keyboard fields that the input helpers
            // send events through.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            if (Application.isBatchMode)
                bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            float until = Time.realtimeSinceStartup + 15f;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < until) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) { Finish(); yield break; }
            yield return SetAnimalsFrozen(true, "move tree");
            yield return Frames(30);
            SiteController controller = bootstrap.Controller;
            // The first pouch slot whose catalogue form is a tree and still has a count is chosen.
            // Its Index selects the slot for planting.
            PouchSlotView tree = ViewModelNow().Pouch.FirstOrDefault(s => s.Species != null && controller.Catalog.Get(s.Species)?.form == "tree" && s.Seeds > 0);
            SiteData.Cell cell = EmptyPlantableCells(1).FirstOrDefault();
            Check(tree != null && cell != null, "a tree species with seeds and an empty plantable hex");
            if (tree == null || cell == null) { Finish(); yield break; }

            // The view is framed 2 m above the chosen cell's ground, with yaw 0, so ScreenOf finds
            // the cell on screen.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 2f, cell.z),
                1.4f, 0.9f, 0);
            yield return Frames(10);
            // The selection is cleared first, then the plant verb is started for the slot, and the
            // cell's screen point is clicked.
            controller.Deselect();
            controller.RunVerb(Verb.Plant, tree.Index, false, false);
            yield return Frames(3);
            yield return ClickAt(ScreenOf(cell));
            string planted = null;
            // The lambda assigns planted as it polls, so the found node is kept for the checks and
            // moves that follow.
            yield return WaitFor(() => (planted = PlantIdAt(cell)) != null);
            Check(planted != null, $"a click planted {tree.Species} in {cell.index} (brush {controller.ActiveBrush})");
            if (planted == null) { Finish(); yield break; }
            // The brush is stopped before the hex is clicked again, so that click is not handled
            // by the plant brush.
            controller.StopBrush();
            yield return Frames(5);

            // The second click on the same hex sets up the first move run, labelled "after a click
            // on its hex".
            yield return ClickAt(ScreenOf(cell));
            yield return Frames(5);

            yield return MoveTreeByKeys(cell, planted, "after a click on its hex", "move-1");

            // The pointer is moved to the horizontal centre at 85% of the screen height before the
            // second run.
            yield return MoveMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.85f));
            yield return MoveTreeByKeys(cell, planted, "with the pointer elsewhere", "move-2");

            Finish();
        }
    }
}
