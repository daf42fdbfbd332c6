/*
 * Puts the camera at a spot with free walk ahead, then plays scripted trackpad scrolls and queued
 * keyboard states and checks how the camera responds: plain slides pan, Ctrl slides zoom, Option
 * slides orbit, W with a sideways slide walks and turns at once, held W survives later modifiers,
 * and a decaying scroll coasts less than an untamed one. Each phase waits frames so input and
 * camera settle, may record a film, and reports through Check, Inconclusive or Skip. The spot and
 * the open-world point found early are reused by every later phase. It ends by checking the
 * Settings dialog's Controls row.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator TrackpadSteps()
        {
            CameraControl.SiteCameraController camera = bootstrap.CameraController;
            // Returns null rather than throwing when the interface has no root, so the settings
            // checks see a missing element instead of an exception.
            VisualElement Find(string name) => bootstrap.Interface.InterfaceRoot?.Q(name);
            // Under the touch layout the whole trackpad sequence is skipped, and none of the later
            // phases run.
            if (InterfaceLayout.Touch)
            {
                Skip("the Trackpad controls", "this layout keeps its own controls (touch)");
                yield break;
            }
            (Vector2 point, float height)? spot = null;
            // Reaches are tried in this order and the first spot found wins, so a longer free walk
            // is preferred when one exists.
            foreach (float reach in new float[] { 14f, FootstepsWalkSeconds, 9f })
            {
                spot = WalkSpot(reach, null);
                if (spot != null) break;
            }
            Check(spot != null, "found a place with 9 m or more of free walk ahead");
            if (spot == null) yield break;
            (Vector2 point, float height) at = spot.Value;
            // The frame point sits 4 m above the ground height sampled at the spot, and the spot's
            // y is passed as the third coordinate.
            var units = SiteFrame.ToUnity(at.point.x, bootstrap.GroundY(at.point.x, at.point.y) + 4f, at.point.y);
            camera.Frame(units, 180f, 0.9f, at.height);
            yield return Frames(HudJobsStopAsksAbove);

            var found = new List<Vector2>();
            // Each pair is a candidate handed to FindOpenWorld, which appends what it finds to
            // found; only found[0] is used afterwards.
            yield return FindOpenWorld(found, new (float, float)[] { (0.5f, 0.5f), (0.5f, 0.45f), (0.45f, 0.5f), (GrassStreakRows, 0.5f), (0.5f, GrassStreakRows), (CloseLookDown, 0.5f), (0.6f, 0.5f) });
            Check(found.Count == 1, "found open world for the slides");
            if (found.Count == 0) yield break;
            Vector2 point = found[0];

            var film = TrackpadFilm("trackpad-pan");
            film?.Begin();
            // The pan checks rely on SlideLooks being false at this distance and pitch; if it were
            // true the slides would turn the view instead of moving the target.
            Check(!camera.SlideLooks, $"at {Num(camera.Distance, "0")} m and pitch {Num(camera.Pitch, "0.00")} rad a slide pans (it looks only at eye level or in flight)");
            (Vector2 scroll, string heading)[] slides = { (new Vector2(0, CloseLookDown), "up"), (new Vector2(CloseLookDown, 0), "right") };
            foreach ((Vector2 scroll, string heading) in slides)
            {
                // Heading, yaw, pitch, zoom goal and flat target are captured before each slide,
                // so the move is measured in the camera's own frame.
                var (forward, right) = TrackpadHeading(camera);
                var goal = camera.Yaw;
                var pitch = camera.Pitch;
                var zoom = camera.ZoomGoal;
                var before = FlatXZ(camera.Target);
                yield return TrackpadSlide(point, 40, _ => scroll, null);
                Vector2 covered = FlatXZ(camera.Target) - before;
                // The target's flat displacement is projected on the expected heading and on the
                // other axis. For example, covered (6, 1) with forward (1, 0) and heading up gives
                // along 6 and across 1.
                float along = heading == "up" ? Vector2.Dot(covered, forward) : Vector2.Dot(covered, right);
                float across = heading == "up" ? Vector2.Dot(covered, right) : Vector2.Dot(covered, forward);
                // TrackpadKept compares the saved yaw, pitch and zoom goal with the current ones;
                // a pan that also rotates or zooms fails even if it moves far enough.
                var (kept, why) = TrackpadKept(camera, goal, pitch, zoom);
                string ahead = heading == "up" ? "ahead" : "to the right";
                Check(along > 5f && Mathf.Abs(across) < SwayCalmLevel * along && kept,
                    $"40 frames of scroll ({Num(scroll.x, "0.0")}, {Num(scroll.y, "0.0")}) pan the target {ahead}: {Num(along, "0.0")} m {ahead} (more than 5 m) and {Num(across, "0.0")} m across (under 30% of that); {why}");
                yield return TrackpadGap();
            }
            yield return Frames(HudJobsStopAsksAbove);

            film?.End();
            film = TrackpadFilm("trackpad-zoom");
            film?.Begin();
            float closer = camera.ZoomGoal;
            // Ctrl is pressed as a keyboard state and given two frames to register before
            // scrolling, and default(KeyboardState) afterwards releases every key.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftCtrl));
            yield return Frames(2);
            yield return TrackpadSlide(point, 20, _ => new Vector2(0, CloseLookDown), null);
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            // The slide must cut the zoom goal by more than a tenth, for instance from 50 m to
            // under 45 m.
            Check(camera.ZoomGoal < closer * 0.9f,
                $"Ctrl + 20 frames of scroll (0, 0.4) zoom in: the zoom goal falls from {Num(closer, "0.0")} m to {Num(camera.ZoomGoal, "0.0")} m (under 90% of it)");
            yield return During(new CameraWindow(1f), null);
            yield return TrackpadGap();

            film?.End();
            film = TrackpadFilm("trackpad-orbit");
            film?.Begin();
            // Reframing restores the starting view after the zoom, so the orbit is measured from
            // the same distance and pitch as the pans.
            camera.Frame(units, 180f, 0.9f, at.height);
            yield return Frames(HudJobsStopAsksAbove);
            float turn = camera.Yaw;
            float elevation = camera.Pitch;
            var target = FlatXZ(camera.Target);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftAlt));
            yield return Frames(2);
            var orbit = new Vector2(CloseLookDown, CloseLookDown);
            yield return TrackpadSlide(point, 20, _ => orbit, null);
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            float yawMove = TrackpadTurn(turn, camera.Yaw);
            float pitchMove = camera.Pitch - elevation;
            // The expected orbit is the 20 frames times the scroll times 0.03 rad per unit for yaw
            // and 0.02 for pitch, negated; each measured change must stay within a fraction of it.
            float expectedYaw = -20f * orbit.x * 0.03f;
            float expectedPitch = -20f * orbit.y * 0.02f;
            Vector2 covered2 = FlatXZ(camera.Target) - target;
            float coveredMetres = covered2.magnitude;
            // The target must move less than 1 m, which separates an orbit around the target from
            // a pan.
            Check(Mathf.Abs(yawMove - expectedYaw) < DecorFarMostInOneBin * Mathf.Abs(expectedYaw) && Mathf.Abs(pitchMove - expectedPitch) < DecorFarMostInOneBin * Mathf.Abs(expectedPitch) && coveredMetres < 1,
                $"Option + 20 frames of scroll (0.4, 0.4) orbit: yaw {Num(yawMove, "0.000")} rad (expected {Num(expectedYaw, "0.000")}), pitch {Num(pitchMove, "0.000")} rad (expected {Num(expectedPitch, "0.000")}), both within 25%; the target moved {Num(coveredMetres, "0.00")} m (under 1 m)");
            yield return Frames(HudJobsStopAsksAbove);
            yield return TrackpadGap();
            film?.End();
            film = null;

            // the walking check: W and a sideways slide, W alone, the slide alone
            var lookScroll = new Vector2(CloseLookDown, 0);
            float slideStep = 0.03f * ControlScheme.SlideSpeed;
            float slideTurn = 0;
            (bool walk, bool slide)[] passes = { (true, true), (true, false), (false, true) };
            foreach ((bool walk, bool slide) in passes)
            {
                // The three passes share events and slideTurn, so the pass order in passes
                // matters.
                int events = 0;
                CameraWindow walkWindow = null;
                // Ride sends one sideways scroll and counts it only when the pass includes the
                // slide, and it is passed to During as well as called once before it.
                // A trackpad's scroll, as the mouse reports it, at the point.
                void TrackpadScroll(Vector2 at, Vector2 scroll) => InputSystem.QueueStateEvent(mouse, new MouseState { position = at, scroll = scroll });
                void Ride()
                {
                    if (!slide) return;
                    TrackpadScroll(point, lookScroll);
                    events++;
                }

                yield return TrackpadStand(at);
                bool both = walk && slide;
                film = both ? TrackpadFilm("trackpad-look-walk") : null;
                film?.Begin();
                // Only the combined pass checks that at eye level the slide looks and the eye
                // walks.
                if (both) Check(camera.SlideLooks && camera.Walking, $"at eye level ({Num(camera.Distance, "0.0")} m) a slide looks and the eye walks");
                float yaw = camera.Yaw;
                Vector2 start = FlatXZ(camera.transform.position);
                events = 0;
                walkWindow = new CameraWindow(1f);
                if (walk) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                Ride();
                yield return During(walkWindow, Ride);
                // Distance is read before W is released, so the two settle frames that follow are
                // not counted.
                float walkedMetres = (FlatXZ(camera.transform.position) - start).magnitude;
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                float turning = TrackpadTurn(yaw, camera.Yaw);
                // slideTurn is updated only in passes with the slide; the W-only pass reuses the
                // value from the combined pass before it, which keeps its turn threshold above
                // zero.
                if (slide) slideTurn = events * lookScroll.x * slideStep;
                // The walk threshold is half of 4 m/s over the window, so 1.2 s needs more than
                // 2.4 m; the turn threshold is half of events × scroll × 0.03 × SlideSpeed.
                float walkSeen = 2f * walkWindow.Elapsed;
                float turnSeen = 0.5f * slideTurn;
                bool walked = walkedMetres > walkSeen;
                bool turned = Mathf.Abs(turning) > turnSeen;
                string grid = both ? "W and a sideways slide" : walk ? "W without the slide" : "the slide without W";
                string check = $"{grid} for {walkWindow}, {events} scroll events of ({Num(lookScroll.x, "0.0")}, 0): the eye walks {Num(walkedMetres, "0.00")} m (walk check: more than {Num(walkSeen, "0.00")} m, half of {Num(4f, "0")} m/s) and the view turns {Num(turning, "0.000")} rad (turn check: more than {Num(turnSeen, "0.000")} rad, half of the slide's {Num(slideTurn, "0.000")})";
                // An overlong window is reported as inconclusive rather than judged, and each
                // single-input pass must fail the other check, showing the thresholds tell the
                // cases apart.
                if (walkWindow.TooSlow) Inconclusive(check, walkWindow.Why);
                else if (both) Check(walked && turned, $"{check}: it walks and looks at once");
                else if (walk) Check(walked && !turned, $"{check}: without the slide the turn check fails, as it must");
                else Check(turned && !walked, $"{check}: without W the walk check fails, as it must");
                yield return Frames(HudJobsStopAsksAbove);
                film?.End();
                yield return TrackpadGap();
                film = null;
            }

            // the modifiers with W held, for the mouse and the trackpad scheme
            foreach (bool trackpad in new[] { true, false })
            {
                ControlScheme.UseForTest(trackpad, 1f, false);
                string name = trackpad ? "Trackpad" : "Mouse";
                // One-element arrays carry results out of TrackpadKeys because iterator methods
                // cannot take ref or out parameters; distances[0] is read right after each call.
                var distances = new float[1];
                var tooLong = new bool[1];
                yield return TrackpadStand(at);
                yield return TrackpadKeys(SwayCalmLevel, distances, tooLong, Key.W);
                yield return TrackpadKeys(0.5f, distances, tooLong, Key.W, Key.LeftAlt);
                float withOption = distances[0];
                yield return TrackpadStand(at);
                yield return TrackpadKeys(SwayCalmLevel, distances, tooLong, Key.W);
                yield return TrackpadKeys(0.5f, distances, tooLong, Key.W, Key.LeftCtrl);
                float withCtrl = distances[0];
                yield return TrackpadStand(at);
                // Here Ctrl is held before W, and the eye must then stay put, unlike the two
                // orders above where W came first.
                yield return TrackpadKeys(0.2f, distances, tooLong, Key.LeftCtrl);
                yield return TrackpadKeys(0.5f, distances, tooLong, Key.LeftCtrl, Key.W);
                float ctrlFirst = distances[0];
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(5);
                yield return TrackpadKeys(0.5f, distances, tooLong, Key.W);
                float released = distances[0];
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(5);
                string[] checks =
                {
                    $"{name}: W held, then Option down: the eye keeps walking ({Num(withOption, "0.00")} m in 0.5 s, more than 0.2 m)",
                    $"{name}: W held, then Ctrl down: the eye keeps walking ({Num(withCtrl, "0.00")} m in 0.5 s, more than 0.2 m)",
                    $"{name}: Ctrl down first, then W: no walk ({Num(ctrlFirst, "0.00")} m in 0.5 s, under 0.05 m)",
                    $"{name}: both released, then W alone: the eye walks ({Num(released, "0.00")} m in 0.5 s, more than 0.2 m)",
                };
                // Long frames make all four key checks inconclusive together instead of passing or
                // failing any of them.
                if (tooLong[0])
                {
                    foreach (string check in checks) Inconclusive(check, "the frames were too long to judge the camera keys' windows");
                }
                else
                {
                    Check(withOption > 0.2f, checks[0]);
                    Check(withCtrl > 0.2f, checks[1]);
                    Check(ctrlFirst < 0.05f, checks[2]);
                    Check(released > 0.2f, checks[3]);
                }
            }
            // The loop ends on the Mouse scheme, so Trackpad is restored before the coast and
            // settings phases.
            ControlScheme.UseForTest(true, 1f, false);
            yield return TrackpadStand(at);

            // the ease after the fingers lift
            film = TrackpadFilm("trackpad-coast");
            film?.Begin();
            yield return TrackpadGap();
            float clockStart = Time.unscaledTime;
            float now = clockStart;
            // The camera's scroll clock is pointed at a local value that the slide callback
            // advances by exactly 1/60 s per step, so the decay measured does not depend on real
            // frame times; the camera's own clock is put back after the slide.
            var clock = camera.ScrollClock;
            camera.ScrollClock = () => now;
            float startYaw = camera.Yaw;
            float atFade = startYaw;
            // The first 20 steps scroll 0.5 steadily, then each step shrinks by 0.967; atFade
            // records the yaw at step 19, splitting the steady turn from the coast.
            yield return TrackpadSlide(point, 80, i => i < 20 ? new Vector2(0.5f, 0) : new Vector2(0.5f * Mathf.Pow(0.967f, i - 20), 0), i =>
            {
                now = clockStart + (i + 1) / 60f;
                if (i == 19) atFade = camera.Yaw;
            });
            camera.ScrollClock = clock;
            float steady = Mathf.Abs(TrackpadTurn(startYaw, atFade));
            float lost = Mathf.Abs(TrackpadTurn(atFade, camera.Yaw));
            float rate = 0.03f * ControlScheme.SlideSpeed;
            // The untamed steady turn is 20 steps × 0.5 × rate, which is 10 × rate.
            float untamedSteady = 10f * rate;
            float decay = 0;
            // The untamed coast sums 0.5 × 0.967^frame; over three frames that is 0.5 + 0.4835 +
            // 0.4675 ≈ 1.45, then scaled by rate.
            for (int frame = 0; frame < RibbonPerfCount; frame++) decay += 0.5f * Mathf.Pow(0.967f, frame);
            float faded = decay * rate;
            Check(steady > WallStartMeters * untamedSteady, $"a steady slide is not tamed: 20 frames of scroll ({Num(0.5f, "0.0")}, 0) turn {Num(steady, "0.000")} rad (more than 80% of {Num(untamedSteady, "0.000")})");
            Check(lost < 0.5f * faded, $"the coast is tamed: {RibbonPerfCount} frames of a scroll that falls by {Num(0.967f, "0.000")} each frame turn {Num(lost, "0.000")} rad (under half of the untamed {Num(faded, "0.000")})");
            yield return Frames(HudJobsStopAsksAbove);
            film?.End();
            film = null;

            // the Settings' Controls row
            Hud hud = bootstrap.Interface;
            if (hud == null)
            {
                Skip("the Settings' Controls row", "no interface");
                yield break;
            }
            hud.OpenSettingsForTest();
            yield return Frames(3);
            string[] names = { "settings-controls", "settings-controls-mouse", "settings-controls-trackpad" };
            // Lookups go through Find, so a missing root or element becomes null, and listed
            // reports each name as found or missing.
            VisualElement[] elements = names.Select(Find).ToArray();
            IEnumerable<string> listed = names.Select((element, i) => $"{element} {(elements[i] != null ? "found" : "missing")}");
            Check(elements.All(e => e != null), "the Settings dialog has the Controls row and its two choices: " + string.Join(", ", listed));
            yield return SaveWindow("settings-trackpad");
            VisualElement speed = Find("settings-slide-speed");
            bool shownWithTrackpad = speed != null && SweepShown(speed);
            ControlScheme.UseForTest(false, 1f, false);
            yield return Frames(3);
            // The slide speed row is looked up again after the scheme changes instead of reusing
            // the earlier element.
            speed = Find("settings-slide-speed");
            bool hiddenWithMouse = speed == null || !SweepShown(speed);
            yield return SaveWindow("settings-mouse");
            // Trackpad is restored before the result is checked, and the dialogs are closed
            // afterwards, so later steps start from the usual scheme with no dialog open.
            ControlScheme.UseForTest(true, 1f, false);
            Check(shownWithTrackpad && hiddenWithMouse, $"Slide speed shows with Trackpad ({shownWithTrackpad}) and hides with Mouse ({hiddenWithMouse})");
            hud.CloseDialogsForTest();
            yield return Frames(2);
        }
    }
}
