/*
 * Runs one device's pass of the Photo Mode camera self-test inside the larger PlayerSelfTest
 * coroutine. It sends real keyboard, mouse or touch input through the Input System and also calls
 * the controller's test hooks directly. Each result goes through Check with a message that carries
 * the measured numbers. A watcher coroutine runs through the whole flight and is stopped before
 * its lowest heights are judged. The keyboard-only steps (Space, Z, X, W) run before and after the
 * shared tilt, zoom and level-look steps.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator PhotoCameraDown(CameraControl.SiteCameraController orbit, Hud hud, string scratch, string device, bool touch,
            Action<string> step, Func<float, IEnumerator> film)
        {
            Check(orbit.PhotoCamera, device + ": the photo camera drives the view in Photo Mode");
            // Every later step reads or moves the photo camera, so without it the pass ends after
            // the failed check.
            if (!orbit.PhotoCamera) { yield break; }

            // The camera may not go under the drawn ground or its floor, however it is flown.
            float lowest = float.PositiveInfinity, underFloor = float.PositiveInfinity;
            bool watching = true;
            Coroutine check = StartCoroutine(HoldAboveTheGround());
            // Notes each frame how far the camera stands over the drawn ground and its floor.
            IEnumerator HoldAboveTheGround()
            {
                while (watching)
                {
                    var eye = orbit.transform.position;
                    lowest = Mathf.Min(lowest, orbit.HeightAboveGround);
                    underFloor = Mathf.Min(underFloor, eye.y - orbit.PhotoFloorAt(eye));
                    yield return null;
                }
            }

            // This one screen point anchors every drag, pinch and scroll below, so all gestures
            // act on the same spot.
            var middle = PhotoMiddle(touch);

            if (!touch)
            {
                // Space drops the camera toward the ground; Z lowers it and X raises it.
                step("space");
                float before = orbit.HeightAboveGround;
                yield return Press(Key.Space);
                yield return Settle(1f);
                // Counts files recursively so a photo saved into any subfolder fails the check; a
                // missing folder counts as zero files.
                int files = Directory.Exists(scratch)
                    ? Directory.GetFiles(scratch, "*", SearchOption.AllDirectories).Length : 0;
                Check(hud.LastPhotoSave == null && files == 0,
                    device + ": Space takes no photo (" + files + " file(s), save " + (hud.LastPhotoSave?.Outcome.ToString() ?? "none") + ")");
                float afterSpace = orbit.HeightAboveGround;
                // A camera already at or below 1.8 m has little room to drop, so it passes without
                // moving.
                Check(afterSpace < before - SwayCalmLevel || before <= 1.8f,
                    device + ": Space flies down when elevated (" + before.ToString("0.00")
                    + " -> " + afterSpace.ToString("0.00") + " m above the ground)");

                step("z-lower");
                float aboveZ = orbit.HeightAboveGround;
                // The queued state keeps Z held until the empty KeyboardState releases every key;
                // the three frames let the release register before the height is read.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
                yield return Settle(0.7f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(3);
                float loweredZ = orbit.HeightAboveGround;
                // The 0.35 m escape covers a camera already near the ground: from 0.40 m it cannot
                // fall another 0.15 m, but ending at 0.30 m still passes.
                Check(loweredZ < aboveZ - 0.15f || loweredZ < 0.35f,
                    device + ": Z held lowers the camera (" + aboveZ.ToString("0.00") + " -> " + loweredZ.ToString("0.00") + " m)");

                step("x-rise");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.X));
                yield return Settle(0.7f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(3);
                Check(orbit.HeightAboveGround > loweredZ + 0.15f,
                    device + ": X held raises the camera (" + loweredZ.ToString("0.00") + " -> "
                    + orbit.HeightAboveGround.ToString("0.00") + " m)");
            }

            // Straight up the camera stops at the sphere around where Photo Mode was entered, and it pitches up to 85 degrees.
            var startPose = orbit.PhotoPoseForTest;
            orbit.PhotoMoveForTest(Vector3.up * OfflineStartSeconds);
            // Distance is measured from the eye where Photo Mode was entered, and the sphere
            // radius is 25 m. The window from 24.5 m to 25.05 m demands that the camera reach the
            // edge and allows a small overshoot.
            float upDistance = Vector3.Distance(orbit.PhotoPoseForTest.Item1, orbit.PhotoEntryEyeForTest);
            Check(upDistance <= 25.05f && upDistance >= 24.5f,
                device + ": camera stays within the 25 m sphere straight up (" + upDistance.ToString("0.00") + " m)");
            // Moving by the difference between the start and current positions returns the camera
            // to where it began, so later steps start from the same place.
            orbit.PhotoMoveForTest(startPose.Item1 - orbit.PhotoPoseForTest.Item1);
            orbit.PhotoPitchForTest(-Mathf.PI * 0.5f);
            // Pitch is in radians with positive meaning below level, so the request to look
            // straight up is held at the limit. For example, -1.4835 rad negated and converted
            // gives 85.0°.
            float pitchUp = -orbit.PhotoPoseForTest.Item3 * Mathf.Rad2Deg;
            Check(Mathf.Abs(pitchUp - 85f) < 0.2f,
                device + ": camera pitches up to 85° for stars and moon (" + pitchUp.ToString("0.#") + "°)");
            orbit.PhotoPitchForTest(startPose.Item3);

            step("look-down");
            float levelPitch = orbit.PhotoPoseForTest.Item3;
            for (int i = 0; i < 3; i++)
            {
                // Touch drags one finger 180 pixels and the mouse drags 110 pixels with the right
                // button. The two sweeps go in opposite screen directions, and each is expected to
                // tilt the view down.
                if (touch) yield return Drag(1, middle - new Vector2(0f, 90f), middle + new Vector2(0f, 90f), 12);
                else yield return Drag(middle + new Vector2(0f, 55f), middle - new Vector2(0f, 55f), MouseButton.Right, false, null);
                // Once the pitch passes 1 rad (about 57°) the tilt has clearly worked, so the
                // remaining drags are skipped.
                if (orbit.PhotoPoseForTest.Item3 > 1f) break;
            }
            float downPitch = orbit.PhotoPoseForTest.Item3;
            Debug.Log("SelfTest: " + device + ": the view tilted from " + (levelPitch * Mathf.Rad2Deg).ToString("0")
                + " to " + (downPitch * Mathf.Rad2Deg).ToString("0") + " degrees below level");
            Check(downPitch > WallStartMeters,
                device + ": a " + (touch ? "one-finger" : "right") + " drag points the view down ("
                + (downPitch * Mathf.Rad2Deg).ToString("0") + " degrees below level)");

            step("zoom-in");
            float beforeZoom = orbit.HeightAboveGround;
            if (touch)
            {
                // Each spread moves the fingers from 35 to 110 pixels apart, which zooms in. The
                // loop stops early once the camera is no higher than SwayCalmLevel.
                for (int i = 0; i < 9 && orbit.HeightAboveGround > SwayCalmLevel; i++)
                    yield return TwoFingers(middle, new Vector2(35f, 0f), new Vector2(110f, 0f), 0f, HudJobsStopAsksAbove);
            }
            else
            {
                yield return MoveMouse(middle);
                // Ninety one-notch scrolls, each filmed for 1/30 s, give about three seconds of
                // steady zoom at the middle point.
                for (int i = 0; i < 90; i++)
                {
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = middle, scroll = new Vector2(0f, 1f) });
                    yield return film(1f / 30f);
                }
            }
            // Lets the zoom finish before the height is read.
            yield return film(WallStartMeters);

            float zoomed = orbit.HeightAboveGround;
            float nearPlane = orbit.GetComponent<Camera>().nearClipPlane;
            Debug.Log(string.Format("SelfTest: {0}: zoomed in from {1:0.00} m to {2:0.00} m above the ground; lowest {3:0.000} m above the drawn ground, {4:0.000} m above the floor; near plane {5:0.000} m",
                device, beforeZoom, zoomed, lowest, underFloor, nearPlane));
            Check(zoomed <= 0.35f,
                device + ": zooming in toward the ground brings the camera to a small plant's eye (" + beforeZoom.ToString("0.00")
                + " -> " + zoomed.ToString("0.00") + " m)");
            Check(nearPlane * ClickRiseRatio < 0.1f,
                device + ": the near plane (" + nearPlane.ToString("0.000") + " m) stays inside the floor's clearance");

            step("look-level");
            // The loop stops once the pitch is within 0.04 rad (about 2.3°) of level, or after
            // PhotoGridHigh drags.
            for (int i = 0; i < PhotoGridHigh && orbit.PhotoPoseForTest.Item3 > 0.04f; i++)
            {
                if (touch) yield return Drag(1, middle + new Vector2(0f, SwayPopLimit), middle - new Vector2(0f, SwayPopLimit), HudJobsStopAsksAbove);
                else yield return Drag(middle - new Vector2(0f, OfflineStartSeconds), middle + new Vector2(0f, OfflineStartSeconds), MouseButton.Right, false, null);
                yield return film(0.2f);
            }
            Check(orbit.PhotoPoseForTest.Item3 < SwayCalmLevel && orbit.HeightAboveGround <= 0.35f,
                device + ": at a small plant's eye the view looks up to nearly level ("
                + (orbit.PhotoPoseForTest.Item3 * Mathf.Rad2Deg).ToString("0") + " degrees below level, "
                + orbit.HeightAboveGround.ToString("0.00") + " m up)");

            // Holding W walks forward and a low camera stays low.
            if (!touch)
            {
                step("walk-low");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                // W is held for ClickRiseRatio seconds, then released in the same way as Z and X
                // above.
                yield return Settle(ClickRiseRatio);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(3);
                Check(orbit.HeightAboveGround <= 0.5f, device + ": W keeps a low camera low (" + orbit.HeightAboveGround.ToString("0.00") + " m above the ground)");
            }

            // The watcher is stopped before lowest and underFloor are read, so the values cannot
            // change between the two checks.
            watching = false;
            StopCoroutine(check);
            Check(lowest > 0.02f, device + ": the camera never went under the drawn ground (lowest " + lowest.ToString("0.000") + " m above it)");
            Check(underFloor > -0.02f, device + ": the camera never went under its floor (lowest " + underFloor.ToString("0.000") + " m above it)");
        }
    }
}
