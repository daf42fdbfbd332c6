/*
 * Runs three self-test coroutines that use the live camera, input devices and interface.
 * ShotPanOnce shows a saved shot and pans off it by arrow key, right-button drag or horizontal
 * scroll. It samples the camera every frame, writes a summary row to table and a row per frame to
 * frames, and checks where the camera lands and that no frame jumps. ShowBandNotices makes the
 * follow chip, growth-frozen badge and project-history notice appear, then checks each is showing.
 * SkillsAtSize checks the Skills page's counts, portrait and details box at one screen size, saves
 * it, then runs the size-specific follow-up checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>
    /// The play player's self-test. LaunchArguments -playerSelfTest runs it once the world is loaded and the
    /// windows are up, then quits with 0 (all checks pass) or 1. The checks use the input systems as a person
    /// would: mouse rings and wheel ticks through the new Input System (the mouse and keyboard are created in the
    /// player), touch taps and drags through the pointer router, keys by polling — Unity checks key presses at
    /// the frame start against the devices' state two frames before, so a key held across a frame taps as
    /// nothing, while a touch frame's state holds until the row's next update (what a real holding thumb does)
    /// and a keyboard frame's doesn't (it clears at the frame end, EJ146) — and text typed with EnterText.
    /// Lives only in player runs. No other script changes its own output when LaunchArguments holds the flag.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        System.Collections.Generic.List<(float t, bool showing, UnityEngine.Vector3 position, float dt)> samples;

        /// <summary>
        /// Shows the shot, then pans on by one way (the arrow key, a right-button drag or a trackpad swipe): the
        /// pan ends the shot, on that frame the camera is near the shot's place, no frame of the pan jumps, and
        /// afterwards the drag keeps turning the view while the other ways keep moving the camera. Writes one
        /// table row and one row per frame.
        /// </summary>
        private IEnumerator ShotPanOnce(SiteShots.Shot shot, string way, StringBuilder table, StringBuilder frames)
        {
            var controller = bootstrap.CameraController;
            var shots = ShotView.For(controller);
            var label = shot.id + " (" + way + ")";
            // Frames the camera on the site origin at ground height and centres the mouse, so
            // every shot starts from the same view and no stale pointer position feeds the pan;
            // the 10 frames let both settle before beforeShot is read.
            controller.Frame(Torlavex.World.SiteFrame.ToUnity(0f, bootstrap.GroundY(0f, 0f), 0f), SwayPopLimit, 0.6f, SwayCalmLevel);
            var mouse = this.mouse;
            var state = default(MouseState);
            state.position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            InputSystem.QueueStateEvent(mouse, state);
            yield return Frames(10);
            var beforeShot = controller.transform.position;
            bootstrap.Interface.ShowShot(shot);
            yield return Frames(6);
            Check(ReferenceEquals(shots.Current, shot), label + ": Dev › Shots shows the shot");
            // If the shot never became current, nothing else can be measured, so this pan stops
            // here with its failed check and writes no table row.
            if (!ReferenceEquals(shots.Current, shot)) yield break;
            var atShot = controller.transform.position;
            var ringCenterPixel = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // A windowed run with a capture folder saves the window at the shot, on the frame after the shot
            // ends and after the pan; -shotPanAll turns these saves off.
            var guide = CaptureDirectory != null && !Application.isBatchMode
                && !LaunchArguments.Has("-shotPanAll");
            if (guide) { yield return SaveWindow("shot-pan-" + shot.id + "-" + way + "-shot"); yield return Frames(3); }
            var start = Time.realtimeSinceStartup;
            samples = new List<(float t, bool showing, Vector3 position, float dt)>();
            var moved = -1;
            float? rest = null;
            var restYaw = 0f;
            var counter = 0;
            while (counter < PileTraceLines)
            {
                var elapsed = Time.realtimeSinceStartup - start;
                switch (way)
                {
                    case "key":
                        // Press Down-Arrow on the first frame and let it go once CloseLookDown seconds have passed.
                        if (counter == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.DownArrow));
                        else if (elapsed >= CloseLookDown) InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                        break;
                    case "drag":
                    {
                        // Hold the right button and sweep right 5 px a frame from the ring's centre.
                        var dragPosition = ringCenterPixel + new Vector2(5f * Mathf.Clamp(counter - 1, 0, SwayMaskLayer), 0f);
                        var s = new MouseState() { position = dragPosition };
                        // The right button is held only on frames 1 to 31, so the drag presses,
                        // sweeps and then releases inside the loop.
                        var pressed = counter >= 1 && counter <= 31 ? s.WithButton(MouseButton.Right) : s;
                        InputSystem.QueueStateEvent(mouse, pressed);
                        break;
                    }
                    case "trackpad":
                        var wheel = new MouseState() { position = ringCenterPixel };
                        // Negative horizontal scroll on the first 15 frames only, then zero.
                        wheel.scroll = counter < 15 ? new Vector2(-6f, 0f) : Vector2.zero;
                        InputSystem.QueueStateEvent(mouse, wheel);
                        break;
                }
                yield return null;
                var position = controller.transform.position;
                var showing = !ReferenceEquals(shots.Current, null);
                // moved is set once, to the index the next sample will get, so samples[moved] is
                // the first frame with no shot showing; rest and restYaw mark that moment for the
                // 2 s wait and the turn check.
                if (!showing && moved < 0)
                {
                    moved = samples.Count;
                    rest = Time.realtimeSinceStartup;
                    restYaw = controller.Yaw;
                }
                samples.Add((Time.realtimeSinceStartup - start, showing, position, Mathf.Min(Time.unscaledDeltaTime, 0.05f)));
                var (east, north) = Torlavex.World.SiteFrame.FromUnity(controller.Target);
                frames.AppendLine(string.Join(",", shot.id, way, counter.ToString(CultureInfo.InvariantCulture),
                    F(samples[samples.Count - 1].t), showing ? "1" : "0", F(position.x), F(position.y), F(position.z),
                    F(controller.Distance), F(controller.Pitch), F(controller.Yaw), F(east), F(north),
                    controller.Gliding ? "1" : "0", controller.Guiding ? "1" : "0", controller.Following ? "1" : "0"));
                // True only on the sample right after samples[moved], so the "-left" save is the
                // frame after the shot ends.
                if (guide && moved >= 0 && samples.Count - 1 == moved + 1)
                    yield return SaveWindow("shot-pan-" + shot.id + "-" + way + "-left");
                // Stops 2 s after the shot ends; if it never ends, stops once elapsed passes
                // ClickRiseRatio. The while condition also caps the loop at PileTraceLines frames.
                if ((rest.HasValue && Time.realtimeSinceStartup - rest.Value >= 2f) || (!rest.HasValue && elapsed > ClickRiseRatio)) break;
                counter++;
            }
            // Releases every key and returns the mouse to the centre with no button or scroll, so
            // no held input leaks into the next pan or check.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            var ringMouse = new MouseState() { position = ringCenterPixel };
            InputSystem.QueueStateEvent(mouse, ringMouse);
            if (guide) yield return SaveWindow("shot-pan-" + shot.id + "-" + way + "-later");
            Check(moved >= 0, label + ": the pan ends the shot");
            // A shot that never ended still gets a 12-column row: the "0" flag and seven blank
            // fields keep the columns aligned with the success row. The shot is left explicitly
            // before returning.
            if (moved < 0) { table.AppendLine(string.Join(",", shot.id, way, F(shot.heightAboveGroundMeters),
                F(shot.pitchDegrees), "0", "", "", "", "", "", "", "")); shots.Leave(); yield return Frames(4); yield break; }
            var landedPosition = samples[moved].position;
            // Clamped so a loop that ended on the landing frame reuses the last sample instead of
            // reading past the list.
            var afterFirst = samples[Mathf.Min(moved + 1, samples.Count - 1)].position;
            var afterSecond = samples[samples.Count - 1].position;
            var stepped = 0f;
            // Starts at negative infinity so a pan with no frames after the landing passes the
            // jump check; the message clamps it to 0 for display.
            var excess = float.NegativeInfinity;
            for (var i = moved + 1; i < samples.Count; i++)
            {
                var d = Vector3.Distance(samples[i - 1].position, samples[i].position);
                stepped = Mathf.Max(stepped, d);
                // Each step is judged against the budget for its own frame index, so a fast pan is
                // not taken for a jump; excess is the worst overshoot. For example, a 2.5 m step
                // with a 1 m budget gives 1.5 m, under the 2 m limit.
                excess = Mathf.Max(excess, d - PanStepBudget(i));
            }
            // The landing may be 3 m plus the landing frame's budget from the shot's place; with a
            // 1.5 m budget the limit is 4.5 m.
            var limit = 3f + PanStepBudget(moved);
            table.AppendLine(string.Join(",", shot.id, way, F(shot.heightAboveGroundMeters), F(shot.pitchDegrees), "1",
                F(Vector3.Distance(landedPosition, atShot)), F(Vector3.Distance(afterFirst, atShot)),
                F(Vector3.Distance(afterSecond, atShot)), F(Vector3.Distance(afterSecond, beforeShot)),
                F(stepped), F(controller.Distance), F(controller.Pitch)));
            Debug.Log(string.Format("SelfTest: shot pan {0}: at the shot {1}, the shot ends at {2} ({3:0.00} m away), ",
                label, atShot, landedPosition, Vector3.Distance(landedPosition, atShot)) +
                string.Format("a frame later {0:0.00} m, 2 s later {1} ({2:0.00} m from the shot, ",
                    Vector3.Distance(afterFirst, atShot), afterSecond, Vector3.Distance(afterSecond, atShot)) +
                string.Format("{0:0.00} m from the view before it); longest frame step {1:0.00} m; orbit {2:0.0} m, pitch {3:0.000}.",
                    Vector3.Distance(afterSecond, beforeShot), stepped, controller.Distance, controller.Pitch));
            Check(Vector3.Distance(landedPosition, atShot) < limit,
                string.Format("{0}: on the frame the shot ends the camera is {1:0.00} m from the shot's place (under {2:0.0} m)",
                    label, Vector3.Distance(landedPosition, atShot), limit));
            Check(excess < 2f, string.Format("{0}: no frame of the pan jumps (longest step {1:0.00} m; the most past the pan's speed {2:0.00} m, under {3:0} m)",
                label, stepped, Mathf.Max(0f, excess), 2f));
            if (way == "drag")
            {
                // Yaw is in radians; converting to degrees lets DeltaAngle wrap across the seam.
                // For example, yaw 3.1 at rest and -3.1 now gives 177.6° and -177.6°, a 4.8°
                // difference, about 0.083 rad, which fails the 0.1 rad check.
                var turned = Mathf.Abs(Mathf.DeltaAngle(restYaw * Mathf.Rad2Deg, controller.Yaw * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                Check(turned > 0.1f, string.Format("{0}: the drag turned the view on ({1:0.00} rad in 2 s)", label, turned));
            }
            else Check(Vector3.Distance(afterSecond, afterFirst) > 0.2f, string.Format("{0}: the pan moved the camera on ({1:0.00} m in 2 s)", label,
                Vector3.Distance(afterSecond, afterFirst)));
            yield return Frames(4);

            // How far the eye may move in a sample's frame: its time at 30 m/s, the most a pan carries it.
            float PanStepBudget(int i) => samples[i].dt * 30f;
        }

        // The surfaces' status lines: follow a dog if the site has one (the Following chip), freeze growth (the
        // growth-frozen badge), give a starting project history up to 20 s, then hold the project-history notice
        // so it shows while the window is saved. Each of the three must show.
        const string SurfacesProjectNotice = "The project's history is being saved.";

        private IEnumerator ShowBandNotices()
        {
            var hud = bootstrap.Interface;
            var dogs = bootstrap.View?.AdoptedDogs;
            // With no dog list, or no entry whose second item is non-null, the deconstruction
            // yields a default tuple and dog is null.
            var (dogId, dog, _) = dogs == null ? default : dogs.Dogs.FirstOrDefault(d => d.Item2 != null);
            // Touch runs skip following altogether, so the missing-dog notice is logged only on
            // other runs.
            if (!playTouch && dog == null)
                Debug.Log("SelfTest: surfaces: this site has no dog to follow; the Following chip is not checked.");
            if (!playTouch && dog != null && !bootstrap.CameraController.Following)
            {
                bootstrap.CameraController.StartFollow(dogs.NameOf(dogId) ?? "a dog",
                    () => dog != null ? dog.transform.position : (Vector3?)null);
                // Records that the test itself started the follow; the chip check below applies
                // only in that case.
                bandFollowStarted = true;
            }
            if (!hud.GrowthFrozen)
            {
                bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = true });
                bandFrozeGrowth = true;
                // Growth is frozen through the controller's dev action, which may take effect
                // later, so this waits up to 10 s for the interface to report it.
                yield return WaitFor(() => hud.GrowthFrozen, 10f);
            }
            if (hud.ProjectHistoryStarting)
            {
                var waitStart = Time.realtimeSinceStartup;
                // Waits up to 20 s for project history to finish starting. If it still has not,
                // the log warns that its success may hide the notice checked below.
                yield return WaitFor(() => !hud.ProjectHistoryStarting, 20f);
                Debug.Log(string.Format("SelfTest: surfaces: waited {0:0} ms for project history to start",
                    (Time.realtimeSinceStartup - waitStart) * 1000f)
                    + (hud.ProjectHistoryStarting ? "; it is still starting, so its success may hide the notice." : "."));
            }
            // The test notice goes up when the test showed one before or when no project notice is
            // showing, so a notice the app is already showing is left alone.
            if (bandShowedNotice || !hud.ProjectNoticeShown)
            {
                hud.ShowProjectNoticeForTest(SurfacesProjectNotice);
                bandShowedNotice = true;
            }
            // Forces a refresh and waits 6 frames so all three elements reflect the new state
            // before the checks read them.
            hud.ForceRefresh();
            yield return Frames(6);
            Check(!bandFollowStarted || Shows(hud, "follow-chip"), "the Following chip shows while the camera follows the dog");
            Check(hud.GrowthFrozen && Shows(hud, "growth-frozen-badge"),
                string.Format("the growth-frozen badge shows while growth is frozen (frozen: {0})", hud.GrowthFrozen));
            Check(Shows(hud, "sb-notice"), "the project-history notice shows its message");

            static bool Shows(Hud on, string name) => on.InterfaceRoot.Q(name) is { } element && SurfaceShown(element);
        }

        // The Skills page at one screen size: nothing overflows, the branch counts, the portrait and the details
        // box read right, the page is saved, then the long-name, touch and touch-hold checks run where they apply.
        private IEnumerator SkillsAtSize(string name)
        {
            yield return Frames(10);
            CheckOverflow("Skills page, " + name);
            // A missing page gives an empty list, so the count check below then passes only if the
            // tree has no branches.
            var counts = bootstrap.Interface.SkillsPageForTest?.Query<Label>(className: "tt-branch-count").ToList()
                .Select(l => l.text).ToList() ?? new List<string>();
            // Needs one count per branch, exactly one reading "Skills coming later", and every
            // other containing " learned".
            Check(counts.Count == bootstrap.Interface.SkillSource.Tree.Branches.Count
                && counts.Count(c => c == "Skills coming later") == 1
                && counts.All(c => c.Contains(" learned") || c == "Skills coming later"),
                "the branch list counts skills learned, and Animals says its skills come later (" + name + ": "
                + string.Join(" | ", counts) + ")");
            var progress = bootstrap.Interface.SkillSource.Progress;
            CheckSkillsProfile(name, progress.Level, progress.PointsFree);
            var portrait = bootstrap.Interface.SkillsPageForTest?.Q<LevelRing>("skills-portrait");
            // A missing portrait measures 0 pt and fails the 68.5 pt minimum.
            var portraitWidth = portrait != null ? portrait.resolvedStyle.width : 0f;
            Check(portraitWidth >= 68.5f,
                string.Format("the portrait is large enough to see on a small screen ({0}: {1:0.#} pt)", name, portraitWidth));
            var details = bootstrap.Interface.SkillsPageForTest?.Q<ScrollView>(className: "tt-details");
            var contentHeight = details != null ? details.contentContainer.layout.height : 0f;
            var viewportHeight = details != null ? details.contentViewport.layout.height : 0f;
            // Allows 1 pt of rounding: 301 pt of content in a 300 pt viewport passes, 302 pt
            // fails. A missing details box fails.
            Check(details != null && contentHeight <= viewportHeight + 1f,
                string.Format("the details box shows all its words with no scrolling ({0}: {1:0} of {2:0} pt)",
                    name, contentHeight, viewportHeight));
            CheckSkillsFit(name);
            CheckSkillsLines(name);
            SaveSized("skills-" + name);
            yield return SkillsLongName(name);
            // The extra steps run only when the page carries the tt-touch class; the touch-hold
            // check runs for one named size only.
            if (bootstrap.Interface.SkillsPageForTest?.ClassListContains("tt-touch") ?? false)
                yield return SkillsMoreSteps(name);
            if (name == "iphone-xs-landscape")
                yield return SkillsTouchHold(name);
        }
    }
}
