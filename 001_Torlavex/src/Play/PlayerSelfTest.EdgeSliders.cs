/*
 * Runs a scripted check of the touch camera's edge bands. EdgeSlidersTest adds a simulated
 * touchscreen, forces a phone or tablet layout, and waits for the site and interface to load. It
 * then rescales the UI panels, freezes animals, and performs finger drags through Drag, logging
 * each outcome through Check and saving screenshots through SaveWindow. Drag sends one touch event
 * per step and calls WatchDrag after each, so the camera's touch state is sampled through the
 * whole gesture. DragHandle uses the mouse form of Drag on panel resize handles. Panel scales and
 * the animal freeze are restored at the end of the test.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool lastDragLongPressed;

        /// <summary>
        /// One finger's press-drag-release on the touchscreen in even steps, with a frame's pause
        /// before the lift and two after it.
        /// </summary>
        private IEnumerator Drag(int id, Vector2 from, Vector2 to, int steps)
        {
            // Cleared before any event, so the flag can only reflect this drag.
            lastDragLongPressed = false;
            var camera = bootstrap.CameraController;
            // When there is no camera controller, both camera and touches are null, and they are
            // still handed to WatchDrag.
            var touches = camera?.Touches;
            yield return TouchEvent(id, from, UnityEngine.InputSystem.TouchPhase.Began);
            NoteLongPress(touches, camera);
            // Counting from 1 skips repeating the start point, and i/steps reaches 1 on the last
            // step, so the final move lands exactly on the target. With steps 14, each move covers
            // 1/14 of the way. With steps 0, no moves are sent.
            for (int i = 1; i <= steps; i++)
            {
                yield return TouchEvent(id, Vector2.Lerp(from, to, i / (float)steps), UnityEngine.InputSystem.TouchPhase.Moved);
                NoteLongPress(touches, camera);
            }
            // One frame passes so the last move is processed before the lift.
            yield return Frames(1);
            NoteLongPress(touches, camera);
            yield return TouchEvent(id, to, UnityEngine.InputSystem.TouchPhase.Ended);
            NoteLongPress(touches, camera);
            // Two frames after the lift let the release settle before the caller reads the camera.
            yield return Frames(2);
            NoteLongPress(touches, camera);
        }

        /// <summary>Drags a panel's resize handle with the mouse: out to the interface's far
        /// corner for its largest size, or most of the way in toward its anchor.</summary>
        private IEnumerator DragHandle(string name, VisualElement handle, VisualElement target, bool largest)
        {
            Rect root = bootstrap.Interface.InterfaceRoot.worldBound;
            // PointOn is used when it gives a point; otherwise the handle's centre is used.
            Vector2 press = InterfaceClick.PointOn(handle) ?? handle.worldBound.center;
            Vector2 end = ResizeAnchor(name, target.worldBound, press);
            // For the largest size, each name has its own corner, 3 units inside the root: tray
            // goes top-right, inspector bottom-left, devbar straight up from the press, and all
            // others bottom-right. Otherwise the lift sits 15% of the way from the anchor back to
            // the press. For example, anchor (100,100) and press (300,100) give (130,100).
            Vector2 lift = largest
                ? name switch
                {
                    "tray" => new Vector2(root.xMax - 3f, root.yMin + 3f),
                    "inspector" => new Vector2(root.xMin + 3f, root.yMax - 3f),
                    "devbar" => new Vector2(press.x, root.yMin + 3f),
                    _ => new Vector2(root.xMax - 3f, root.yMax - 3f),
                }
                : end + (press - end) * 0.15f;
            Debug.Log($"SelfTest: surfaces: drag {name} {(largest ? "out" : "in")} from {press} to {lift} " +
                $"(window {PanelToWindow(handle.panel, press)} to {PanelToWindow(handle.panel, lift)}, screen {Screen.width}×{Screen.height}).");
            // Panel coordinates are converted to window coordinates, because the mouse drag works
            // in window space.
            yield return Drag(PanelToWindow(handle.panel, press), PanelToWindow(handle.panel, lift), MouseButton.Left, false, null);
            // The refresh and six frames let the resized layout settle before the caller measures
            // it.
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>Drags each edge band up and down on a simulated touchscreen, and checks the
        /// eye's height and tilt after each slide.</summary>
        private IEnumerator EdgeSlidersTest()
        {
            // Only "tablet" selects the tablet layout; any other value, or none, gives phone.
            string layout = LaunchArguments.Value("-touchLayout") ?? "phone";
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            // The deadline uses real time, so a changed time scale cannot stretch or shorten the
            // wait.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Only the interface and world decide whether the test goes on; the controller is
            // waited for but not required here.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            Hud hud = bootstrap.Interface;
            SiteController site = bootstrap.Controller;
            var orbit = bootstrap.CameraController;
            // Each panel is stored with its original scale so the loop at the end can put it back.
            var panels = new List<(PanelSettings panel, float scale)> { (hud.Panel, hud.Panel.scale) };
            hud.Panel.scale = BatchDeviceScreen.PanelPixelsWide / TouchPoints(layout == "tablet");
            // The director's interface and overlay panels follow the HUD's scale for the test.
            GameDirector director = bootstrap.Director;
            // The director is optional; without it, only the HUD is rescaled.
            if (director != null)
                foreach (PanelSettings p in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                {
                    panels.Add((p, p.scale));
                    p.scale = hud.Panel.scale;
                }
            yield return SetAnimalsFrozen(true, "edge sliders");
            yield return Frames(SwayMaskLayer);
            string layoutName = InterfaceLayout.Simulated?.Name ?? layout;
            float scale = orbit.Touches.PixelsPerPoint;
            InterfaceLayout.Insets insets = InterfaceLayout.SafeInsets(scale);
            Rect left = orbit.Touches.LeftEdgeBand;
            Rect right = orbit.Touches.RightEdgeBand;
            Debug.Log($"SelfTest: edge sliders on {layoutName} ({InterfaceLayout.Current}), window {Screen.width}x{Screen.height} px, {scale:0.00} px/pt, left={left}, right={right}");
            Check(left.width > 0 && left.height > 0, $"{layoutName}: left edge band is active ({left})");
            Check(right.width > 0 && right.height > 0, $"{layoutName}: right edge band is active ({right})");
            (Vector2 stand, _, _) = Grove(site, bootstrap.Site) ?? default;
            Rig(orbit, stand, 28, 0.65f, CloseLookDown);
            yield return Frames(20);
            yield return SaveWindow($"edges-{layoutName}-01-start");

            int finger = 500;
            // The finger sits 24 points in from the safe inset, converted to pixels and clamped to
            // 4 px inside the band. For example, inset 0 at 2 px/pt gives 48, which a band from 0
            // to 80 leaves unchanged.
            float edgeX = Mathf.Clamp((insets.Left + 24) * scale, left.xMin + 4, left.xMax - 4);
            // The same rule, mirrored from the panel's right edge.
            float rightX = Mathf.Clamp(BatchDeviceScreen.PanelPixelsWide - (insets.Right + 24) * scale,
                right.xMin + 4, right.xMax - 4);
            // Starting 6 px inside yMax, the point moves in 8 px steps away from yMax while
            // interface covers it. It stops no closer than 20 px to yMin.
            float midY = right.yMax - 6;
            while (midY > right.yMin + 20 && hud.InterfaceAt(new Vector2(rightX, midY))) midY -= 8;
            // The same search from the yMin side; it stays at least 20 px short of midY.
            float topY = right.yMin + 6;
            while (topY < midY - 20 && hud.InterfaceAt(new Vector2(rightX, topY))) topY += 8;
            // The stretch between topY and midY must be at least 44 points wide to leave room for
            // the tilt drags.
            Check(midY - topY >= 44 * scale, $"{layoutName}: open stretch in right band ({(midY - topY) / scale:0.#} pt)");
            float eyeBefore = orbit.transform.position.y;
            float pitchBefore = orbit.Pitch;
            // The rise is capped at 180 points, or the band's height less 24 if that is smaller.
            float riseDrag = Mathf.Min(left.height - 24, 180 * scale);
            // Each drag takes a fresh finger id, counting up from 501.
            yield return Drag(++finger, new Vector2(edgeX, left.yMin + FootstepsWalkSeconds), new Vector2(edgeX, left.yMin + FootstepsWalkSeconds + riseDrag), 14);
            yield return Frames(10);
            float eyeAfter = orbit.transform.position.y;
            Check(eyeAfter > eyeBefore + FootstepsWalkSeconds, $"{layoutName}: left edge slide up raises eye ({eyeBefore:0.0} -> {eyeAfter:0.0} m)");
            Check(Mathf.Abs(orbit.Pitch - pitchBefore) < 0.02f, $"{layoutName}: left edge slide up keeps pitch ({pitchBefore:0.00} -> {orbit.Pitch:0.00})");
            yield return SaveWindow($"edges-{layoutName}-02-left-rise");
            // The camera is re-rigged before each slide, so every check starts from the same pose.
            Rig(orbit, stand, 28, 0.65f, CloseLookDown);
            yield return Frames(10);
            eyeBefore = orbit.transform.position.y;
            // The sink drag is capped at 110 points and runs in the opposite direction to the
            // rise.
            float drag = Mathf.Min(left.height - 24, 110 * scale);
            yield return Drag(++finger, new Vector2(edgeX, left.yMin + FootstepsWalkSeconds + drag), new Vector2(edgeX, left.yMin + FootstepsWalkSeconds), 14);
            yield return Frames(10);
            eyeAfter = orbit.transform.position.y;
            Check(eyeAfter < eyeBefore - 6, $"{layoutName}: left edge slide down lowers eye ({eyeBefore:0.0} -> {eyeAfter:0.0} m)");
            Check(Mathf.Abs(orbit.Pitch - pitchBefore) < 0.02f, $"{layoutName}: left edge slide down keeps pitch ({pitchBefore:0.00} -> {orbit.Pitch:0.00})");
            yield return SaveWindow($"edges-{layoutName}-03-left-sink");

            Rig(orbit, stand, 32, 0.7f, CloseLookDown);
            yield return Frames(10);
            pitchBefore = orbit.Pitch;
            // Both tilt drags keep 4 px inside the open stretch, so they avoid the interface found
            // by the searches above.
            yield return Drag(++finger, new Vector2(rightX, topY + 4), new Vector2(rightX, midY - 4), 14);
            yield return Frames(10);
            float pitchAfter = orbit.Pitch;
            Check(pitchAfter < pitchBefore - DecorFarMostInOneBin, $"{layoutName}: right edge slide up tilts toward horizon ({pitchBefore:0.00} -> {pitchAfter:0.00} rad)");
            yield return SaveWindow($"edges-{layoutName}-04-right-tilt-up");
            Rig(orbit, stand, 32, 0.7f, CloseLookDown);
            yield return Frames(10);
            pitchBefore = orbit.Pitch;
            yield return Drag(++finger, new Vector2(rightX, midY - 4), new Vector2(rightX, topY + 4), 14);
            yield return Frames(10);
            pitchAfter = orbit.Pitch;
            Check(pitchAfter > pitchBefore + DecorFarMostInOneBin, $"{layoutName}: right edge slide down tilts toward ground ({pitchBefore:0.00} -> {pitchAfter:0.00} rad)");
            yield return SaveWindow($"edges-{layoutName}-05-right-tilt-down");

            // From a low, near-level eye, a slide up the whole left band must still rise.
            Rig(orbit, stand, 3, 0.04f, CloseLookDown);
            yield return Frames(15);
            float descentBefore = orbit.transform.position.y;
            yield return Drag(++finger, new Vector2(edgeX, left.yMin + FootstepsWalkSeconds), new Vector2(edgeX, left.yMax - FootstepsWalkSeconds), 14);
            yield return Frames(10);
            Check(orbit.transform.position.y > descentBefore + 2, $"{layoutName}: left edge slide rises from eye level past the move stick ({descentBefore:0.0} -> {orbit.transform.position.y:0.0} m)");

            // Scales are restored even for panels added from the director; null panels are
            // skipped.
            foreach ((PanelSettings panel, float restore) in panels)
                if (panel != null) panel.scale = restore;
            // The freeze is lifted under the same label it was set with.
            yield return SetAnimalsFrozen(false, "edge sliders");
        }
    
        /// <summary>Frames the camera on a ground point of the site from a distance, pitch and heading.</summary>
        void Rig(Torlavex.CameraControl.SiteCameraController orbit, Vector2 stand, float distance, float pitch, float yaw) =>
            orbit.Frame(Torlavex.World.SiteFrame.ToUnity(stand.x, bootstrap.GroundY(stand.x, stand.y), stand.y), distance, pitch, yaw);
    }
}
