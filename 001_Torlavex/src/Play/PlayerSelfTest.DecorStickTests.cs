/*
 * Runs a scripted touch test of decor placing and moving in the stick's zone of the screen,
 * recording each result through test.Check and logging the measured distances.
 * PlaceAndMoveInStickZone is the main sequence: it picks the Place tool and the bench, taps and
 * drags the ghost, checks that no stick shows while the colour strip is open, then places the
 * bench, selects it, switches to Move and drags it. TapFrameButton carries every button tap,
 * CloseColourStrip closes the colour strip and TapFieldSpot checks a spot before tapping it. All of
 * them share the controller, stick and hud state, and PlaceAndMoveInStickZone hands one shot object
 * to each drag.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// <summary>Places and moves decor with the stick in place, the way the drags do: a tap puts the ghost down,
        /// a drag that starts on it walks it along, and in Move the same drag on a picked-up bench moves the bench.</summary>
        private sealed partial class DecorCheck
        {

            /// <summary>Taps a frame button, through the option's own tap where the step asks for it; the catalogue
            /// button is left alone while the catalogue is already open.</summary>
            internal IEnumerator TapFrameButton(string name, string what)
            {
                // The catalogue button is skipped only when OptionDLayout() is true and the catalogue is
                // already open; otherwise it is tapped even while open.
                if (OptionDLayout() && name == "frame-decor-catalogue" && hud.DecorCatalogueOpen) yield break;
                if (OptionDLayout() && DecorOptionDStep(name))
                {
                    // TapNamed is handed to DecorOptionDTap as the tap to perform, and the yield break
                    // keeps the plain TapNamed tap below from firing a second time.
                    yield return test.DecorOptionDTap(name, what, TapNamed);
                    yield break;
                }
                yield return TapNamed(name, what);
            }

            /// <summary>Saves the window as the next numbered decor clip.</summary>
            internal IEnumerator SaveClip()
            {
                // The counter is post-incremented, so the first call saves decor-clip-000 and the
                // next decor-clip-001; it carries over between calls on this instance.
                yield return test.SaveWindow(string.Format("decor-clip-{0:000}", clip++));
            }

            /// <summary>Closes the colour strip with its X, when it shows.</summary>
            internal IEnumerator CloseColourStrip()
            {
                // Nothing is tapped when the strip is missing or not displayed, so this can be
                // called whether or not the strip is open.
                var strip = test.InterfaceElement(e => e.name == "decor-colour-strip");
                if (strip != null && Displayed(strip))
                    yield return TapFrameButton("decor-colour-close", "the colours' X");
            }

            /// <summary>Places and moves with the stick: switches back to Place, taps the ghost's place in the stick's
            /// zone, drags the ghost, and checks it follows the finger while the camera stands still; then puts the
            /// bench down, switches to Move, drags the bench the same way and checks the bench followed and never
            /// the camera.</summary>
            internal IEnumerator PlaceAndMoveInStickZone(SiteData.Cell spot)
            {
                // Both drags share this shot; zone is an x bound in pixels, and a drag start
                // counts as inside the stick's zone only when its x is below it.
                var shot = new FieldPan
                {
                    scope = new DecorTour { test = test, controller = controller, hud = hud, touch = touch, view = view, stick = stick, stickScreen = stickScreen },
                    orbit = test.bootstrap.CameraController,
                    reach = WallStartMeters * stick.RingPixels,
                    zone = stickScreen.x * CloseLookDown,
                };

                // The Place tool is tapped only while DecorEditing is set, so the sequence always
                // begins in Place.
                if (controller.DecorEditing)
                    yield return TapFrameButton("frame-decor-tool-place", "Place");
                controller.ChooseDecor(WalkInBenchId, 0);
                FrameSpot(spot.x, spot.z, 20f, Array.Empty<Vector2>());
                yield return shot.Settle();
                yield return PlayerSelfTest.SettleShort();

                // A failed Check does not end the coroutine; the pattern match on the next line
                // ends it when no spot was found, so nothing after it runs without a ghost spot.
                test.Check(shot.FreeSpot().HasValue, $"the stick's zone has field for the ghost, clear of the thumb at {StickPlace()}");
                if (!(shot.FreeSpot() is { } ghost0)) yield break;
                yield return TapFieldSpot(ghost0, "the ghost's place in the stick's zone", quick: true);
                // Four frames pass before GhostSpot() is read, because the check takes GhostSpot() having a
                // value as the sign that the tap placed the ghost.
                yield return PlayerSelfTest.Frames(4);
                test.Check(GhostSpot().HasValue, $"a tap in the stick's zone puts the ghost there ({ghost0})");
                yield return shot.PanCheck("place-high");

                // While the colour strip is open no stick shows at all.
                if (LayoutPlaced())
                {
                    // Colors… is tapped only when the strip is not already displayed, so the strip
                    // is open before the stick is checked.
                    var shown = test.InterfaceElement(e => e.name == "decor-colour-strip");
                    if (shown == null || !Displayed(shown))
                        yield return TapFrameButton("decor-swatch-open", "Colors…");
                    yield return PlayerSelfTest.SettleShort();
                    var beside = StickProblem();
                    Debug.Log(
                        $"SelfTest: decor stick, place-high with the colour strip: shown {stick.Shown}, rests at {stick.Rest?.ToString() ?? "nowhere"}, {beside ?? "clear of the interface"}");
                    // Only the exact string "hidden" passes; a null result, logged as clear of the
                    // interface, fails.
                    test.Check(beside == "hidden", "with the colour strip open no stick shows (" + (beside ?? "shown, clear") + ")");
                    yield return test.SaveWindow("decor-stick-place-strip");
                    // The strip is closed before the ghost is tapped and dragged, so the drag
                    // checks below run with it shut.
                    yield return CloseColourStrip();
                }

                yield return shot.Settle();
                // The ghost is tapped again only when FreeSpot finds a spot after the push; if none is
                // found, the drag below uses wherever GhostSpot() reports the ghost.
                if (shot.FreeSpot() is { } ghost1)
                {
                    yield return TapFieldSpot(ghost1, "the ghost's place in the stick's zone, after the push", quick: true);
                    yield return PlayerSelfTest.Frames(4);
                }

                // A drag that starts on the ghost walks the ghost along under the finger; the stick never takes it
                // and the camera stands still.
                if (GhostSpot() is { } ghost)
                {
                    // The drag starts at the ghost's world position turned into a screen point by
                    // ScreenOf.
                    var drag = new ShortStroke { pan = shot, from = ScreenOf(ghost.x, ghost.y) };
                    // Each of the four offsets is mapped through drag.Along, kept only if GroundAt
                    // accepts it, and the lowest by Side is taken; if none pass, FirstOrDefault
                    // yields Vector2.zero, which ready treats as no target.
                    var toward = new[] { new Vector2(WallStartMeters, 0.6f), new Vector2(-0.8f, 0.6f), new Vector2(WallStartMeters, -0.6f), new Vector2(-0.8f, -0.6f) }
                        .Select(drag.Along).Where(GroundAt).OrderBy(drag.pan.Side).FirstOrDefault();
                    // The drag runs only when it starts left of the zone bound, its start is
                    // accepted by GroundAt and a target was found.
                    var ready = drag.from.x < drag.pan.zone && GroundAt(drag.from) && toward != Vector2.zero;
                    test.Check(ready, $"the ghost stands on the field in the stick's zone, with field to drag it to ({drag.from}, the zone to {drag.pan.zone:0} px; to {toward})");
                    if (ready)
                    {
                        // A fresh touch id keeps this drag apart from the earlier taps.
                        int fling = test.NextInterfaceTouch();
                        var cameraAtStart = drag.pan.Ground();
                        var sawStick = false;
                        yield return test.TouchEvent(fling, drag.from, TouchPhase.Began);
                        // The eight Moved events land at fractions i/8 of the way, the fourth at
                        // the midpoint; sawStick is OR-ed at each one, so a single step with the
                        // stick held or pending fails the check.
                        for (int i = 1; i <= 8; i++)
                        {
                            yield return test.TouchEvent(fling, Vector2.Lerp(drag.from, toward, i / 8f), TouchPhase.Moved);
                            sawStick |= stick.Held || stick.Pending.HasValue;
                        }
                        yield return PlayerSelfTest.Frames(4);
                        yield return test.TouchEvent(fling, toward, TouchPhase.Ended);
                        yield return PlayerSelfTest.Frames(6);
                        var landed = GhostSpot();
                        // With no ghost read back, offFinger is infinite and ghostMoved is 0, so
                        // both parts of the check fail rather than throw.
                        var offFinger = landed is { } at ? Vector2.Distance(ScreenOf(at.x, at.y), toward) : float.PositiveInfinity;
                        var cameraFar = Vector2.Distance(drag.pan.Ground(), cameraAtStart);
                        var ghostMoved = landed is { } to ? Vector2.Distance(to, ghost) : 0f;
                        Debug.Log($"SelfTest: decor stick, place-high: a drag from the ghost at {drag.from} to {toward} {(sawStick ? "took the stick" : "was not the stick's")}; the ghost moved {ghostMoved:0.00} m and stands {offFinger:0} px from the finger; the camera moved {cameraFar:0.00} m");
                        // Passing needs no stick, a ghost moved over 0.2 m and ending within half
                        // the drag length of the finger (under 100 px for a 200 px drag), and the
                        // camera moved under 0.05 m.
                        test.Check(!sawStick && ghostMoved > 0.2f && offFinger < 0.5f * Vector2.Distance(drag.from, toward) && cameraFar < 0.05f,
                            $"a drag that starts on the ghost in the stick's zone moves the ghost (the stick {(sawStick ? "took it" : "left it")}, the ghost {offFinger:0} px from the finger, the camera {cameraFar:0.00} m)");
                    }
                }

                // Item1 is captured before Place is tapped and supplies the cell index and origin
                // used to find and locate the bench.
                var placed = controller.DecorGhost?.Item1;
                yield return TapFrameButton("frame-decor-place", "Place");
                yield return Settle(15f);

                var previewed = placed != null ? LastDecorItem(placed) : null;
                test.Check((string?)previewed?["item"] == WalkInBenchId, $"Place puts the bench down ({previewed})");
                if (previewed is null || placed is null) yield break;
                // benchId pairs the cell index with the item's n value, the same shape compared
                // against DecorSelected.
                var benchId = (placed.index, (long)previewed["n"]);
                // The item's stored x and z are divided by ShotPanSpeed and added to the cell's
                // origin to give the bench's position.
                float onX = placed.x + (long)previewed["x"] / ShotPanSpeed;
                float onZ = placed.z + (long)previewed["z"] / ShotPanSpeed;

                yield return TapFrameButton("frame-decor-tool-edit", "Edit");
                // Tapping the bench's screen point in Edit is expected to select it, which the
                // next check confirms.
                yield return test.QuickTap(ScreenOf(onX, onZ));
                test.Check(controller.DecorSelected == benchId, $"a tap selects the bench ({controller.DecorSelected})");
                yield return TapFrameButton("frame-decor-move", "Move");
                yield return shot.Settle();

                // Move: the same drag on the picked-up bench moves the bench, and the camera stands still.
                var move = new FullStroke { pan = shot, from = ScreenOf(onX, onZ) };
                // The same offsets are tried in a different order, and the first one GroundAt accepts
                // is taken, with no ranking.
                var away = new[] { new Vector2(-0.8f, 0.6f), new Vector2(WallStartMeters, 0.6f), new Vector2(-0.8f, -0.6f), new Vector2(WallStartMeters, -0.6f) }
                    .Select(move.Along).FirstOrDefault(GroundAt);
                var holds = controller.DecorHoldsAt(move.from);
                // armed also requires DecorMoving and DecorHoldsAt at the start point, so the drag
                // begins on a bench that is actually picked up.
                var armed = controller.DecorMoving && move.from.x < move.pan.zone && holds && away != Vector2.zero;
                test.Check(armed, $"Move picks the bench up in the stick's zone, with field to drag it to (moving {controller.DecorMoving}; at {move.from}, the zone to {move.pan.zone:0} px, on the moving items {holds}; to {away})");
                if (armed)
                {
                    int fling = test.NextInterfaceTouch();
                    var cameraAtStart = move.pan.Ground();
                    var sawStick = false;
                    yield return test.TouchEvent(fling, move.from, TouchPhase.Began);
                    for (int i = 1; i <= 8; i++)
                    {
                        yield return test.TouchEvent(fling, Vector2.Lerp(move.from, away, i / 8f), TouchPhase.Moved);
                        sawStick |= stick.Held || stick.Pending.HasValue;
                    }
                    yield return PlayerSelfTest.Frames(4);
                    yield return test.TouchEvent(fling, away, TouchPhase.Ended);
                    yield return PlayerSelfTest.Frames(6);
                    var cameraFar = Vector2.Distance(move.pan.Ground(), cameraAtStart);
                    var refusal = controller.DecorMoveRefusal;
                    // If Move is still active after the drag, it is confirmed with Place when
                    // there is no refusal and with Cancel otherwise, so the test always leaves
                    // Move.
                    if (controller.DecorMoving)
                        yield return TapFrameButton(refusal == null ? "frame-decor-place" : "frame-decor-cancel", refusal == null ? "Place" : "Cancel");
                    yield return Settle(15f);

                    // The bench is looked up again through the current selection's cell, and its
                    // position is computed as above; a missing selection, cell or item gives null
                    // and a distance of 0, which fails the check.
                    var moved = controller.DecorSelected is { } after
                        && site.CellsByIndex.TryGetValue(after.Item1, out var owner) && DecorItem(owner, after.Item2) is { } bench
                            ? new Vector2(owner.x + (long)bench["x"] / ShotPanSpeed, owner.z + (long)bench["z"] / ShotPanSpeed) : (Vector2?)null;
                    var fromMove = moved is { } home ? Vector2.Distance(home, new Vector2(onX, onZ)) : 0f;
                    Debug.Log($"SelfTest: decor stick, move-high: a drag from the bench at {move.from} to {away} {(sawStick ? "took the stick" : "was not the stick's")}; the bench moved {fromMove:0.00} m (refusal {refusal ?? "none"}); the camera moved {cameraFar:0.00} m");
                    test.Check(!sawStick && fromMove > 0.2f && cameraFar < 0.05f, $"in Move a drag that starts on the bench in the stick's zone moves the bench (the stick {(sawStick ? "took it" : "left it")}, the bench {fromMove:0.00} m, refusal {refusal ?? "none"}, the camera {cameraFar:0.00} m)");
                }
                else if (controller.DecorMoving)
                {
                    // A Move that never armed is cancelled, so the later checks start outside
                    // Move.
                    yield return TapFrameButton("frame-decor-cancel", "Cancel");
                }

                // benchId follows the selection after the move, so the pan check compares against
                // the bench's current id.
                if (controller.DecorSelected is { } reselected)
                    benchId = reselected;
                yield return shot.PanCheck("edit-high");
                test.Check(controller.DecorSelected == benchId, $"the pan keeps the bench selected ({controller.DecorSelected})");
                // The camera is framed on the spot half a metre above the ground before the closer
                // shots are taken.
                shot.orbit.Frame(SiteFrame.ToUnity(spot.x, test.bootstrap.GroundY(spot.x, spot.z) + 0.5f, spot.z), 3f, 0.04f, CloseLookDown);
                yield return shot.PanCheck("edit-eye");
                yield return TapFrameButton("frame-decor-tool-place", "Place");
                yield return shot.PanCheck("place-eye");
            }

            /// <summary>Checks that the finger's spot is on the field and not under the interface, then taps it.</summary>
            internal IEnumerator TapFieldSpot(Vector2 at, string what, bool quick = true)
            {
                // The check only records a failure; the tap below still happens.
                test.Check(GroundAt(at) && !hud.InterfaceAt(at), $"the finger's spot for {what} is on the field ({at}, under {ControlAt(at)})");
                // A quick tap is used by default; otherwise a plain tap on a fresh touch id.
                if (quick) yield return test.QuickTap(at);
                else yield return test.Tap(test.NextInterfaceTouch(), at);
            }

            /// <summary>Taps (or clicks) the interface element of that name, after a refresh.</summary>
            internal IEnumerator TapNamed(string name, string what)
            {
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
                var element = test.InterfaceElement(e => e.name == name);
                if (touch) yield return test.TapInterface(element, what);
                else yield return test.ClickInterface(element, null, 1);
                yield return PlayerSelfTest.Frames(3);
            }
        }
    }
}
