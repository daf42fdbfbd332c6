/*
 * Drives the running player through scripted coroutine checks by queuing Input System state events
 * on the test's mouse and keyboard devices, and records each outcome through Check. LandingTest
 * returns to the globe and enters a site chosen at launch. While loading it tallies frame times
 * and the loading line that stayed up longest, then checks where and how the landing ended before
 * handing over to ControlsAfterLanding. ControlsAfterLanding walks wheel zoom, sideways pans, a
 * right-drag turn and a left click on land, all from one pointer spot. The helpers (Single, Click,
 * DoubleClick, Drag, Hold, WithKey) each end by queuing a released state and waiting a few frames,
 * so the next step starts with buttons and keys up; WithKey shares the held modifier through
 * heldModifier for the step it wraps.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        float DoubleClickGap;

        /// <summary>
        /// Runs after LandingTest has put the player on a site, and ends by backing out of the
        /// click's result and clearing the selection, so later tests start with nothing selected.
        /// </summary>
        IEnumerator ControlsAfterLanding()
        {
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            yield return Frames(3);
            // The view model is built fresh from the controller, so the check sees the state three
            // frames after the landing.
            Check(SiteViewModel.Build(controller).SelectThenAct.Active,
                "after the landing the action box is on");
            // The screen centre is kept if every spot below is over interface; the check after the
            // loop then fails with that point.
            var point = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Spots are fractions of the window width and height, tried in order; the first not
            // over interface wins. For example, (0.5, 0.55) on a 1600×900 window is pixel (800,
            // 495).
            foreach (var spot in new[] { (0.5f, 0.55f), (0.5f, 0.6f), (0.4f, 0.6f), (0.6f, 0.6f),
                                          (0.5f, 0.5f), (0.4f, 0.7f), (0.6f, 0.7f), (0.3f, 0.5f), (0.7f, 0.5f) })
            {
                point = new Vector2(Screen.width * spot.Item1, Screen.height * spot.Item2);
                yield return MoveMouse(point);
                if (!controller.InterfaceAt(point))
                    break;
            }
            var landed = camera.Distance;
            Check(!controller.InterfaceAt(point),
                $"found open land under the pointer after the landing ({point.x:0}, {point.y:0}; " +
                $"{landed:0} m)");

            // Fractional notches zoom from the landing height down to eye level, and none of them may
            // zoom out.
            const float floorDistance = 3f;
            // frames caps the loop at 1500; rose counts frames where the distance grew by more
            // than 0.01 m, and it must stay zero.
            var frames = 0;
            var rose = 0;
            var last = camera.Distance;
            while (frames < 1500 && camera.Distance > floorDistance + 0.05f)
            {
                // The scroll state is queued again every frame, so the wheel keeps turning in
                // fractional steps. The loop stops once the distance is within 0.05 m of the 3 m
                // floor.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = new Vector2(0.04f, 0.37f) });
                yield return null;
                frames++;
                if (camera.Distance > last + 0.01f)
                    rose++;
                last = camera.Distance;
            }
            // A state with no scroll ends the wheel input; the 60 frames let any easing finish
            // before distance and eye weight are read.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
            yield return Frames(60);
            Check(camera.Distance <= floorDistance + 0.05f && rose == 0,
                $"fractional scroll zooms from the landing height to eye level ({landed:0} → " +
                $"{camera.Distance:0.0} m in {frames} frames; floor {floorDistance:0.0} m; frames that " +
                $"zoomed out {rose})");
            Check(camera.EyeWeight > 0.99f,
                $"the camera is at eye level (eye weight {camera.EyeWeight:0.00})");
            yield return Snapshot("zoom-01-eye-level");

            // And whole notches climb back out.
            var low = camera.Distance;
            var pulses = 0;
            // Each pulse is one whole notch outward: a -1 scroll for one frame, then a zero-scroll
            // state and two frames, so every notch is a separate event. The loop stops when
            // ZoomGoal reaches 80 m or after 400 pulses.
            while (pulses < 400 && camera.ZoomGoal < 80f)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = new Vector2(0f, -1f) });
                yield return null;
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
                yield return Frames(2);
                pulses++;
            }
            // Logarithms make the settle test relative: a gap under 0.002 means Distance is within
            // about 0.2% of ZoomGoal at any height, waiting up to 10 s. The check then only asks
            // for 60 m.
            yield return WaitFor(
                () => Mathf.Abs(Mathf.Log(camera.Distance) - Mathf.Log(camera.ZoomGoal)) < 0.002f, 10f);
            Check(camera.Distance >= 60f,
                $"wheel notches zoom back out from eye level ({low:0.0} → {camera.Distance:0} m; " +
                $"goal {camera.ZoomGoal:0} m)");

            // Shift+scroll pans along the view like a right-drag, and so does a sideways wheel axis; both
            // leave the distance where it is.
            foreach (var (label, scroll, shift) in new[] {
                         ("Shift + scroll", new Vector2(0f, 1f), true),
                         ("a sideways scroll", new Vector2(1.5f, 0.1f), false)
                     })
            {
                // Target and distance are captured per case, so the sideways case measures from
                // wherever the Shift case left the camera.
                var target = camera.Target;
                var distance = camera.Distance;
                for (var i = 0; i < 10; i++)
                {
                    // Shift is queued again before each mouse event, so each frame's scroll is
                    // read with Shift down.
                    if (shift)
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftShift));
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = scroll });
                    yield return null;
                }
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
                // default(KeyboardState) has no key pressed, so this releases Shift; in the
                // sideways case no key was down.
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(30);
                // A pass needs the target to move more than 0.5 m while the distance changes by
                // under 1%; at 60 m, for example, it must stay within 0.6 m.
                Check(Vector3.Distance(target, camera.Target) > 0.5f
                      && Mathf.Abs(camera.Distance - distance) < distance * 0.01f,
                    $"{label} pans sideways without zooming ({Vector3.Distance(target, camera.Target):0.0} m; " +
                    $"{distance:0.0} → {camera.Distance:0.0} m)");
            }

            var before = camera.Target;
            var yawBefore = camera.Yaw;
            yield return Drag(point, point + new Vector2(50, 0), MouseButton.Right);
            // Yaw is in radians; going through degrees lets DeltaAngle wrap across ±180°, so a
            // turn from 3.1 to -3.1 rad counts as about 0.08 rad, not 6.2.
            var turned = Mathf.Abs(Mathf.DeltaAngle(yawBefore * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg))
                         * Mathf.Deg2Rad;
            // Turning in place means more than 0.05 rad of yaw while the target moves under 0.05
            // m.
            Check(turned > 0.05f && Vector3.Distance(before, camera.Target) < 0.05f,
                $"after the landing a right drag turns the view in place ({turned:0.00} rad; moved " +
                $"{Vector3.Distance(before, camera.Target):0.00} m)");
            yield return Frames(30);

            // Clearing first means a single selected hex after the click can only come from this
            // click.
            controller.ClearSelection();
            yield return MoveMouse(point);
            // The hovered cell and ground point are read before the click only to explain a
            // failure in the message below.
            var hovered = controller.HoveredCell?.index;
            var ground = controller.GroundPoint() is { } g ? $"({g.x:0.0}, {g.y:0.0})" : "none";
            yield return Single(point);
            yield return Frames(5);
            // One selected hex or an open focus ring both pass. The message dumps pointer, dialog,
            // cover, drag and focus state to show what may have taken the click.
            Check(controller.Selection.Count == 1 || controller.Focus != null,
                $"after the landing a left click on land selects it ({controller.Selection.Count} hex(es), " +
                $"ring {(controller.Focus != null ? "open" : "closed")}, hovered {hovered ?? "none"}; " +
                $"ground under the pointer {ground}, camera {camera.Distance:0} m; " +
                $"over interface {controller.PointerOverInterface()}, dialog {controller.DialogOpen()}, " +
                $"cover {bootstrap.Director?.Cover.Amount ?? 0:0.00}, dragging {camera.Dragging}, " +
                $"focused {Application.isFocused}, mouse inside {FixedCanvas.MouseInside}, " +
                $"under the pointer: {bootstrap.Interface?.PointerTargetDescription()})");
            // Escape is pressed twice, then the selection is cleared in code, so nothing stays
            // selected whatever the presses closed.
            yield return Press(Key.Escape);
            yield return Press(Key.Escape);
            controller.ClearSelection();
        }

        IEnumerator LandingTest()
        {
            var director = bootstrap.Director;
            Check(director != null, "the travel director exists");
            if (director == null)
                yield break;

            // Starting from the globe makes each run measure the same travel. The wait needs globe
            // mode, no active cover and no travel, for up to 30 s.
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && !director.Cover.Active && !director.Traveling, 30f);

            Check(director.Current == GameDirector.Mode.Globe, "the globe button returns to the planetary view");

            // The site id comes from -landingSite, otherwise "pacific-flight".
            var target = LaunchArguments.Value("-landingSite") ?? "pacific-flight";
            var started = Time.realtimeSinceStartup;
            // These counters are read before the travel and subtracted after the landing, so only
            // reads and shows during this travel count.
            var readsBefore = Torlavex.Vegetation.PlantSpeciesDemand.FirstWorldReads;
            var viewBefore = bootstrap.View;
            var showsBefore = viewBefore?.Shows ?? 0;
            var heldBefore = viewBefore?.HeldApplies ?? 0;
            // -landingAway brings the Finder to the front so the travel builds and lands in the
            // background; it only runs in a windowed Mac player.
            var away = LaunchArguments.Has("-landingAway") && !Application.isBatchMode
                       && Application.platform == RuntimePlatform.OSXPlayer;
            // This only logs; the travel still runs, with away false.
            if (LaunchArguments.Has("-landingAway") && !away)
                Debug.Log("SelfTest: -landingAway needs a windowed Mac player; the travel runs in the foreground.");
            if (away)
            {
                MakeActive(FinderPath);
                // Waits up to 10 s for the player to lose focus before the site is entered.
                yield return WaitFor(() => !Application.isFocused, 10f);
                Check(!Application.isFocused, "-landingAway: another app is active before the travel starts");
            }
            director.Enter(target);

            var longest = 0f;
            var shownAt = -1f;
            var worldLongest = 0f;
            var frameCount = 0;
            var over50 = 0;
            var over100 = 0;
            string longestStep = null;
            string lineNow = null;
            string longestLine = null;
            var lineSeconds = 0f;
            var longestLineSeconds = 0f;

            BeginLoad();
            // The loop runs until the site mode is reached with travel over and a world in the
            // view, or until LoadGaveUp returns true.
            while ((director.Current != GameDirector.Mode.Site || director.Traveling
                    || bootstrap.View?.World == null) && !LoadGaveUp())
            {
                // Step and building flag are read before the yield, so the frame time measured
                // after it belongs to the step showing when that frame began.
                var step = LoadingStatus.Step;
                var switching = bootstrap.Building;
                yield return null;
                // unscaledDeltaTime ignores timeScale, so a paused or slowed game still reports
                // real frame time.
                var ms = Time.unscaledDeltaTime * 1000f;
                frameCount++;
                if (ms > longest)
                {
                    longest = ms;
                    longestStep = step;
                }

                if (ms > 50f)
                    over50++;
                if (ms > 100f)
                    over100++;
                // A new line restarts the count, so lineSeconds only covers the current step's
                // consecutive frames, while longestLine keeps the longest run so far.
                if (step != lineNow)
                {
                    lineNow = step;
                    lineSeconds = 0f;
                }
                else if (step != null)
                {
                    // The longest line keeps counting the seconds it sat there, at most a quarter
                    // second per frame.
                    lineSeconds += Mathf.Min(ms / 1000f, 0.25f);
                }

                if (lineSeconds > longestLineSeconds)
                {
                    longestLineSeconds = lineSeconds;
                    longestLine = step;
                }

                // worldLongest only takes frames while travelling, after the bootstrap has
                // finished building the target site, and outside the graphics-preparation step; a
                // 120 ms frame during that step is left out.
                if (!switching && bootstrap.siteId == target && director.Traveling && step != null
                    && !step.StartsWith("Preparing the graphics"))
                    worldLongest = Mathf.Max(worldLongest, ms);
                // shownAt is set once, on the first frame where the target site's view has a World
                // but ShowingWorld is false, measured from the Enter call. It stays -1 if that
                // never happens.
                if (shownAt < 0f && !switching && bootstrap.siteId == target && bootstrap.Site?.siteId == target
                    && bootstrap.View?.World != null && !bootstrap.View.ShowingWorld)
                    shownAt = Time.realtimeSinceStartup - started;
            }

            Debug.Log($"SelfTest: travel to {target}: {frameCount} frames, longest frame {longest:0} ms " +
                      $"(step \"{longestStep ?? "none"}\"), {over50} frames over 50 ms, {over100} over 100 ms, " +
                      $"longest frame after the site build {worldLongest:0} ms, " +
                      $"world shown at {shownAt:0.0} s, landed at " +
                      $"{Time.realtimeSinceStartup - started:0.0} s; longest at one line " +
                      $"{longestLineSeconds:0.0} s of frames (\"{longestLine ?? "none"}\"), load work " +
                      $"{LoadingStatus.Work} units.");

            // A launch that deliberately slows one step tests the long step LOOKING long, not the
            // watchdog firing and putting that into the file's record as a failure.
            if (LaunchArguments.Value("-testSlowGround") != null)
            {
                // The watchdog limit is read for both the comparison and the message.
                Check(longestLineSeconds > LoadWatchdog.LaunchStuckSeconds(),
                    $"-testSlowGround kept one loading line past the load watchdog's limit, so the landing " +
                    $"tests a long step that works (\"{longestLine ?? "none"}\", " +
                    $"{longestLineSeconds:0.0} s of frames, limit {LoadWatchdog.LaunchStuckSeconds():0} s)");
            }
            // slowed only changes the wording of the landing message.
            var slowed = LaunchArguments.Value("-testSlowWorldSite") == target;
            Check(director.Current == GameDirector.Mode.Site && bootstrap.View?.World != null,
                slowed
                    ? $"entering {target} lands on its site, although its first world took " +
                      $"{25f:0} s to show{LoadEnd}"
                    : $"entering {target} lands on its site{LoadEnd}");
            // The landing ends at eye level on the site's ground end.
            if (LaunchArguments.Value("-arrival") != "off")
            {
                // The position check is skipped when no ground end loads for the map.
                var ground = SiteArrival.LoadGroundEnd(bootstrap.MapId);
                if (ground is { } groundEnd)
                {
                    var camera = bootstrap.CameraController;
                    // The first two items of the frame tuple are compared as a 2D point with the
                    // ground end's At. A pass needs the camera within 3.3 m of its target and that
                    // target within 2 m of the end.
                    var view = SiteFrame.FromUnity(camera.Target);
                    var apart = Vector2.Distance(new Vector2(view.Item1, view.Item2), groundEnd.At);
                    Check(camera.Distance <= 3f + 0.3f && apart < 2f,
                        $"the landing on {target} ends at eye level on its ground end " +
                        $"({camera.Distance:0.0} m from the view's target, {apart:0.0} m from the end)");
                }
            }

            yield return SaveTutorialCapture("landing-end-" + target);

            // The landing must have happened unfocused; then the player is made active again,
            // waiting up to 15 s, for the control checks that follow.
            if (away)
            {
                Check(!Application.isFocused,
                    $"-landingAway: the travel landed with the player in the background (focused {Application.isFocused})");
                MakeActive(AppPath);
                yield return WaitFor(() => Application.isFocused, 15f);
                Check(Application.isFocused, "-landingAway: the player is the active app again for the controls after the landing");
            }

            var speciesReads = Torlavex.Vegetation.PlantSpeciesDemand.FirstWorldReads - readsBefore;
            Check(speciesReads <= 1,
                $"the travel read its first world's plant species at most once ({speciesReads} reads, " +
                $"species on demand {Torlavex.Vegetation.PlantSpeciesDemand.Active})");
            // If the view object was replaced during the travel, the old baselines don't apply and
            // the new view's counts are taken whole.
            var showsDuring = (bootstrap.View?.Shows ?? 0) - (bootstrap.View == viewBefore ? showsBefore : 0);
            var heldDuring = (bootstrap.View?.HeldApplies ?? 0) - (bootstrap.View == viewBefore ? heldBefore : 0);
            Check(showsDuring <= 1 && heldDuring <= 1,
                $"the travel laid out its world from the start at most once ({showsDuring} times) and applied " +
                $"at most one newer world before it landed ({heldDuring}); the others apply by their changes in play");

            // At the player's own size for the controls after the landing.
            if (bootstrap.Interface != null)
                bootstrap.Interface.Panel.scale = Screen.width / 1600f;
            // The panel scale was set to Screen.width / 1600 above, for example 1.2 on a
            // 1920-pixel window; five frames pass before the controls test.
            yield return Frames(5);
            yield return ControlsAfterLanding();
        }

        IEnumerator HighlightBeamIgnoresClicks()
        {
            // With Highlight animals on, a click on a flagged goat's beam must not pick the goat.
            var view = bootstrap.View;
            // Goats holds tuples with the id in Item1 and the object in Item2, and only an active
            // goat counts. With none, FirstOrDefault gives a default tuple whose null Item2 the
            // check reports.
            var goat = view.Goats.FirstOrDefault(g => g.Item2 != null && g.Item2.activeInHierarchy);
            Check(goat.Item2 != null, "a goat is on the map for the highlight check");
            if (goat.Item2 == null)
                yield break;

            AnimalHighlight.Shown = true;
            yield return new WaitForSecondsRealtime(1f);

            // Both rays start 20 m to the goat's right and point left. One crosses 12 m above the
            // stance, through the beam; the other crosses 0.4 m above it, through the body.
            // float.MaxValue sets no length limit.
            var stance = goat.Item2.transform.position;
            var top = stance + Vector3.up * 12f;
            var aimed = new Ray(top + Vector3.right * 20f, Vector3.left);
            var onBody = new Ray(stance + Vector3.up * 0.4f + Vector3.right * 20f, Vector3.left);
            var hitOnBeam = view.PickGoat(aimed, float.MaxValue);
            var hitOnBody = view.PickGoat(onBody, float.MaxValue);
            Check(hitOnBeam == null && hitOnBody == goat.Item1,
                "with Highlight animals on, a click on a goat's beam picks nothing and a click on its body " +
                $"picks it (beam: {hitOnBeam ?? "nothing"}, body: {hitOnBody ?? "nothing"})");
            AnimalHighlight.Shown = false;
            yield return Frames(3);
        }

        /// <summary>
        /// Both Single overloads only add the 0.4 s real-time gap before a click; this one calls
        /// the one-argument Click.
        /// </summary>
        IEnumerator Single(Vector2 position)
        {
            // Apart from the previous click.
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Click(position);
        }

        IEnumerator Single(Vector2 position, MouseButton button)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Click(position, button);
        }

        /// <summary>
        /// The button is held for two frames, then released with three frames to settle, so press
        /// and release fall on separate frames.
        /// </summary>
        IEnumerator Click(Vector2 position, MouseButton button)
        {
            yield return MoveMouse(position);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position }.WithButton(button, true));
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position });
            yield return Frames(3);
        }

        /// <summary>
        /// Two press-release pairs, one frame each, with no wait between them. DoubleClickGap
        /// stores the unscaled time between the frames of the two presses.
        /// </summary>
        IEnumerator DoubleClick(Vector2 position)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            yield return MoveMouse(position);
            var firstPress = 0f;
            for (var click = 0; click < 2; click++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = position }.WithButton(MouseButton.Left, true));
                yield return null;
                if (click == 0)
                    firstPress = Time.unscaledTime;
                else
                    DoubleClickGap = Time.unscaledTime - firstPress;
                InputSystem.QueueStateEvent(mouse, new MouseState { position = position });
                yield return null;
            }

            yield return Frames(3);
        }

        /// <summary>
        /// The press at from is held two frames, then the pointer moves in eight equal one-frame
        /// steps; 50 px makes 6.25 px per frame. The optional snapshot is taken with the button
        /// still down, before the release at to.
        /// </summary>
        IEnumerator Drag(Vector2 from, Vector2 to, MouseButton button = MouseButton.Left, bool select = false,
            string snapshot = null)
        {
            yield return MoveMouse(from);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = from }.WithButton(button, true));
            yield return Frames(2);
            const int steps = 8;
            for (var i = 1; i <= steps; i++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = Vector2.Lerp(from, to, i / (float)steps) }
                    .WithButton(button, true));
                yield return Frames(1);
            }

            if (snapshot != null)
                yield return Snapshot(snapshot);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = to });
            yield return Frames(3);
        }

        /// <summary>
        /// Queues a keyboard state with only this key down for the given frames, then releases all
        /// keys.
        /// </summary>
        IEnumerator Hold(Key key, int frames)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            yield return Frames(frames);
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(2);
        }

        // With rightDrag the label is read while the right button drags a little past the point.
        IEnumerator OptionLabelCheck(Vector2 at, bool offered, string where, bool rightDrag = false)
        {
            yield return MoveMouse(at);
            // With rightDrag the pointer moves 24 px right while the right button stays down, and
            // the label is read 0.4 s later in that held state.
            var to = at + new Vector2(24f, 0f);
            if (rightDrag)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = at }.WithButton(MouseButton.Right, true));
                yield return Frames(2);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = to }.WithButton(MouseButton.Right, true));
            }

            yield return new WaitForSecondsRealtime(0.4f);
            var label = bootstrap.Interface.PointerLabelWanted;
            // Passes when the label is exactly "Option-click: deselect" and offered is true, or is
            // anything else and offered is false.
            Check((label == "Option-click: deselect") == offered,
                "with Option held " + where + ", the pointer label " + (offered ? "offers" : "does not offer") +
                $" Option-click ({label ?? "no label"})");
            // Without rightDrag no button was pressed, so nothing needs releasing.
            if (!rightDrag)
                yield break;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = to });
            yield return Frames(3);
        }

        // Runs a step with a modifier key held.
        IEnumerator WithKey(Key modifier, IEnumerator step)
        {
            // heldModifier is set only after the key has been down two frames, and cleared before
            // the release, so during the step it names the key that is down. A step that queues
            // its own keyboard state replaces this one.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(modifier));
            yield return Frames(2);
            heldModifier = modifier;
            yield return step;
            heldModifier = null;
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(2);
        }

        IEnumerator SelectBoundsTest()
        {
            var controller = bootstrap.Controller;
            // Under -touchLayout playTouch is turned on and the tutorials run before the bounds
            // walk.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                // The touch layout runs the tutorials first.
                yield return TouchLayoutForTutorials();
            }
            Debug.Log($"SelfTest: select similar's bounds, window {Screen.width}×{Screen.height}, " +
                      $"{(playTouch ? "taps on the touch layout" : "clicks")}.");
            // The test freezes the animals, which needs the developer tools.
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test freezes the animals)");
            // Without developer tools the test stops here, before any animals are frozen.
            if (!controller.DeveloperToolsEnabled)
                yield break;
            // Animals are frozen under the label "select-bounds" and unfrozen under the same label
            // after the walk and the deselect.
            yield return SetAnimalsFrozen(true, "select-bounds");

            // A site with the soldera tutorial runs its own walk; the others walk a fence.
            if (bootstrap.Site?.tutorial?.id == "soldera")
                yield return SolderaSelectBounds();
            else
                yield return FenceSelectBounds();
            controller.Deselect();
            yield return SetAnimalsFrozen(false, "select-bounds");
        }
    }
}
