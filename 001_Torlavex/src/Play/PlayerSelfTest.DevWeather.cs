/*
 * Runs the self-test as a set of coroutines on this partial class, each waiting on frames or real
 * seconds so layout and rendering catch up before anything is measured. Every verdict goes through
 * Check with a message carrying the measured numbers, so a failure explains itself. The weather
 * test goes one way: it waits for a live calendar, takes the mouse, and freezes the hour. It then
 * either runs the touch-layout steps or goes through facing the sun, the panel and pull-out flows,
 * the weather cells, the ground under Sunny and Clear, and Restore defaults, with an optional
 * recording and eye-level stills. The drive session loops over numbered command files in a folder,
 * answering each with a screenshot and a verdict file. The mouse, keyboard, playTouch, sunCore and
 * sunRing fields are shared across these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // Exercises the player as a player would and says what it found.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        float sunCore;
        float sunRing;

        /// <summary>
        /// Compares on-screen rectangles with a one-pixel tolerance. It scrolls the list to its
        /// last visible button and checks that the button lands inside the panel. If the list needs
        /// no scrolling, it checks that every button already sits inside. It puts the scroll back
        /// at the top, then checks that the context column does not scroll when the panel overlays
        /// it.
        /// </summary>
        System.Collections.IEnumerator CheckDevPanelFits(string size)
        {
            var hud = bootstrap.Interface;
            var panel = hud.DevPanelElement;
            var scroll = hud.DevPanelScroll;
            var column = hud.ContextColumn;
            var panelBox = panel.worldBound;
            var scrollBox = scroll.worldBound;
            // The list is a child of the panel, so the panel's opaque background
            // holds it: more buttons than the window shows become a scroll, not
            // text running out of a panel with nothing behind it.
            Check(panelBox.Contains(new Vector2(scrollBox.xMin + 1, scrollBox.yMin + 1)) && panelBox.yMax >= scrollBox.yMax - 1,
                $"{size}: the Dev panel's background holds its list (panel bottom {panelBox.yMax:0}, list bottom {scrollBox.yMax:0})");
            // Keeps only buttons that are shown themselves and under no hidden ancestor, so the
            // last one is the last a player could actually reach.
            var buttons = scroll.Query<Button>().Where(b => b.resolvedStyle.display != DisplayStyle.None && Displayed(b)).ToList();
            var last = buttons.LastOrDefault();
            if (last != null)
            {
                ScrollFullyTo(scroll, last);
                // Three frames let the layout apply the new scroll offset before worldBound is
                // read; reading at once would give the old position.
                yield return Frames(3);
                var lastBox = last.worldBound;
                Check(lastBox.yMax <= panel.worldBound.yMax + 1f && lastBox.yMin >= panel.worldBound.yMin - 1f,
                    $"{size}: the last of {buttons.Count} buttons scrolls into the panel (button {lastBox.yMin:0}–{lastBox.yMax:0}, panel {panel.worldBound.yMin:0}–{panel.worldBound.yMax:0})");
                // Content no taller than the viewport (plus a pixel) means nothing scrolls, so
                // every button must already fit without help.
                if (scroll.contentContainer.layout.height <= scroll.contentViewport.layout.height + 1f)
                {
                    Check(buttons.All(b => b.worldBound.yMax <= panel.worldBound.yMax + 1f),
                        $"{size}: without scrolling, every button is inside the panel");
                }
                // Resetting the offset keeps later checks and snapshots from starting with the
                // list scrolled to its end.
                scroll.scrollOffset = Vector2.zero;
            }
            // Only runs when a column exists and the layout overlays the panel instead of
            // shrinking the column for it.
            if (column != null && !hud.ColumnMakesRoomForDevPanel)
            {
                // When the panel overlays instead (too short to share the screen),
                // the column must not scroll under it.
                string rows = string.Join(", ", hud.InterfaceRoot.Q(null, "hud").Children()
                    .Where(Displayed).Where(e => e.resolvedStyle.position != Position.Absolute)
                    .Select(e => $"{e.GetClasses().FirstOrDefault()} {e.layout.height:0}"));
                // Both must hold: the content fits the viewport and the offset is still zero,
                // since a column that fits but was left scrolled would still hide rows.
                Check(column.contentContainer.layout.height <= column.contentViewport.layout.height + 1f
                    && column.scrollOffset.y == 0,
                    $"{size}: the column above does not scroll (content {column.contentContainer.layout.height:0}, view {column.contentViewport.layout.height:0}; rows: {rows}; {hud.DebugToggleTextForTest})");
            }
        }

        /// <summary>
        /// Walks from the element up through every parent; one ancestor with display None hides it.
        /// A null element never enters the loop and counts as displayed.
        /// </summary>
        static bool Displayed(VisualElement element)
        {
            for (var current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh view model on every call, so it reads the controller's current pouch; an
        /// index past the end gives 0 seeds, not an exception.
        /// </summary>
        int PouchSeeds(int index) =>
            SiteViewModel.Build(bootstrap.Controller).Pouch.ElementAtOrDefault(index)?.Seeds ?? 0;

        /// <summary>
        /// First() throws when no displayed element matches, so a caller gets an exception, never
        /// null, for a control that is absent or hidden.
        /// </summary>
        VisualElement Find(Func<VisualElement, bool> match) =>
            bootstrap.Interface.InterfaceRoot.Query<VisualElement>().Where(e => match(e) && Displayed(e)).First();

        void Submit(VisualElement button)
        {
            // The reason is read before the click, so the message shows why the pointer might miss
            // as things stood when it was sent.
            var why = InterfaceClick.WhyNot(button);
            // The click counts as reaching the button only when Click returns something non-null.
            var reached = InterfaceClick.Click(button, EventModifiers.None, 1) != null;
            Check(reached, $"the pointer reaches \"{(button as Button)?.text ?? button?.name}\" ({why})");
        }

        System.Collections.IEnumerator Activate(VisualElement button, string what)
        {
            Check(button != null, $"{what} is present");
            // A missing control is reported once and the rest of the step is skipped.
            if (button == null) yield break;
            // A pointer can only reach what the scroll shows: bring it into the
            // window first.
            yield return ScrollIntoView(button);
            Submit(button);
            yield return Frames(3);
        }

        // The Dev panel's buttons and the animal-highlight label, in their top-level order.
        List<string> ReadDevPanelTopLevelOrder(Hud hud) => hud.DevPanelScroll
            .Query<VisualElement>().Where(e => (e is Button || e is Label { text: "Highlight animals" })
                && Displayed(e)).ToList()
            .Select(e =>
            {
                // Labels reach this point only when their text is exactly "Highlight animals";
                // every other element here is a Button.
                var text = e is Button button ? button.text : ((Label)e).text;
                // An open section's "▼ " becomes "▶ ", so the order compares the same whichever
                // pull-outs are expanded; Substring(2) drops the arrow and its space.
                return text.StartsWith("▼ ", StringComparison.Ordinal) ? "▶ " + text.Substring(2) : text;
            })
            .Where(text => !text.StartsWith("Test tool", StringComparison.Ordinal)).ToList();

        void CheckDevPanelTopLevelOrder(Hud hud, IReadOnlyList<string> expected, string description)
        {
            var actual = ReadDevPanelTopLevelOrder(hud);
            // SequenceEqual is order-sensitive. A pass lists what was shown, and a failure lists
            // both the shown and the expected orders.
            Check(actual.SequenceEqual(expected), actual.SequenceEqual(expected)
                ? description + " (" + string.Join(" | ", actual) + ")"
                : description + " (shown: " + string.Join(" | ", actual) + "; expected: " + string.Join(" | ", expected) + ")");
        }

        // Exercises the weather controls in a windowed player (-devWeatherTest):
        // the weather cells, the graphics pull-out's Sunny and Clear cells, and
        // Restore defaults, which hands the choice back to the world.
        System.Collections.IEnumerator DevWeatherTest()
        {
            // A batch player has no window to click in or sky pixels to read, so the test fails at
            // once.
            if (Application.isBatchMode)
            {
                Check(false, "-devWeatherTest needs a windowed player (WINDOWED=1): it presses controls with the mouse and reads the sky's pixels");
                yield break;
            }
            if (bootstrap.Interface == null || bootstrap.Lighting == null)
            {
                Check(false, "-devWeatherTest needs the site interface and its lighting");
                yield break;
            }
            // The weather cells need a live calendar before they can show a
            // world choice.
            var opening = Time.realtimeSinceStartup + 30f;
            // Polls every frame for up to 30 real seconds. A timeout only breaks the loop, and the
            // check after it reports both a missing and a never-live calendar.
            while (bootstrap.Seasons == null || !bootstrap.Seasons.Live)
            {
                if (Time.realtimeSinceStartup >= opening) break;
                yield return null;
            }
            if (bootstrap.Seasons == null || !bootstrap.Seasons.Live)
            {
                Check(false,
                    "the world has a live calendar and the site a climate: without them there is no weather to choose");
                yield break;
            }
            // The player's mouse drives the interface: it pulls the pointer, a
            // virtual device never moves it.
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            // Any -touchLayout argument, whatever its value, switches to the touch path.
            playTouch = LaunchArguments.Value("-touchLayout") != null;
            // The hour holds still, so only the interface's presses change the sky.
            bootstrap.Lighting.advanceTime = false;
            // The touch path sets the hour layout, opens the hour controls, checks the weather
            // cells and ends; it runs no mouse panel flows, recording or Restore defaults.
            if (playTouch)
            {
                yield return HourTouchLayout();
                yield return OpenHourControls();
                yield return WeatherCells("frame");
                yield break;
            }
            string clip = null;
            // Recording starts only with a capture directory and only when StartRecording returns
            // null. The callback fills clip with the finished file's path later.
            var recording = CaptureDirectory != null
                && Captures.StartRecording(Captures.WholeWindow(), (path, _) => clip = path) == null;
            // The camera target is taken before any reframing, so the ground views and eye-level
            // stills come back to the same land.
            var land = bootstrap.CameraController.Target;
            // Face the sun before the panels open.
            yield return FaceTheSun();
            yield return MainPanelCloses();
            yield return WeatherCells("graphics");
            yield return GroundUnderClear(land);
            yield return PlayerClick(bootstrap.Interface.GraphicsRestoreButton, "Restore defaults");
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            // Restore defaults must clear both choices: weather back to World and no month chosen.
            Check(bootstrap.Seasons.WeatherChoice == SiteSeasons.SkyChoice.World && bootstrap.Seasons.MonthChoice == null,
                $"Restore defaults goes back to the world's weather and month ({bootstrap.Seasons.WeatherChoice}, {bootstrap.Seasons.MonthChoice?.ToString() ?? "world"})");
            // Without a recording the test ends here, so the eye-level stills are only taken in a
            // run that records.
            if (!recording) yield break;
            Captures.StopRecording();
            // The recording's path arrives by callback after stopping; up to 20 real seconds are
            // allowed before the check fails.
            var deadline = Time.realtimeSinceStartup + 20f;
            while (clip == null && Time.realtimeSinceStartup < deadline) yield return null;
            Check(clip != null, "the recording finishes");
            // Overwrites any earlier dev-weather.mp4 in the capture directory.
            if (clip != null) File.Copy(clip, Path.Combine(CaptureDirectory, "dev-weather.mp4"), true);
            // The weather at eye level.
            yield return EyeLevelViews(land);
        }

        // Sets an afternoon hour with the sun no higher than 22 degrees and
        // turns the camera by the sun's bearing, from above the land.
        System.Collections.IEnumerator FaceTheSun()
        {
            var lighting = bootstrap.Lighting;
            var hour = 12f;
            while (hour < 18f && Mathf.Asin(SiteLighting.SunDirection(hour).y) * Mathf.Rad2Deg > 22f) hour += 0.1f;
            lighting.SetHour(hour);
            var bearing = lighting.State.toSun;
            var controller = bootstrap.CameraController;
            // The sun's bearing is flattened to the horizontal and normalised, so its height does
            // not tilt the yaw.
            var flat = new Vector3(bearing.x, 0f, bearing.z).normalized;
            var direction = SiteFrame.ToUnity(-flat.x, 0f, -flat.z);
            // The yaw passed in is Atan2(x, z) of the reversed, converted bearing, in radians.
            controller.Frame(controller.Target + Vector3.up * 60f, 6f, -0.22f,
                Mathf.Atan2(direction.x, direction.z));
            yield return Frames(HudJobsStopAsksAbove);
            Debug.Log($"SelfTest: facing the sun at {hour:0.0} h: elevation {lighting.State.sunElevation:0.0}°, pitch {controller.Pitch:0.00}, yaw {controller.Yaw:0.00}.");
        }

        // The main panel's × closes the panel and nothing else: the pull-outs
        // stay open, and Dev brings the panel back where it stood.
        System.Collections.IEnumerator MainPanelCloses()
        {
            // The Dev panel's rectangle is taken before the pull-outs open. Every later position
            // check, after ×, after reopening and after one pull-out closes, is measured against
            // it within two pixels.
            var hud = bootstrap.Interface;
            yield return PlayerClick(hud.DevToggleForTest, "Dev");
            yield return Frames(6);
            Check(hud.DevPanelOpen, "Dev opens the Dev panel");
            var main = hud.DevPanelElement;
            var close = main.Q<Button>(null, "close-x");
            CheckCloseXSize(close, "the Dev panel");
            var place = main.worldBound;
            // The two pull-outs open beside it.
            yield return PlayerClick(Find(e => e is Button && e.ClassListContains("graphics-toggle")), "the Graphics entry");
            yield return Frames(4);
            yield return PlayerClick(Find(e => e is Button && e.ClassListContains("sounds-toggle")), "the Sounds entry");
            yield return Frames(6);
            Check(hud.GraphicsPanelOpen && hud.SoundsPanelOpen, "both pull-outs open");
            yield return new WaitForSecondsRealtime(1f);
            yield return Snapshot("dev-main-open");
            yield return PlayerClick(close, "the Dev panel's ×");
            yield return Frames(6);
            yield return PullOutsStay(place, "×");
            yield return Snapshot("dev-main-closed");
            yield return new WaitForSecondsRealtime(1f);
            yield return PlayerClick(hud.DevToggleForTest, "Dev, to open it again");
            yield return Frames(6);
            yield return PanelBackLeftMost(place);
            yield return Snapshot("dev-main-reopened");
            yield return new WaitForSecondsRealtime(1f);
            yield return PlayerClick(hud.DevToggleForTest, "Dev, to close it");
            yield return Frames(6);
            yield return PullOutsStay(place, "the Dev bar's Dev");
            // × on one pull-out closes that one and leaves the other standing.
            yield return PlayerClick(hud.PullOutForTest("sounds").Item1.Q<Button>(null, "close-x"),
                "the Sounds pull-out's ×");
            yield return Frames(4);
            Check(!hud.SoundsPanelOpen && hud.GraphicsPanelOpen, "× on a pull-out closes that one");
            var remaining = hud.OpenPullOutBoundsForTest;
            // One pull-out left must have moved into the Dev panel's left edge; -1 is printed when
            // none is open.
            Check(remaining.Count == 1 && Mathf.Abs(remaining[0].xMin - place.xMin) <= 2,
                $"the one left stands in the Dev panel's place (x {(remaining.Count > 0 ? remaining[0].xMin : -1f):0.0}, place {place.xMin:0.0})");
            // Then the keyboard: ⇧` toggles the Dev panel, ` alone only Diagnostics.
            yield return DevPanelKey();
        }

        System.Collections.IEnumerator DevPanelKey()
        {
            var hud = bootstrap.Interface;
            // Uses the current keyboard if there is one, else adds a device, and keeps it in the
            // shared field.
            keyboard ??= Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
            Check(!hud.DevPanelOpen, "the Dev panel is closed before ⇧`");
            yield return PressKey(Key.Backquote, Key.LeftShift);
            yield return Frames(4);
            Check(hud.DevPanelOpen, "⇧` opens the Dev panel");
            // The starting Diagnostics state is kept so the second ` press can be checked to
            // restore it.
            var diagnostics = hud.DiagnosticsShown;
            yield return PressKey(Key.Backquote);
            yield return Frames(4);
            Check(hud.DiagnosticsShown != diagnostics && hud.DevPanelOpen,
                $"` alone toggles Diagnostics and leaves the Dev panel open (Diagnostics {hud.DiagnosticsShown})");
            // This second ` press puts Diagnostics back, so the final check can require both the
            // closed panel and the original Diagnostics state.
            yield return PressKey(Key.Backquote);
            yield return Frames(4);
            // Esc is pressed with the panel open to show it does not close it.
            yield return PressKey(Key.Escape);
            yield return Frames(4);
            Check(hud.DevPanelOpen, "Esc leaves the Dev panel open");
            yield return PressKey(Key.Backquote, Key.LeftShift);
            yield return Frames(4);
            Check(!hud.DevPanelOpen && hud.DiagnosticsShown == diagnostics, "⇧` closes the Dev panel again");
        }

        /// <summary>
        /// Expects exactly two pull-outs. The first takes the Dev panel's place within two pixels
        /// on both axes. The second starts ten pixels past the first's right edge: if the first
        /// ends at 330, the second's xMin must lie between 338 and 342.
        /// </summary>
        System.Collections.IEnumerator PullOutsStay(Rect place, string how)
        {
            var hud = bootstrap.Interface;
            var open = hud.OpenPullOutBoundsForTest;
            Check(!hud.DevPanelOpen, $"{how} closes the Dev panel");
            Check(open.Count == 2 && hud.GraphicsPanelOpen && hud.SoundsPanelOpen,
                $"{how} leaves the other Dev panels open ({open.Count} open)");
            // With any count but two, the indexed checks below would read past the list, so they
            // are skipped.
            if (open.Count != 2) yield break;
            Check(Mathf.Abs(open[0].xMin - place.xMin) <= 2f && Mathf.Abs(open[0].yMin - place.yMin) <= 2f,
                $"after {how} the first pull-out stands in the Dev panel's place ({open[0].xMin:0.0}, {open[0].yMin:0.0}; place {place.xMin:0.0}, {place.yMin:0.0})");
            Check(Mathf.Abs(open[1].xMin - (open[0].xMax + 10f)) <= 2f,
                $"after {how} the second stands beside it ({open[1].xMin:0.0}, first ends at {open[0].xMax:0.0})");
        }

        // Dev from the bar puts the Dev panel at its old left-most place
        // again, and the pull-outs stand to its right.
        System.Collections.IEnumerator PanelBackLeftMost(Rect place)
        {
            // Makes no waits; it reads the layout as the caller's frames left it. The panel must
            // return within two pixels of its old place, with each pull-out starting ten pixels
            // past the right edge of the one before.
            var hud = bootstrap.Interface;
            var now = hud.DevPanelElement.worldBound;
            var open = hud.OpenPullOutBoundsForTest;
            Check(hud.DevPanelOpen, "Dev opens the Dev panel again");
            Check(Mathf.Abs(now.xMin - place.xMin) <= 2f && Mathf.Abs(now.yMin - place.yMin) <= 2f,
                $"it takes its old place ({now.xMin:0.0}, {now.yMin:0.0}; place {place.xMin:0.0}, {place.yMin:0.0})");
            Check(open.Count == 2 && Mathf.Abs(open[0].xMin - (now.xMax + 10f)) <= 2f
                && Mathf.Abs(open[1].xMin - (open[0].xMax + 10f)) <= 2f,
                $"the pull-outs move right of it, in order ({string.Join(", ", open.ConvertAll(r => r.xMin.ToString("0.0")))}; panel ends at {now.xMax:0.0})");
            yield break;
        }

        // Stills at eye level under each weather.
        System.Collections.IEnumerator EyeLevelViews(Vector3 land)
        {
            var controller = bootstrap.CameraController;
            // The Dev panel closed, out of the pictures.
            bootstrap.Interface.DevPanelOpen = false;
            yield return FaceTheSun();
            // At eye height, three metres back.
            controller.Frame(land + Vector3.up * 1.7f, 3f, -0.1f, controller.Yaw);
            yield return Frames(HudJobsStopAsksAbove);
            // Each weather is chosen straight through the seasons, not the interface, then held
            // for WeatherHoldSeconds before its still.
            foreach (var view in new[] {(SiteSeasons.SkyChoice.Cloudy, "cloudy"), (SiteSeasons.SkyChoice.Sunny, "sunny"), (SiteSeasons.SkyChoice.Clear, "clear")})
            {
                bootstrap.Seasons.ChooseWeather(view.Item1);
                // Give the weather time to settle.
                yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
                yield return Snapshot("eye-" + view.Item2);
            }
        }

        System.Collections.IEnumerator GroundUnderClear(Vector3 land)
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.CameraController;
            // Noon and a high, distant view put a wide stretch of ground in frame, so cloud
            // shadows show in the stills.
            bootstrap.Lighting.SetHour(12);
            controller.Frame(land, 120f, 1.2f, controller.Yaw);
            yield return Frames(HudJobsStopAsksAbove);
            yield return PlayerClick(hud.WeatherCellForTest("graphics-weather-sunny"), "Sunny");
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            // Waiting for the end of the frame means the keyword is read after a frame has
            // rendered under the new weather.
            yield return new WaitForEndOfFrame();
            // _LIGHT_COOKIES is read as a global shader keyword; its state under each weather is
            // the whole verdict.
            var cookieSunny = Shader.IsKeywordEnabled("_LIGHT_COOKIES");
            yield return Snapshot("ground-sunny");
            yield return PlayerClick(hud.WeatherCellForTest("graphics-weather-clear"), "Clear");
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            yield return new WaitForEndOfFrame();
            var cookieClear = Shader.IsKeywordEnabled("_LIGHT_COOKIES");
            yield return Snapshot("ground-clear");
            Debug.Log($"SelfTest: the land from {controller.Distance:0} m, cloud shadow keyword: Sunny {cookieSunny}, Clear {cookieClear}.");
            // Under Sunny the clouds shade the land through the light's cookie,
            // under Clear none does.
            Check(cookieSunny, "under Sunny the clouds shade the land through the light's cookie");
            Check(!cookieClear, "under Clear no cloud shadow stays on the land");
        }

        // Measures the brightness of the sun's core on the screen and of a ring
        // around it, and keeps the picture when captures are asked for.
        System.Collections.IEnumerator SunProbe(string name)
        {
            // CaptureScreenshotAsTexture needs the frame to be finished, so the capture waits for
            // its end.
            yield return new WaitForEndOfFrame();
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            // A point 1000 units along the sun's direction from the camera gives the sun's screen
            // position; screen.z below zero means the sun is behind the camera.
            var screen = camera.WorldToScreenPoint(camera.transform.position + bootstrap.Lighting.State.toSun * 1000f);
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            float core = 0f, ring = 0f;
            int coreCount = 0, ringCount = 0;
            // Samples an 81×81 square around the sun. Both WorldToScreenPoint and GetPixel count y
            // from the bottom, so no flip is needed.
            for (var dy = -40; dy <= 40; dy++)
            for (var dx = -40; dx <= 40; dx++)
            {
                var x = Mathf.RoundToInt(screen.x) + dx;
                var y = Mathf.RoundToInt(screen.y) + dy;
                // Pixels off the picture are skipped, so a sun near the edge averages fewer
                // samples.
                if (x < 0 || y < 0 || x >= shot.width || y >= shot.height) continue;
                var color = shot.GetPixel(x, y);
                // Brightness is the largest channel, so a coloured sun counts as bright as a white
                // one.
                var brightness = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                var radiusSquared = dx * dx + dy * dy;
                // The core takes pixels within 6 px (113 of them when all are on screen). The ring
                // takes 30 to 40 px out, leaving a gap so the glow's edge counts in neither.
                if (radiusSquared <= 6 * 6) { core += brightness; coreCount++; }
                else if (radiusSquared >= 30 * 30 && radiusSquared <= 40 * 40) { ring += brightness; ringCount++; }
            }
            // With no samples in a zone, its average is 0, not a division by zero.
            sunCore = coreCount > 0 ? core / coreCount : 0f;
            sunRing = ringCount > 0 ? ring / ringCount : 0f;
            Debug.Log($"SelfTest: sun under {name}: at {screen.x:0},{screen.y:0} of {shot.width}×{shot.height}, in front {screen.z > 0}, core {sunCore:0.000}, ring {sunRing:0.000}.");
            if (CaptureDirectory != null)
            {
                Directory.CreateDirectory(CaptureDirectory);
                File.WriteAllBytes(Path.Combine(CaptureDirectory, $"sun-{name}.png"), shot.EncodeToPNG());
            }
            // The texture is destroyed after use, since each call makes a new one.
            Destroy(shot);
        }

        // A real player session, for CI's GUI jobs: the mouse performs the
        // interface's own flows against the player's eyes.
        System.Collections.IEnumerator DriveTest()
        {
            // Waits for cmd-1.txt, cmd-2.txt and so on in order. For each it runs the lines, takes
            // shot-N.jpg and writes done-N.txt. A missing number stalls the session even if later
            // files exist.
            var folder = LaunchArguments.Value("-drive");
            Check(folder != null, "-driveTest runs with -drive DIR");
            if (folder == null) yield break;
            // A batch player is reported but not stopped.
            Check(!Application.isBatchMode,
                "the driven player runs in a window (WINDOWED=1): a batch player draws nothing to picture");
            Directory.CreateDirectory(folder);
            // An absent or unparseable -driveMinutes gives 90. The invariant culture reads "1.5"
            // as a minute and a half everywhere.
            var minutes = float.TryParse(LaunchArguments.Value("-driveMinutes"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var entered) ? entered : 90f;
            // The deadline starts before the wait for the world, so that wait counts against it.
            var deadline = Time.realtimeSinceStartup + minutes * 60f;
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
            keyboard.MakeCurrent();
            // Waits up to 60 seconds for a world and a connected session, then 30 frames, before
            // announcing ready.txt.
            yield return WaitFor(() => bootstrap.View?.World != null && (bootstrap.Controller.Session?.Connected ?? false), 60f);
            yield return Frames(30);
            File.WriteAllText(Path.Combine(folder, "ready.txt"),
                $"screen {Screen.width}x{Screen.height}\nsite {bootstrap.Site?.siteId}\n");
            Debug.Log($"SelfTest: drive session in {folder}, {Screen.width}x{Screen.height}, up to {minutes:0} minutes.");
            var number = 1;
            var quit = false;
            while (!quit && Time.realtimeSinceStartup < deadline)
            {
                var command = Path.Combine(folder, $"cmd-{number}.txt");
                if (!File.Exists(command))
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    continue;
                }
                string[] lines = null;
                try { lines = File.ReadAllLines(command); }
                catch (IOException) { /* writer still holds the file; read again shortly */ }
                // An unreadable file keeps the same number, so the next pass reads it again.
                if (lines == null) { yield return new WaitForSecondsRealtime(0.2f); continue; }
                var problems = new List<string>();
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with # are skipped.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // quit drops the rest of that file, but its screenshot and done file are still
                    // written before the loop ends.
                    if (line == "quit") { quit = true; break; }
                    yield return DriveCommand(line, problems);
                }
                // Two frames to settle, then the picture, then the verdict: the
                // verdict is written only after the image, so its arrival means
                // the picture was taken.
                yield return Frames(2);
                yield return DriveShot(Path.Combine(folder, $"shot-{number}.jpg"));
                File.WriteAllText(Path.Combine(folder, $"done-{number}.txt"),
                    (problems.Count == 0 ? "ok" : string.Join("\n", problems)) + "\n");
                Debug.Log($"SelfTest: drive step {number}: {lines.Length} lines, {problems.Count} problems.");
                number++;
            }
            // Always passes; it records how many steps ran and whether quit or the deadline ended
            // the session.
            Check(true, $"the drive session ended ({number - 1} steps{(quit ? ", quit" : ", time up")})");
        }

    }
}
