/*
 * Plays scripted touch sequences against the orbiting camera and records each outcome through
 * Check. ViewStill waits until the camera pose settles. ViewZoomFingersTest runs one long chain: a
 * two-finger hold and spread, a sideways slide, a release, a pinch at height and a pinch at the
 * floor, a two-finger drag, a single tap, a retried double tap, a twist and a two-finger tap. Each
 * step starts from the camera state the previous step left, so the order matters; the pinch at the
 * floor relies on the earlier pinch and stand having brought the eye to the zoom floor. Finger ids
 * 1 and 2, lastTouchQueuedAt and bootstrap are shared across the steps.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Touch;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;


namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Waits, for at most three seconds, until the camera is not guided
        /// and its pose has held for five frames and the calm time.
        /// </summary>
        IEnumerator ViewStill()
        {
            static (Vector3 target, float distance, float pitch, float yaw) ViewPose(SiteCameraController view) => (view.Target, view.Distance, view.Pitch, view.Yaw);
            // The same pose within a millimetre and a ten-thousandth of a radian.
            static bool SamePose((Vector3 target, float distance, float pitch, float yaw) a, (Vector3 target, float distance, float pitch, float yaw) b) =>
                (a.target - b.target).sqrMagnitude < 1e-6f && Mathf.Abs(a.distance - b.distance) < 1e-3f
                && Mathf.Abs(a.pitch - b.pitch) < 1e-4f && Mathf.Abs(Mathf.DeltaAngle(a.yaw * Mathf.Rad2Deg, b.yaw * Mathf.Rad2Deg)) < 1e-4f * Mathf.Rad2Deg;
            var camera = bootstrap.CameraController;
            var start = Time.realtimeSinceStartup;
            // stillSince restarts whenever the pose changes, so the calm time is counted from the
            // last movement, not from the start.
            var stillSince = start;
            int stillFrames = 0;
            var pose = ViewPose(camera);
            // After three seconds of real time the loop gives up and the method returns without a
            // failure, so callers learn nothing here about a camera that never settled.
            while (Time.realtimeSinceStartup - start < 3f)
            {
                yield return null;
                var now = ViewPose(camera);
                // Guiding or any pose change resets both counters and takes the new pose as the
                // reference; SamePose sets the tolerance.
                if (camera.Guiding || !SamePose(now, pose))
                {
                    stillSince = Time.realtimeSinceStartup;
                    stillFrames = 0;
                    pose = now;
                    continue;
                }

                // Both must hold: five unchanged frames in a row and at least SwayCalmLevel real
                // seconds since the last change.
                if (++stillFrames >= 5 && Time.realtimeSinceStartup - stillSince >= SwayCalmLevel)
                    yield break;
            }
        }

        // --- The field of view ----------------------------------------

        /// <summary>
        /// The spread moves the power and nothing else: the eye stays while
        /// two fingers are held.
        /// </summary>
        IEnumerator ViewZoomFingersTest(SiteCameraController orbit, Camera lens,
            Func<float, IEnumerator> stand,
            Func<Vector2> orchidOnScreen, Func<Vector2, Vector2> toWindow,
            float restFov)
        {
            TouchPhase began = TouchPhase.Began, moved = TouchPhase.Moved,
                ended = TouchPhase.Ended;

            // The eye position is captured only after stand has run, so later position checks
            // measure against the settled pose.
            yield return stand(SkyDayTurnSeconds);
            var eyeAt = lens.transform.position;
            var mid = toWindow(orchidOnScreen());
            // The two fingers sit 90 px on either side of the plant's window point, 180 px apart.
            var l = mid + new Vector2(-90f, 0f);
            var r = mid + new Vector2(90f, 0f);

            TouchEvent(1, l, began);
            TouchEvent(2, r, began);
            yield return new WaitForSecondsRealtime(BoulderNear);
            var restPower = orbit.ViewZoomPower;
            // Holding two fingers still with no movement must already push the power above 7.
            Check(restPower > 7f, $"two fingers at rest narrow the view (power {restPower:0.0})");

            // Spread the fingers: the power climbs and the eye does not move.
            for (int i = 1; i <= 12; i++)
            {
                // Each frame moves each finger 4 px outward, so after twelve frames the spacing
                // grows from 180 to 276 px, about 1.53 times, against the 1.3 times the check
                // requires.
                TouchEvent(1, l - new Vector2(4 * i, 0f), moved);
                TouchEvent(2, r + new Vector2(4 * i, 0f), moved);
                yield return null;
            }

            yield return new WaitForSecondsRealtime(0.5f);
            Check(orbit.ViewZoomPower > restPower * 1.3f,
                $"spreading raises the power during the hold ({restPower:0.0} to {orbit.ViewZoomPower:0.0})");
            // A squared distance under 1e-6 means the eye moved less than 0.001 units.
            Check((lens.transform.position - eyeAt).sqrMagnitude < 1e-6f,
                "the camera stays during the spread");

            var spreadPlant = orchidOnScreen();

            // Pinch back in: the plant follows the fingers off-center.
            for (int i = 1; i <= 12; i++)
            {
                // The spacing stays at 276 px here while both fingers slide right 3 px a frame, 36
                // px in all; the check asks the plant to follow by more than 10 px.
                TouchEvent(1, l + new Vector2(-48 + 3 * i, 0f), moved);
                TouchEvent(2, r + new Vector2(48 + 3 * i, 0f), moved);
                yield return null;
            }

            yield return new WaitForSecondsRealtime(SwayCalmLevel);
            Check(orchidOnScreen().x > spreadPlant.x + 10f,
                $"the picture follows the fingers ({spreadPlant.x:0} to {orchidOnScreen().x:0} px)");

            TouchEvent(1, l, ended);
            TouchEvent(2, r, ended);
            yield return WaitFor(() => !orbit.ViewZoomActive, 6f);
            // The field of view must land exactly on restFov, so the easing has to finish on that
            // value rather than near it.
            Check(!orbit.ViewZoomActive && lens.fieldOfView == restFov,
                "the lift eases back");
            Check((lens.transform.position - eyeAt).sqrMagnitude < 1e-6f,
                "the camera has not moved after the lift");

            // A pinch at height still closes in: the eye moves and the field
            // of view stays as it was.
            var closeIn = orbit.Distance;
            yield return TwoFingers(mid, new Vector2(OfflineStartSeconds, 0f), new Vector2(150f, 0f), 0f, 12);
            // Only the distance is judged here: it must drop below 70 percent of its value before
            // the gesture.
            Check(orbit.Distance < closeIn * 0.7f,
                $"a pinch at height moves the camera ({closeIn:0.0} to {orbit.Distance:0.0} m)");
            Check(lens.fieldOfView == restFov, "a pinch at height leaves the field of view");

            yield return stand(3f);
            // After three more seconds the distance must be within 0.1 percent of ZoomFloor.
            Check(orbit.Distance <= orbit.ZoomFloor * 1.001f, "the eye stands at the zoom floor");

            // Pinch in at the floor: the camera cannot come closer, so the
            // fingers narrow the view instead, and it eases back on release.
            eyeAt = lens.transform.position;
            // This pinch is centred on the screen, not on the plant.
            var centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            TouchEvent(1, centre + new Vector2(-60f, 0f), began);
            TouchEvent(2, centre + new Vector2(OfflineStartSeconds, 0f), began);
            yield return Frames(2);
            for (int i = 1; i <= 14; i++)
            {
                // Finger 1 moves 10 px outward a frame, from 60 to 200 px left of centre, which
                // matches where it is lifted.
                TouchEvent(1, centre + new Vector2(-60 - 10 * i, 0f), moved);
                TouchEvent(2, centre + new Vector2(RibbonPerfCount + 10 * i, 0f), moved);
                yield return null;
            }

            yield return new WaitForSecondsRealtime(CloseLookDown);
            Check(orbit.ViewZoomPower > 1.8f,
                $"the pinch at the floor narrows the view (power {orbit.ViewZoomPower:0.0})");
            Check((lens.transform.position - eyeAt).sqrMagnitude < 1e-6f,
                "the camera stays at the floor's pinch");

            TouchEvent(1, centre + new Vector2(-200f, 0f), ended);
            TouchEvent(2, centre + new Vector2(200f, 0f), ended);
            yield return WaitFor(() => !orbit.ViewZoomActive, 6f);
            Check(!orbit.ViewZoomActive && lens.fieldOfView == restFov,
                "the lift eases back from the floor's pinch");

            // A two-finger drag still walks while no hold is up.
            var walkedTo = orbit.Target;
            var left = centre + new Vector2(-90f, 0f);
            var right = centre + new Vector2(90f, 0f);
            TouchEvent(1, left, began);
            TouchEvent(2, right, began);
            yield return Frames(2);
            for (int i = 1; i <= 20; i++)
            {
                // Both fingers move right 6 px a frame with the spacing fixed at 180 px, so this
                // is a drag and not a pinch.
                TouchEvent(1, left + new Vector2(6 * i, 0f), moved);
                TouchEvent(2, right + new Vector2(6 * i, 0f), moved);
                yield return null;
            }

            TouchEvent(1, left + new Vector2(WatchSeconds, 0f), ended);
            TouchEvent(2, right + new Vector2(WatchSeconds, 0f), ended);
            yield return Frames(4);
            Check(!orbit.ViewZoomActive, "a two-finger walk at the floor does not narrow the view");
            Check((orbit.Target - walkedTo).sqrMagnitude > 1e-4f, "the two-finger walk still walks");

            // The hold time read here is written back to TwoFingerHoldSecondsForTest at the end.
            var restSeconds = orbit.Touches.TwoFingerHoldSeconds;

            // A single tap selects the hex under the plant.
            var controller = bootstrap.Controller;
            // Clearing the selection first means the count of one can only come from this tap.
            yield return DeselectAndCloseMenu();
            yield return QuickTap(mid);
            yield return Frames(4);
            Check(controller.Selection.Count == 1,
                $"after a hold, a tap selects the hex ({controller.Selection.Count} hexes)");
            yield return DeselectAndCloseMenu();

            // A double tap closes in.
            var before = orbit.ZoomGoal;
            bool closed = false;
            // At most twelve attempts are made; if all of them fail, the loop ends and the check
            // after it decides.
            for (int attempt = 0; attempt < 12 && !closed; attempt++)
            {
                var doubleTap = orbit.Touches.DoubleTapSeconds;
                yield return TouchEvent(1, mid, began);

                var first = lastTouchQueuedAt;
                // held is the span from the queued press to TouchReader.EventTime.
                var held = TouchReader.EventTime - (float)first;
                yield return TouchEvent(1, mid, ended);

                var second = lastTouchQueuedAt;
                // widest keeps the longest span seen so far, whether a hold or a press-to-release
                // span.
                var widest = Mathf.Max(held, (float)(second - first));
                bool press = held >= orbit.Touches.LongPressSeconds
                    || orbit.TouchLongPress.HasValue;

                yield return TouchEvent(2, mid, began);
                first = lastTouchQueuedAt;
                held = TouchReader.EventTime - (float)first;
                yield return TouchEvent(2, mid, ended);
                // gap runs from the first tap's release to the second tap's release.
                var gap = (float)(lastTouchQueuedAt - second);
                widest = Mathf.Max(widest, Mathf.Max(held, (float)(lastTouchQueuedAt - first)));
                press |= held >= orbit.Touches.LongPressSeconds
                    || orbit.TouchLongPress.HasValue;
                // The pair counts as a double tap only if gap is within DoubleTapSeconds, every
                // span is within TapSeconds and no long press was seen; with a double tap window
                // of 0.3 s, taps ending 0.35 s apart lead to another attempt.
                closed = gap <= doubleTap && widest <= orbit.Touches.TapSeconds && !press;

                if (closed) break;

                // One stray frame anywhere in the attempt and the window
                // closes between the taps. Say what happened and go again.
                Debug.Log($"SelfTest: the frames were long: the taps ended {gap:0.00} s apart " +
                    $"(a double tap: {doubleTap:0.00} s), the longer lasted {widest:0.00} s, " +
                    "so they go again.");
                // The hold menu is closed before retrying so the next attempt starts with no menu
                // shown.
                if (bootstrap.Interface != null && bootstrap.Interface.HoldMenuShown)
                {
                    bootstrap.Interface.CloseHoldMenuForTest();
                    yield return Frames(2);
                }

                // Waiting past the double tap window keeps the failed taps from pairing with the
                // next attempt's first tap.
                yield return new WaitForSecondsRealtime(doubleTap + 0.1f);
            }

            yield return WaitFor(() => orbit.Landing || orbit.ZoomGoal < before * 0.9f, 4f);
            Check(orbit.Landing || orbit.ZoomGoal < before * 0.9f,
                $"after a hold, a double tap closes in (goal {before:0.0} to {orbit.ZoomGoal:0.0} m, landing {orbit.Landing})");

            yield return WaitFor(() => !orbit.Landing, 10f);
            yield return DeselectAndCloseMenu();

            var preYaw = orbit.Yaw;
            yield return TwoFingers(mid, new Vector2(70, 0), new Vector2(70, 0), Mathf.PI * 0.25f, 10);
            // DeltaAngle handles the wrap: a yaw of 10 degrees before the twist must end within 8
            // degrees of −35.
            Check(Mathf.Abs(Mathf.DeltaAngle((preYaw - Mathf.PI * 0.25f) * Mathf.Rad2Deg, orbit.Yaw * Mathf.Rad2Deg)) < 8f,
                $"after a hold, a twist of 45° turns the camera by −45° ({preYaw * Mathf.Rad2Deg:0}° to {orbit.Yaw * Mathf.Rad2Deg:0}°)");
            yield return DeselectAndCloseMenu();

            // A two-finger tap zooms out one tap's worth.
            var goal = orbit.ZoomGoal;
            yield return TwoFingerTap(l, r);
            yield return WaitFor(() => orbit.ZoomGoal > goal * 1.8f, 4f);
            // A value between 1.8 and 2.2 times the old goal counts as one zoom-out step, roughly
            // a doubling.
            Check(orbit.ZoomGoal > goal * 1.8f && orbit.ZoomGoal < goal * 2.2f,
                $"after a hold, a two-finger tap zooms out one step (goal {goal:0.0} to {orbit.ZoomGoal:0.0} m)");

            // Restores the hold time read earlier and clears the selection, so the camera settings
            // this test touched are left as they were found.
            orbit.TwoFingerHoldSecondsForTest = restSeconds;
            controller.Deselect();
        }

        /// <summary>Clears the selection and shuts a hold menu left open.</summary>
        IEnumerator DeselectAndCloseMenu()
        {
            bootstrap.Controller.Deselect();
            if (bootstrap.Interface.HoldMenuShown) bootstrap.Interface.PhoneCaptureReset();
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);
        }
    }
}
