/*
 * Runs a scripted touch session against the decor wall tool and records each expectation through
 * Check. It forces a phone or tablet layout, waits for the site to load, and then drives the
 * controller with test taps, finger drags and raw touch phases sent through virtual input devices.
 * Every stage reads and edits one WallDraft taken from the controller, so later stages depend on
 * the points, grip and height that earlier stages leave behind. Cancel or Done resets that draft
 * between scenarios. Exits after the site has loaded all go through EndDecorWallTouch, and
 * screenshots are saved at the key visual moments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Decor wall on a touch layout (-touchLayout phone or tablet): a long draft, tapped
        /// points, the height strip, grip and handle drags with the loupe, a middle-dot insert, Done,
        /// a T-join onto the built wall and a closed loop.</summary>
        private IEnumerator DecorWallTouchTest()
        {
            // The launch argument decides both whether the test runs and which layout is forced.
            // Any value other than phone or tablet fails the check and returns before any device
            // is added or any layout is forced.
            string layout = LaunchArguments.Value("-touchLayout");
            Check(layout == "phone" || layout == "tablet", $"the test runs on a touch layout (-touchLayout {layout})");
            if (layout != "phone" && layout != "tablet")
            {
                yield break;
            }

            // Virtual mouse, keyboard and touchscreen devices are added. MakeCurrent makes the new
            // touchscreen Touchscreen.current, so touch reads go to the device this test feeds.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);

            // Polls once a frame until the world view, interface and controller all exist, or
            // until OfflineStartSeconds of real time pass. realtimeSinceStartup ignores time
            // scale, so the deadline holds even if the game is paused or slowed.
            float offlineStartBy = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null) && Time.realtimeSinceStartup < offlineStartBy)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // The site failed to load, so the forced layout is released here with Force(null)
            // before returning, because nothing else has been set up yet.
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                InterfaceLayout.Force(null);
                yield break;
            }

            // The panel scale is the screen width divided by the layout's TouchPoints width. For
            // example, a 1170 px wide screen with TouchPoints returning 390 gives a scale of 3.
            bootstrap.Interface.Panel.scale = Screen.width / TouchPoints(layout == "tablet");

            SiteController controller = bootstrap.Controller;
            var decor = bootstrap.View.Decor;
            // Animals are frozen, and the light is fixed at hour 10.5 with advanceTime off, so the
            // scene does not change between the saved screenshots.
            yield return SetAnimalsFrozen(true, "decor wall touch");
            SiteLighting lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.advanceTime = false;
                lighting.hour = 10.5f;
                lighting.Apply();
            }

            // Decor mode must be on before ChooseDecor picks the wall piece. The frame waits let
            // the interface rebuild before TouchLayout and DecorWallInHand are read.
            controller.SetDecorMode(true);
            yield return Frames(10);
            controller.ChooseDecor(ConnectWallId, 0);
            yield return Frames(6);
            Check(controller.TouchLayout && controller.DecorWallInHand, "the low stone wall in Place opens the wall interface on touch");

            // The draft is read once and used for the whole test. The checks after Cancel and Done
            // assume the controller keeps this same instance and empties it.
            WallDraft draft = controller.DecorWallDraft;
            DecorWallMarks marks = FindFirstObjectByType<DecorWallMarks>();
            var camera = bootstrap.CameraController.GetComponent<Camera>();

            // A zigzag of taps makes a draft longer than 50 m in one go.
            AimAt(GroundPoint(WallDrawAt), 14f, 0.75f, 0.35f);
            // Thirty frames let the camera settle on the AimAt view before any ground point is
            // converted to the screen.
            yield return Frames(30);
            shot = 0;
            Label decorStatusLabel = bootstrap.Interface.InterfaceRoot.Q<Label>("frame-decor-status");
            // Each pass taps straight across the wall line and back, and the direction alternates.
            // With i=0, along is -4 and the taps land at across -4 then 3. With i=1, along is
            // -2.85 and the taps land at 3 then -4. The result is seven 7 m runs joined by six
            // 1.15 m steps, about 55.9 m, which sits between 50 m and the 60 m limit shown in the
            // pill.
            for (int i = 0; i < 7; i++)
            {
                float along = -4f + i * 1.15f;
                float across = i % 2 == 0 ? -4f : 3f;
                float across2 = i % 2 == 0 ? 3f : -4f;
                controller.TapDecorWallForTest(WallDrawAt + new Vector2(across, along));
                controller.TapDecorWallForTest(WallDrawAt + new Vector2(across2, along));
            }
            // Waits up to 10 s for the wall ghost to be drawn, then 24 more frames, before the
            // long-draft checks read the state.
            float ghostBy = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < ghostBy && !decor.WallGhostDrawnForTest)
            {
                yield return null;
            }
            yield return Frames(24);
            Check(controller.DecorWallRefusal == null, $">50 m snake wall is valid ({controller.DecorWallRefusal})");
            Check(controller.DecorWallLong && draft.Length >= 50f && draft.Length <= OfflineStartSeconds, $"a >50 m draft marks DecorWallLong ({draft.Length:0.0} m)");
            // The pill must be shown and carry both the on class and the long class. Its text must
            // mention the 60 m limit.
            Check(decorStatusLabel != null && Displayed(decorStatusLabel) && decorStatusLabel.ClassListContains("fr5-decor-status-on") && decorStatusLabel.ClassListContains("decor-status-long") && decorStatusLabel.text.Contains("of 60 m"), $">50 m status pill turns amber on touch (shown {decorStatusLabel != null && Displayed(decorStatusLabel)}, long {decorStatusLabel?.ClassListContains("decor-status-long")}, text '{decorStatusLabel?.text}')");
            yield return SaveWindow("decor-wall-touch-long");
            // Cancel empties the draft, so the two-tap stage starts from zero points.
            controller.CancelDecorWall();
            yield return Frames(6);
            Check(draft.Empty, "Cancel clears the >50 m draft");

            // Two real taps make two points.
            Vector2 first = WallDrawAt + new Vector2(-4f, -2f);
            // The second point is 3 m along x from the first. The check below allows a
            // CloseLookDown distance because the tap passes through a screen-to-ground conversion.
            Vector2 second = WallDrawAt + new Vector2(-1f, -2f);
            // NoDoubleTap is awaited before every scripted gesture in this test, including the
            // second tap here.
            yield return NoDoubleTap();
            yield return Tap(NextInterfaceTouch(), ScreenOfGround(first));
            yield return Frames(4);
            yield return NoDoubleTap();
            yield return Tap(NextInterfaceTouch(), ScreenOfGround(second));
            yield return Frames(6);
            Check(draft.Points.Count == 2 && (draft.Points[1].At - second).magnitude < CloseLookDown, $"two taps add two points ({draft.Points.Count} points{(draft.Points.Count > 0 ? $", the last at {draft.Points[draft.Points.Count - 1].At}" : "")})");

            // The later stages index Points[0] and Points[1] and follow the grip's direction, so
            // with any other count the test ends here through EndDecorWallTouch.
            if (draft.Points.Count != 2)
            {
                yield return EndDecorWallTouch();
                yield break;
            }
            yield return Frames(10);

            // The grip is a tuple whose Item1 is its ground position. The second check takes the
            // dot product of grip minus last point with last point minus first point. With points
            // at x -4 and -1 on the same line, the grip must lie at x greater than -1 to pass.
            var grip = controller.DecorWallGrip;
            Check(grip.HasValue && marks != null && marks.GripsForTest == 1, $"the draw grip shows ahead of the free end (grip {grip?.Item1}, drawn {marks?.GripsForTest})");
            Check(grip.HasValue && Vector2.Dot(grip.Value.Item1 - draft.Points[draft.Points.Count - 1].At, draft.Points[draft.Points.Count - 1].At - draft.Points[0].At) > 0f, "the grip points on from the last segment");
            Check(decorStatusLabel != null && Displayed(decorStatusLabel) && decorStatusLabel.ClassListContains("fr5-decor-status-on") && decorStatusLabel.text.Contains("of 60 m") && decorStatusLabel.text.Contains("80 cm high"), $"touch wall status pill shows length and height readout ('{decorStatusLabel?.text}')");
            Button heightButton = bootstrap.Interface.InterfaceRoot.Q<Button>("frame-decor-wall-height");
            Check(heightButton != null && Displayed(heightButton), "the touch wall bar shows its Height button");
            yield return SaveShot();

            // The Height button's strip: a finger drag on its slider, then live values and Undo.
            if (heightButton != null && Displayed(heightButton))
            {
                yield return TapButton(heightButton);
                yield return Frames(8);
                VisualElement strip = bootstrap.Interface.InterfaceRoot.Q("frame-decor-wall-height-strip");
                SliderInt slider = strip?.Q<SliderInt>("decor-wall-height-slider");
                Label heightValue = strip?.Q<Label>("decor-wall-height-value");
                Check(strip != null && Displayed(strip) && slider != null && heightValue?.text == "80 cm", $"Height button opens the slider strip at 80 cm (strip {strip != null}, value '{heightValue?.text}')");
                // The pill's bottom edge must be at or above the strip's top edge, with 1 px of
                // slack.
                if (strip != null && decorStatusLabel != null && Displayed(decorStatusLabel))
                {
                    Check(decorStatusLabel.worldBound.yMax <= strip.worldBound.yMin + 1f, $"status pill lifts cleanly above the height strip (status yMax {decorStatusLabel.worldBound.yMax:0.#}, strip yMin {strip.worldBound.yMin:0.#})");
                }
                if (slider != null && slider.panel != null)
                {
                    // Finds the slider's dragger and track by their UI Toolkit element names. If
                    // they are missing, it falls back to the drag container or to the slider
                    // itself. The drag moves to 85% of the track's width at the dragger's height.
                    // PanelToWindow turns panel coordinates into the screen points that FingerDrag
                    // uses.
                    VisualElement dragger = slider.Q("unity-dragger");
                    VisualElement tracker = slider.Q("unity-tracker") ?? slider.Q("unity-drag-container") ?? slider;
                    Vector2 slideFrom = dragger == null ? slider.worldBound.center : dragger.worldBound.center;
                    Vector2 slideTo = new Vector2(tracker.worldBound.xMin + tracker.worldBound.width * 0.85f, slideFrom.y);
                    yield return NoDoubleTap();
                    yield return FingerDrag(PanelToWindow(slider.panel, slideFrom), PanelToWindow(slider.panel, slideTo), 10);
                    yield return Frames(8);
                    Check(draft.HeightCm > 80 && slider.value == draft.HeightCm && heightValue?.text == $"{draft.HeightCm} cm" && decorStatusLabel != null && decorStatusLabel.text.Contains($"{draft.HeightCm} cm high"), $"touch-dragging the height slider raises wall height and readouts (draft {draft.HeightCm}, slider {slider.value}, label '{heightValue?.text}', status '{decorStatusLabel?.text}')");
                    // A single Undo is expected to restore 80 cm, so the whole finger drag must
                    // count as one undo step.
                    controller.UndoDecorWall();
                    yield return Frames(6);
                    Check(draft.HeightCm == 80 && slider.value == 80 && heightValue?.text == "80 cm", $"one Undo after touch-dragging the height slider restores 80 cm (draft {draft.HeightCm}, slider {slider.value}, label '{heightValue?.text}')");
                }
                // Begin and End bracket two live values, 105 and then 120. The single Undo further
                // down must still return to 80, so a bracketed adjustment is one undo step
                // whatever its intermediate values.
                controller.BeginDecorWallHeight();
                controller.SetDecorWallHeight(105, true);
                yield return Frames(4);
                controller.SetDecorWallHeight(120, true);
                controller.EndDecorWallHeight();
                yield return Frames(8);
                Check(draft.HeightCm == 120 && heightValue?.text == "120 cm" && decorStatusLabel != null && decorStatusLabel.text.Contains("120 cm high"), $"slider adjusts wall height live to 120 cm (draft {draft.HeightCm}, label '{heightValue?.text}', status '{decorStatusLabel?.text}')");
                yield return SaveWindow("decor-wall-touch-height");
                controller.UndoDecorWall();
                yield return Frames(6);
                Check(draft.HeightCm == 80, $"one Undo restores the pre-drag height ({draft.HeightCm} cm)");
                Button closeHeight = strip?.Q<Button>("decor-wall-height-close");
                if (closeHeight != null)
                {
                    yield return TapButton(closeHeight);
                }
                yield return Frames(6);
                // The query must return null, so closing removes the strip from the tree rather
                // than just hiding it.
                Check(bootstrap.Interface.InterfaceRoot.Q("frame-decor-wall-height-strip") == null, "closing the height strip removes it");
            }

            // A tap on the grip adds nothing.
            if (grip.HasValue)
            {
                // A null screen position skips the grip tap without failing a check.
                Vector2? gripTapAt = controller.DecorWallScreen(grip.Value.Item1);
                if (gripTapAt.HasValue)
                {
                    yield return NoDoubleTap();
                    yield return Tap(NextInterfaceTouch(), gripTapAt.Value);
                    yield return Frames(4);
                    Check(draft.Points.Count == 2, $"a tap on the grip adds no point ({draft.Points.Count} points)");
                }
            }

            // A drag on open ground, clear of the interface and the wall, moves the camera and draws nothing.
            var viewBefore = CaptureView();
            // Gathers the screen positions of all wall points and the grip. OfType<Vector2> drops
            // the ones that have no screen position.
            IEnumerable<Vector2?> pointsOnScreen = draft.Points.Select(PointScreen);
            var gripNow = controller.DecorWallGrip;
            Vector2? gripNowAt = gripNow.HasValue ? controller.DecorWallScreen(gripNow.Value.Item1) : null;
            List<Vector2> wallOnScreen = pointsOnScreen.Append(gripNowAt).OfType<Vector2>().ToList();
            Vector2 openGround = Vector2.zero;
            Rect field = bootstrap.CameraController.GetComponent<Camera>().pixelRect;
            Vector2 dragBy = new Vector2(field.width * 0.15f, 0f);
            // Searches a grid of tenth steps across the camera's pixel rect, rows from 0.7 of the
            // height downwards and columns upwards. A spot is kept only if neither it nor the
            // drag's end point, 15% of the width to its left, is over the interface, and NearDrag
            // reports no wall point near that path. Vector2.zero means no spot was found, and it
            // also stops both loops once a spot is set.
            for (float y = 0.7f; y >= SwayCalmLevel && openGround == Vector2.zero; y -= 0.1f)
            {
                for (float x = SwayCalmLevel; x <= WallStartMeters && openGround == Vector2.zero; x += 0.1f)
                {
                    Vector2 at = new Vector2(field.x + field.width * x, field.y + field.height * y);
                    Vector2 path = at - dragBy;
                    if (!bootstrap.Interface.InterfaceAt(at) && !bootstrap.Interface.InterfaceAt(path) && !wallOnScreen.Any(p => NearDrag(p, at, path)))
                    {
                        openGround = at;
                    }
                }
            }
            Check(openGround != Vector2.zero, $"a spot of open ground, clear of the interface and the wall, is on screen ({openGround})");
            yield return NoDoubleTap();
            // The drag runs leftwards by 15% of the view width in 12 steps.
            yield return FingerDrag(openGround, openGround - dragBy, 12);
            yield return Frames(6);
            // ViewMoved adds metres of movement to a tenth of the degrees of turn. A combined
            // value above 0.2 counts as a camera move.
            Check(ViewMoved(CaptureView(), viewBefore) > 0.2f, $"a drag on open ground moves or turns the camera ({ViewMoved(CaptureView(), viewBefore):0.00}: metres plus a tenth of the degrees)");
            Check(draft.Points.Count == 2 && !controller.DecorWallStroking, $"and draws nothing ({draft.Points.Count} points)");
            // The pan moved the camera, so it is aimed back at the wall. Later ScreenOfGround
            // conversions then start from the same view as before.
            AimAt(GroundPoint(WallDrawAt), 14f, 0.75f, 0.35f);
            yield return Frames(30);

            // The draw grip: a finger drag from it draws on along the finger's path.
            grip = controller.DecorWallGrip;
            // The grip is read again because the height edits and the pan happened since it was
            // first taken.
            Vector2? gripAtStart = grip.HasValue ? controller.DecorWallScreen(grip.Value.Item1) : null;
            Check(gripAtStart.HasValue, "the grip is on screen");
            if (!gripAtStart.HasValue)
            {
                yield return EndDecorWallTouch();
                yield break;
            }
            Vector2 gripAt = gripAtStart.Value;
            viewBefore = CaptureView();
            int pointsBeforeDrag = draft.Points.Count;
            int dragId = NextInterfaceTouch();
            yield return NoDoubleTap();
            yield return TouchEvent(dragId, gripAt, UnityEngine.InputSystem.TouchPhase.Began);
            // The finger follows a quarter circle of radius 3 m from the last point, at offset
            // 3·(sin a, 1−cos a). It starts at (0,0) when a is 0°, passes about (2.12, 0.88) at
            // step 12 when a is 45°, and reaches (3,3) at step 24 when a is 90°. The stroke state
            // is checked at step 16, while the finger is still down.
            Vector2 corner = draft.Points[draft.Points.Count - 1].At;
            for (int i = 1; i <= 24; i++)
            {
                float a = Mathf.Lerp(0f, 90f, i / 24f) * Mathf.Deg2Rad;
                yield return TouchEvent(dragId, ScreenOfGround(corner + 3f * new Vector2(Mathf.Sin(a), 1f - Mathf.Cos(a))), UnityEngine.InputSystem.TouchPhase.Moved);
                if (i == 16)
                {
                    Check(controller.DecorWallStroking, "the grip's drag draws a stroke while the finger moves");
                }
            }
            yield return TouchEvent(dragId, ScreenOfGround(corner + new Vector2(3f, 3f)), UnityEngine.InputSystem.TouchPhase.Ended);
            yield return Frames(6);
            int pointsAfterDrag = draft.Points.Count;
            // More than two new points are required, so the arc must produce several points rather
            // than a single straight end.
            Check(pointsAfterDrag > pointsBeforeDrag + 2, $"a drag of the draw grip draws on ({pointsBeforeDrag} points, then {pointsAfterDrag})");
            // The last point must lie within 0.6 m of the finger's end, corner plus (3,3).
            Check(pointsAfterDrag > 0 && (draft.Points[draft.Points.Count - 1].At - (corner + new Vector2(3f, 3f))).magnitude < 0.6f, $"the stroke ends under the finger ({(pointsAfterDrag > 0 ? draft.Points[draft.Points.Count - 1].At : Vector2.zero)})");
            // Below 0.01 on the ViewMoved scale, the camera counts as untouched by the grip's
            // drag.
            Check(ViewMoved(CaptureView(), viewBefore) < 0.01f, $"the grip's drag does not move the camera ({ViewMoved(CaptureView(), viewBefore):0.000} m)");
            Check(controller.DecorWallRefusal == null, $"the drawn wall is one the rules accept ({controller.DecorWallRefusal})");
            yield return SaveShot();

            // A point's handle: dragged past the corner with the loupe showing, then on to its target.
            Vector2? cornerScreen = controller.DecorWallScreen(draft.Points[1].At);
            // The corner handle is point 1. Point 1 was the draft's second point before the drag
            // drew on, so it is still the original corner.
            Check(cornerScreen.HasValue, "the corner's handle is on screen");
            if (!cornerScreen.HasValue)
            {
                yield return EndDecorWallTouch();
                yield break;
            }
            Vector2 handleAt = cornerScreen.Value;
            // The first target keeps point 1's x shifted by WallStartMeters and puts y 0.08 below
            // point 0's y. That makes the first segment nearly level, and the snap guide is
            // checked there. The final target is point 1 shifted by WallStartMeters in x and 1.2 m
            // down.
            Vector2 pastCorner = new Vector2(draft.Points[1].At.x + WallStartMeters, draft.Points[0].At.y - 0.08f);
            Vector2 moveTo = draft.Points[1].At + new Vector2(WallStartMeters, -1.2f);
            viewBefore = CaptureView();
            int handleId = NextInterfaceTouch();
            yield return NoDoubleTap();
            yield return TouchEvent(handleId, handleAt, UnityEngine.InputSystem.TouchPhase.Began);
            Vector2 pastCornerAt = ScreenOfGround(pastCorner);
            for (int i = 1; i <= 10; i++)
            {
                yield return TouchEvent(handleId, Vector2.Lerp(handleAt, pastCornerAt, i / 10f), UnityEngine.InputSystem.TouchPhase.Moved);
            }
            yield return Frames(6);
            VisualElement loupe = bootstrap.Interface.InterfaceRoot.Q("wall-loupe");
            Label loupeTag = bootstrap.Interface.InterfaceRoot.Q<Label>("wall-loupe-tag");
            // These checks are made mid-drag, before the touch ends, while the loupe, its
            // RenderTexture, the snap guide and the tag should all be live.
            Check(controller.DecorWallLoupe.HasValue && DecorWallMarks.LoupeTexture != null, $"mid-drag activates the touch handle loupe and its live RenderTexture (loupe {controller.DecorWallLoupe.HasValue}, tex {DecorWallMarks.LoupeTexture != null})");
            Check(loupe != null && Displayed(loupe), "the wall-loupe element shows while dragging a handle");
            Check(marks != null && marks.SnapGuideShownForTest, $"soft angle snap shows a dotted guide during handle drag (guide {marks?.SnapGuideShownForTest}, snap {controller.DecorWallSnapGuide?.Item3})");
            Check(loupeTag != null && Displayed(loupeTag) && !string.IsNullOrEmpty(loupeTag.text), $"the loupe tag shows the live segment readout ('{loupeTag?.text}')");
            yield return SaveWindow("decor-wall-touch-loupe");
            Vector2 moveToAt = ScreenOfGround(moveTo);
            for (int i = 1; i <= 8; i++)
            {
                yield return TouchEvent(handleId, Vector2.Lerp(pastCornerAt, moveToAt, i / 8f), UnityEngine.InputSystem.TouchPhase.Moved);
            }
            yield return TouchEvent(handleId, moveToAt, UnityEngine.InputSystem.TouchPhase.Ended);
            yield return Frames(6);
            // The loupe state and its element must both be gone after the Ended phase.
            Check(!controller.DecorWallLoupe.HasValue && (loupe == null || !Displayed(loupe)), "releasing the handle hides the touch loupe");
            // The point count must equal the count after the grip drag, because moving a handle
            // relocates a point and never adds one.
            Check((draft.Points[1].At - moveTo).magnitude < CloseLookDown && draft.Points.Count == pointsAfterDrag, $"a drag of a handle moves its point ({draft.Points[1].At}, asked {moveTo}; {draft.Points.Count} points)");
            Check(controller.DecorWallSelectedPoint == 1, $"and selects it (point {controller.DecorWallSelectedPoint})");
            Check(ViewMoved(CaptureView(), viewBefore) < 0.01f, $"the handle's drag does not move the camera ({ViewMoved(CaptureView(), viewBefore):0.000} m)");
            yield return SaveShot();
            CheckWallBarWords("a point selected");

            // A drag of the first segment's middle dot inserts a point.
            Vector2? middleDot = controller.DecorWallDotShown(0) ? controller.DecorWallScreen((draft.Points[0].At + draft.Points[1].At) / 2f) : null;
            // The dot is used only when DecorWallDotShown(0) is true, and it sits at the midpoint
            // of points 0 and 1. The insert target is that midpoint moved by (-0.5, -0.8). The new
            // point becomes index 1, which pushes the moved corner to index 2.
            if (middleDot.HasValue)
            {
                Vector2 insertAt = (draft.Points[0].At + draft.Points[1].At) / 2f + new Vector2(-0.5f, -0.8f);
                yield return NoDoubleTap();
                yield return FingerDrag(middleDot.Value, ScreenOfGround(insertAt), 12);
                yield return Frames(6);
                Check(draft.Points.Count == pointsAfterDrag + 1 && (draft.Points[1].At - insertAt).magnitude < CloseLookDown, $"a drag of a middle dot inserts a point ({draft.Points.Count} points, the new one at {draft.Points[1].At}, asked {insertAt})");
            }
            else
            {
                Check(false, "the first segment's middle dot is on screen");
            }
            Check(controller.DecorWallRefusal == null, $"the edited wall is one the rules accept ({controller.DecorWallRefusal})");
            yield return SaveShot();

            // Selects the first stretch so the wall bar's wording for a stretch selection can be
            // checked.
            controller.PickDecorWallStretchForTest(0);
            yield return Frames(6);
            CheckWallBarWords("a stretch selected");

            // Done builds the wall.
            Vector2 editedFrom = draft.Points[1].At;
            // Points 1 and 2 after the insert bound the stretch that the later T-join targets.
            // They are copied here, before Done builds the wall.
            Vector2 editedTo = draft.Points[2].At;
            int editedPath = PathWallCount();
            controller.DoneDecorWall();
            // Waits up to 15 s for the session's pending queue to empty, then 30 frames. The path
            // wall count must then have risen by exactly one.
            float doneBy = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < doneBy)
            {
                yield return null;
            }
            yield return Frames(30);
            Check(PathWallCount() == editedPath + 1, $"Done builds the wall ({editedPath} path walls, then {PathWallCount()})");
            yield return SaveShot();

            // A new wall's end dragged onto the built stretch snaps a T-join.
            Vector2 stretchMiddle = (editedFrom + editedTo) * 0.5f;
            // side is perpendicular to the built stretch and is flipped so its y is never
            // positive. The new wall's two taps go out along it, at 2.8 and at HighlightPeriod
            // from the stretch middle. Its end, point 1, is then dragged to 0.12 m from that
            // middle.
            Vector2 stretchAlong = (editedTo - editedFrom).normalized;
            Vector2 side = new Vector2(stretchAlong.y, -stretchAlong.x);
            if (side.y > 0f)
            {
                side = -side;
            }
            controller.TapDecorWallForTest(stretchMiddle + side * 2.8f);
            controller.TapDecorWallForTest(stretchMiddle + side * HighlightPeriod);
            yield return Frames(6);
            Vector2? joinHang = controller.DecorWallScreen(draft.Points[1].At);
            if (joinHang.HasValue)
            {
                Vector2 joinHandle = joinHang.Value;
                Vector2 tjoinTo = ScreenOfGround(stretchMiddle + side * 0.12f);
                int tjoinId = NextInterfaceTouch();
                yield return NoDoubleTap();
                yield return TouchEvent(tjoinId, joinHandle, UnityEngine.InputSystem.TouchPhase.Began);
                for (int i = 1; i <= 10; i++)
                {
                    yield return TouchEvent(tjoinId, Vector2.Lerp(joinHandle, tjoinTo, i / 10f), UnityEngine.InputSystem.TouchPhase.Moved);
                }
                // The ghost deadline is reused with 5 s, so the T-join checks wait for the redrawn
                // ghost.
                ghostBy = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < ghostBy && !decor.WallGhostDrawnForTest)
                {
                    yield return null;
                }
                yield return Frames(18);
                Check(controller.DecorWallTJoin.HasValue && marks != null && marks.TJoinTickShownForTest, $"dragging an end onto a placed wall snaps a T-join with a gold tick (tjoin {controller.DecorWallTJoin.HasValue}, tick {marks?.TJoinTickShownForTest})");
                Check(loupeTag != null && Displayed(loupeTag) && loupeTag.text.Contains("T-join"), $"loupe readout names the T-join ('{loupeTag?.text}')");
                yield return SaveWindow("decor-wall-touch-tjoin");
                // The touch is released only after the mid-drag checks and the screenshot, so the
                // tick is checked both during the drag and after release.
                yield return TouchEvent(tjoinId, tjoinTo, UnityEngine.InputSystem.TouchPhase.Ended);
                yield return Frames(6);
                Check(marks != null && marks.TJoinTickShownForTest && controller.DecorWallRefusal == null, $"T-join tick persists after release and the wall is valid (tick {marks?.TJoinTickShownForTest}, refusal {controller.DecorWallRefusal})");
            }
            else
            {
                Check(false, "T-join drag handle is on screen");
            }
            // Cancel drops the T-join draft without building it, so the loop stage starts from an
            // empty draft.
            controller.CancelDecorWall();
            yield return Frames(6);

            // A fresh wall's free end dragged onto its own first point closes the loop.
            Vector2 j1 = WallDrawAt + new Vector2(-3.5f, 0.6f);
            // Four taps make an open four-sided path whose free end is point 3 at (-3.1, 2.2).
            // That end is then dragged to j1 plus (0.08, 0.08), about 0.11 m from the first point,
            // so the loop must close by snapping rather than by an exact hit.
            controller.TapDecorWallForTest(j1);
            controller.TapDecorWallForTest(WallDrawAt + new Vector2(-1.2f, 0.6f));
            controller.TapDecorWallForTest(WallDrawAt + new Vector2(-1.2f, 2.8f));
            controller.TapDecorWallForTest(WallDrawAt + new Vector2(-3.1f, 2.2f));
            yield return Frames(6);
            Vector2? freeEnd = controller.DecorWallScreen(draft.Points[3].At);
            if (freeEnd.HasValue)
            {
                Vector2 freeEndAt = freeEnd.Value;
                Vector2 loopCloseTo = ScreenOfGround(j1 + new Vector2(0.08f, 0.08f));
                int loopCloseId = NextInterfaceTouch();
                yield return NoDoubleTap();
                yield return TouchEvent(loopCloseId, freeEndAt, UnityEngine.InputSystem.TouchPhase.Began);
                for (int i = 1; i <= 10; i++)
                {
                    yield return TouchEvent(loopCloseId, Vector2.Lerp(freeEndAt, loopCloseTo, i / 10f), UnityEngine.InputSystem.TouchPhase.Moved);
                }
                yield return Frames(6);
                Check(controller.DecorWallLoopGlow && marks != null && marks.LoopGlowShownForTest, $"dragging the free end onto the first point lights the loop-closing glow (glow {controller.DecorWallLoopGlow}, mark {marks?.LoopGlowShownForTest})");
                Check(loupeTag != null && Displayed(loupeTag) && loupeTag.text.Contains("Close loop"), $"loupe readout names Close loop ('{loupeTag?.text}')");
                yield return SaveWindow("decor-wall-touch-loop");
                yield return TouchEvent(loopCloseId, loopCloseTo, UnityEngine.InputSystem.TouchPhase.Ended);
                yield return Frames(6);
                // After release the draft must report Loop, and the glow mark must stay shown.
                Check(draft.Loop && marks != null && marks.LoopGlowShownForTest, $"releasing closes the loop and keeps the glow (loop {draft.Loop}, mark {marks?.LoopGlowShownForTest})");
            }
            else
            {
                Check(false, "loop-closing drag handle is on screen");
            }
            // Cancel discards the loop draft, and decor mode is switched off before the final
            // EndDecorWallTouch call.
            controller.CancelDecorWall();
            yield return Frames(4);
            controller.SetDecorMode(false);
            yield return Frames(4);
            yield return EndDecorWallTouch();
        }
    
        /// <summary>Every way out once the site has loaded: the animals move and the layout is the device's again.</summary>
        IEnumerator EndDecorWallTouch()
        {
            yield return SetAnimalsFrozen(false, "decor wall touch");
            InterfaceLayout.Force(null);
            yield return Frames(3);
        }

        Vector3 GroundPoint(Vector2 at) => GroundPoint(at.x, at.y);

        /// <summary>The window point over the ground at a site point.</summary>
        Vector2 ScreenOfGround(Vector2 at)
        {
            Vector3 screen = bootstrap.CameraController.GetComponent<Camera>().WorldToScreenPoint(GroundPoint(at));
            return new Vector2(screen.x, screen.y);
        }

        Vector2? PointScreen(WallDraft.Point point) => bootstrap.Controller.DecorWallScreen(point.At);

        /// <summary>Whether a wall point lies within 40 px of the drag from at to its end.</summary>
        static bool NearDrag(Vector2 point, Vector2 at, Vector2 end)
        {
            Vector2 along = end - at;
            float t = along.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(point - at, along) / along.sqrMagnitude) : 0f;
            return Vector2.Distance(point, at + along * t) < 40f;
        }

        /// <summary>The numbered shots of the wall test.</summary>
        IEnumerator SaveShot() => SaveWindow($"decor-wall-touch-{++shot:00}");

        (Vector3 position, Quaternion rotation) CaptureView()
        {
            Transform eye = bootstrap.CameraController.GetComponent<Camera>().transform;
            return (eye.position, eye.rotation);
        }

        /// <summary>Metres moved plus a tenth of the degrees turned between two views.</summary>
        static float ViewMoved((Vector3 position, Quaternion rotation) now, (Vector3 position, Quaternion rotation) before) =>
            Vector3.Distance(now.position, before.position) + Quaternion.Angle(now.rotation, before.rotation) * 0.1f;

        /// <summary>The built walls that follow a path, over the whole site.</summary>
        int PathWallCount() => bootstrap.Site.CellsByIndex.Values.Sum(c =>
            (Torlavex.Net.WorldCells.Hex(bootstrap.Controller.World, c.index)?["decor"]?["items"] as JArray)?
                .OfType<JObject>().Count(item => item["path"] != null) ?? 0);
    }
}
