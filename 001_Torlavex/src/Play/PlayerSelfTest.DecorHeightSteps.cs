/*
 * Runs the decoration Height self-test as one coroutine: it waits for the site to load, then
 * either checks a reloaded world's saved lift and tilt, or places a bench, a spotlight, a lantern
 * and a patio and takes them through Place, Edit, raising, sinking, tilting, cancelling and
 * committing. Input goes through virtual mouse, keyboard and, under a touch layout, touchscreen
 * devices added to the Input System, so each step yields frames before the controller, view and
 * HUD show its effect. Each result is checked in up to three places: the decoration's JSON record,
 * how it is drawn, and the status line. Fields such as touch, hud, controller and the placed
 * tuples are set here and read by the shared helpers, so the setup order at the top must hold.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        (SiteData.Cell, long) benchAt;
        (SiteData.Cell, long) spotAt;
        (SiteData.Cell, long) lanternAt;
        (SiteData.Cell, long) patioAt;
        Rect heightBox;
        Rect? heightBoxD;

        UnityEngine.Rect trayBox;
        bool optionD;

        bool touch;
        Torlavex.Live.WorldView view;
        string prefix;
        Torlavex.World.SiteData.Cell area;
        UnityEngine.Vector2 toEye;
        UnityEngine.UIElements.VisualElement tray;
        float decorClock;

        /// <summary>
        /// The "-decorHeightTest" launch argument picks the branch: "reload" checks a saved world,
        /// "look" hands off to DecorHeightLook, and anything else runs the full sequence. Every
        /// path after a successful load ends through DecorHeightDone, including the early bail-outs
        /// when a needed decoration is missing.
        /// </summary>
        private IEnumerator DecorHeightSteps()
        {
            // Only "tablet" or "phone" count as a touch layout; any other value, or none, runs the
            // mouse-and-keyboard path.
            var layout = LaunchArguments.Value("-touchLayout");
            touch = layout == "tablet" || layout == "phone";
            var reload = LaunchArguments.Value("-decorHeightTest") == "reload";
            // Virtual devices are added and made current before anything else, so the game reads
            // this test's input and not a real mouse or keyboard.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            if (touch)
            {
                // The touchscreen is added only under a touch layout, and the interface layout is
                // forced to match it so the touch bar appears.
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(layout == "tablet"
                    ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }

            // Polls once a frame until the view's world, the interface and the controller all
            // exist, giving up after OfflineStartSeconds of real time.
            var until = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null) && Time.realtimeSinceStartup < until) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Without a world or an interface nothing later can run, so the coroutine stops here
            // without calling DecorHeightDone.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;

            hud = bootstrap.Interface;
            // Under touch the panel scale is set so the screen width spans TouchPoints of the
            // chosen layout; the desktop path sets its scale through BatchDesktopScale instead.
            if (touch) hud.Panel.scale = Screen.width / TouchPoints(layout == "tablet");
            else yield return BatchDesktopScale();
            controller = bootstrap.Controller;
            var site = bootstrap.Site;
            view = bootstrap.View;
            fieldCamera = bootstrap.CameraController.GetComponent<Camera>();
            // The prefix picks which set of button names PressDecorButton uses, so that prefix +
            // "-height" names the Height button on either layout.
            prefix = touch ? "frame-decor" : "decor";
            // Freezing the animals stops anything moving on the field between the screenshots and
            // the pointer checks.
            yield return SetAnimalsFrozen(true, "decor height");
            yield return Frames(30);
            // Maps pointer travel to tilt degrees so that 0.35 of the screen height spans
            // WatchSeconds degrees; tiltSpan below turns this back into pixels, and always comes
            // to 0.35 of the screen height, for example 378 pixels on a 1080-pixel screen.
            var degreesPerPixel = WatchSeconds / (0.35f * Screen.height);
            // Converts the touch tap slop from points to pixels; a drag must travel past this
            // before it counts, so every touch drag below adds it to its length.
            var slop = bootstrap.CameraController.Touches.TapSlopPoints
                       * bootstrap.CameraController.Touches.PixelsPerPoint;

            if (reload)
            {
                // The saved world must hold a bench with a lift and a spotlight with a tilt.
                (SiteData.Cell, long) sunk = default;
                (SiteData.Cell, long) tilted = default;
                // Scans every decoration record in every cell; if several benches hold a lift, the
                // last one found wins, and the same goes for tilted spotlights. The long kept
                // beside the cell is the record's "n", which identifies the decoration within its
                // cell.
                foreach (var cell in site.CellsByIndex.Values)
                {
                    foreach (var item in DecorIn(cell).OfType<JObject>())
                    {
                        if ((string)item["item"] == WalkInBenchId && item["lift"] != null)
                            sunk = (cell, (long)item["n"]);
                        if ((string)item["item"] == "solar-spotlight" && item["tilt"] != null)
                            tilted = (cell, (long)item["n"]);
                    }
                }
                Check(sunk.Item1 != null && tilted.Item1 != null,
                    $"the saved world holds the sunk bench and the tilted spotlight ({sunk.Item1?.index}, {tilted.Item1?.index})");
                // With either decoration missing there is nothing to check, so the run ends
                // through DecorHeightDone.
                if (sunk.Item1 == null || tilted.Item1 == null) { yield return DecorHeightDone(); yield break; }

                // Stands near the sunk bench so it is on screen before its drawn height is
                // measured.
                StandNear(sunk.Item1.x, bootstrap.GroundY(sunk.Item1.x, sunk.Item1.z), sunk.Item1.z, FootstepsWalkSeconds);
                yield return Frames(30);
                // The saved lift is in whole centimetres; dividing it by ShotPanSpeed gives the
                // metres that LiftOverGround returns.
                var saved = (int)(long)DecorRecord(sunk)["lift"];
                var settleUntil = Time.realtimeSinceStartup + 10f;
                // Gives the view up to 10 seconds to draw the bench within 6 mm of its saved lift,
                // since ground and decorations can settle over several frames after a load.
                while (Mathf.Abs(LiftOverGround(sunk, DecorRecord(sunk)) - saved / ShotPanSpeed) >= 0.006f
                       && Time.realtimeSinceStartup < settleUntil) yield return null;
                Check(Mathf.Abs(LiftOverGround(sunk, DecorRecord(sunk)) - saved / ShotPanSpeed) < 0.006f,
                    $"after a reload the bench stands at its saved lift from where the ground puts it ({LiftOverGround(sunk, DecorRecord(sunk)):0.000} m; {saved} cm saved)");
                var savedTilt = (int)(long)DecorRecord(tilted)["tilt"];
                CheckTilt(tilted, savedTilt, "after a reload");
                // Waits for idle and enters Edit before selecting, because Height only works on a
                // selected decoration in Edit.
                yield return AwaitIdle();
                yield return SetEditMode(true);
                controller.SelectDecorForTest(sunk.Item1.index, sunk.Item2);
                yield return Frames(4);

                if (touch)
                {
                    yield return PressDecorButton("frame-decor-height", "Height");
                    // The drag starts SwayCalmLevel metres above the bench's drawn base, so the
                    // touch lands on the decoration and not on the ground in front of it.
                    var dragFrom = ScreenPoint(DrawnPosition(sunk) + Vector3.up * SwayCalmLevel);
                    // The drag runs up by SwayCalmLevel metres' worth of pixels at the bench, plus
                    // the slop and 10 more pixels, then is clamped on screen; the check after it
                    // makes sure the clamp still leaves more than slop + 4 pixels of upward
                    // travel.
                    var dragTo = ClampToScreen(dragFrom + Vector2.up * (PixelsPerMetre(sunk) * SwayCalmLevel + slop + 10f));
                    Check(OnField(dragFrom) && dragTo.y - dragFrom.y > slop + 4f,
                        $"after a reload the drag up starts on the field, with room above it ({dragFrom} to {dragTo}{WhatIsAt(dragFrom)})");
                    yield return Drag(NextInterfaceTouch(), dragFrom, dragTo, 12);
                    yield return PressDecorButton("frame-decor-set", "Set");
                }
                else
                {
                    // On the desktop, H with the pointer on the bench turns Height on from its
                    // current lift, ] steps it up, and the second H commits the new lift.
                    yield return PointAt(ScreenPoint(DrawnPosition(sunk)));
                    yield return PressKey(Key.H);
                    yield return PressKey(Key.RightBracket);
                    yield return PressKey(Key.H);
                }
                yield return SettleDecor();
                var liftAfter = DecorRecord(sunk)?["lift"];
                // Only requires a larger lift than the saved one, so it holds whatever step size
                // the key or the drag gives.
                Check(liftAfter != null && (int)(long)liftAfter > saved,
                    $"after a reload Height still raises the bench ({DecorRecord(sunk)?["lift"]}, was {saved})");
                yield return DecorHeightDone();
                yield break;
            }

            // Everything below, in the full run, is laid out around this open area.
            area = OpenArea();
            Check(area != null, "found an open area");
            if (area == null) { yield return DecorHeightDone(); yield break; }

            if (LaunchArguments.Value("-decorHeightTest") == "look")
            {
                yield return DecorHeightLook(area, prefix);
                yield return DecorHeightDone();
                yield break;
            }

            // Standing 8 away from the area's centre puts all four decorations in view.
            StandNear(area.x, bootstrap.GroundY(area.x, area.z), area.z, 8f);
            yield return Frames(20);

            var (eyeX, eyeZ) = SiteFrame.FromUnity(fieldCamera.transform.position);
            // toEye points from the area's centre toward the camera in site coordinates; side is
            // toEye turned a quarter turn, so offsets along it run across the view.
            toEye = new Vector2(eyeX - area.x, eyeZ - area.z).normalized;
            var side = new Vector2(-toEye.y, toEye.x);
            ClearSelection();
            yield return Frames(20);
            yield return AwaitIdle();

            // A bench, a spotlight, a lantern and a patio, each clear of the others.
            var centre = new Vector2(area.x, area.z);
            // The placed tuples are cleared first, because each is filled only by the PlaceDecor
            // callback; a tuple still default afterwards means that placement failed.
            benchAt = default;
            spotAt = default;
            lanternAt = default;
            patioAt = default;
            // The spotlight and the lantern sit 2.2 to either side of the bench, and the patio
            // sits to one side and further from the camera, so no two overlap and the bench stays
            // clear to click.
            yield return PlaceDecor(WalkInBenchId, centre, placed => benchAt = placed);
            yield return PlaceDecor("solar-spotlight", centre + side * 2.2f, placed => spotAt = placed);
            yield return PlaceDecor("kasuga-lantern", centre - side * 2.2f, placed => lanternAt = placed);
            yield return PlaceDecor("flagstone-patio", centre + side * BoulderNear - toEye * WeatherHoldSeconds,
                placed => patioAt = placed);
            yield return SettleDecor();
            // Any failed placement ends the run here, because later steps assume all four exist.
            if (benchAt.Item1 == null || spotAt.Item1 == null || lanternAt.Item1 == null || patioAt.Item1 == null)
            {
                yield return DecorHeightDone();
                yield break;
            }

            // A fresh placement must leave the lift and tilt keys out of the record entirely
            // rather than write zeros; later checks treat a missing "lift" as "nothing sent yet".
            foreach (var (spot, name) in new[] { (benchAt, "bench"), (spotAt, "spotlight"), (patioAt, "patio") })
            {
                var record = DecorRecord(spot);
                Check(record != null && record["lift"] == null && record["tilt"] == null,
                    $"placing the {name} stores no lift and no tilt ({DecorRecord(spot)?.ToString(Formatting.None)})");
            }
            yield return Frames(10);

            // Choosing the bench opens Place with the tray showing; the tray and Height button
            // bounds are recorded while in Place.
            controller.ChooseDecor(WalkInBenchId, 0);
            hud.ForceRefresh();
            yield return Frames(3);
            tray = InterfaceElementAny(IsDecorTray);
            trayBox = tray.worldBound;
            heightBox = HeightButton().worldBound;
            // Option D applies only under touch; its bar leaves Height out in Place, while the
            // other layouts show Height faded.
            optionD = touch && DecorOptionD;
            heightBoxD = null;
            if (optionD) Check(!HeightShown(), "in Place, option D's bar has no Height");
            else Check(HeightShown() && !HeightEnabled(), "in Place, Height shows faded in its place");

            if (!touch)
            {
                var onBench = ScreenPoint(DrawnPosition(benchAt));
                Check(OnField(onBench), $"in Place the pointer rests on the bench ({onBench}{WhatIsAt(onBench)})");
                yield return PointAt(onBench);
                yield return ExpectProblem("in Place", "Height works in “Edit”. Press F to switch.");
                // ProblemSequence counts the problems raised, so comparing it before and after ]
                // proves the key raised a new problem even when its text matches the last one.
                var problems = controller.ProblemSequence;
                yield return PressKey(Key.RightBracket);
                Check(controller.ProblemSequence > problems
                      && controller.LastProblem == "Height works in “Edit”. Press F to switch.",
                    $"in Place, ] says why too ({controller.LastProblem})");
            }
            // Entering Edit with nothing selected must still show Height, but faded.
            yield return SetEditMode(true);

            Check(HeightShown() && !HeightEnabled(), "in Edit with nothing selected, Height fades");
            if (!touch) yield return ExpectProblem("in Edit with nothing selected", "Click a decoration first.");
            Stage("Edit, nothing selected");
            ClearSelection();
            yield return Frames(20);

            // A lantern can neither rise nor tilt, so DecorHeightOffered stays null for it.
            yield return SelectDecor(lanternAt, "lantern");
            Check(HeightShown() && !HeightEnabled() && controller.DecorHeightOffered == null, "a lantern fades Height");
            if (!touch) yield return ExpectProblem("on a lantern", "This item can't rise or tilt.");
            Stage("Edit, a lantern");
            // A bench rises and a spotlight tilts, so selecting both together offers neither and
            // Height fades.
            controller.SelectDecorManyForTest(new[]
            {
                (benchAt.Item1.index, benchAt.Item2),
                (spotAt.Item1.index, spotAt.Item2),
            });
            hud.ForceRefresh();
            yield return Frames(3);

            Check(controller.DecorSelection.Count == 2,
                $"the bench and the spotlight are selected together ({string.Join(",", controller.DecorSelection)})");
            Check(!HeightEnabled() && controller.DecorHeightOffered == null,
                $"a bench with a spotlight fades Height ({controller.DecorHeightOffered})");
            if (!touch)
                yield return ExpectProblem("on a bench with a spotlight",
                    "Select spotlights, orchids or other items, not a mix.");

            // Selecting the bench alone offers a lift, starting from 0 cm because placing stored
            // no lift.
            yield return SelectDecor(benchAt, "bench");
            Check(HeightEnabled() && controller.DecorHeightOffered == SiteController.DecorHeightKind.Lift
                                  && HeightValue() == 0,
                $"a bench offers Height, on the ground ({controller.DecorHeightOffered}, {HeightValue()})");
            Stage("Edit, a bench");
            yield return DecorShot(touch ? "height-phone-edit-bench" : "height-edit-bench");

            // benchY is the bench's drawn height at ground level, and every later drawn-height
            // check measures from it; pixelsPerMetre is the screen scale at the bench before any
            // zoom.
            var benchY = DrawnPosition(benchAt).y;
            var pixelsPerMetre = PixelsPerMetre(benchAt);
            // Move's bounds are taken before Height turns on, because under touch Set must then
            // appear in exactly that spot.
            Rect? moveBox = touch ? InterfaceElement(IsMoveButton)?.worldBound : null;
            yield return PressDecorButton(prefix + "-height", "Height");

            Check(controller.DecorHeightOn, "Height comes on");
            Check(HeightButton().ClassListContains("active"), "and shows it is on");
            Check(StatusLine() == StatusFor("On the ground"), $"the status line says what to do ({StatusLine()})");
            Stage("Height on");
            // The count of sent actions and the bench's drawn heading are kept so the checks after
            // the turn and Move presses can prove nothing was sent and nothing turned.
            var sent = controller.DecorActionsSentForTest;
            var heading = view.Decor.DrawnAt(benchAt.Item1.index, benchAt.Item2)?.Item2;
            if (touch)
            {
                if (optionD)
                {
                    Check(InterfaceElement(IsOptionDSetButton) != null, "Set shows while Height is on");
                }
                else
                {
                    var set = InterfaceElement(IsSetButton);
                    Check(set != null && moveBox.HasValue
                                      && (set.worldBound.position - moveBox.Value.position).magnitude < 0.5f,
                        "Set stands in Move's place");
                }
                Check(InterfaceElement(IsCancelButton) != null && InterfaceElement(IsMoveButtonShown) == null
                                                                && InterfaceElement(IsRemoveButton) == null,
                    "Cancel shows, and Move and Remove give way");
                var turn = InterfaceElementAny(IsTurnButton);
                Check(turn != null && !turn.enabledInHierarchy, "the turns fade");
                yield return DecorShot("height-phone-on");
            }
            else
            {
                var control = InterfaceElementAny(IsTurnControl);
                Check(control != null && !control.enabledInHierarchy
                                      && InterfaceElementAny(IsMoveControl) is { enabledInHierarchy: false },
                    "the turns and Move fade");
                // Period, Comma and M are the turn and Move keys; while Height is on they must do
                // nothing, which the check after 30 frames confirms.
                yield return PressKey(Key.Period);
                yield return PressKey(Key.Comma);
                yield return PressKey(Key.M);
                yield return Frames(30);
                Check(controller.DecorHeightOn && !controller.DecorMoving,
                    $"Turn and Move keys wait (Height on {controller.DecorHeightOn}, moving {controller.DecorMoving})");
            }
            Check(view.Decor.DrawnAt(benchAt.Item1.index, benchAt.Item2)?.Item2 == heading
                  && controller.DecorActionsSentForTest == sent,
                $"and the bench keeps its heading ({view.Decor.DrawnAt(benchAt.Item1.index, benchAt.Item2)?.Item2}, was {heading}; {controller.DecorActionsSentForTest - sent} sent)");

            int lifted;
            if (touch)
            {
                var dragFrom = ScreenPoint(DrawnPosition(benchAt) + Vector3.up * SwayCalmLevel);
                Check(!hud.InterfaceAt(dragFrom), $"the drag starts on the field ({dragFrom}{WhatIsAt(dragFrom)})");
                // The drag runs DecorFarMostInOneBin metres' worth of pixels at the bench, plus
                // the slop that is used up before the lift starts.
                var dragBy = DecorFarMostInOneBin * pixelsPerMetre + slop;
                yield return Drag(NextInterfaceTouch(), dragFrom, dragFrom + Vector2.up * dragBy, 12);
                hud.ForceRefresh();
                yield return Frames(3);

                var first = HeightValue().GetValueOrDefault();
                // The lift from one drag must land between a low bound, which takes off the slop
                // and another dragBy / FootstepsWalkSeconds pixels, and a high bound for the whole
                // drag length, each widened by 1 cm against rounding.
                var low = Mathf.FloorToInt((dragBy - slop - dragBy / FootstepsWalkSeconds) / pixelsPerMetre * ShotPanSpeed) - 1;
                var high = Mathf.CeilToInt(dragBy / pixelsPerMetre * ShotPanSpeed) + 1;
                Check(first >= low && first <= high,
                    $"a drag up raises it as far as the finger went past the slop ({first} cm; {low} to {high})");
                Check(Near(DrawnPosition(benchAt).y - benchY, first / ShotPanSpeed),
                    $"drawn that high at once ({DrawnPosition(benchAt).y - benchY:0.000} m)");
                // A second identical drag starts from the lift the first left, so the total must
                // grow by at least low again and stays capped at 60 cm.
                yield return Drag(NextInterfaceTouch(), dragFrom, dragFrom + Vector2.up * dragBy, 12);
                hud.ForceRefresh();
                yield return Frames(3);

                lifted = HeightValue().GetValueOrDefault();
                Check(lifted >= first + low && lifted <= 60,
                    $"a second drag counts on from the first ({lifted} cm after {first})");
                Check(StatusLine() == StatusFor($"{lifted} cm up"), $"the status line gives the height ({StatusLine()})");
                yield return DecorShot("height-phone-up");
                // Under touch a lift is only a preview until Set; the record must still have no
                // lift.
                Check(DecorRecord(benchAt)?["lift"] == null, "nothing goes out before Set");
                yield return PressDecorButton("frame-decor-set", "Set");
            }
            else
            {
                // Height was turned on by pressing its button, so the pointer's height above that
                // press point sets the lift at the bench's scale: 0.2 m' worth of pixels above the
                // button should give 20 cm.
                var button = HeightButtonPoint();
                Debug.Log($"SelfTest: Height from its button at y {button.y:0} of {Screen.height}: {pixelsPerMetre:0} pixels a metre at the bench, {button.y / pixelsPerMetre * ShotPanSpeed:0} cm of room below the pointer");
                var benchScreenY = ScreenPoint(DrawnPosition(benchAt)).y;
                yield return PointAt(button + Vector2.up * 0.2f * pixelsPerMetre);

                lifted = HeightValue().GetValueOrDefault();
                Check(lifted >= 19 && lifted <= 21, $"the pointer 20 cm up raises the bench 20 cm ({lifted})");
                Check(Near(DrawnPosition(benchAt).y - benchY, lifted / ShotPanSpeed),
                    $"drawn that high at once ({DrawnPosition(benchAt).y - benchY:0.000} m)");
                // The drawn bench must move on screen by the same pixels as the pointer, within
                // 1.5 cm' worth of pixels plus 2.
                var gap = ScreenPoint(DrawnPosition(benchAt)).y - benchScreenY;
                Check(Mathf.Abs(gap - 0.2f * pixelsPerMetre) < 0.015f * pixelsPerMetre + 2f,
                    $"the bench keeps to the pointer ({gap:0.0} pixels for {0.2f * pixelsPerMetre:0.0})");
                Check(StatusLine() == StatusFor($"{lifted} cm up"), $"the status line gives the height ({StatusLine()})");
                yield return DecorShot("height-bench-up");
                Check(DecorRecord(benchAt)?["lift"] == null, "nothing goes out before the click");
                Debug.Log("SelfTest: the click that puts the bench there is over "
                          + (hud.InterfaceAt(HeightButtonPoint()) ? "the tray" : "the field"));
                // Clicking commits the lift the pointer set, as the check after SettleDecor shows;
                // the log above records whether the click lands on the tray or on the field.
                yield return Click(HeightButtonPoint());
            }
            yield return SettleDecor();

            Check(!controller.DecorHeightOn, "it puts the bench there and Height goes off");
            Check((long?)DecorRecord(benchAt)?["lift"] == lifted,
                $"the record takes that lift ({DecorRecord(benchAt)?.ToString(Formatting.None)})");
            Check(Near(LiftOverGround(benchAt, DecorRecord(benchAt)), lifted / ShotPanSpeed),
                $"and it stands that high over where the ground puts it ({LiftOverGround(benchAt, DecorRecord(benchAt)):0.000})");
            // One committed edit sends exactly one action, however many frames of preview came
            // before it.
            Check(controller.DecorActionsSentForTest - sent == 1,
                $"one edit goes out ({controller.DecorActionsSentForTest - sent})");
            var raisedY = DrawnPosition(benchAt).y;
            // DeepestCm limits how far the bench can sink; groundY is the ground under the bench's
            // stored x and z, which the record keeps in centimetres from the cell.
            var deepest = Decor.Catalog[WalkInBenchId].DeepestCm;
            var groundY = view.Decor.StandY(
                benchAt.Item1.x + (long)DecorRecord(benchAt)["x"] / ShotPanSpeed,
                benchAt.Item1.z + (long)DecorRecord(benchAt)["z"] / ShotPanSpeed);

            Vector2 benchPoint;
            if (touch)
            {
                yield return PressDecorButton("frame-decor-height", "Height");
                benchPoint = ScreenPoint(DrawnPosition(benchAt) + Vector3.up * SwayCalmLevel);
                // Asks for 25 cm past the deepest allowed sink, so the drag must hit the limit;
                // the start is moved up when the bench is too low on screen to fit that length,
                // but never above Screen.height - 4.
                var down = (lifted + deepest + 25) / ShotPanSpeed * pixelsPerMetre + slop;
                var start = new Vector2(benchPoint.x,
                    Mathf.Min(Screen.height - 4f, benchPoint.y + Mathf.Max(0f, down + 8f - benchPoint.y)));
                Check(!hud.InterfaceAt(start), $"the drag down starts on the field ({start}{WhatIsAt(start)})");
                yield return Drag(NextInterfaceTouch(), start, new Vector2(start.x, Mathf.Max(4f, start.y - down)), 12);
            }
            else
            {
                benchPoint = ScreenPoint(DrawnPosition(benchAt));
                yield return PointAt(benchPoint);
                yield return PressKey(Key.H);
                Check(controller.DecorHeightOn && HeightValue() == lifted,
                    $"H with the pointer on the bench turns Height on, from its height ({HeightValue()})");
                // The desktop has to fit the same 25 cm overshoot between the bench and the bottom
                // of the window, so the check fails rather than pointing off screen.
                var below = benchPoint.y - (lifted + deepest + 25) / ShotPanSpeed * pixelsPerMetre;
                Check(below > 2f, $"the window has room below the bench for its deepest ({below:0} px)");
                yield return PointAt(new Vector2(benchPoint.x, Mathf.Max(2f, below)));
            }
            hud.ForceRefresh();
            yield return Frames(3);

            // Pushing past the bottom must clamp the lift at exactly -deepest, and the bench must
            // still be drawn with its top more than SwayCalmLevel over the ground.
            Check(HeightValue() == -deepest,
                $"down past the bottom it stops at the bench's deepest ({HeightValue()} cm; -{deepest} wanted)");
            Check(Near(DrawnPosition(benchAt).y - benchY, -deepest / ShotPanSpeed),
                $"drawn that deep into the ground ({DrawnPosition(benchAt).y - benchY:0.000} m; -{deepest} cm wanted)");
            Check(BenchTop() > groundY + SwayCalmLevel,
                $"the sunk bench still stands well out of the ground (its top {BenchTop() - groundY:0.00} m over it)");
            Check(StatusLine() == StatusFor($"{deepest} cm down"), $"the status line says it is down ({StatusLine()})");
            yield return DecorShot(touch ? "height-phone-down" : "height-bench-down");

            if (touch)
            {
                // Cancel under touch must put the drawn bench back within 2 mm of its committed
                // lift and leave the record unchanged.
                yield return PressDecorButton("frame-decor-cancel", "Cancel");
                yield return Frames(4);
                Check(!controller.DecorHeightOn && Mathf.Abs(DrawnPosition(benchAt).y - raisedY) < 0.002f,
                    $"Cancel puts it back ({DrawnPosition(benchAt).y - raisedY:0.000} m off)");
                Check((long?)DecorRecord(benchAt)?["lift"] == lifted,
                    $"and sends nothing ({DecorRecord(benchAt)?["lift"]})");
            }
            else
            {
                // groundScreenY is the screen row where the lift would be 0; points 3 pixels above
                // and 4 below it must both snap to the ground, while 10 pixels above must give a
                // lift within 1 cm of 10 pixels' worth.
                var groundScreenY = benchPoint.y - lifted / ShotPanSpeed * pixelsPerMetre;
                foreach (var offset in new[] { 3f, -4f })
                {
                    yield return PointAt(new Vector2(benchPoint.x, groundScreenY + offset));
                    Check(HeightValue() == 0,
                        $"{offset:+0;-0} pixels from the ground it stands on the ground ({HeightValue()})");
                }
                Check(StatusLine() == StatusFor("On the ground"), $"the status line says so ({StatusLine()})");
                yield return PointAt(new Vector2(benchPoint.x, groundScreenY + 10f));
                var tenUp = Mathf.RoundToInt(10f / pixelsPerMetre * ShotPanSpeed);
                Check(HeightValue() > 0 && Mathf.Abs(HeightValue().GetValueOrDefault() - tenUp) <= 1,
                    $"10 pixels up it leaves the ground again ({HeightValue()} cm, {tenUp} wanted)");
                // Esc, like Cancel, must end Height and put the drawn bench back at its committed
                // lift.
                yield return PressKey(Key.Escape);
                yield return Frames(3);
                Check(!controller.DecorHeightOn && Mathf.Abs(DrawnPosition(benchAt).y - raisedY) < 0.002f,
                    $"Esc puts it back ({DrawnPosition(benchAt).y - raisedY:0.000} m off)");

                yield return PointAt(benchPoint);
                yield return PressKey(Key.H);
                yield return PointAt(benchPoint + Vector2.up * SwayPopLimit);
                Check(controller.DecorHeightOn && HeightValue() != lifted,
                    $"the pointer moves it again ({HeightValue()})");
                // A right click is a third way to cancel, and the record check below covers Esc
                // and the right click together.
                yield return RightClick(benchPoint + Vector2.up * SwayPopLimit);
                yield return Frames(3);
                Check(!controller.DecorHeightOn && Mathf.Abs(DrawnPosition(benchAt).y - raisedY) < 0.002f,
                    $"a right click puts it back ({DrawnPosition(benchAt).y - raisedY:0.000} m off)");
                Check((long?)DecorRecord(benchAt)?["lift"] == lifted,
                    $"and neither sends anything ({DecorRecord(benchAt)?["lift"]})");

                // The keys step the height while Height is on.
                yield return PointAt(benchPoint);
                // Traced with a committed lift of 20: ] gives 25, two [ give 15, Shift-] gives 16,
                // three Page Downs (16 / 5) give 1, two Shift-[ give -1 below the ground, and Page
                // Up gives 4, so the end value is 4 whatever lift the test began with.
                yield return PressKey(Key.H);
                yield return PressKey(Key.RightBracket);
                Check(HeightValue() == lifted + 5, $"in Height ] raises 5 cm ({HeightValue()}, from {lifted})");
                yield return PressKeyTimes(Key.LeftBracket, 2);
                Check(HeightValue() == lifted - 5, $"[ lowers 5 cm ({HeightValue()})");
                yield return WithKey(Key.LeftShift, PressKey(Key.RightBracket));
                Check(HeightValue() == lifted - 4, $"Shift-] raises 1 cm ({HeightValue()})");
                var presses = (lifted - 4) / 5;
                yield return PressKeyTimes(Key.PageDown, presses);
                var left = lifted - 4 - presses * 5;
                Check(HeightValue() == left, $"Page Down lowers 5 cm a press ({HeightValue()}, {left} wanted)");
                yield return WithKey(Key.LeftShift, PressKeyTimes(Key.LeftBracket, left + 1));
                Check(HeightValue() == -1, $"Shift-[ goes 1 cm at a time, past the ground ({HeightValue()})");
                yield return PressKey(Key.PageUp);
                Check(HeightValue() == 4, $"Page Up raises 5 cm ({HeightValue()})");
                // A lift of 4 cm should be drawn 0.04 m above benchY, within 6 mm.
                Check(Mathf.Abs(DrawnPosition(benchAt).y - benchY - 0.04f) < 0.006f,
                    $"drawn as it says ({DrawnPosition(benchAt).y - benchY:0.000} m)");
                yield return PressKey(Key.H);
                yield return SettleDecor();
                Check(!controller.DecorHeightOn && (long?)DecorRecord(benchAt)?["lift"] == 4L,
                    $"a second H puts it there ({DecorRecord(benchAt)?["lift"]})");

                // Outside Height the keys draw at once and send one edit once the presses stop.
                var stood = 4;
                // The test takes over the controller's clock so it decides when the key presses
                // count as stopped; the finally hands the controller back its own clock.
                decorClock = Time.unscaledTime;
                controller.DecorClockForTest = decorClock;
                try
                {
                    sent = controller.DecorActionsSentForTest;
                    yield return PressKey(Key.RightBracket);
                    // Outside Height, ] redraws the bench 5 cm up at once, from 4 to 9 cm, but
                    // sends nothing yet.
                    Check(Mathf.Abs(DrawnPosition(benchAt).y - benchY - (stood + 5) / ShotPanSpeed) < 0.006f,
                        $"outside Height ] draws 5 cm up at once ({DrawnPosition(benchAt).y - benchY:0.000} m)");
                    // Advancing the test clock by only SwayCalmLevel keeps the next press in the
                    // same run of presses, so still nothing is sent.
                    decorClock += SwayCalmLevel;
                    controller.DecorClockForTest = decorClock;
                    yield return WithKey(Key.LeftShift, PressKey(Key.LeftBracket));
                    Check(controller.DecorActionsSentForTest == sent,
                        $"nothing goes out between presses ({controller.DecorActionsSentForTest - sent})");
                    yield return AwaitDecorSend();
                    // Shift-[ took 9 down to 8, stood + 4, and the two presses must go out as one
                    // edit carrying only that last height.
                    Check(controller.DecorActionsSentForTest - sent == 1
                          && (long?)DecorRecord(benchAt)?["lift"] == stood + 4,
                        $"two presses send one edit, the last height ({controller.DecorActionsSentForTest - sent} sent, {DecorRecord(benchAt)?["lift"]})");
                    // Eight [ presses would take 8 cm down to 32 cm below the ground; the check
                    // wants the clamp at -deepest instead.
                    yield return PressKeyTimes(Key.LeftBracket, 8);
                    yield return AwaitDecorSend();
                    Check((long?)DecorRecord(benchAt)?["lift"] == -deepest,
                        $"[ stops at the bench's deepest ({DecorRecord(benchAt)?["lift"]}; -{deepest} wanted)");
                }
                finally
                {
                    controller.DecorClockForTest = null;
                }
                Check(Near(LiftOverGround(benchAt, DecorRecord(benchAt)), -deepest / ShotPanSpeed)
                      && BenchTop() > groundY + SwayCalmLevel,
                    $"the bench stands sunk, out of the ground ({LiftOverGround(benchAt, DecorRecord(benchAt)):0.000} m, top {BenchTop() - groundY:0.00} m over it)");

                // A second press of the Height button itself must commit the value shown, the same
                // as H or a click.
                yield return PointAt(ScreenPoint(DrawnPosition(benchAt)));
                yield return PressKey(Key.H);
                var heightButton = HeightButton();
                yield return PointAt(PanelCenter(heightButton));
                var shown = HeightValue();
                yield return ClickInterface(heightButton, null, 1);
                yield return SettleDecor();
                Check(!controller.DecorHeightOn && (long?)DecorRecord(benchAt)?["lift"] == shown,
                    $"a second press of the Height button puts it there ({DecorRecord(benchAt)?["lift"]}, shown {shown})");

                var pressAt = ScreenPoint(DrawnPosition(benchAt));
                yield return PointAt(pressAt);
                // Queuing the press and the release before a single yield puts both in one input
                // update, so the button reads as pressed and released in the same frame.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt }.WithButton(MouseButton.Left, true));
                InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt });
                yield return null;
                var bothInFrame = mouse.leftButton.wasPressedThisFrame && mouse.leftButton.wasReleasedThisFrame;
                Check(bothInFrame,
                    $"the press and the release reach one frame (pressed {mouse.leftButton.wasPressedThisFrame}, released {mouse.leftButton.wasReleasedThisFrame})");
                // Height starts in that same frame; if the press and release did share the frame,
                // that release must not end Height at once.
                controller.StartDecorHeight();
                yield return Frames(3);
                if (bothInFrame)
                    Check(controller.DecorHeightOn, "a press and release in the frame Height comes on leave it on");

                // Six ] presses raise the preview 30 cm before the zoom, so the later check sees a
                // lift the zoom could disturb.
                yield return PressKeyTimes(Key.RightBracket, 6);
                var beforeZoom = HeightValue().GetValueOrDefault();
                var scaleBefore = PixelsPerMetre(benchAt);
                // Framing the camera closer must raise the bench's pixels a metre by more than 1.3
                // times while leaving the previewed lift unchanged.
                bootstrap.CameraController.Frame(DrawnPosition(benchAt), 5f, GrassStreakRows, CloseLookDown);
                yield return Frames(10);
                var scaleAfter = PixelsPerMetre(benchAt);
                Check(HeightValue() == beforeZoom && scaleAfter > scaleBefore * 1.3f,
                    $"a zoom in during Height keeps the bench's height ({HeightValue()} cm, was {beforeZoom}; {scaleBefore:0} then {scaleAfter:0} pixels a metre)");
                // After the zoom, 0.15 m' worth of pixels at the new scale above the button must
                // add 15 cm, within 1, to the lift before the zoom.
                yield return PointAt(HeightButtonPoint() + Vector2.up * 0.15f * scaleAfter);
                Check(Mathf.Abs(HeightValue().GetValueOrDefault() - beforeZoom - 15) <= 1,
                    $"after the zoom, the pointer 15 cm up at the new scale raises the bench 15 cm ({HeightValue().GetValueOrDefault() - beforeZoom} cm)");
                yield return PressKey(Key.Escape);
                yield return Frames(3);
                // Esc must throw away the preview and the zoomed-in steps, leaving the record at
                // the lift committed through the Height button.
                Check(!controller.DecorHeightOn && (long?)DecorRecord(benchAt)?["lift"] == shown,
                    $"and Esc puts it back as its record stands ({DecorRecord(benchAt)?["lift"]})");
            }

            // The spotlight tilts rather than rises.
            ClearSelection();
            yield return Frames(20);
            // A spotlight is offered a tilt rather than a lift, starting at 45 degrees even though
            // placing it stored no tilt.
            yield return SelectDecor(spotAt, "spotlight");
            Check(HeightEnabled() && controller.DecorHeightOffered == SiteController.DecorHeightKind.Tilt
                                  && HeightValue() == 45,
                $"a spotlight offers Height, at the look's 45 degrees ({controller.DecorHeightOffered}, {HeightValue()})");
            CheckTilt(spotAt, 45, "placed");
            Stage("Edit, a spotlight");
            // The press point is 0.1 m above the spotlight's base so it lands on the fixture;
            // tiltSpan is the pixel travel that makes WatchSeconds degrees.
            var spotPoint = ScreenPoint(DrawnPosition(spotAt) + Vector3.up * 0.1f);
            var tiltSpan = WatchSeconds / degreesPerPixel;

            int tilt;
            if (touch)
            {
                yield return PressDecorButton("frame-decor-height", "Height");
                Check(StatusLine() == StatusFor("45° up"), $"the status line gives the tilt ({StatusLine()})");
                var upFrom = spotPoint;
                Check(!hud.InterfaceAt(upFrom), $"the drag up starts on the field ({upFrom}{WhatIsAt(upFrom)})");
                // DecorHoldsAt must be true at the drag start, so the touch drag goes to the
                // spotlight and not to the move stick.
                Check(controller.DecorHoldsAt(upFrom),
                    $"the drag up starts on the spotlight, which the move stick leaves to the drag ({upFrom})");
                // Dragging up 0.6 of tiltSpan overshoots, and the tilt must clamp at 90; the end
                // is kept 4 pixels inside the screen.
                yield return Drag(NextInterfaceTouch(), upFrom,
                    new Vector2(upFrom.x, Mathf.Min(Screen.height - 4f, upFrom.y + 0.6f * tiltSpan)), 12);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(HeightValue() == 90, $"a drag up tilts it to straight up ({HeightValue()})");
                CheckTilt(spotAt, 90, "dragged up");
                Check(StatusLine() == StatusFor("90° up"), $"the status line says so ({StatusLine()})");
                yield return DecorShot("height-phone-spot-up");

                var downFrom = spotPoint;
                Check(!hud.InterfaceAt(downFrom), $"the drag down starts on the field ({downFrom}{WhatIsAt(downFrom)})");
                Check(controller.DecorHoldsAt(downFrom), $"the drag down starts on the spotlight ({downFrom})");
                // Dragging down 1.3 of tiltSpan overshoots the other way, and the tilt must clamp
                // at -30.
                yield return Drag(NextInterfaceTouch(), downFrom,
                    new Vector2(downFrom.x, Mathf.Max(4f, downFrom.y - 1.3f * tiltSpan)), 16);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(HeightValue() == -30, $"a drag down tilts it to 30 degrees below level ({HeightValue()})");
                CheckTilt(spotAt, -30, "dragged down");
                yield return DecorShot("height-phone-spot-down");
                yield return PressDecorButton("frame-decor-set", "Set");
                tilt = -30;
            }
            else
            {
                yield return PointAt(spotPoint);
                yield return PressKey(Key.H);
                Check(controller.DecorHeightOn && StatusLine() == StatusFor("45° up"),
                    $"H turns Height on, and the status line gives the tilt ({StatusLine()})");
                // The desktop works from the point where H was pressed, so the pointer's distance
                // from spotPoint sets the tilt, clamped at 90 above and -30 below.
                yield return PointAt(new Vector2(spotPoint.x, Mathf.Min(Screen.height - 2f, spotPoint.y + 0.6f * tiltSpan)));
                Check(HeightValue() == 90,
                    $"the pointer up tilts it to straight up ({HeightValue()}; {spotPoint.y + 0.6f * tiltSpan:0} of {Screen.height})");
                CheckTilt(spotAt, 90, "pointer up");
                Check(StatusLine() == StatusFor("90° up"), $"the status line says so ({StatusLine()})");
                yield return DecorShot("height-spot-up");

                yield return PointAt(new Vector2(spotPoint.x, Mathf.Max(2f, spotPoint.y - WallStartMeters * tiltSpan)));
                Check(HeightValue() == -30,
                    $"the pointer down tilts it to 30 degrees below level ({HeightValue()}; {spotPoint.y - WallStartMeters * tiltSpan:0})");
                CheckTilt(spotAt, -30, "pointer down");
                Check(StatusLine() == StatusFor("30° down"), $"the status line says so ({StatusLine()})");
                yield return DecorShot("height-spot-down");

                // Moving 45 degrees' worth below the press takes 45 to level, within 1 degree; the
                // "Level" status is checked only when the value is exactly 0.
                yield return PointAt(new Vector2(spotPoint.x, spotPoint.y - 45f / degreesPerPixel));
                Check(HeightValue() is >= -1 and <= 1,
                    $"45 degrees' worth down from the press stands it level ({HeightValue()})");
                if (HeightValue() == 0)
                    Check(StatusLine() == StatusFor("Level"), $"the status line says level ({StatusLine()})");
                // This last point sets the tilt to commit, and the check expects 19 to 21 degrees.
                yield return PointAt(new Vector2(spotPoint.x, spotPoint.y - SkyDayTurnSeconds / degreesPerPixel));
                tilt = HeightValue().GetValueOrDefault();
                Check(tilt >= 19 && tilt <= 21, $"25 degrees' worth down gives 20 ({tilt})");
                yield return Click(HeightButtonPoint());
            }
            yield return SettleDecor();

            // The committed tilt goes into the record's "tilt" key, and the drawn tilt must agree
            // with it.
            Check(!controller.DecorHeightOn && (long?)DecorRecord(spotAt)?["tilt"] == tilt,
                $"the record takes the tilt ({DecorRecord(spotAt)?.ToString(Formatting.None)})");
            CheckTilt(spotAt, tilt, "after the edit");

            // Every way out other than Set leaves the record as it was.
            foreach (var way in touch ? new[] { "Cancel" } : new[] { "Esc", "Done" })
            {
                if (touch)
                {
                    // Each pass starts Height again so there is a fresh preview to throw away.
                    yield return PressDecorButton("frame-decor-height", "Height, before " + way);
                }
                else
                {
                    yield return PointAt(spotPoint);
                    yield return PressKey(Key.H);
                }

                if (touch)
                {
                    var dragFrom = spotPoint;
                    // Moves the tilt SwayCalmLevel tiltSpans up from the press, enough for the
                    // drawn tilt to differ from the record before the way out is taken.
                    var dragTo = ClampToScreen(new Vector2(dragFrom.x, dragFrom.y + SwayCalmLevel * tiltSpan));
                    Check(OnField(dragFrom), $"the drag before {way} starts on the field ({dragFrom}{WhatIsAt(dragFrom)})");
                    Check(controller.DecorHoldsAt(dragFrom), $"the drag before {way} starts on the spotlight ({dragFrom})");
                    yield return Drag(NextInterfaceTouch(), dragFrom, dragTo, 12);
                }
                else
                {
                    yield return PointAt(new Vector2(spotPoint.x,
                        Mathf.Min(Screen.height - 2f, spotPoint.y + SwayCalmLevel * tiltSpan)));
                }
                hud.ForceRefresh();
                yield return Frames(3);

                Check(controller.DecorHeightOn && !TiltDrawn(spotAt, tilt),
                    $"Height tilts it again, before {way} ({TiltText(spotAt)})");
                if (way == "Cancel") yield return PressDecorButton("frame-decor-cancel", "Cancel");
                else yield return PressKey(way == "Esc" ? Key.Escape : Key.O);
                yield return Frames(4);
                Check(!controller.DecorHeightOn, way + " ends Height");
                CheckTilt(spotAt, tilt, "after " + way);
                Check((long?)DecorRecord(spotAt)?["tilt"] == tilt,
                    $"{way} sends nothing ({DecorRecord(spotAt)?["tilt"]})");
                // Done also leaves Edit, so the test waits for idle and re-enters Edit for the
                // patio steps that follow.
                if (way == "Done")
                {
                    yield return AwaitIdle();
                    yield return SetEditMode(true);
                }
            }

            if (!touch)
            {
                ClearSelection();
                yield return Frames(20);
                yield return SelectDecor(patioAt, "patio");
                Check(HeightEnabled() && HeightValue() == 0, $"a patio offers Height ({HeightValue()})");
                // A patio sinks like the bench but has its own DeepestCm, so its clamp is checked
                // separately.
                var patioDeepest = Decor.Catalog["flagstone-patio"].DeepestCm;
                controller.DecorClockForTest = Time.unscaledTime;
                try
                {
                    // Two [ presses, 10 cm down, must clamp at the patio's deepest; moving the
                    // test clock CloseLookDown + 1 forward marks the presses as stopped so the
                    // edit can go out, and the loop waits up to 3 seconds for the record to take
                    // it.
                    yield return PressKeyTimes(Key.LeftBracket, 2);
                    controller.DecorClockForTest = Time.unscaledTime + CloseLookDown + 1f;
                    var patioUntil = Time.realtimeSinceStartup + 3f;
                    while (DecorRecord(patioAt)?["lift"] == null && Time.realtimeSinceStartup < patioUntil)
                        yield return null;
                    yield return SettleDecor();
                }
                finally
                {
                    controller.DecorClockForTest = null;
                }
                Check((long?)DecorRecord(patioAt)?["lift"] == -patioDeepest,
                    $"[ sinks the patio to its deepest and no further ({DecorRecord(patioAt)?["lift"]}; -{patioDeepest} wanted)");
                var patioGround = view.Decor.StandY(
                    patioAt.Item1.x + (long)DecorRecord(patioAt)["x"] / ShotPanSpeed,
                    patioAt.Item1.z + (long)DecorRecord(patioAt)["z"] / ShotPanSpeed);
                // If the patio has no drawn bounds its top is NaN, which fails the check below
                // instead of throwing.
                var patioTop = view.Decor.DrawnBounds(patioAt.Item1.index, patioAt.Item2, null)?.max.y ?? float.NaN;
                Check(patioTop > patioGround + 0.003f,
                    $"the sunk patio's top still stands over the ground ({(patioTop - patioGround) * ShotPanSpeed:0.0} cm)");
                yield return DecorShot("height-patio-sunk");
            }

            // Leaving Edit and choosing the bench again returns to Place, where Height must be
            // hidden or faded as at the start, and off.
            yield return SetEditMode(false);
            controller.ChooseDecor(WalkInBenchId, 0);
            hud.ForceRefresh();
            yield return Frames(3);
            if (optionD)
                Check(!HeightShown() && !controller.DecorHeightOn, "back in Place, option D's bar has no Height");
            else
                Check(HeightShown() && !HeightEnabled() && !controller.DecorHeightOn, "back in Place, Height fades");
            Stage("Place again");
            yield return SettleDecor();
            // Every branch ends through DecorHeightDone, here after the last decoration edit has
            // settled.
            yield return DecorHeightDone();
        }
    
        /// <summary>Where every run of the Height test ends: the animals move again.</summary>
        IEnumerator DecorHeightDone()
        {
            yield return SetAnimalsFrozen(false, "decor height");
        }

        /// <summary>Edit on or off, through the tool key (F) or, by touch, the controller's tool.</summary>
        IEnumerator SetEditMode(bool on)
        {
            if (controller.DecorEditing == on) yield break;
            if (touch) controller.SetDecorTool(on ? DecorTool.Edit : DecorTool.Place);
            else yield return PressKey(Key.F);
            hud.ForceRefresh();
            yield return Frames(3);
        }

        /// <summary>Up to 15 s (real time) for the authority to answer every edit, then four frames.</summary>
        IEnumerator SettleDecor()
        {
            var until = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
            if (controller.Session.Pending.Count > 0)
                Check(false, $"the authority answers each edit within 15 s ({controller.Session.Pending.Count} waiting)");
            yield return Frames(4);
        }

        /// <summary>The test's clock moved past the 0.4 s quiet after the last press, so the edit goes out.</summary>
        IEnumerator AwaitDecorSend()
        {
            decorClock += 0.5f;
            controller.DecorClockForTest = decorClock;
            yield return Frames(3);
            yield return SettleDecor();
        }

        /// <summary>
        /// Places the item at the first of a few spots around the point whose ghost stands clear,
        /// and hands back its hex and number once the authority has it. A bench or a spotlight faces
        /// the camera.
        /// </summary>
        IEnumerator PlaceDecor(string id, Vector2 spot, System.Action<(SiteData.Cell, long)> placed)
        {
            controller.ChooseDecor(id, 0);
            controller.SetDecorYawForTest(id == WalkInBenchId || id == "solar-spotlight"
                ? Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(toEye.x, -toEye.y) * Mathf.Rad2Deg, 360f)) % 360 : 0);
            foreach (var (x, z) in new[] { (0f, 0f), (0.5f, 0f), (-0.5f, 0f), (0f, 0.5f), (0f, -0.5f), (WallStartMeters, WallStartMeters), (-0.8f, -0.8f) })
            {
                controller.AimDecorForTest(new Vector2(spot.x + x, spot.y + z));
                var ghost = controller.DecorGhost;
                if (!ghost.HasValue || ghost.Value.Item6 != null || ghost.Value.Item7 != null || ghost.Value.Item8 != null)
                    continue;
                var before = controller.DecorPlacedForTest;
                controller.PlaceDecor();
                if (controller.DecorPlacedForTest != before + 1)
                    continue;
                yield return SettleDecor();
                var cell = ghost.Value.Item1;
                var found = DecorIn(cell).OfType<JObject>().LastOrDefault(f => (string)f["item"] == id);
                if (found != null)
                {
                    placed((cell, (long)found["n"]));
                    yield break;
                }
            }
            Check(false, $"a {id} is placed near ({spot.x:0.0}, {spot.y:0.0}) ({controller.LastProblem}; ghost {controller.DecorGhost?.Item6})");
        }

        /// <summary>H in the state named: Height stays off, and the newest problem says why.</summary>
        IEnumerator ExpectProblem(string state, string why)
        {
            var before = controller.ProblemSequence;
            yield return PressKey(Key.H);
            Check(!controller.DecorHeightOn && controller.ProblemSequence > before && controller.LastProblem == why,
                state + ", H does nothing, and says why (" + controller.LastProblem + ")");
        }

        /// <summary>A click (a tap by touch) on the decoration selects it, and only it.</summary>
        IEnumerator SelectDecor((SiteData.Cell, long) at, string what)
        {
            var point = fieldCamera.WorldToScreenPoint(DrawnPosition(at) + Vector3.up * 0.05f);
            var screen = new Vector2(point.x, point.y);
            var on = point.z > 0 && OnField(screen);
            if (!on && touch)
            {
                yield return FrameClearOfInterface(DrawnPosition(at) + Vector3.up * 0.05f);
                point = fieldCamera.WorldToScreenPoint(DrawnPosition(at) + Vector3.up * 0.05f);
                screen = new Vector2(point.x, point.y);
                on = point.z > 0 && OnField(screen);
            }
            Check(on, $"no panel covers the {what}, and it stands in the window ({screen}, {point.z:0.0} m ahead{WhatIsAt(screen)})");
            if (!on) yield break;
            if (touch) yield return QuickTap(screen); else yield return Click(screen);
            yield return Frames(6);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(controller.DecorSelection.Count == 1 && controller.DecorSelection[0].Item1 == at.Item1.index
                  && controller.DecorSelection[0].Item2 == at.Item2,
                $"a {(touch ? "tap" : "click")} on the {what} selects it ({string.Join(",", controller.DecorSelection)})");
        }

        static bool IsOptionDSetButton(UnityEngine.UIElements.VisualElement e) => IsSetButton(e) && Visible(e);
    }
}
