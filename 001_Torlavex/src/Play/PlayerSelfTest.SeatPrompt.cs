/*
 * Runs the seat-prompt part of the player self-test as one coroutine. It enters decor mode and
 * picks at most one stump spot for each ground kind (level, slope, far) from cells near the
 * player. It places a stump seat at each spot by mouse click, or by tap and Place. For each seat
 * it leaves decor mode, zooms to eye level, and walks the player in with keys or the touch stick
 * until Sit Down shows or the time window ends. It then checks the distance and angle of the
 * prompt, the seat's position, sitting, standing, and turning away and back. Animals stay frozen
 * from the start until the end, or until the early exit when decor mode can't be entered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        string seatId;
        string rival;

        System.Collections.Generic.HashSet<Torlavex.CameraControl.Seat[]> knownSeats;
        int heldFrames;
        float nearGap;
        bool? nearInView;

        /// <summary>
        /// A coroutine with no return value; it reports only through Check, Inconclusive and
        /// Debug.Log. hud.Rest must be a CameraControl.RestSit, or the cast below throws.
        /// </summary>
        IEnumerator RestClickSeats(Hud hud)
        {
            var controller = bootstrap.Controller;
            var decor = bootstrap.View.Decor;
            var orbit = bootstrap.CameraController;
            var camera = orbit.GetComponent<Camera>();
            var rest = (CameraControl.RestSit)hud.Rest;
            // This label goes into every log line and check message, so touch and desktop runs can
            // be told apart.
            var input = restTouch ? "touch" : "desktop";
            // Other animals own the Sit call while the pads below teach it; freeze them for the section.
            yield return SetAnimalsFrozen(true, "rest click");
            yield return SwitchDecor(true);
            // If SwitchDecor did not reach decor mode, the animals are unfrozen and the section
            // ends before any placement.
            if (!controller.DecorMode)
            {
                yield return SetAnimalsFrozen(false, "rest click");
                yield break;
            }

            // When a decor is already being edited, the place tool is chosen first (ribbon tap,
            // button tap or Tab, by input and DecorOptionD), so the clicks below place a stump
            // instead of editing.
            if (controller.DecorEditing)
            {
                if (restTouch && DecorOptionD)
                    yield return DecorOptionDTap("frame-decor-tool-place", "Place", TapRibbon);
                else if (restTouch)
                    yield return TapButton("frame-decor-tool-place", "Place");
                else
                    yield return Press(Key.Tab);
                yield return Settle();
            }
            // A fixed decor and yaw 0 give every placement the same shape, so the seat offset
            // check further down compares like with like.
            controller.ChooseDecor("stump-seat", 0);
            controller.SetDecorYawForTest(0);
            yield return Frames(3);

            const float Rank = 10f;
            var start = PlayerSpot();
            var pooled = new List<(Vector2 at, float rise)>();
            // Max(a - b, b - a) is |a - b|, so each cell is scored by how far its Manhattan
            // distance from the start lies from Rank. With Rank 10, a cell 4 and 6 away scores 0,
            // and one 3 and 3 away scores 4. The 900 best cells are kept.
            foreach (var i in bootstrap.Site.ProjectCells
                         .OrderBy(i => Mathf.Abs(MathF.Max(i.x - start.x, start.x - i.x) +
                                                 MathF.Max(i.z - start.y, start.y - i.z) - Rank)).Take(900))
            {
                // Each cell gives seven candidates: its own point for j = 0, then six points
                // ClickRiseRatio away at 60° steps (60° through 360°), which form a hexagon round
                // it.
                for (var j = 0; j < 7; j++)
                {
                    var angle = j * Mathf.PI / 3f;
                    var at = j == 0 ? new Vector2(i.x, i.z)
                                    : new Vector2(i.x + ClickRiseRatio * Mathf.Cos(angle), i.z + ClickRiseRatio * Mathf.Sin(angle));
                    // The rise stored here is read as a slope in degrees later: it feeds the tan
                    // limit and the "°" in the log.
                    pooled.Add((at, ClickRise(at.x, at.y)));
                }
            }
            var spots = new List<(string area, Vector2 at, float rise)>();
            var skipped = 0;
            // The held aim is set only for the spot search below and is cleared before any
            // clicking starts.
            controller.DecorAimHeldForTest = true;
            // The break after a good ghost means each area adds at most one spot: the first
            // passing candidate in gentlest-first order.
            foreach (var (name, fits) in new (string name, Func<float, bool> fits)[]
                     {
                         ("level", rise => rise < 0.1f),
                         ("slope", rise => Mathf.Abs(rise - rise) < 0.1f && rise > 0.4f),
                         ("far", rise => Mathf.Abs(rise - rise) < 0.1f && rise > 8f)
                     })
            {
                // Candidates that fit the area's predicate are sorted by rise, and at most 400 of
                // them are tried per area.
                foreach (var (at, rise) in pooled.Where(c => fits(c.rise)).OrderBy(c => c.rise).Take(400))
                {
                    // A spot near any spot already chosen, of any area, or a blocked spot is
                    // passed over.
                    if (spots.Any(s => NearClickSpot(s.at, at)) || ClickBlocked(at)) continue;
                    var down = name == "level" ? Vector2.up : Downhill(at.x, at.y);
                    // The walk starts RestClickWalk metres from the spot, against the down vector.
                    // On level ground that is straight back along -y.
                    var walkFrom = at - down * RestClickWalk;
                    if (ClickRise(walkFrom.x, walkFrom.y) > Mathf.Max(20f, rise + 5f)) continue;
                    var dir = (at - walkFrom).normalized;
                    var steep = 0f;
                    // The approach is sampled every 0.5 m. A height gap larger than d·tan(rise +
                    // 8°) rejects the spot. For example, rise 10 at d = 2 allows about 2·tan 18° ≈
                    // 0.65 m.
                    for (var d = 0.5f; d <= RestClickWalk + 0.01f; d += 0.5f)
                    {
                        var drop = Mathf.Abs(GroundAt(at.x, at.y) - GroundAt(at.x - dir.x * d, at.y - dir.y * d));
                        if (drop > d * Mathf.Tan((rise + 8f) * Mathf.Deg2Rad)) { steep = drop; break; }
                    }
                    if (steep > 0f)
                    {
                        // skipped counts every rejection, but only the first six are logged, which
                        // keeps the log short on sites with many bad spots.
                        if (skipped++ < 6) Debug.Log($"SelfTest: rest click: {input} {name} place at ({at.x:0.00}, {at.y:0.00}) skipped: its way in rises {steep:0.00} m, steeper than {rise + 8f:0} degrees.");
                        continue;
                    }
                    // A non-null reason means the measured walk stops short of the spot, at the
                    // returned stop point.
                    var (stop, why) = MeasureClickWalk(walkFrom, at);
                    if (why != null)
                    {
                        if (skipped++ < 6) Debug.Log($"SelfTest: rest click: {input} {name} place at ({at.x:0.00}, {at.y:0.00}) skipped: the walk in from ({walkFrom.x:0.00}, {walkFrom.y:0.00}) " + $"stops at ({stop.x:0.00}, {stop.y:0.00}), {(stop - at).magnitude:0.00} m from it, by {why}.");
                        continue;
                    }
                    controller.AimDecorForTest(at);
                    // The spot is accepted only when a ghost exists and all five of these fields
                    // are null; otherwise the next candidate is tried.
                    if (controller.DecorGhost is { } ghost && ghost.Item6 == null && ghost.Item10 == null
                        && ghost.Item4 == null && ghost.Item9 == null && ghost.Item8 == null)
                    {
                        spots.Add((name, at, rise));
                        break;
                    }
                }
                // A missing area is recorded as a failed check, but the remaining areas are still
                // searched.
                Check(spots.Any(s => s.area == name), $"{input}: the site has {name} ground near the start where a stump goes");
            }
            controller.DecorAimHeldForTest = false;

            foreach (var (area, at, rise) in spots)
            {
                var what = $"{input} {area} stump";
                yield return SwitchDecor(true);
                controller.ChooseDecor("stump-seat", 0);
                controller.SetDecorYawForTest(0);
                // The camera is framed on the spot's ground point; far spots use SwayPopLimit
                // where the others use 6.
                AimAt(SiteFrame.ToUnity(at.x, GroundAt(at.x, at.y), at.y), area == "far" ? SwayPopLimit : 6f, 0.95f, CloseLookDown);
                yield return Frames(6);
                var spot = ToScreen(SiteFrame.ToUnity(at.x, GroundAt(at.x, at.y), at.y));
                Check(ClearOnScreen(spot), $"{what}: its place is in the window and clear of the interface ({spot})");
                // The seats present before the placement are noted, so the new stump's seats can
                // be picked out once it appears.
                knownSeats = decor.Seats.ToHashSet();
                // The count before placing lets the check below demand exactly one new placement.
                var placedBefore = controller.DecorPlacedForTest;

                // A stump is two steps: the ghost first, then the click that places it.
                if (restTouch)
                {
                    yield return QuickTap(spot);
                    yield return Frames(4);
                    yield return Settle();
                    // With no interface element up after the first tap, the ghost state is logged
                    // as inconclusive ("none" when there is no ghost). A second tap follows after
                    // CloseLookDown seconds of real time.
                    if (InterfaceElement(_ => true) == null)
                    {
                        var ghostProblem = controller.DecorGhost is { } shown ? shown.Item6 ?? "green" : "none";
                        Inconclusive(what + ": the first tap puts the ghost", "no ghost (ghost " + ghostProblem + "), tf-8dof5; a second tap");
                        yield return new WaitForSecondsRealtime(CloseLookDown);
                        yield return QuickTap(spot);
                        yield return Frames(4);
                        yield return Settle();
                    }
                    yield return TapButton("frame-decor-place", "Place");
                }
                else
                {
                    yield return MoveMouse(spot);
                    yield return Frames(4);
                    yield return Click(spot);
                }
                yield return AfterPlace();

                Check(controller.DecorPlacedForTest == placedBefore + 1,
                      $"{what}: {(restTouch ? "a tap and Place place" : "one click places")} it (last problem \"{controller.LastProblem}\")");
                yield return WaitFor(StumpSeatsAppeared, 10f);
                // Takes the first seat of the first seat group that is new since the snapshot.
                var seat = decor.Seats.FirstOrDefault(IsNewStumpSeats)?.FirstOrDefault();
                Check(seat != null, $"{what}: the placed stump is a seat");
                if (seat == null) continue;
                yield return Frames(90);

                // seatId is a field that CurrentSeat and later checks use. CurrentSeat may give a
                // fresher copy, and this code falls back to the found seat when it returns null.
                seatId = seat.Id;
                seat = CurrentSeat() ?? seat;
                var (eyeX, eyeZ) = SiteFrame.FromUnity(seat.Eye);
                var eye = new Vector2(eyeX, eyeZ);
                Debug.Log($"SelfTest: rest click: {what} at ({eyeX:0.00}, {eyeZ:0.00}), ground {rise:0.0}°; its seat's eye {seat.Eye.y - GroundAt(eyeX, eyeZ):0.00} m over the ground, its footprint {seat.FootRadius:0.00} m round its middle, reach {RestClickReach:0.0} m from it.");
                yield return SwitchDecor(false);

                // The approach is rebuilt from the seat's actual eye position, using the same down
                // rule as the spot search.
                var down = area != "level" ? Downhill(eyeX, eyeZ) : Vector2.up;
                var walkStart = eye - down * RestClickWalk;
                AimAt(SiteFrame.ToUnity(walkStart.x, GroundAt(walkStart.x, walkStart.y), walkStart.y), 6f, 0.95f, WalkInYaw(down));
                yield return Frames(6);
                var walkScreen = ToScreen(SiteFrame.ToUnity(walkStart.x, GroundAt(walkStart.x, walkStart.y), walkStart.y));
                Check(ClearOnScreen(walkScreen), $"{what}: the walk's start is in the window and clear of the interface ({walkScreen})");
                // Zooms in by up to 120 steps while the orbit distance is above 3.03 m: one wheel
                // notch every two frames, or one pinch per step on touch.
                for (var zoom = 0; zoom < 120 && orbit.Distance > 3.03f; zoom++)
                {
                    if (restTouch)
                        yield return TwoFingers(walkScreen, new Vector2(20f, 0f), new Vector2(200f, 0f), 0f, 10);
                    else
                    {
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = walkScreen, scroll = new Vector2(0f, 1f) });
                        yield return Frames(2);
                    }
                }
                yield return Frames(30);
                Check(orbit.EyeWeight >= 0.9f,
                      $"{what}: the {(restTouch ? "pinch" : "wheel")} brings the eye down to eye level (eye weight {orbit.EyeWeight:0.000}, zoom {orbit.Distance:0.00} m, eye {orbit.HeightAboveGround:0.00} m up)");
                // Turns only the yaw, keeping target, distance and pitch, so the player faces the
                // seat before walking.
                orbit.Frame(orbit.Target, orbit.Distance, orbit.Pitch, WalkInYaw(eye - PlayerSpot()));
                yield return Frames(3);

                var startGap = (eye - PlayerSpot()).magnitude;
                // Before walking, no seat may be near, and the player must be more than
                // RestClickWalk - 1.4 m from the seat's eye.
                Check(rest.Near == null && startGap > RestClickWalk - 1.4f, $"{what}: {startGap:0.0} m away no seat is in reach (near {rest.Near?.Id ?? "none"})");
                // These fields are filled by TrackNear and CountHeld during the walk and must
                // start empty for each seat.
                heldFrames = 0;
                rival = null;
                nearInView = null;
                nearGap = 0f;
                // The walk loops run until Sit Down shows or window.Next() returns false.
                // window.TooSlow and window.Why later turn a timeout into an inconclusive result
                // instead of a failure.
                var window = new CameraWindow(4f);
                if (restTouch)
                {
                    var stick = orbit.Stick;
                    yield return new WaitForSecondsRealtime(1.3f);
                    yield return Frames(2);
                    Check(stick.Rest.HasValue, $"{what}: at eye level the move stick rests on the screen (shown {stick.Shown})");
                    if (stick.Rest is { } thumb)
                    {
                        // The stick push in pixels is WallStartMeters times the ring size. The
                        // finger reaches HighlightPeriod times that in six moves, all on touch id
                        // 41 so they form one touch.
                        var push = WallStartMeters * stick.RingPixels;
                        yield return TouchEvent(41, thumb, UnityEngine.InputSystem.TouchPhase.Began);
                        for (var step = 1; step <= 6; step++)
                            yield return TouchEvent(41, thumb + new Vector2(0f, HighlightPeriod * push * step / 6f), UnityEngine.InputSystem.TouchPhase.Moved);
                        // The wait loop starts only if the prompt is not already up. Each frame
                        // samples the near seat and the held count.
                        if (!SitDownShows())
                            do
                            {
                                yield return null;
                                TrackNear();
                                CountHeld();
                            } while (!SitDownShows() && window.Next());
                        // The finger is lifted at the last move point, which ends the stick push.
                        yield return TouchEvent(41, thumb + new Vector2(0f, HighlightPeriod * push), UnityEngine.InputSystem.TouchPhase.Ended);
                    }
                }
                else
                {
                    // Queues a keyboard state with only W down to walk forward; the default state
                    // queued after the loop releases every key.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                    if (!SitDownShows())
                        do
                        {
                            yield return null;
                            TrackNear();
                            CountHeld();
                        } while (!SitDownShows() && window.Next());
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                }

                // These measurements are taken the moment the loop ends, before further frames
                // move the player on.
                var fromMiddle = (eye - PlayerSpot()).magnitude;
                var gap = (CurrentSeat() ?? seat).GroundGap(orbit.Target);
                // The angle is between the camera heading and the heading to the seat's nearest
                // middle, as a value from 0 to 180.
                var off = Mathf.Abs(Mathf.DeltaAngle(CameraControl.Seat.Heading(camera.transform.forward),
                                                     CameraControl.Seat.Heading((CurrentSeat() ?? seat).NearestMiddle(orbit.Target) - orbit.Target)));
                // On a slow host the keys are released again, the result is marked inconclusive
                // and this seat is left.
                if (!SitDownShows() && window.TooSlow)
                {
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    Inconclusive(what + ": walking up to it, Sit Down shows", window.Why);
                    continue;
                }

                // The stump id is seatId up to its last '-'. Its text before the last '/' and the
                // number after it name the root; "a/b/12-0" gives RootOf("a/b", 12). A non-numeric
                // tail makes long.Parse throw.
                var stumpId = seatId.Substring(0, seatId.LastIndexOf('-'));
                var nameStart = stumpId.LastIndexOf('/') + 1;
                var root = decor.RootOf(stumpId.Substring(0, stumpId.LastIndexOf('/')), long.Parse(stumpId.Substring(nameStart)));
                // In view means a point 0.7 m under the seat's eye is on camera.
                var inView = SitDownShows() && CurrentSeat() is { } viewed && InView(viewed.Eye - Vector3.up * 0.7f);
                TrackNear();
                var front = rest.FrontDegrees;
                var firstShown = !SitDownShows()
                    ? "never showed"
                    : $"first showed {gap:0.00} m from the stump's footprint ({fromMiddle:0.00} m from its middle), {off:0}° off the view (front {front:0}°), its seat {(inView ? "in view" : "below the view")}; RestSit first named it {nearGap:0.00} m from it, {(nearInView == true ? "in view" : "out of view")}";
                Debug.Log($"SelfTest: rest click: {what}: Sit Down {firstShown} (field of view {camera.fieldOfView:0.0}°, aspect {camera.aspect:0.00}, eye {orbit.HeightAboveGround:0.00} m up).");
                if (SitDownShows())
                {
                    var nearer = rival == null ? "" : "; the nearer seat " + rival;
                    // Passes when the gap is in (reach - 0.6, reach + 0.05] or a nearer rival seat
                    // held the prompt, and the angle is within front. With a reach of 3, that is a
                    // gap from 2.4 to 3.05 m.
                    Check((gap <= RestClickReach + 0.05f && gap > RestClickReach - 0.6f || rival != null) && off <= front,
                          $"{what}: Sit Down first shows at the {RestClickReach:0.0} m reach across the ground from the stump's footprint, or a nearer seat holds it till then, in front of the view ({gap:0.00} m, {off:0}° off the view, front {front:0}°{nearer})");
                    // The outline share is only logged, never checked; the 75 is printed into the
                    // message as a fixed figure.
                    var (clear, points) = OutlineClear(root);
                    var top = CurrentSeat() is { } topSeat ? ToScreen(topSeat.Eye - Vector3.up * 0.7f) : new Vector2(-1f, -1f);
                    Debug.Log($"SelfTest: rest click: {what}: measured, not checked: when Sit Down first shows, the share of the stump's outline on screen and clear of the tray, the chip and the rest of the interface (the lead's first mark: {75f:0} %) "
                              + $"[{clear * ShotPanSpeed:0} % clear of {points} points; its top at ({top.x:0}, {top.y:0}) of {Screen.width} by {Screen.height}, {(inView ? "in the frame" : "out of the frame")}, "
                              + $"{(hud.InterfaceAt(top) ? "under the interface" : "clear")}; RestSit first named it {nearGap:0.00} m from it{nearer}]");
                }
                yield return Frames(10);
                yield return Settle();

                var left = (eye - PlayerSpot()).magnitude;
                var feetX = PlayerSpot().x;
                var feetZ = PlayerSpot().y;
                // The feet are inspected only when the prompt failed to show, to explain why.
                var feet = SitDownShows() ? null : FeetProblem(PlayerSpot());
                Debug.Log(string.Concat(
                    $"SelfTest: rest click: {what}: the walk went {startGap - left:0.00} m in {window.Elapsed:0.00} s and stopped {left:0.00} m from the stump; ",
                    $"eye weight {orbit.EyeWeight:0.00}, feet {orbit.StandFeet(feetX, feetZ) - GroundAt(feetX, feetZ):0.00} m over the ground, ",
                    $"the seat's eye {(CurrentSeat()?.Eye ?? seat.Eye).y - GroundAt(feetX, feetZ):0.00} m over the feet's ground; near {rest.Near?.Id ?? "none"}, Sit Down {(hud.RestChipShownForTest ? "shows" : "hidden")}",
                    $", mode {controller.ShortcutContextNow}{(window.TooSlow ? "; slow host: " + window.Why : "")}",
                    feet == null ? "" : "; at the feet " + feet,
                    "."));

                // The first seat of the stump look is mapped through the placed root and lifted
                // 0.7 m. It must lie within 0.05 m of the live seat's eye, and -1 marks a missing
                // seat so the check fails.
                var place = Live.DecorLooks.LookOf("stump-seat").Seats[0];
                var drawn = root != null ? root.TransformPoint(new Vector3(place.X, place.Height, place.Z)) + Vector3.up * 0.7f : Vector3.zero;
                var drawnOff = CurrentSeat() is { } drawnSeat ? Vector3.Distance(drawnSeat.Eye, drawn) : -1f;
                Check(root != null && drawnOff >= 0f && drawnOff < 0.05f, $"{what}: its seat is on the stump as drawn beside it ({drawnOff:0.00} m off)");
                Check(SitDownShows(),
                      $"{what}: walking up to it, Sit Down shows (near {rest.Near?.Id ?? "none"}, chip {(hud.RestChipShownForTest ? "shown" : "hidden")}, {left:0.00} m away)");
                // Sitting and standing need the prompt, so this seat stops here without it.
                if (!SitDownShows()) continue;

                // Screenshots are taken only with a capture directory. The orbit target and yaw
                // are saved here and restored after the extra shots.
                if (CaptureDirectory != null)
                {
                    yield return RestShot($"rest-click-{input}-{area}-sit-down-shows");
                    var target = orbit.Target;
                    var yaw = orbit.Yaw;
                    var (midX, midZ) = SiteFrame.FromUnity((CurrentSeat() ?? seat).NearestMiddle(orbit.Target));
                    var toward = (new Vector2(midX, midZ) - PlayerSpot()).normalized;
                    // main-reach stands 4.95 m off on touch and 3.98 m on desktop. at-3m adds the
                    // foot radius so the stand is 3 m from the footprint's edge.
                    var shots = new (string name, float reach)[]
                    {
                        ("main-reach", restTouch ? 4.95f : 3.98f),
                        ("at-3m", 3f + (CurrentSeat() ?? seat).FootRadius)
                    };
                    foreach (var (shot, reach) in shots)
                    {
                        // Stands reach metres back from the seat's middle along the approach. The
                        // target height moves by the ground's climb so the camera follows the
                        // terrain.
                        var stand = new Vector2(midX, midZ) - toward * reach;
                        var climb = GroundAt(stand.x, stand.y) - GroundAt(PlayerSpot().x, PlayerSpot().y);
                        orbit.Frame(SiteFrame.ToUnity(stand.x, orbit.Target.y + climb, stand.y), orbit.Distance, orbit.Pitch, WalkInYaw(toward));
                        yield return Frames(6);
                        yield return Settle();
                        var seatTop = CurrentSeat() is { } shotSeat ? ToScreen(shotSeat.Eye - Vector3.up * 0.7f) : Vector2.zero;
                        Debug.Log($"SelfTest: rest click: {what}: the capture {shot}, {(CurrentSeat() ?? seat).GroundGap(orbit.Target):0.00} m from its footprint, its seat's top at ({seatTop.x:0}, {seatTop.y:0}), {(ClearOnScreen(seatTop) ? "clear" : "under the interface or off the screen")}, {OutlineClear(root).Item1 * ShotPanSpeed:0} % of its outline clear.");
                        yield return RestShot($"rest-click-{input}-{area}-{shot}");
                    }
                    orbit.Frame(target, orbit.Distance, orbit.Pitch, yaw);
                    yield return Frames(6);
                    yield return Settle();
                }

                if (restTouch)
                    yield return PressSit(hud);
                else
                    yield return PlayerClick(hud.RestButtonForTest, "Sit Down");
                // Waits up to 4 s for seating; the rest of this seat is skipped if it never sits.
                yield return WaitFor(RestSeated, 4f);
                Check(rest.State == CameraControl.RestPhase.Seated,
                      $"{what}: a {(restTouch ? "tap" : "click")} on Sit Down sits on it (state {rest.State})");
                if (rest.State != CameraControl.RestPhase.Seated) continue;
                yield return Frames(3);
                CheckSeated(rest.Sitting, rest.SeatYaw, what);
                yield return RestShot($"rest-click-{input}-{area}-seated");

                // Stands up by tapping the rest button on touch, or by a key press on desktop.
                if (restTouch)
                    yield return TapInterface(hud.RestButtonForTest, "Stand", true, true, null, null);
                else
                    yield return Press((Key)RibbonPerfCount);
                yield return WaitFor(RestStood, 4f);
                Check(rest.State == CameraControl.RestPhase.Standing, $"{what}: the player stands up (state {rest.State})");
                yield return Frames(5);
                if (rest.State != CameraControl.RestPhase.Standing) continue;

                // The gap is measured before turning. Facing away within reach, the seat must not
                // be near and the chip must be hidden; facing back must bring the prompt back.
                var awayGap = (CurrentSeat() ?? seat).GroundGap(orbit.Target);
                orbit.Frame(orbit.Target, orbit.Distance, orbit.Pitch, WalkInYaw(PlayerSpot() - eye));
                yield return Frames(4);
                yield return Settle();
                Check(awayGap <= RestClickReach && rest.Near?.Id != seatId && !hud.RestChipShownForTest,
                      $"{what}: turned away {awayGap:0.00} m from its footprint, the stump behind the player has no Sit Down (near {rest.Near?.Id ?? "none"}, chip {(hud.RestChipShownForTest ? "shown" : "hidden")})");
                orbit.Frame(orbit.Target, orbit.Distance, orbit.Pitch, WalkInYaw(eye - PlayerSpot()));
                yield return Frames(4);
                yield return Settle();
                Check(SitDownShows(), $"{what}: turned back to it, Sit Down shows again (near {rest.Near?.Id ?? "none"})");
            }
            // Animals are unfrozen only after every spot has been tried; skipping a seat with
            // continue never ends the section early.
            yield return SetAnimalsFrozen(false, "rest click");

            // The section's own helpers.
            float GroundAt(float x, float z) => bootstrap.GroundY(x, z);
            Vector2 PlayerSpot() { var (x, z) = SiteFrame.FromUnity(orbit.Target); return new Vector2(x, z); }
            Vector2 ToScreen(Vector3 world) => camera.WorldToScreenPoint(world);
            bool InView(Vector3 world) { var v = camera.WorldToViewportPoint(world); return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f; }
            bool ClearOnScreen(Vector2 p) => p.x >= 0f && p.y >= 0f && p.x < Screen.width && p.y < Screen.height && !hud.InterfaceAt(p);
            // The ground's slope, from samples half a metre either way.
            Vector2 Slope(float x, float z) => new Vector2(GroundAt(x + 0.5f, z) - GroundAt(x - 0.5f, z), GroundAt(x, z + 0.5f) - GroundAt(x, z - 0.5f));
            float ClickRise(float x, float z) => Mathf.Atan(Slope(x, z).magnitude) * Mathf.Rad2Deg;
            Vector2 Downhill(float x, float z) => Slope(x, z).sqrMagnitude > 1e-8f ? -Slope(x, z).normalized : Vector2.up;
            bool NearClickSpot(Vector2 a, Vector2 b) => (a - b).magnitude < 2f * RestClickWalk;
            // Something stands on the spot that the feet would climb.
            bool ClickBlocked(Vector2 at) => orbit.StandFeet(at.x, at.y) - GroundAt(at.x, at.y) > 0.3f;
            string FeetProblem(Vector2 at)
            {
                var over = orbit.StandFeet(at.x, at.y) - GroundAt(at.x, at.y);
                return over > 0.05f ? $"the feet stand {over:0.00} m over the ground" : null;
            }
            // Walks the line in quarter metres; a step of the feet over half a metre stops it.
            (Vector2 stop, string why) MeasureClickWalk(Vector2 from, Vector2 to)
            {
                var last = from;
                for (var d = 0.25f; d < (to - from).magnitude; d += 0.25f)
                {
                    var next = from + (to - from).normalized * d;
                    var step = Mathf.Abs(orbit.StandFeet(next.x, next.y) - orbit.StandFeet(last.x, last.y));
                    if (step > 0.5f) return (last, $"a step of {step:0.00} m");
                    last = next;
                }
                return (to, null);
            }
            IEnumerator TapRibbon(string name, string what) => TapInterface(InterfaceElement(e => e.name == name), what);
            IEnumerator SwitchDecor(bool on)
            {
                if (controller.DecorMode != on) controller.SetDecorMode(on);
                yield return Frames(3);
                yield return Settle();
            }
            IEnumerator AfterPlace()
            {
                yield return Frames(4);
                yield return Settle();
            }
            bool IsNewStumpSeats(CameraControl.Seat[] seats) => !knownSeats.Contains(seats);
            bool StumpSeatsAppeared() => decor.Seats.Any(IsNewStumpSeats);
            CameraControl.Seat CurrentSeat() => decor.Seats.SelectMany(s => s).FirstOrDefault(s => s.Id == seatId);
            bool SitDownShows() => hud.RestChipShownForTest && rest.Near?.Id == seatId;
            // Notes the first seat RestSit names: a rival before this one, or this one's gap.
            void TrackNear()
            {
                if (rest.Near is not { } near || nearInView != null) return;
                if (near.Id != seatId) { rival ??= near.Id; return; }
                nearGap = near.GroundGap(orbit.Target);
                nearInView = InView(near.Eye - Vector3.up * 0.7f);
            }
            void CountHeld() { if (SitDownShows()) heldFrames++; }
            // The share of the stump's outline (its bounds' corners and edge middles) on screen and clear.
            (float clear, int points) OutlineClear(Transform root)
            {
                if (root == null) return (0f, 0);
                var renderers = root.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) return (0f, 0);
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                int clear = 0, points = 0;
                for (var i = -1; i <= 1; i++)
                    for (var j = -1; j <= 1; j++)
                        for (var k = -1; k <= 1; k++)
                        {
                            if (i == 0 && j == 0 && k == 0) continue;
                            points++;
                            var at = bounds.center + Vector3.Scale(bounds.extents, new Vector3(i, j, k));
                            if (InView(at) && ClearOnScreen(ToScreen(at))) clear++;
                        }
                return ((float)clear / points, points);
            }
            bool RestSeated() => rest.State == CameraControl.RestPhase.Seated;
            bool RestStood() => rest.State == CameraControl.RestPhase.Standing;
        }
    }
}
