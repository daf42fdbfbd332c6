/*
 * Drives the running game through a virtual mouse and keyboard and checks the results: menus it
 * opens and closes, camera drags, the music switch in Settings, and the music's hand-over between
 * the globe and a site. The menu builders return ClearMenu entries whose lambdas read the game's
 * live state each time they are invoked. The motion test waits for the site, optionally switches
 * off GpuCost parts, times each path segment into a JSON report, and reads Unity's profiler
 * recorders per frame in debug builds. The music tests listen through a recorder component on the
 * AudioListener and restore the sound, music and lighting state they changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Globe;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>
    /// A check built into the player. It drives the game through the same
    /// road a player does — a virtual mouse and keyboard, the real menus —
    /// so a test passing is the player's experience passing.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        Torlavex.Play.PhaseTimer motionPhases;
        System.Collections.Generic.List<(string, Unity.Profiling.ProfilerRecorder)> devRecorders;
        Unity.Profiling.ProfilerRecorder devGcAllocated;

        /// <summary>
        /// The menus a player can open over the site, each closed through
        /// the path its owner has — so what the game checks is what gets
        /// closed rather than a register of this test's.
        /// </summary>
        List<ClearMenu> AppMenus()
        {
            // hud is read once, but every lambda below reads through it when called, so Offered
            // and Element report the state at the moment of the question, not at list build time.
            var hud = bootstrap.Interface;
            var all = new List<ClearMenu>
            {
                new ClearMenu
                {
                    // Each entry pairs a test of whether this build offers the menu with the calls
                    // that open and close it and a lookup of its element, none of which run until
                    // a caller invokes them. The closes go through the surface's own Close.
                    Name = "the capture menu",
                    Offered = () => DevSurface("capture-menu") != null,
                    Open = () => FromHtml(() => hud.OpenCaptureMenuForTest(true)),
                    Close = () => DevSurface("capture-menu")?.Close?.Invoke(),
                    Element = () => DevSurface("capture-menu")?.Element,
                },
                new ClearMenu
                {
                    Name = "the Dev bar's … panel",
                    Offered = () => bootstrap.Controller.DeveloperToolsEnabled,
                    Open = () => FromHtml(() => hud.OpenDevBarMoreForTest(true)),
                    Close = () => hud.OpenDevBarMoreForTest(false),
                    Element = () => hud.DevBarMorePanelForTest,
                },
                new ClearMenu
                {
                    Name = "the debug messages",
                    Offered = () => bootstrap.Controller.DeveloperToolsEnabled,
                    Open = () => FromHtml(() => InterfaceClick.Click(hud.DebugToggleForTest)),
                    Close = () => DevSurface("debug-messages-panel")?.Close?.Invoke(),
                    Element = () => hud.DebugMessagesPanelForTest,
                },
                new ClearMenu
                {
                    Name = "the Dev panel",
                    Offered = () => bootstrap.Controller.DeveloperToolsEnabled,
                    Open = () => FromHtml(() => hud.DevPanelOpen = true),
                    Close = () => hud.DevPanelOpen = false,
                    // The panel is a registered surface, and everything
                    // that asks a registered surface "is anything open?"
                    // must see it.
                    Element = () => Surfaces.Registered
                        .FirstOrDefault(s => s.Id == "dev-panel")?.Element,
                },
            };
            // Each pass of a C# foreach has its own pullOut variable, so every closure keeps its
            // own pull-out name rather than the last one in the list. A pull-out opens from its
            // toggle in the Dev panel.
            foreach (var pullOut in PullOutNames) all.Add(new ClearMenu
            {
                Name = "the Dev panel's " + pullOut + " pull-out",
                Offered = () => bootstrap.Controller.DeveloperToolsEnabled,
                Open = () => FromHtml(() => { hud.DevPanelOpen = true; InterfaceClick.Click(hud.PullOutToggleForTest(pullOut)); }),
                Close = () => DevSurface("pull-out-" + pullOut)?.Close?.Invoke(),
                Element = () => hud.PullOutForTest(pullOut).panel,
            });
            // Settings last, after the Dev menu's entries open on top of
            // it. What is open is what the game registered as open: the
            // settings dialog, or else an open page holding the sheet.
            all.Add(new ClearMenu
            {
                Name = "Settings",
                Offered = () => true,
                Open = () => FromHtml(hud.OpenSettingsForTest),
                Close = () => hud.CloseDialogsForTest(),
                Element = () =>
                {
                    // The known dialog counts only while it is open; if it is registered but
                    // closed, this yields null and the page lookup runs.
                    var open = Surfaces.Registered
                        .FirstOrDefault(s => s.Id == MenusClearKnownDialog && s.IsOpen)?.Element;
                    if (open != null)
                    {
                        return open;
                    }

                    // The fallback is the first open page of any id; null from both lookups means
                    // nothing Settings-like is open.
                    var page = Surfaces.Registered
                        .FirstOrDefault(s => s.Kind == SurfaceKind.Page && s.IsOpen);
                    return page != null ? page.Element : null;
                },
            });
            return all;
        }

        /// <summary>Until the sheet's reveal has finished: half a second of real time.</summary>
        static IEnumerator CardSlid()
        {
            // Real time ignores Time.timeScale, and because until is later than now the loop
            // always yields at least one frame.
            var until = Time.realtimeSinceStartup + 0.5f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
        }

        /// <summary>
        /// The planetary view's layered things, closed the ways the game
        /// actually closes them rather than through a flag of the test's
        /// own.
        /// </summary>
        List<ClearMenu> PlanetMenus()
        {
            var director = bootstrap.Director;
            var globe = director.Interface;
            // The project list comes first; the row menu after it is offered only while the picker
            // has at least one row, and both close through the same ClosePickerForCapture.
            return new List<ClearMenu>
            {
                new ClearMenu
                {
                    Name = "the project list",
                    Offered = () => true,
                    Open = () => FromHtml(() => globe.OpenPickerForCapture()),
                    Close = globe.ClosePickerForCapture,
                    // The surface's element, from any mode — the dialog is
                    // shared.
                    Element = () => globe.PickerForTest ??
                        Surfaces.Registered
                            .FirstOrDefault(s => s.Id == "globe-project-list")?.Element,
                },
                new ClearMenu
                {
                    Name = "a row's ⋯ menu",
                    Offered = () => globe.PickerRowsForTest.Count > 0,
                    Open = () => FromHtml(() => InterfaceClick.Click(globe.PickerForTest.Query<Button>().ToList()
                        .FirstOrDefault(b => b.name?.StartsWith("picker-more-") == true))),
                    Close = globe.ClosePickerForCapture,
                    Element = () => Surfaces.Registered
                        .FirstOrDefault(s => s.Id == "picker-menu" && s.IsOpen)?.Element,
                },
            };
        }

        /// <summary>
        /// Runs the whole motion sweep: devices, loading, warm-up, optional part switches, timed
        /// segments, optional scripted paths, then the summary, the report and Finish.
        /// </summary>
        IEnumerator MotionTest()
        {
            // The mouse and keyboard are virtual devices of our own,
            // queued events on them exactly as the OS's were. They are
            // taken before the run rather than during it.
            mouse = InputSystem.AddDevice<Mouse>();
            // MakeCurrent makes this device Mouse.current, so code that reads the current mouse
            // sees the queued events.
            mouse.MakeCurrent();
            // Both devices exist before the batch-mode check, so even a run that fails at once has
            // them added.
            keyboard = InputSystem.AddDevice<Keyboard>();
            if (Application.isBatchMode)
            {
                // A headless build has no window to drag, and no camera
                // for controls to project their markers through.
                Check(false, "the motion test needs a real window (gb.sh self-test with WINDOWED=1)");
                // A batch-mode run ends here as a recorded failure and never reaches the world
                // wait.
                Finish();
                yield break;
            }

            // The world first: wait for the site and its interface, up to
            // OfflineStartSeconds.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // The loop stops when both the world and the interface exist or when the deadline
            // passes; the Check below records which it was.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null) &&
                   Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Only a missing interface stops the run here; a missing world has already been
            // recorded as a failed Check and the run goes on.
            if (bootstrap.Interface == null) { Finish(); yield break; }

            // Measure layout at a fixed desktop size, not the screenshot's:
            // the scale is the game's behaviour, and a test that could pass
            // it a width would be measuring something else.
            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;

            // The warm-up tour runs only if SiteWarmup does not already report it done for this
            // bootstrap.
            if (!SiteWarmup.Done(bootstrap))
                yield return SiteWarmup.Tour(bootstrap);
            // Let the tour's pictures land before the first window is taken.
            yield return Frames(120);

            // Recorded in the report so a consumer can tell the two sets
            // of numbers apart.
            var report = new JObject
            {
                ["clipmap"] = GroundClipmap.Enabled,
                ["device"] = SystemInfo.graphicsDeviceName,
            };
            // -motionTestOff=Ocean,Footprints,…: the GpuCost parts switched
            // off for this sweep.
            var off = new JArray();
            // Empty names are dropped, so "Ocean,,Footprints" gives two names, and a missing
            // argument gives none.
            foreach (var name in (LaunchArguments.Value("-motionTestOff") ?? "")
                         .Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Underscores in the argument stand for spaces in labels, so "a_b" matches the
                // label "a b"; List.Find returns a default tuple with a null set when no label
                // matches.
                var part = GpuCost.Parts(bootstrap).Find(p => p.Name == name.Replace('_', ' '));
                Check(part.Set != null, "-motionTestOff names a GpuCost part (" + name + ")");
                if (part.Set == null) continue;
                // The part is switched off before any segment is timed, so every segment in this
                // sweep runs without it.
                part.Set(false);
                off.Add(part.Name);
            }
            report["off"] = off;

            // The phases, the markers and the outliers for the frames,
            // and the reason each one was long.
            motionPhases = PhaseTimer.Install();
            PerfMarker.Timing = true;
            var segments = new JArray();
            report["segments"] = segments;
            // MotionPath hands each segment's name and body to Timed, which appends that segment's
            // record to the shared segments array.
            yield return MotionPath((name, run) => Timed(name, run, segments));

            // The same sweep on scripted paths, if the capture directory
            // was given for this launch.
            var capture = CaptureDirectory;
            // Scripted paths run only when a capture directory was given, and their segments land
            // in the same segments array.
            if (capture != null)
                yield return ScriptedPaths(capture);

            motionPhases.Uninstall();
            PerfMarker.Timing = false;

            // The run's own summary, also on the one-line report: the
            // figure a comparison is read from without fetching every
            // segment.
            var worstMs = segments.Max(s => (double)s["worstMs"]);
            var over25 = segments.Sum(s => (int)s["over25"]);
            report["worstMs"] = worstMs;
            report["over25"] = over25;

            var dir = CaptureDirectory;
            // The file is written only with a capture directory; the one-line log line below is
            // written on every run.
            if (dir != null) File.WriteAllText(Path.Combine(dir, "motion.json"), report.ToString());
            Debug.Log("SelfTest: motion: " + report.ToString(Formatting.None));
            Check(segments.Count == HudJobsStopAsksAbove, "each motion segment ran (" + segments.Count + ")");
            Finish();
        }

        /// <summary>An about-face with the button held, as a motion path segment.</summary>
        IEnumerator TurnAround()
        {
            // The centre of the window in pixels, where the right button goes down.
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            InputSystem.QueueStateEvent(mouse,
                new MouseState { position = center }.WithButton(MouseButton.Right));
            yield return Frames(2);
            // Each frame the pointer sits 6 px further right with the right button held, so after
            // frame i it is 6·i px from the centre, 60 px at i = 10.
            for (int i = 1; i <= RibbonPerfCount; i++)
            {
                InputSystem.QueueStateEvent(mouse,
                    new MouseState { position = center + new Vector2(6 * i, 0) }.WithButton(MouseButton.Right));
                yield return null;
            }
            // A state with no button held is the release; it is placed 360 px right of the centre
            // whatever RibbonPerfCount is.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = center + new Vector2(360, 0) });
            yield return Frames(3);
        }

        /// <summary>
        /// Unity's own markers for the whole frame, recorded in a debug
        /// build beside the project's own markers.
        /// </summary>
        void StartDevRecorders()
        {
            // A non–debug build has no recorders.
            if (!Debug.isDebugBuild || devRecorders != null) return;
            // Returning early when the list already exists makes a second call do nothing, so the
            // recorders are never created twice.
            devRecorders = new List<(string, ProfilerRecorder)>();
            var handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            // Time markers only, deduplicated by name, and only those
            // that start with one of DevMarkerPrefixes.
            var seen = new HashSet<string>();
            foreach (var handle in handles)
            {
                var d = ProfilerRecorderHandle.GetDescription(handle);
                // Only markers measured in nanoseconds are kept, which DevFrame divides into
                // milliseconds.
                if (d.UnitType != ProfilerMarkerDataUnit.TimeNanoseconds) continue;
                // HashSet.Add returns false for a name already seen, so the first handle with a
                // given name wins.
                if (!seen.Add(d.Name)) continue;
                if (!DevMarkerPrefixes.Any(prefix => d.Name.StartsWith(prefix,
                        StringComparison.Ordinal)))
                    continue;
                // Capacity 1 with wrap-around keeps only the latest frame's summed sample, which
                // is what DevFrame reads through LastValue.
                devRecorders.Add((d.Name, new ProfilerRecorder(handle, 1,
                    ProfilerRecorderOptions.SumAllSamplesInFrame |
                    ProfilerRecorderOptions.WrapAroundWhenCapacityReached |
                    ProfilerRecorderOptions.StartImmediately)));
            }
            devGcAllocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory,
                "GC Allocated In Frame");
            // Names are sorted for the log line only; devRecorders keeps the order the handles
            // came in.
            Debug.Log($"SelfTest: motion: {devRecorders.Count} Unity markers recorded ({string.Join(", ", devRecorders.Select(r => r.Item1).OrderBy(n => n))}).");
        }

        /// <summary>
        /// One frame's profiler reading for the stepped timeline: the
        /// tallest Unity markers, the project's markers above 0.2ms, the
        /// frame's own time and its garbage-collected allocation.
        /// </summary>
        JObject DevFrame(int frame, double ms, string why)
        {
            // Needs devRecorders filled by StartDevRecorders; 2,345,000 ns reads as 2.345 ms and
            // prints as 2.35, and markers under 0.1 ms are dropped before the top 14 are taken.
            var unity = devRecorders
                .Select(r => (name: r.Item1, ms: r.Item2.LastValue / 1e6))
                .Where(x => x.ms >= 0.1).OrderByDescending(x => x.ms).Take(14)
                .Select(x => FormattableString.Invariant($"{x.name} {x.ms:0.00}"));
            // The project's markers use a higher floor of 0.2 ms and keep only the six longest.
            var markers = PerfMarker.All
                .Select(m => (m.Name, ms: m.LastFrameMs))
                .Where(x => x.ms >= 0.2).OrderByDescending(x => x.ms).Take(6)
                .Select(x => FormattableString.Invariant($"{x.Name} {x.ms:0.0}"));
            // FormattableString.Invariant keeps a dot as the decimal mark in any culture; 3,072
            // bytes of GC allocation rounds to 3.0 KB.
            return new JObject
            {
                ["frame"] = frame,
                ["ms"] = Math.Round(ms, 1),
                ["why"] = why,
                ["gcAllocatedKB"] = Math.Round(devGcAllocated.LastValue / 1024.0, 1),
                ["unity"] = string.Join(", ", unity),
                ["markers"] = string.Join(", ", markers),
            };
        }

        /// <summary>
        /// The loaded site's project cell nearest a window point, in
        /// window pixels, or null when none projects into the screen
        /// clear of the interface.
        /// </summary>
        Vector2? ProjectHexNear(Vector2 window, Rect screen)
        {
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            Vector2? found = null;
            float nearest = float.MaxValue;
            foreach (var cell in bootstrap.Site.ProjectCells)
            {
                // Each project cell is placed at its ground height before projection, so the point
                // is on the terrain rather than at height zero.
                var point = camera.WorldToScreenPoint(SiteFrame.ToUnity(cell.x,
                    bootstrap.GroundY(cell.x, cell.z), cell.z));
                // A zero or negative z means the point is behind the camera, and its screen x and
                // y are not meaningful.
                if (point.z <= 0) continue;
                var xy = FixedCanvas.ToWindow(new Vector2(point.x, point.y));
                var distance = (xy - window).sqrMagnitude;
                // Squared distances keep the order without a square root; the cheap distance and
                // screen checks run before InterfaceAt, and a strict comparison keeps the first
                // cell found when two are equally near.
                if (distance >= nearest || !screen.Contains(xy)) continue;
                // A cell under any interface element is skipped, so a click there would reach the
                // world rather than the interface.
                if (bootstrap.Interface.InterfaceAt(xy)) continue;
                nearest = distance;
                found = xy;
            }
            return found;
        }

        /// <summary>
        /// A mouse drag as a blocking segment: the button goes down at
        /// from, moves to to over the given frames, and is released there,
        /// then the coroutine waits a few frames so the measurement
        /// includes the releasing frame. marks, when given, hears the
        /// frames the button is down.
        /// </summary>
        IEnumerator MouseLookDrag(MouseButton button, Vector2 from, Vector2 to,
            int frames, MouseLookMarks marks)
        {
            // The pointer reaches the start point with no button held, so the press is a fresh
            // button-down there rather than a drag arriving from elsewhere.
            yield return MoveMouse(from);
            // Before the first state gets there, so the very first
            // button-down is marked.
            if (marks != null) marks.Pressed = true;
            // The press is queued at from, and one frame passes before the pointer starts to move.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = from }.WithButton(button));
            yield return null;
            for (int frame = 1; frame <= frames; frame++)
            {
                // With frames = 4 the pointer sits at 0.25, 0.5, 0.75 and 1 of the way, so the
                // last held state is exactly at to; with frames = 0 the loop is skipped and no
                // division runs.
                InputSystem.QueueStateEvent(mouse,
                    new MouseState { position = Vector2.Lerp(from, to, (float)frame / frames) }
                        .WithButton(button));
                yield return null;
            }
            InputSystem.QueueStateEvent(mouse, new MouseState { position = to });
            // Pressed is cleared in the same frame the release is queued, after the last held
            // state.
            if (marks != null) marks.Pressed = false;
            // The three frames after the release are still inside the segment, so its measurement
            // includes the releasing frame.
            yield return Frames(3);
        }

        /// <summary>
        /// The angle between two readings in radians, taken the short way
        /// round.
        /// </summary>
        static float MouseLookTurn(float from, float to) =>
            Mathf.Abs(Mathf.DeltaAngle(from * Mathf.Rad2Deg, to * Mathf.Rad2Deg)) * Mathf.Deg2Rad;

        /// <summary>
        /// Clicks on Settings' Music switch — the route a player's clicks
        /// follow — on the touch page or the desktop dialog.
        /// </summary>
        IEnumerator MusicSettingsClicks(MusicPlayer music)
        {
            // Without an interface the check is recorded as skipped, not failed.
            var hud = bootstrap.Interface;
            if (hud == null)
            {
                Skip("Settings' Music switch", "no interface");
                yield break;
            }
            // Through the same road a player takes, whichever Settings
            // the platform has.
            var touch = InterfaceLayout.Touch;
            // Touch layouts open the Settings page and the desktop opens the dialog, matching the
            // branch below that looks for the switch or the Off/On pair.
            if (touch) hud.OpenSettingsPageForTest();
            else hud.OpenSettingsForTest();
            yield return Frames(3);

            // The switch says on/off through the element's class; the
            // desktop choice marks the active button.
            var where = touch ? "the Settings page" : "the Settings dialog";
            if (touch)
            {
                var toggle = MusicRow("settings-music");
                Check(toggle != null, where + " has the Music switch");
                if (toggle == null) yield break;
                yield return ScrollIntoView(toggle);
                // Each click goes through InterfaceClick to the element, then two frames pass
                // before the Check reads the player's state and the element's class.
                InterfaceClick.Click(toggle);
                yield return Frames(2);
                // The first tap must turn the music off and drop the "on" class; the second tap
                // must bring both back.
                Check(!music.On && !toggle.ClassListContains("on"),
                    "a tap on " + where + "'s Music switch turns the music off");
                InterfaceClick.Click(toggle);
                yield return Frames(2);
                Check(music.On && toggle.ClassListContains("on"),
                    "a second tap turns it on");
            }
            else
            {
                var off = MusicRow("settings-music-off");
                var on = MusicRow("settings-music-on");
                Check(off != null && on != null, where + " has the Music choice");
                if (off == null || on == null) yield break;
                yield return ScrollIntoView(off);
                // Off is clicked before On, so a passing run ends with the music on.
                InterfaceClick.Click(off);
                yield return Frames(2);
                Check(!music.On && off.ClassListContains("active") && !on.ClassListContains("active"),
                    "a click on " + where + "'s Off turns the music off and shows it");
                InterfaceClick.Click(on);
                yield return Frames(2);
                Check(music.On && on.ClassListContains("active"),
                    "a click on On turns it on again");
            }
            // The screenshot is taken while Settings is still open, named after the platform's
            // layout.
            if (CaptureDirectory != null)
                yield return SaveWindow("music-settings-" + (touch ? "touch" : "desktop"));
            // Settings is closed on every path that reaches here; the early yield breaks above
            // leave it open.
            hud.CloseDialogsForTest();
            yield return Frames(2);
        }

        /// <summary>A group's volume as its track plays: the group's share of the level the groups share.</summary>
        float MusicLevel(string clip)
        {
            // With level 0.8 and a track gain of 0.5 the expected volume is 0.4; a clip not in the
            // catalog uses a gain of 1, giving the full level.
            var track = MusicPlayer.Current.Catalog.all.FirstOrDefault(t => t.clip == clip);
            return MusicPlayer.Current.Catalog.level * (track?.gain ?? 1f);
        }

        /// <summary>
        /// The listener's output over the next seconds, handed in once
        /// recorded. Through buffers rather than the coroutine's own return
        /// value, since a coroutine run by StartCoroutine hands nothing
        /// back; the channel count rides along.
        /// </summary>
        IEnumerator Mix(AudioListener listener, out Recorded samples, out ChannelCount channels)
        {
            // Iterator methods cannot have out parameters, so Mix is a plain method that fills the
            // holders now and returns RecordMix's iterator; Data and Value are set only once that
            // iterator has finished running.
            samples = new Recorded();
            channels = new ChannelCount();
            return RecordMix(listener, samples, channels);
        }

        IEnumerator RecordMix(AudioListener listener, Recorded samples, ChannelCount channels)
        {
            // The recorder is added to the listener's GameObject and destroyed after the
            // recording.
            var recorder = listener.gameObject.AddComponent<WindowScreenshot.MixRecorder>();
            // The capacity passed to Begin is outputSampleRate × 2 × 7; at 48,000 Hz that is
            // 672,000 values.
            recorder.Begin(AudioSettings.outputSampleRate * 2 * (int)Math.Ceiling(7.0));
            // Six seconds of real time, unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(6);
            samples.Data = recorder.End();
            channels.Value = recorder.Channels;
            UnityEngine.Object.Destroy(recorder);
        }

        static float Rms(float[] data)
        {
            // An empty buffer gives 0 rather than dividing by zero.
            if (data.Length == 0) return 0;
            double sum = 0;
            // The sum is a double, so long buffers do not lose precision; [0.6, 0.8] gives √((0.36
            // + 0.64) / 2) ≈ 0.707.
            foreach (var value in data) sum += value * value;
            return (float)Math.Sqrt(sum / data.Length);
        }

        /// <summary>
        /// The floor of 0.000001 keeps silence at −120 dB instead of negative infinity; an RMS of
        /// 0.5 gives about −6.02 dB.
        /// </summary>
        static float Db(float rms) => 20f * Mathf.Log10(Mathf.Max(rms, 0.000001f));

        /// <summary>
        /// The game opened on the globe plays the globe song; landing on
        /// the site crossfades to the site's music; back on the globe the
        /// hour's track plays on, and a track that ends there gives way to
        /// the globe song.
        /// </summary>
        IEnumerator MusicGlobeTest()
        {
            var music = MusicPlayer.Current;
            var controller = bootstrap.Controller;
            var director = bootstrap.Director;
            // A missing player, controller, lighting, director or globe song fails the test
            // outright rather than skipping it.
            if (!MusicPlayer.Available || music == null || controller == null ||
                bootstrap.Lighting == null || director == null || music.Catalog.globe == null)
            {
                Check(false, "-musicGlobeTest needs the music player with the game's list and " +
                    "its globe song (Resources/Music/music.json), the controller, the lighting " +
                    "and the planetary view");
                yield break;
            }
            // The game opens on the globe; a start anywhere else is a
            // failure rather than a test that never asks.
            Check(director.Current == GameDirector.Mode.Globe,
                "the app starts on the globe (" + director.Current + ")");
            // Starting anywhere other than the globe ends the test after its failed Check.
            if (director.Current != GameDirector.Mode.Globe) yield break;

            var catalog = music.Catalog;
            var globeClips = catalog.globe.tracks.Select(t => t.clip).ToList();
            var site = bootstrap.siteId;
            // The sound, music and lighting values are saved before any change, and the finally
            // block restores them.
            var soundWas = controller.SoundOn;
            var musicWas = music.On;
            var lighting = bootstrap.Lighting;
            var hourWas = lighting.hour;
            var advanceWas = lighting.advanceTime;
            try
            {
                // A fixed hour, so the hour's group is known.
                lighting.advanceTime = false;
                // With advanceTime off, hour 14 stays fixed, so catalog.GroupAt(lighting.hour)
                // names the same group throughout.
                lighting.hour = 14;
                lighting.Apply();
                controller.SoundOn = true;
                music.On = true;
                // The wait ends when something plays at 99% or more of its expected level, or
                // after the fade-in time plus six seconds.
                yield return WaitFor(() => music.Playing != null &&
                    music.Volumes.Item1 >= MusicLevel(music.Playing) * 0.99f, catalog.fadeIn + 6);
                Check(music.Playing != null && globeClips.Contains(music.Playing) &&
                        music.GroupId == "globe" && music.GlobeSongDue,
                    "the game opened to the globe plays the globe song: " +
                    (music.Playing ?? "nothing") + " (" + music.GroupId + "), not the " +
                    catalog.GroupAt(lighting.hour).id + " track");
                // On the globe the next group must be the very catalog.globe object, not an equal
                // copy.
                Check(ReferenceEquals(music.NextGroup, catalog.globe),
                    "on the globe the Dev player's next group is the globe song's (" +
                    (music.NextGroup?.id ?? "none") + ")");

                // Landing on the site the game started on.
                yield return LandAndCrossFade(director, site, "the first landing");
                // Back to the globe, waiting until the travel and its
                // cover are done.
                var hourTrack = music.Playing;
                // hourTrack, taken just above, is the site track playing at the moment the return
                // begins.
                director.ReturnToGlobe();
                // The return counts as done only when the mode is Globe, travel has ended and the
                // cover is gone.
                yield return WaitFor(() => director.Current == GameDirector.Mode.Globe &&
                    !director.Traveling && !director.Cover.Active, OfflineStartSeconds);
                Check(director.Current == GameDirector.Mode.Globe && !director.Traveling,
                    $"the player is back on the globe ({director.Current}, {director.TravelPhase})");
                // Settled seconds: well past the fade-in.
                yield return new WaitForSecondsRealtime(3f);
                // The site's track must still be the one playing, the globe song not due, and
                // Volumes' second value at or below zero.
                Check(music.Playing == hourTrack && !music.GlobeSongDue &&
                        music.Volumes.Item2 <= 0f && !globeClips.Contains(music.Playing ?? ""),
                    "back on the globe the hour's track plays on: " + (music.Playing ?? "nothing") +
                    " (it was " + (hourTrack ?? "nothing") + "), and no globe song starts");
                Check(ReferenceEquals(music.NextGroup, catalog.globe),
                    "the Dev player's next group is the globe song's, should the track end here (" +
                    (music.NextGroup?.id ?? "none") + ")");

                // The track ends with the player on the globe: a moment
                // before the clip's end.
                Check(music.SeekNearEndForTest(ClickRiseRatio), "the track heard moves near its end (the test's shortcut)");
                yield return WaitFor(() => music.Playing != null && globeClips.Contains(music.Playing), 8f);
                Check(music.Playing != null && globeClips.Contains(music.Playing) &&
                        music.GroupId == "globe" && music.GlobeSongDue &&
                        music.Volumes.Item2 <= 0f,
                    "a track that ends on the globe gives way to the globe song: " +
                    (music.Playing ?? "nothing") + " (" + music.GroupId + ")");

                // A second landing on the same site must crossfade from the globe song just as the
                // first did.
                yield return LandAndCrossFade(director, site, "a later landing on the same site");
            }
            finally
            {
                // The finally block runs even when the body ends early, so the player's sound and
                // music settings come back.
                music.On = musicWas;
                controller.SoundOn = soundWas;
                var restore = bootstrap.Lighting;
                // ReferenceEquals tests for a null reference only, bypassing any == the type may
                // overload, and Lighting is read again rather than reusing the earlier reference.
                if (!ReferenceEquals(restore, null))
                {
                    restore.hour = hourWas;
                    restore.advanceTime = advanceWas;
                    restore.Apply();
                }
            }
        }

        /// <summary>An opener that acts at once: runs the call, then lets one frame pass.</summary>
        static IEnumerator FromHtml(Action open)
        {
            open();
            yield return null;
        }

        /// <summary>The Settings music control of this name, wherever the interface shows it.</summary>
        VisualElement MusicRow(string name) => InterfaceElementAny(e => e.name == name);

        /// <summary>A surface the interface registered, by its id; null when it has none.</summary>
        static Surface DevSurface(string id) => Surfaces.Registered.FirstOrDefault(s => s.Id == id);
    }
}
