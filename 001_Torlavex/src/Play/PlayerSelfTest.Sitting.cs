/*
 * Drives the player through the resting feature by simulated input and reports each expectation
 * through Check. SitAt runs the full round at one seat: reach, sitting down, the seated view, key
 * blocking, look drags, birds, and standing by a held W and then by T or the Stand button.
 * SitDuringViewZoom, SitBriefly and RestFilm are shorter or paced variants of that round.
 * CheckSeated, RestSeatViews, BirdsCross, DragLook and RestShot are the helpers they call. Input
 * is queued as Input System state events on the shared keyboard, mouse and touchscreen fields,
 * with frames yielded so the game reads it, and restTouch picks the touch or desktop path
 * throughout. Each sequence ends with the player walking again, so sequences can run one after
 * another.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// <summary>The player: to a seat and back, sitting down and standing up.</summary>
        private IEnumerator SitAt(Seat seat, string name, float near = 1.2f)
        {
            // The rest controller is cast to RestSit so its ForTest members can be read; another
            // implementation would throw InvalidCastException here.
            var hud = this.bootstrap.Interface;
            var rest = (RestSit)hud.Rest;
            var camera = this.bootstrap.CameraController;
            var view = camera.GetComponent<Camera>();
            // A seat with no yaw counts as facing 0, so the approach heading is then 180.
            float yaw = seat.Yaw.GetValueOrDefault();

            // Well out of reach: the prompt does not show.
            float back = yaw + 180f;
            // The approach heading is the seat's yaw turned half round; a seat at yaw 90 is
            // approached on heading 270.
            yield return this.WalkTo(seat, back, 16.5f);
            // Passes when another seat is the near one, or when none is near and the chip is
            // hidden; it fails only if this seat is near, or nothing is near yet the chip still
            // shows.
            this.Check(!ReferenceEquals(rest.Near, seat) && (!ReferenceEquals(rest.Near, null) || !hud.RestChipShownForTest),
                "no Sit Down well outside the seat's reach (" + name + ": near " + (rest.Near?.Id ?? "none") + ")");
            // The check after the two-second wait reports whether this seat became the near one at
            // the given distance, 1.2 m by default.
            yield return this.WalkTo(seat, back, near);
            yield return WaitFor(() => ReferenceEquals(rest.Near, seat), 2f);
            this.Check(ReferenceEquals(rest.Near, seat),
                $"the seat is in reach {near:0.0} m away ({name}: near {rest.Near?.Id ?? "none"}, " +
                $"eye weight {camera.EyeWeight:0.00})");
            // Five frames give the chip time to appear before its text is read.
            yield return Frames(5);
            // The label carries the key hint only on the desktop path.
            this.Check(hud.RestChipShownForTest
                       && hud.RestButtonForTest.text == (restTouch ? "Sit Down" : "Sit Down (T)"),
                "Sit Down shows beside the seat (" + name + ": \""
                + hud.RestButtonForTest.text + "\")");
            yield return this.RestShot($"rest-{name}-beside");

            // The player sits.
            var standing = view.transform.position;
            // The standing camera position and field of view are kept so the seated and stood-up
            // states can be compared with them.
            float fov = view.fieldOfView;
            yield return this.PressSit(hud);
            this.Check(rest.Active && ReferenceEquals(rest.Sitting, seat),
                $"Sit Down starts a seat ({name}: state {rest.State})");
            // The settle time is read only after the wait, when the move has ended; 1.52 s passes,
            // while 1.85 s or 1.40 s fails.
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
            float rise = rest.SettleSecondsForTest;
            this.Check(rest.State == RestPhase.Seated,
                $"the move ends seated ({name}: {rise:0.00} s, state {rest.State})");
            this.Check(rise >= 1.49f && rise < 1.8f,
                $"the move to the seat takes about 1.5 s ({name}: {rise:0.00} s)");
            yield return Frames(3);
            // Seats without a yaw of their own are checked against the yaw the controller chose.
            this.CheckSeated(seat, seat.Yaw ?? rest.SeatYaw, name);
            this.Check(Mathf.Abs(view.fieldOfView - fov) < 0.1f,
                $"the field of view stays the player's ({name}: {view.fieldOfView:0.0}°)");
            // A disabled camera controller component means the orbit camera is paused.
            this.Check(!camera.enabled, "the orbit camera is paused while seated (" + name + ")");
            // The hidden panel count must be above zero while the chip stays visible to carry the
            // stand control.
            this.Check(hud.HiddenForRestForTest > 0 && hud.RestChipShownForTest,
                $"the interface hides and the stand control stays ({name}: {hud.HiddenForRestForTest} panels)");
            if (restTouch)
            {
                this.Check(hud.RestButtonForTest.text == "Stand" && !hud.RestHintShownForTest,
                    "touch keeps a small Stand button (" + name + ": \""
                    + hud.RestButtonForTest.text + "\")");
            }
            else
            {
                this.Check(hud.RestHintShownForTest, "the desktop shows only Press T to stand (" + name + ")");
            }
            yield return this.RestShot($"rest-{name}-seated");

            // Costs nothing in batch runs or without a capture directory, because RestSeatViews
            // returns at once there.
            yield return this.RestSeatViews(rest, name);
            this.Check(this.bootstrap.Controller.ShortcutContextNow == ShortcutContext.Seated,
                $"the keys wait while seated ({name}: {this.bootstrap.Controller.ShortcutContextNow})");

            // The keys wait while seated: O does nothing.
            if (!restTouch)
            {
                // Runs only on the desktop path, since the touch path has no keyboard shortcuts to
                // block.
                yield return this.Press(Key.O);
                yield return Frames(3);
                this.Check(!this.bootstrap.Controller.DecorMode, "O does nothing while seated (" + name + ")");
                this.Check(!hud.DecorateDrawnForTest, "Decorate hides with the rest of the interface (" + name + ")");
            }
            yield return this.MeasureLook(rest, name);

            // Turning the look: a held left or middle button, or one or two fingers on touch.
            yield return this.DragLook(new Vector2(-300f, 0f), MouseButton.Left);
            yield return Frames(20);
            var turned = rest.LookGoalForTest;
            this.Check(turned.x != 0f && rest.State == RestPhase.Seated,
                $"a {(restTouch ? "one-finger" : "left-button")} drag turns the view ({name}: goal {turned})");
            // The second check needs the goal to move more than 1 degree from the first drag's
            // goal, so a middle drag that did nothing fails even though the goal is already
            // non-zero.
            yield return this.DragLook(new Vector2(300f, 0f), MouseButton.Middle);
            yield return Frames(20);
            this.Check(Mathf.Abs(rest.LookGoalForTest.x - turned.x) > 1f,
                $"a {(restTouch ? "two-finger" : "middle-button")} drag turns it too ({name}: goal {rest.LookGoalForTest})");

            // A long drag: the turn is free, the tilt stops short of straight up or down.
            rest.SetLookForTest(Vector2.zero);
            // The drag is big enough to turn past 90 degrees and to push the tilt into its limit;
            // the 83.01 bound leaves room for rounding at 83.
            yield return this.DragLook(new Vector2(-3000f, 6000f), MouseButton.Middle);
            yield return Frames(40);
            var goal = rest.LookGoalForTest;
            this.Check(Mathf.Abs(goal.x) > 90f, $"the look turns freely ({name}: goal {goal.x:0.0})");
            this.Check(Mathf.Abs(goal.y) <= 83.01f,
                $"the tilt stops short of straight up or down ({name}: goal {goal.y:0.0})");
            // Any hex selected during the drags means the look input also reached world selection.
            this.Check(this.bootstrap.Controller.Selection.Count == 0,
                $"the drags selected no hexes ({name}: {this.bootstrap.Controller.Selection.Count})");
            yield return this.RestShot($"rest-{name}-looking");
            // The look is reset so the bird check sees the seat's own forward view.
            rest.SetLookForTest(Vector2.zero);
            if (rest.HasBirdsForTest)
            {
                yield return this.BirdsCross(rest, name);
            }
            else
            {
                // Without birds the seat passes only when there is no living layer, or its bird
                // activity is below 0.7.
                this.Check(this.bootstrap.Living == null || this.bootstrap.Living.BirdActivity < 0.7f,
                    $"no bird pass only at night ({name}: activity {this.bootstrap.Living?.BirdActivity:0.00})");
            }

            // A tap on W does not stand the player up.
            yield return this.Press(Key.W);
            yield return Frames(5);
            this.Check(rest.State == RestPhase.Seated,
                $"a tap on W does not stand the player up ({name}: state {rest.State})");

            // Held, it does.
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState(Key.W));
            yield return WaitFor(() => rest.State == RestPhase.Standing, 1.5f);
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState());
            this.Check(rest.State == RestPhase.Standing,
                $"W held stands up ({name}: state {rest.State})");
            // The first item of BirdsForTest is the count of birds flying.
            this.Check(rest.BirdsForTest.Item1 == 0, "the birds go when the player stands (" + name + ")");

            // The player stands and walks again.
            yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
            this.Check(rest.State == RestPhase.Walking && camera.enabled,
                $"back to walking ({name}: state {rest.State}, orbit on {camera.enabled})");
            // Standing must bring the camera back within 0.6 m of where it was before sitting.
            this.Check(Vector3.Distance(view.transform.position, standing) < 0.6f,
                $"the camera is back where the player stood ({name}: {Vector3.Distance(view.transform.position, standing):0.00} m)");
            this.Check(hud.HiddenForRestForTest == 0, "the interface shows again (" + name + ")");
            // The nature sound gain must be back within 0.01 of 1.
            this.Check(Mathf.Abs(Ambience.RestGain - 1f) < 0.01f,
                $"the nature sound is back to its level ({name}: {Ambience.RestGain:0.00})");
            yield return Frames(10);

            // T sits and stands on the desktop; the Stand button stands on touch.
            if (!restTouch)
            {
                yield return this.Press(Key.T);
                // Active is checked right after the press, while the move is still under way,
                // before the wait for Seated.
                this.Check(rest.Active, $"T sits ({name}: state {rest.State})");
                yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
                yield return this.Press(Key.T);
                yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
                this.Check(rest.State == RestPhase.Walking, $"T stands up again ({name}: state {rest.State})");
            }
            else
            {
                yield return this.PressSit(hud);
                yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
                // On touch the same chip is tapped, now labelled Stand.
                yield return this.TapInterface(hud.RestButtonForTest, "Stand", true, true);
                yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
                this.Check(rest.State == RestPhase.Walking, $"the Stand button stands up ({name}: state {rest.State})");
            }
        }

        /// <summary>
        /// Sitting down while the view zoom is held ends the zoom, and standing again brings back the
        /// resting field of view.
        /// </summary>
        private IEnumerator SitDuringViewZoom(Seat seat, float heading)
        {
            var rest = (RestSit)bootstrap.Interface.Rest;
            var orbit = bootstrap.CameraController;
            var view = orbit.GetComponent<Camera>();

            yield return this.WalkTo(seat, heading, 1.2f);
            // Seats are matched by eye point rather than reference, so a different Seat object at
            // the same point counts.
            yield return WaitFor(() => rest.Near != null && rest.Near.Eye == seat.Eye, 2f);
            this.Check(rest.Near != null && rest.Near.Eye == seat.Eye,
                $"the seat is in reach for the view zoom case (near {rest.Near?.Id ?? "none"})");
            // Ends early when nothing is near; the check above has already reported it.
            if (rest.Near == null)
            {
                yield break;
            }

            float restFov = view.fieldOfView;
            // V is queued without a release, so it stays held until a later state event drops it.
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState(Key.V));
            yield return WaitFor(() => orbit.ViewZoomPower > 3f, 2f);
            float zoomed = view.fieldOfView;
            // The zoomed view must be under half the rest view: from 60 degrees, under 30.
            this.Check(orbit.ViewZoomActive && zoomed < restFov * 0.5f,
                $"V narrows the view beside the seat ({restFov:0.00}° to {zoomed:0.00}°)");

            // T goes down while V still holds.
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState(Key.V, Key.T));
            yield return Frames(2);
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState(Key.V));
            // Any state other than Walking means the sit has begun, and the zoom must already be
            // off at that point.
            yield return WaitFor(() => rest.State != RestPhase.Walking, 2f);
            this.Check(rest.State != RestPhase.Walking,
                $"T sits down during a view zoom (state {rest.State})");
            this.Check(!orbit.ViewZoomActive,
                $"the sit ends the view zoom (power {orbit.ViewZoomPower:0.00})");
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
            this.Check(rest.State == RestPhase.Seated,
                $"the sit that began in a view zoom arrives (state {rest.State})");

            // Seated with V still down: no zoom, and the shaders stay at 1.
            yield return Frames(5);
            // ViewZoom.Now must be back at 1 even though V is still held.
            this.Check(!orbit.ViewZoomActive && Mathf.Approximately(ViewZoom.Now, 1f),
                $"a seated player has no view zoom with V still down (power {orbit.ViewZoomPower:0.00}, " +
                $"shaders {ViewZoom.Now:0.00})");
            // All keys are released before Escape, so standing does not happen with V down.
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState());
            yield return Frames(2);
            yield return this.Press(Key.Escape);
            yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
            this.Check(rest.State == RestPhase.Walking,
                $"the player stands after the sit that began in a view zoom (state {rest.State})");
            yield return Frames(5);
            // Standing must restore the rest field of view to within 0.01 degrees.
            this.Check(Mathf.Abs(view.fieldOfView - restFov) < 0.01f && !orbit.ViewZoomActive,
                $"the stand comes back to the rest field of view ({view.fieldOfView:0.00}°, {restFov:0.00}° before)");
        }

        /// <summary>A seat sits and comes off the same way: walk up, sit, check the seated view, stand.</summary>
        private IEnumerator SitBriefly(Seat seat, float heading, string name,
            float? expectYaw)
        {
            var hud = this.bootstrap.Interface;
            var rest = (RestSit)hud.Rest;
            yield return this.WalkTo(seat, heading, 1.2f);
            // Accepts this seat by reference or any seat at the same eye point.
            yield return WaitFor(() => ReferenceEquals(rest.Near, seat)
                                            || rest.Near != null && rest.Near.Eye == seat.Eye,
                2f);
            this.Check(rest.Near != null && rest.Near.Eye == seat.Eye,
                $"the {name} is in reach (near {rest.Near?.Id ?? "none"})");
            if (rest.Near == null)
            {
                yield break;
            }
            if (restTouch)
            {
                yield return this.PressSit(hud);
            }
            else
            {
                yield return this.Press(Key.T);
            }
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
            this.Check(rest.State == RestPhase.Seated, $"the player sits on the {name} (state {rest.State})");
            yield return Frames(3);
            // The yaw check uses the seat actually sat on, and expectYaw when given, otherwise the
            // controller's chosen yaw.
            this.CheckSeated(rest.Sitting, expectYaw ?? rest.SeatYaw, name);

            // Spaces become hyphens and apostrophes are removed in shot names: "king's bench"
            // becomes "kings-bench".
            yield return this.RestShot("rest-" + name.Replace(' ', '-').Replace("'", "") + "-seated");
            yield return this.RestSeatViews(rest, name.Replace(' ', '-').Replace("'", ""));
            if (restTouch)
            {
                yield return this.TapInterface(hud.RestButtonForTest, "Stand", true, true);
            }
            else
            {
                // Here the desktop stands with Escape, where SitAt uses a held W and T.
                yield return this.Press(Key.Escape);
            }
            yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
            this.Check(rest.State == RestPhase.Walking,
                $"the player stands from the {name} (state {rest.State})");
            yield return Frames(5);
        }

        /// <summary>
        /// The seated eye is the seat's own point, faces the given heading, looks a little below the
        /// horizon, and sits a seated person's height over the drawn ground.
        /// </summary>
        private void CheckSeated(Seat seat, float yaw, string label)
        {
            var camera = this.bootstrap.CameraController.GetComponent<Camera>();
            // The eye must be within 5 cm of the seat's point; with no seat the message shows -1.
            this.Check(seat != null && Vector3.Distance(camera.transform.position, seat.Eye) < 0.05f,
                $"the eye is at the seat ({label}: {(seat == null ? -1f : Vector3.Distance(camera.transform.position, seat.Eye)):0.000} m)");
            var forward = camera.transform.forward;
            // DeltaAngle handles the wrap at 360: a heading of 359.5 against a yaw of 0.2 is 0.7
            // degrees off and passes.
            this.Check(Mathf.Abs(Mathf.DeltaAngle(Seat.Heading(forward), yaw)) < 1f,
                $"the view faces {yaw:0} ({label}: {Seat.Heading(forward):0.0})");
            // Pitch comes from the forward vector's height; it must lie between -4 and -2 degrees.
            float pitch = Mathf.Asin(forward.y) * Mathf.Rad2Deg;
            this.Check(Mathf.Abs(pitch - -3f) < 1f,
                $"the view looks a little down ({label}: {pitch:0.0}°)");
            (float xEast, float yNorth) = SiteFrame.FromUnity(seat?.Eye ?? default);
            float above = (seat?.Eye.y ?? 0f) - this.bootstrap.GroundY(xEast, yNorth);
            Debug.Log($"SelfTest: seated on {label}: the eye {above:0.00} m over the drawn ground.");
            // The eye must sit more than WallStartMeters and less than 2.2 m above the drawn
            // ground.
            this.Check(above > WallStartMeters && above < 2.2f,
                $"the eye is a seated person's height over the ground or floor ({label}: {above:0.00} m)");
        }

        /// <summary>
        /// One readable pass of the seat for the film: walk up, sit, three eased look directions, and
        /// stand. The pauses are wall-clock, as the recording is.
        /// </summary>
        private IEnumerator RestFilm(Seat seat)
        {
            var hud = this.bootstrap.Interface;
            var rest = (RestSit)hud.Rest;
            float heading = seat.Yaw.GetValueOrDefault() + 180f;
            // The film starts from 7 m out on the same approach heading that SitAt uses.
            yield return this.WalkTo(seat, heading, 7f);
            // Six wall-clock seconds let the scene settle before recording begins.
            float settle = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < settle)
            {
                yield return null;
            }
            // Touch runs get a separate film name.
            var film = new FilmFrames(this, CaptureDirectory, "rest-film" + (restTouch ? "-touch" : ""));

            // The walk in, eased over three seconds.
            film.Begin();
            float walkStart = Time.realtimeSinceStartup;
            // The weight is recomputed from real time each pass, and smoothstep eases the distance
            // from 7 m to 1.2 m; at 1.5 s the weight is 0.5 and the distance is 4.1 m.
            for (float weight = 0f; weight < 1f;
                 weight = (Time.realtimeSinceStartup - walkStart) / 3f)
            {
                yield return this.WalkTo(seat, heading,
                                         Mathf.Lerp(7f, 1.2f, weight * weight * (3f - 2f * weight)),
                                         1);
            }

            // The loop exits before the weight reaches 1, so a last walk puts the player exactly
            // at 1.2 m.
            yield return this.WalkTo(seat, heading, 1.2f);
            float pause = Time.realtimeSinceStartup + 2.5f;
            while (Time.realtimeSinceStartup < pause)
            {
                yield return null;
            }
            yield return this.PressSit(hud);
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
            pause = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < pause)
            {
                yield return null;
            }

            // Three looks, each eased over two seconds.
            foreach (float yawTo in new[] { -60f, 45f, 0f })
            {
                // Each look eases from wherever the previous one left off.
                float from = rest.Look.x;
                float start = Time.realtimeSinceStartup;
                for (float weight = 0f; weight < 1f;
                     weight = (Time.realtimeSinceStartup - start) / 2f)
                {
                    // Yaw is eased by the same smoothstep over two seconds, with the tilt held at
                    // 0.
                    rest.SetLookForTest(new Vector2(
                        Mathf.Lerp(from, yawTo, weight * weight * (3f - 2f * weight)), 0f));
                    yield return null;
                }

                // The look snaps to the exact target, because the loop's last step ran with a
                // weight below 1.
                rest.SetLookForTest(new Vector2(yawTo, 0f));
            }

            // Stop and get up.
            pause = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < pause)
            {
                yield return null;
            }
            // Standing by a held W, as in SitAt, with the release queued right after the wait.
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState(Key.W));
            yield return WaitFor(() => rest.State == RestPhase.Standing, 1.5f);
            InputSystem.QueueStateEvent(this.keyboard, new KeyboardState());
            yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);

            // One second standing closes the film before it ends.
            pause = Time.realtimeSinceStartup + 1f;
            while (Time.realtimeSinceStartup < pause)
            {
                yield return null;
            }
            film.End();
            this.Check(rest.State == RestPhase.Walking, "the filmed seat ends standing");
        }

        /// <summary>
        /// Shots looking down and behind from the seat, taken only in an interactive run with a
        /// capture directory.
        /// </summary>
        private IEnumerator RestSeatViews(RestSit rest, string name)
        {
            // Skipped in batch mode or without a capture directory.
            if (Application.isBatchMode || CaptureDirectory == null)
            {
                yield break;
            }

            // Looks 70 degrees down, waiting 60 frames between setting the look and taking each
            // shot.
            rest.SetLookForTest(new Vector2(0f, -70f));
            yield return Frames(60);
            yield return this.RestShot($"rest-{name}-down");
            rest.SetLookForTest(new Vector2(180f, -20f));
            yield return Frames(60);
            yield return this.RestShot($"rest-{name}-behind");
            // The look is reset to forward so callers carry on from the seat's own view.
            rest.SetLookForTest(Vector2.zero);
            yield return Frames(60);
        }

        /// <summary>
        /// The birds in the seat's own view: skipped ahead to the pass, a bird crosses the middle of
        /// the picture.
        /// </summary>
        private IEnumerator BirdsCross(RestSit rest, string name)
        {
            // Skips bird time by 3.5 s minus the time already seated; after 1 s seated it skips
            // 2.5 s.
            rest.SkipBirdsForTest(3.5f - rest.SeatedSeconds);
            Vector3? last = null;
            bool crossed = false;
            // The predicate keeps the previous screen position in last, so it can see a crossing
            // between two samples.
            yield return WaitFor(() =>
            {
                var place = rest.BirdOnScreenForTest;
                if (BirdAtCentre(place))
                {
                    return true;
                }

                // A crossing needs both samples in front of the camera, both within the 0.1 to 0.9
                // height band, x on opposite sides of 0.5 and a jump under 1.5; 0.46 then 0.53
                // counts.
                if (place is Vector3 now && last is Vector3 was
                    && now.z > 0f && was.z > 0f && now.y > 0.1f && now.y < 0.9f && was.y > 0.1f && was.y < 0.9f
                    && (now.x - 0.5f) * (was.x - 0.5f) < 0f && Mathf.Abs(now.x - was.x) < 1.5f)
                {
                    crossed = true;
                }

                // Last is updated even when the bird is off screen, so a gap breaks the pairing.
                last = place;
                return crossed;
            }, 10f);
            var (flying, flown) = rest.BirdsForTest;
            var after = rest.BirdOnScreenForTest;
            // Passes if a bird is centred at the end or crossed the middle at any point during the
            // wait.
            this.Check(BirdAtCentre(after) || crossed,
                $"a bird flies through the middle of the view early in the seat " +
                $"({name}: {flying} flying, {flown} flown, at {after?.ToString("0.00") ?? "none"})");
        }

        /// <summary>
        /// Drag across the screen with a mouse button held, or with one finger (two for the middle
        /// button) on touch - from just above the middle by default, or from the given place.
        /// </summary>
        private IEnumerator DragLook(Vector2 pixels, MouseButton button, Vector2? from = null, Vector2? fingerGap = null)
        {
            // By default the drag starts at mid-width and 55% of the screen height.
            var start = from ?? new Vector2(Screen.width * 0.5f, Screen.height * 0.55f);
            if (restTouch)
            {
                // The middle button maps to two fingers and the left button to one.
                int fingers = button == MouseButton.Middle ? 2 : 1;
                int[] ids = new int[fingers];
                for (int i = 0; i < fingers; i++)
                {
                    ids[i] = this.NextInterfaceTouch();
                }

                // There are thirteen steps, one frame each: Began, eleven Moved and Ended, each
                // step moving by a twelfth of the drag; the second finger is offset 60 px in y by
                // default.
                for (int step = 0; step <= 12; step++)
                {
                    var phase = step == 0 ? TouchPhase.Began
                                         : step == 12 ? TouchPhase.Ended : TouchPhase.Moved;
                    for (int i = 0; i < fingers; i++)
                    {
                        InputSystem.QueueStateEvent(this.touchscreen, new TouchState
                        {
                            touchId = ids[i],
                            phase = phase,
                            position = start + (fingerGap ?? new Vector2(0f, 60f)) * i + pixels * step / 12f,
                        });
                    }

                    yield return null;
                }

                yield return Frames(3);
                // Touch is done here, so the mouse path is skipped.
                yield break;
            }

            var mouse = this.mouse;
            // The button goes down at the start, then twelve moves carry the button and a delta of
            // a twelfth of the drag each.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = start }.WithButton(button));
            yield return null;
            for (int step = 1; step <= 12; step++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState
                {
                    position = start + pixels * step / 12f,
                    delta = pixels / 12f,
                }.WithButton(button));
                yield return null;
            }

            // This last state carries no button, which releases it at the drag's end.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = start + pixels });
            yield return Frames(3);
        }

        /// <summary>A rest shot: a screenshot in an interactive run, a snapshot in batch mode.</summary>
        private IEnumerator RestShot(string name)
        {
            // Hands back the chosen enumerator so the caller's yield runs it: a snapshot in batch
            // mode, a screenshot otherwise.
            return Application.isBatchMode ? this.Snapshot(name) : this.ScreenShot(name);
        }

        /// <summary>A bird in front of the camera near the middle of the view (viewport x within 0.1 of 0.5, y in 0.1 to 0.9).</summary>
        static bool BirdAtCentre(Vector3? place) =>
            place is Vector3 at && at.z > 0f && Mathf.Abs(at.x - 0.5f) < 0.1f && at.y > 0.1f && at.y < 0.9f;
    }
}
