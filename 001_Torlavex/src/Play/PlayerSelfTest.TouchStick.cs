/*
 * Runs the touch-stick pass as one coroutine. It adds a simulated touchscreen, forces a phone or
 * tablet layout from the -touchLayout argument (phone by default) and waits for the site to load.
 * It then rescales the interface panels, freezes the animals and frames a grove, and drives the
 * stick only through injected touch events. After each gesture it reads back the stick's Shown,
 * Covered, Rest, Held and Move state, the walker's position and the orbit camera's yaw and
 * distance, and passes them to Check or Inconclusive. Every window state tests resting and
 * walking; only the closed state goes on to the two-thumb, tap, control and clip gestures.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Touch;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    /// <summary>
    /// SelfTest's extra pass for the onscreen stick: it puts a touch screen on the player at a phone's
    /// or a tablet's shape, freezes the animals, and drives the stick with injected touches - where it
    /// rests with each window open, walking with it, turning with a second thumb, a tap that still
    /// selects and a touch that starts on a control - then checks the desktop layout never shows it.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each yield return hands a helper coroutine, a wait or a single frame back to Unity, so
        /// every check reads state only after the injected touches have been processed in later
        /// frames.
        /// </summary>
        private IEnumerator TouchStickTest()
        {
            var layout = LaunchArguments.Value("-touchLayout") ?? "phone";
            // The added device is made current so injected touches reach the stick and camera code
            // rather than a real touchscreen.
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            // Any -touchLayout value other than "tablet" falls back to the phone layout; the same
            // comparison later picks the panel scale.
            InterfaceLayout.Force(layout == "tablet"
                ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            // Polls once a frame until the world, interface and controller all exist, or until
            // OfflineStartSeconds of real time have passed, whichever comes first.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // The controller is waited on but not checked, so a load without it passes here and
            // reaches the later steps.
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // This early exit happens before any panel scale or animal state has been changed, so
            // nothing needs undoing.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var orbit = bootstrap.CameraController;
            var stick = orbit.Stick;
            // The interface's panels run at the touch layout's panel scale for the test; every one
            // goes back to its own scale after.
            var panelScales = new List<(PanelSettings panel, float scale)>
            {
                (hud.Panel, hud.Panel.scale),
            };
            // The HUD panel is scaled so the screen width maps to the point width that TouchPoints
            // gives for the layout; every overlay panel and the director's own panel is then given
            // that same scale.
            hud.Panel.scale = Screen.width / TouchPoints(layout == "tablet");
            if (bootstrap.Director is { } touchDirector)
                foreach (var childPanel in touchDirector.Interface.OverlayPanels
                             .Append(touchDirector.Interface.Panel))
                {
                    panelScales.Add((childPanel, childPanel.scale));
                    childPanel.scale = hud.Panel.scale;
                }
            // Animals stay frozen for the whole pass, so nothing but the injected touches moves
            // the walker between the before and after positions.
            yield return SetAnimalsFrozen(true, "touch stick");
            yield return Frames(30);
            var shape = InterfaceLayout.Simulated?.Name ?? layout;
            Debug.Log($"SelfTest: touch stick on {shape} ({InterfaceLayout.Current}), window {Screen.width} x {Screen.height} px"
                + $", {orbit.Touches.PixelsPerPoint:0.00} px a point (panel scale {hud.Panel.scale:0.000})");
            var grove = Grove(controller, bootstrap.Site);
            Check(grove.HasValue, "the map has trees");
            // With no grove there is nothing to frame, so the animals are unfrozen before leaving.
            if (!grove.HasValue)
            {
                foreach (var (panel, scale) in panelScales)
                    panel.scale = scale;
                yield return SetAnimalsFrozen(false, "touch stick");
                yield break;
            }
            var (treeAt, treeCount, treeCell) = grove.Value;
            Debug.Log($"SelfTest: the grove: {treeCount} trees in the 16 m square at "
                + $"({treeAt.x:0.0}, {treeAt.y:0.0}), hex {treeCell.index}");
            var yaw = CloseLookDown;
            var screen = new Vector2(Screen.width, Screen.height);
            var states = hud.PhoneCaptureStates(treeCell.index);
            GrabWindow("overview");
            // The lowest zoom at which the eye stands at least half way up its band.
            var zoom = 3f;
            var zoomFar = 26f;
            // Bisects between 3 and 26 m in log space: each midpoint is the geometric mean, the
            // first being sqrt(3 × 26) ≈ 8.83. A midpoint whose EyeLevel weight is at least 0.5
            // becomes the new lower bound, otherwise the new upper bound. Forty rounds shrink the
            // 26/3 ratio to practically nothing, so zoom ends on the 0.5 crossing from the side
            // where the weight is at least 0.5.
            for (var i = 0; i < 40; i++)
            {
                var mid = Mathf.Sqrt(zoom * zoomFar);
                if (CameraControl.EyeLevel.Weight(mid) >= 0.5f) zoom = mid;
                else zoomFar = mid;
            }
            // At the crossing zoom the stick must show; at 1.15 times that zoom, just past the
            // crossing, it must hide.
            yield return FrameSpot(treeAt, yaw, zoom, 0.2f);
            Check(stick.Shown && StickDrawn(), $"at {zoom:0.0} m of zoom, {orbit.HeightAboveGround:0.0} m above the ground, the stick shows"
                + $" (shown {stick.Shown}, drawn {StickDrawn()})");
            // Higher up the stick closes.
            yield return FrameSpot(treeAt, yaw, zoom * 1.15f, SwayCalmLevel);
            Check(!stick.Shown && !StickDrawn(), $"higher up ({zoom * 1.15f:0.0} m of zoom, {orbit.HeightAboveGround:0.0} m up) it hides"
                + $" (shown {stick.Shown}, drawn {StickDrawn()})");
            // Each entry opens one window arrangement through the HUD capture hooks before the
            // stick is tested with it; "closed" comes first and alone runs the extra gestures
            // further down.
            var screened = new (string Name, System.Action Open)[]
            {
                ("closed", hud.PhoneCaptureReset),
                ("plant-list", () => GrabWindow("selected")),
                ("pouch", () => GrabWindow("pouch-list")),
                ("both", () => { GrabWindow("selected"); GrabWindow("pouch-list"); }),
            };
            // Touch ids are counted up from 300 before each gesture, so no new touch ever reuses
            // the id of one that has already ended.
            var touchId = 300;
            foreach (var (openName, open) in screened)
            {
                open();
                yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                // The stopwatch times only SearchZone, so the logged milliseconds are the cost of
                // finding the stick's place with this window open.
                var timing = System.Diagnostics.Stopwatch.StartNew();
                var atPlace = stick.SearchZone(screen, hud.InterfaceAt);
                Debug.Log($"SelfTest: {shape} {openName}: the stick's zone ({0.5f * stick.RingPixels:0} px a character), searched in "
                    + $"{timing.Elapsed.TotalMilliseconds:0.0} ms ({atPlace?.ToString() ?? "no place"}):" + DimmedSlabs());
                // Where the search finds no place, the places of a grid a quarter ring apart whose
                // ring fits - a log, so a failure says whether the window left any room at all.
                var fits = -1;
                // The fit count stays -1 whenever the search found a place; it is only counted,
                // from zero, when the search found none.
                if (atPlace == null)
                {
                    fits = 0;
                    // Steps a grid DecorFarMostInOneBin ring widths apart across the screen, up to
                    // CloseLookDown of its width, and counts the points where Fits accepts the
                    // ring.
                    var step = DecorFarMostInOneBin * stick.RingPixels;
                    for (var x = step; x <= screen.x * CloseLookDown; x += step)
                        for (var y = step; y < screen.y; y += step)
                            if (stick.Fits(new Vector2(x, y), screen, hud.InterfaceAt)) fits++;
                    Debug.Log($"SelfTest: {shape} {openName}: a grid a quarter ring apart finds {fits} "
                        + "places that fit the ring (a log, not a check)");
                }
                // No rest means the window left no room, so the pass checks the stick hides itself
                // instead of resting, then moves to the next window state.
                if (stick.Rest is not Vector2 rest)
                {
                    Check(stick.Shown && atPlace == null,
                        $"{shape} {openName}: no place in the stick's zone fits the ring, so it does not rest"
                        + $" (shown {stick.Shown}, its search found {atPlace?.ToString() ?? "no place"})");
                    Check(stick.Covered && !StickDrawn(),
                        $"{shape} {openName}: the window covers the stick's zone, so the stick hides"
                        + $" (covered {stick.Covered}, drawn {StickDrawn()})");
                    Check(fits == 0,
                        $"{shape} {openName}: a grid a quarter ring apart finds no place either,"
                        + $" so covering the stick costs no room ({fits} places)");
                    yield return SaveWindow("stick-" + shape + "-" + openName + "-no-room");
                    // When the window still leaves some open field in the stick's zone, a thumb
                    // dragged there must neither claim the stick nor move the walker.
                    if (FieldInZone() is not Vector2 thumbAt)
                    {
                        Debug.Log("SelfTest: " + shape + " " + openName
                            + ": the window leaves no field in the stick's zone to put a thumb on.");
                    }
                    else
                    {
                        var before = WalkerAt();
                        var thumb = ++touchId;
                        var lift = WallStartMeters * stick.RingPixels;
                        var held = false;
                        yield return TouchEvent(thumb, thumbAt, TouchPhase.Began);
                        for (var i = 1; i <= 6; i++)
                        {
                            yield return TouchEvent(thumb, thumbAt + new Vector2(0f, HighlightPeriod * lift * i / 6f),
                                TouchPhase.Moved);
                            // Held is sampled after every move and OR-ed together, and a pending
                            // claim counts too, so even a one-frame grab of the stick fails the
                            // check.
                            held |= stick.Held || stick.Pending.HasValue;
                        }
                        yield return Frames(10);
                        yield return TouchEvent(thumb, thumbAt + new Vector2(0f, HighlightPeriod * lift), TouchPhase.Ended);
                        yield return Frames(10);
                        Check(!held && Vector2.Distance(WalkerAt(), before) < 0.05f,
                            $"{shape} {openName}: a thumb on the field the window leaves in the zone, at {thumbAt}, is not the stick"
                            + $" (held {held}, moved {Vector2.Distance(WalkerAt(), before):0.00} m)");
                    }
                    // Resetting the HUD closes the window; after a short settle, and a real-time
                    // wait of SwayCalmLevel seconds, the stick must uncover, find a rest and be
                    // drawn again.
                    hud.PhoneCaptureReset();
                    GrabWindow("overview");
                    yield return Frames(5);
                    yield return new WaitForSecondsRealtime(SwayCalmLevel);
                    yield return Frames(2);
                    Check(!stick.Covered && stick.Rest.HasValue && StickDrawn(),
                        $"{shape} {openName}: the window closes, and the stick comes back (covered {stick.Covered}, "
                        + $"rests at {stick.Rest?.ToString() ?? "nowhere"}, drawn {StickDrawn()})");
                    // Skips the rest and walk checks, which need a rest point.
                    continue;
                }
                Check(stick.Shown && StickDrawn(), $"{shape} {openName}: the stick rests at eye level ({rest})");
                Check(ClearOfControls(rest, out var control), shape + " " + openName + ": the resting stick covers no control ("
                    + (control.HasValue ? $"control at {control.Value}" : "clear") + ")");
                var drawnAt = hud.StickDrawnRing();
                // The ring drawn by the HUD may sit at most 2 px from the rest the stick reports.
                Check(drawnAt is Vector2 drawn && Vector2.Distance(drawn, rest) <= 2f,
                    $"{shape} {openName}: the ring is drawn where it rests (drawn at {drawnAt?.ToString() ?? "nowhere"}, rests at {rest})");
                yield return SaveWindow("stick-" + shape + "-" + openName + "-rest");
                // A thumb down where the stick rests and pushed up walks forward, as far as the
                // ground ahead lets it.
                var ringLift = WallStartMeters * stick.RingPixels;
                var walkThumb = ++touchId;
                var from = WalkerAt();
                var forward = CameraControl.GroundWalk.ForwardOf(orbit.Yaw);
                // Probes how far the walker could get 6 m straight ahead with the current
                // obstacles; the result sets which walking check applies below.
                var free = Vector2.Distance(from, CameraControl.EyeLevel.Walk(from, from + forward * 6f, GroundHeight,
                    orbit.Obstacles, 0.35f, float.NegativeInfinity, null, null));
                // The thumb lands exactly on the rest and slides straight up in six steps, so the
                // stick's move should point fully forward, with y above 0.99.
                yield return TouchEvent(walkThumb, rest, TouchPhase.Began);
                for (var i = 1; i <= 6; i++)
                    yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift * i / 6f),
                        TouchPhase.Moved);
                Check(stick.Held && stick.Move.y > 0.99f,
                    $"{shape} {openName}: a thumb that comes down on the field's left half and moves is the stick (held {stick.Held}, move {stick.Move})");
                Check(ClearOfControls(stick.Ring, out control), shape + " " + openName + ": the held stick covers no control ("
                    + (control.HasValue ? $"control at {control.Value}" : "clear") + ")");
                var window = new CameraWindow(HighlightPeriod);
                Vector2? steadyFrom = null;
                var steadyAt = 0f;
                // During the camera window the first frame whose forward ramp reaches 1 is
                // remembered in place and time, so the speed measured from there leaves out the
                // ramp-up.
                yield return During(window, () =>
                {
                    if (steadyFrom == null && orbit.Walk.Forward >= 1f)
                    {
                        steadyFrom = WalkerAt();
                        steadyAt = window.Elapsed;
                    }
                });
                yield return SaveWindow("stick-" + shape + "-" + openName + "-held");
                var walked = WalkerAt() - from;
                // Speed is distance over time from the moment the ramp reached full: for example
                // 2.8 m covered in the 0.7 s after that gives 4 m/s. The Mathf.Max floor of 0.01 s
                // keeps a late start from dividing by zero, and a ramp that never reached full
                // gives 0.
                var steadySpeed = steadyFrom is Vector2 steady
                    ? Vector2.Distance(WalkerAt(), steady) / Mathf.Max(0.01f, window.Elapsed - steadyAt)
                    : 0f;
                yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift), TouchPhase.Ended);
                yield return Frames(20);
                // Splits the walk along the forward direction; aside is the 2D cross product of
                // walk and forward, which is the sideways distance when forward has unit length.
                var ahead = Vector2.Dot(walked, forward);
                var aside = Mathf.Abs(walked.x * forward.y - walked.y * forward.x);
                var report = $"{shape} {openName}: the stick walks forward ({ahead:0.00} m ahead, {aside:0.00} m aside, "
                    + $"steady {steadySpeed:0.00} m/s; the run 4 m/s; {free:0.0} of 6 m free)";
                // A window that ran too slowly reports inconclusive instead of failing. Less than
                // 5.9 of 6 m free means something is ahead, so the walk only needs to move forward
                // without passing it. Open ground needs more than WeatherHoldSeconds metres ahead
                // and a steady speed within 0.5 of 4 m/s.
                if (window.TooSlow)
                    Inconclusive(report, window.Why);
                else if (free < 5.9f)
                    Check(ahead > 0f && ahead <= free + 0.05f && aside < SwayCalmLevel, report + ": an obstacle stops it");
                else
                    Check(ahead > WeatherHoldSeconds && aside < SwayCalmLevel && Mathf.Abs(steadySpeed - 4f) < 0.5f, report);
                // Lifting the thumb must clear the hold, the move vector and the camera's forward
                // ramp together.
                Check(!stick.Held && stick.Move == Vector2.zero && orbit.Walk.Forward == 0f,
                    $"{shape} {openName}: the lift stops the walk (held {stick.Held}, ramp {orbit.Walk.Forward:0.00})");
                // Only the closed state runs the following gestures, since the open windows take
                // up the field they need.
                if (openName != "closed") continue;
                // With no window open: the stick pushed right walks right.
                yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                from = WalkerAt();
                var right = CameraControl.GroundWalk.RightOf(orbit.Yaw);
                walkThumb = ++touchId;
                yield return TouchEvent(walkThumb, rest, TouchPhase.Began);
                for (var i = 1; i <= 4; i++)
                    yield return TouchEvent(walkThumb, rest + new Vector2(HighlightPeriod * ringLift * i / 4f, 0f),
                        TouchPhase.Moved);
                // A null action just lets the 0.6 s camera window run out while the thumb holds
                // right.
                yield return During(new CameraWindow(0.6f), null);
                yield return TouchEvent(walkThumb, rest + new Vector2(HighlightPeriod * ringLift, 0f), TouchPhase.Ended);
                yield return Frames(20);
                walked = WalkerAt() - from;
                Check(Vector2.Dot(walked, right) > WallStartMeters
                    && Mathf.Abs(Vector2.Dot(walked, CameraControl.GroundWalk.ForwardOf(orbit.Yaw))) < SwayCalmLevel,
                    $"{shape}: the stick to the right walks to the right ({Vector2.Dot(walked, right):0.00} m right, "
                    + $"{Vector2.Dot(walked, CameraControl.GroundWalk.ForwardOf(orbit.Yaw)):0.00} m ahead)");
                var lookStart = OpenField(new Vector2(PlinthPitch, GrassStreakRows), screen);
                Check(lookStart.HasValue, shape + ": the right half has open field");
                // Without open field on the right half the look gestures can't be placed, so the
                // rest of this state is skipped.
                if (lookStart is not Vector2 lookAt) continue;
                // A drag on the right half turns the view and walks nothing.
                yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                from = WalkerAt();
                var yawBefore = orbit.Yaw;
                // A drag of a fifth of the screen width to the right must raise yaw by more than
                // 0.1 without moving the walker or claiming the stick.
                yield return Drag(++touchId, lookAt, lookAt + new Vector2(0.2f * screen.x, 0f), 10);
                Check(orbit.Yaw > yawBefore + 0.1f && Vector2.Distance(WalkerAt(), from) < 0.05f && !stick.Held,
                    $"{shape}: a drag on the right half turns the view (yaw {yawBefore:0.00} → {orbit.Yaw:0.00}, "
                    + $"moved {Vector2.Distance(WalkerAt(), from):0.00} m)");
                // Both thumbs at once: the stick walks while the right thumb turns, and the zoom stays.
                yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                from = WalkerAt();
                yawBefore = orbit.Yaw;
                var zoomBefore = orbit.Distance;
                walkThumb = ++touchId;
                var lookThumb = ++touchId;
                yield return TouchEvent(walkThumb, rest, TouchPhase.Began);
                for (var i = 1; i <= 4; i++)
                    yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift * i / 4f),
                        TouchPhase.Moved);
                // The walk thumb stays down while the look thumb drags, so Held is read before
                // either lifts; the zoom must also stay within 0.01 m, meaning two touches are not
                // treated as a pinch.
                yield return TouchEvent(lookThumb, lookAt, TouchPhase.Began);
                for (var i = 1; i <= 20; i++)
                    yield return TouchEvent(lookThumb, lookAt + new Vector2(0.15f * screen.x * i / 20f, 0f),
                        TouchPhase.Moved);
                var bothHeld = stick.Held;
                yield return TouchEvent(lookThumb, lookAt + new Vector2(0.15f * screen.x, 0f), TouchPhase.Ended);
                yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift), TouchPhase.Ended);
                yield return Frames(20);
                Check(bothHeld && Vector2.Distance(WalkerAt(), from) > 0.5f && orbit.Yaw > yawBefore + 0.1f
                    && Mathf.Abs(orbit.Distance - zoomBefore) < 0.01f,
                    $"{shape}: both thumbs walk and turn at once (walked {Vector2.Distance(WalkerAt(), from):0.00} m, "
                    + $"yaw {yawBefore:0.00} → {orbit.Yaw:0.00}, zoom {zoomBefore:0.00} → {orbit.Distance:0.00} m)");
                // The right thumb first, then a left one: the left one is the stick at once.
                yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                from = WalkerAt();
                lookThumb = ++touchId;
                walkThumb = ++touchId;
                yield return TouchEvent(lookThumb, lookAt, TouchPhase.Began);
                for (var i = 1; i <= 6; i++)
                    yield return TouchEvent(lookThumb, lookAt + new Vector2(0.05f * screen.x * i / 6f, 0f),
                        TouchPhase.Moved);
                yield return TouchEvent(walkThumb, rest, TouchPhase.Began);
                // One frame passes after the late left touch lands before Held is read, so the
                // stick has to claim it without waiting for any movement.
                yield return null;
                var lateHeld = stick.Held;
                for (var i = 1; i <= 4; i++)
                    yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift * i / 4f),
                        TouchPhase.Moved);
                yield return During(new CameraWindow(0.5f), null);
                yield return TouchEvent(walkThumb, rest + new Vector2(0f, HighlightPeriod * ringLift), TouchPhase.Ended);
                yield return TouchEvent(lookThumb, lookAt + new Vector2(0.05f * screen.x, 0f), TouchPhase.Ended);
                yield return Frames(20);
                Check(lateHeld && Vector2.Distance(WalkerAt(), from) > 0.5f,
                    $"{shape}: a left thumb that comes down while the right one looks is the stick at once "
                    + $"(held {lateHeld}, walked {Vector2.Distance(WalkerAt(), from):0.00} m)");
                // The selection is cleared first, so any selection seen after the tap comes from
                // the tap.
                controller.Deselect();
                yield return Frames(5);
                // A quick tap on the left half, on a cell the stick's zone takes, still selects.
                var tapAt = rest;
                // Steps down from the rest, DecorFarMostInOneBin ring widths at a time, to the
                // first spot that is both in the stick's zone and over a map cell; when none is
                // found the tap stays at the rest.
                for (var down = 0f; down < rest.y; down += DecorFarMostInOneBin * stick.RingPixels)
                {
                    var spot = rest - new Vector2(0f, down);
                    if (TouchStick.Takes(spot, screen, hud.InterfaceAt)
                        && controller.CellAt(FixedCanvas.Pointer(spot)) != null)
                    {
                        tapAt = spot;
                        break;
                    }
                }
                var tapCell = controller.CellAt(FixedCanvas.Pointer(tapAt));
                // Began and Ended share one id two frames apart, so the touch reads as a quick
                // tap, not a drag.
                yield return TouchEvent(++touchId, tapAt, TouchPhase.Began);
                yield return Frames(2);
                yield return TouchEvent(touchId, tapAt, TouchPhase.Ended);
                // The wait runs past the double-tap window so the tap resolves as a single tap
                // before the selection is read.
                yield return new WaitForSecondsRealtime(orbit.Touches.DoubleTapSeconds + 0.1f);
                yield return Frames(5);
                var selected = controller.Selection.Count > 0 || controller.PlantSelection.Count > 0;
                Check(selected && !stick.Held,
                    $"{shape}: a tap on the field's left half selects (at {tapAt}, hex {tapCell?.index}: "
                    + $"{string.Join(",", controller.Selection)}, plants {controller.PlantSelection.Count})");
                controller.Deselect();
                // A touch that starts on a control and slides onto the stick's rest is never the stick.
                if (ControlOnLeft(screen) is Vector2 controlAt)
                {
                    from = WalkerAt();
                    walkThumb = ++touchId;
                    // The touch starts on a left-half control and slides to the rest in six steps;
                    // Held is read before the lift.
                    yield return TouchEvent(walkThumb, controlAt, TouchPhase.Began);
                    var toRest = rest - controlAt;
                    for (var i = 1; i <= 6; i++)
                        yield return TouchEvent(walkThumb, controlAt + toRest * i / 6f, TouchPhase.Moved);
                    var controlHeld = stick.Held;
                    yield return Frames(10);
                    yield return TouchEvent(walkThumb, rest, TouchPhase.Ended);
                    yield return Frames(10);
                    Check(!controlHeld && Vector2.Distance(WalkerAt(), from) < 0.05f,
                        $"{shape}: a touch that starts on the control at {controlAt} is never the stick "
                        + $"(held {controlHeld}, moved {Vector2.Distance(WalkerAt(), from):0.00} m)");
                    // The HUD is reset in case the touch on the control opened or changed a
                    // window.
                    hud.PhoneCaptureReset();
                    yield return Frames(10);
                }
                else
                {
                    Debug.Log("SelfTest: " + shape + " has no control on the left half to start a touch on.");
                }
                // On request, a clip of the stick walking while the right thumb looks around.
                if (LaunchArguments.Has("-touchStickClip") && CaptureDirectory is string captureDirectory)
                {
                    Directory.CreateDirectory(Path.Combine(captureDirectory, "clip"));
                    yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
                    var frame = 0;
                    // Frames are numbered in order as f0000 onward: 15 still, 5 while the stick is
                    // pushed, 90 while the right thumb looks and 20 after both lift, giving 130 in
                    // all.
                    for (var i = 0; i < 15; i++)
                        yield return SaveWindow($"clip/f{frame++:0000}");
                    walkThumb = ++touchId;
                    lookThumb = ++touchId;
                    yield return TouchEvent(walkThumb, rest, TouchPhase.Began);
                    for (var i = 1; i <= 5; i++)
                    {
                        yield return TouchEvent(walkThumb, rest + new Vector2(0.15f * ringLift * i / 5f, 0.75f * ringLift * i / 5f),
                            TouchPhase.Moved);
                        yield return SaveWindow($"clip/f{frame++:0000}");
                    }
                    yield return TouchEvent(lookThumb, lookAt, TouchPhase.Began);
                    for (var i = 1; i <= 90; i++)
                    {
                        // The look thumb drifts right to 12% of the screen width while a sine of
                        // its step adds a small vertical wobble of up to 2% of the height.
                        yield return TouchEvent(lookThumb, lookAt + new Vector2(0.12f * screen.x * i / 90f,
                            0.02f * screen.y * Mathf.Sin(i / 15f)), TouchPhase.Moved);
                        yield return SaveWindow($"clip/f{frame++:0000}");
                    }
                    yield return TouchEvent(lookThumb, lookAt + new Vector2(0.12f * screen.x, 0f), TouchPhase.Ended);
                    yield return TouchEvent(walkThumb, rest, TouchPhase.Ended);
                    for (var i = 0; i < 20; i++)
                        yield return SaveWindow($"clip/f{frame++:0000}");
                    Debug.Log($"SelfTest: the stick's clip has {frame} frames in {Path.Combine(captureDirectory, "clip")}");
                }
            }
            // With the touch pass done, the desktop layout is forced on the same screen, and the
            // stick must neither show nor be drawn there.
            hud.PhoneCaptureReset();
            InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
            yield return Frames(30);
            yield return FrameSpot(treeAt, yaw, 3f, 0.04f);
            Check(!stick.Shown && !StickDrawn(),
                $"the desktop layout never shows the stick (shown {stick.Shown}, drawn {StickDrawn()})");
            // Panel scales are put back only after the desktop check, and the animals are unfrozen
            // last.
            foreach (var (panel, scale) in panelScales)
                panel.scale = scale;
            yield return SetAnimalsFrozen(false, "touch stick");

            // The pass's own helpers.
            bool StickDrawn() => hud.StickDrawnRing() != null;
            // Puts the HUD into the named capture state.
            void GrabWindow(string name) => states.Find(s => s.name == name).state?.Invoke();
            IEnumerator FrameSpot(Vector2 at, float spotYaw, float distance, float pitch)
            {
                orbit.Frame(Torlavex.World.SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y), at.y), distance, pitch, spotYaw);
                yield return Frames(10);
            }
            // The screen points of a grid, a quarter ring apart.
            IEnumerable<Vector2> Grid()
            {
                var step = DecorFarMostInOneBin * stick.RingPixels;
                for (var x = step; x < screen.x; x += step)
                    for (var y = step; y < screen.y; y += step)
                        yield return new Vector2(x, y);
            }
            // How much of the stick's zone the interface covers.
            string DimmedSlabs()
            {
                var zone = Grid().Where(p => p.x < screen.x * TouchStick.ZoneShare).ToList();
                return $" {zone.Count(p => hud.InterfaceAt(p))} of {zone.Count} points of the zone under the interface";
            }
            Vector2? FieldInZone() => Grid().Cast<Vector2?>().FirstOrDefault(p => TouchStick.Takes(p.Value, screen, hud.InterfaceAt));
            bool ClearOfControls(Vector2 at, out Vector2? control)
            {
                control = null;
                for (var i = 0; i < 16 && control == null; i++)
                {
                    var p = at + stick.RingPixels * new Vector2(Mathf.Cos(i * Mathf.PI / 8f), Mathf.Sin(i * Mathf.PI / 8f));
                    if (hud.InterfaceAt(p)) control = p;
                }
                if (control == null && hud.InterfaceAt(at)) control = at;
                return control == null;
            }
            // The open point of the right half nearest the share of the screen.
            Vector2? OpenField(Vector2 share, Vector2 size)
            {
                var want = new Vector2(size.x * (1f - share.x), size.y * share.y);
                return Grid().Where(p => p.x > size.x * 0.5f && !hud.InterfaceAt(p))
                    .OrderBy(p => (p - want).sqrMagnitude).Cast<Vector2?>().FirstOrDefault();
            }
            Vector2? ControlOnLeft(Vector2 size) => Grid().Where(p => p.x < size.x * 0.5f && hud.InterfaceAt(p)).Cast<Vector2?>().FirstOrDefault();
        }

        /// The walker's place on the ground, in site x and z: where the orbit camera stands.
        Vector2 WalkerAt()
        {
            var (x, z) = Torlavex.World.SiteFrame.FromUnity(bootstrap.CameraController.Target);
            return new Vector2(x, z);
        }

        /// The ground height at a site point, for the walk probe.
        float GroundHeight(Vector2 at) => bootstrap.GroundY(at.x, at.y);
    }
}
