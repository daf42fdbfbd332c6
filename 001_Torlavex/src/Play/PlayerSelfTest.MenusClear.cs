/*
 * Runs coroutine checks of the player's menus, each logging a pass or fail through Check or Skip.
 * The click checks press a control, then compare the Tones counters before and after, within the
 * press's frame and in the frames that follow. A second pass records the listener's real mix
 * around each press and compares the loudest 10 ms after it with the loudest 10 ms before it. The
 * globe check walks the project list, and the sizing check runs MenuSizingProbe. The menus step
 * opens each menu at the window's size and, on desktop, at each desktop size. It then measures
 * every open surface in the interface panel's points against the Dev bar's top and the safe area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A press goes to whichever point is on top there, and is heard in its own frame with the
        /// clicks and soft clicks it asks for, and nothing more in the frames after.
        /// </summary>
        /// <param name="element">The control to press.</param>
        /// <param name="what">Named for the log.</param>
        /// <param name="wantClicks">Clicks within the same frame as the press.</param>
        /// <param name="wantSoft">Soft clicks, likewise.</param>
        private IEnumerator MenuClickPress(VisualElement element, string what, int wantClicks, int wantSoft)
        {
            // One frame is let pass before the control is read, so the state reached at the end of
            // the previous step has been drawn first.
            yield return null;
            // A missing or unshown control fails the check at once. Nothing is pressed, so the
            // counters are never read for it.
            if (element == null || !OnScreen(element))
            {
                Check(false, "menu clicks: " + what + " shows");
                yield break;
            }

            // The counters and the frame are taken just before the press. InterfaceClick.Click
            // runs within this frame, so the differences read below belong to the press alone.
            int clicks = Tones.Clicks;
            int soft = Tones.SoftClicks;
            int frame = Time.frameCount;
            // The reason is read before the press so it can be logged when no point takes the
            // pointer.
            string note = InterfaceClick.WhyNot(element);
            VisualElement over = InterfaceClick.Click(element);

            // Tone counters, not the mix; whether a press is heard is MenuClicksHeard's check below.
            int addClicks = Tones.Clicks - clicks;
            int addSoft = Tones.SoftClicks - soft;
            // When the press should make no sound, the frame match is not needed. Otherwise the
            // last click must be stamped with the press's own frame, which rules out a click that
            // arrives later.
            var staged = wantClicks + wantSoft == 0 || Tones.LastClickFrame == frame;
            Check(over != null && addClicks == wantClicks && addSoft == wantSoft && staged,
                $"menu clicks: {what}: clicks +{addClicks}, soft +{addSoft} in the press's frame {frame} "
                + $"(want +{wantClicks}, +{wantSoft}; last click frame {Tones.LastClickFrame})"
                + (over == null ? "; no point takes the pointer (" + note + ")" : ""));

            // SETTLES ONCE: three frames after the press nothing more has been heard.
            yield return Frames(3);
            // What was added after the press's frame is the total rise less the rise already
            // counted in the frame itself. For example, with 5 clicks before, 6 after the press
            // and 6 three frames later, the extra is 6 − 5 − 1 = 0.
            int addExtraClicks = Tones.Clicks - clicks - addClicks;
            int addExtraSoft = Tones.SoftClicks - soft - addSoft;
            Check(addExtraClicks == 0 && addExtraSoft == 0,
                $"menu clicks: {what}: nothing more in the 3 frames after (clicks +{addExtraClicks}, soft +{addExtraSoft})");
        }

        /// <summary>
        /// The menu presses, audible: the window's real mix recorded on the listener, the loudest
        /// 10 ms within 150 ms of each press against the loudest 10 ms of the 500 ms before. The
        /// Settings gear and the Settings dialog's × must rise above that floor; a tap on the world
        /// must not. A build without the click WAVs fails.
        /// </summary>
        private IEnumerator MenuClicksHeard()
        {
            // The mix is read at the first listener found. Without one there is no mix to record,
            // so the whole check is skipped rather than failed.
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            if (listener == null) { Skip("menu clicks heard", "no audio listener"); yield break; }

            // Are the click WAVs in this build?
            string[] noWav = new[] { "ui-click", "ui-click-soft" }
                .Where(n => Resources.Load<AudioClip>("Sounds/" + n) == null).ToArray();
            // Both click clips must load from Resources. If either is missing, the check fails at
            // once and no press is made, because a silent press would prove nothing.
            if (noWav.Length > 0)
            {
                Check(false, "menu clicks heard: the player has the click sounds"
                    + " (missing: Resources/Sounds/" + string.Join(", ", noWav) + "; a loop clone"
                    + " keeps its base player's assets, so build the player)");
                yield break;
            }

            // Sound is turned on in both places for the run. The finally block puts back the
            // values found here, and it runs even when the coroutine is stopped early.
            SiteController controller = bootstrap.Controller;
            bool soundWas = controller.SoundOn, tonesWas = Tones.SoundOn;
            controller.SoundOn = true;
            Tones.SoundOn = true;
            try
            {
                // A real-time wait, so it ignores the game's time scale, before the first
                // recording starts.
                yield return new WaitForSecondsRealtime(3f);

                // The gear opens the Settings dialog and the × below closes it, so the order
                // matters. If the dialog did not open, the × is null, nothing is pressed, and the
                // expected rise fails.
                yield return MenuClickHeard(listener, "the Settings gear", true,
                    delegate { InterfaceClick.Click(SettingsGear()); });
                yield return Frames(5);
                yield return MenuClickHeard(listener, "the Settings dialog's ×", true,
                    delegate { Button x = SettingsClose(); if (x != null) InterfaceClick.Click(x); });
                yield return Frames(5);

                // A tap on the open field near the middle of the window is no click.
                IPanel panel = bootstrap.Interface.InterfaceRoot.panel;
                // The point is the centre of the panel's visual tree, mapped to window coordinates
                // for WorldTap.
                Vector2 middle = PanelToWindow(panel, panel.visualTree.worldBound.center);
                // OpenFieldPoint gives no value when no field point free of interface lies near
                // the middle. That case is skipped rather than failed.
                if (WorldTap.OpenFieldPoint(bootstrap, middle) is Vector2 open)
                    yield return MenuClickHeard(listener, "a world tap", false,
                        delegate { WorldTap.Tap(bootstrap, open); });
                else
                    Skip("menu clicks heard: a world tap", $"no field point under no interface near the middle ({middle})");
                // The tap may have selected something and the gear may have left a dialog open.
                // Both are cleared so later steps start from a plain site.
                controller.ClearSelection();
                bootstrap.Interface.CloseDialogsForTest();
                yield return Frames(5);
            }
            finally
            {
                controller.SoundOn = soundWas;
                Tones.SoundOn = tonesWas;
            }
        }

        private IEnumerator MenuClickHeard(AudioListener listener, string what, bool wantHeard, Action press)
        {
            // The window's real mix at the listener (WindowScreenshot.cs's MixRecorder), 8 s of
            // stereo; the floor is read from the 500 ms before the press.
            var recorder = listener.gameObject.AddComponent<WindowScreenshot.MixRecorder>();
            // The buffer size is in samples, so it scales with the output rate.
            int rate = AudioSettings.outputSampleRate;
            recorder.Begin(rate * 8 * 2);
            yield return new WaitForSecondsRealtime(0.5f);    // the pre-press floor, a full 500 ms
            // Written counts the samples recorded up to the press. It is the boundary MixRise
            // splits on, between the floor before it and the heard part after it.
            int mark = recorder.Written;
            // Zero samples after half a second means the recorder got no audio in this run. The
            // recorder is removed and the press is skipped, never made.
            if (mark == 0)
            {
                recorder.End();
                Destroy(recorder);
                Skip("menu clicks heard: " + what, "the mix at the listener has no samples in this run");
                yield break;
            }
            press();
            // The press's frame is kept only for the log, where it is set beside
            // Tones.LastClickFrame.
            int frame = Time.frameCount;
            // The recording runs for SwayCalmLevel seconds of real time after the press. MixRise
            // reads only the first 150 ms of it.
            yield return new WaitForSecondsRealtime(SwayCalmLevel);
            float[] mix = recorder.End();
            // A channel count of 0 is raised to 1, which keeps the frame divisions here and in
            // MixRise from dividing by zero.
            int channels = Mathf.Max(1, recorder.Channels);
            Destroy(recorder);
            var (floor, heard) = MixRise(mix, channels, rate, mark);
            // A press is heard when its peak reaches the floor times ClickRiseRatio, plus 0.005.
            // The added 0.005 matters in a silent room: with a floor of 0, any peak of 0.005 or
            // more counts as heard. For a world tap, the same rise fails the check.
            bool rose = heard >= floor * ClickRiseRatio + 0.005f;
            Check(rose == wantHeard, $"menu clicks heard: {what}: the loudest 10 ms within {Num(0.15f, "0.00")} s"
                + $" after the press {Num(heard, "0.0000")}, the floor before it {Num(floor, "0.0000")}"
                + $" (rise wanted {wantHeard}; last click frame {Tones.LastClickFrame}, press frame {frame};"
                + $" {mix.Length / channels} frames at {rate} Hz)");
        }

        /// <summary>The loudest short windows of a recording region and of the window before it.</summary>
        /// <remarks>
        /// The mix is interleaved by channel; mark is the sample count written before the press. The
        /// loudest 10 ms in the 500 ms before the press is the floor its click must rise above, the
        /// loudest 10 ms in the 150 ms after it what was heard.
        /// </remarks>
        private static (float Floor, float Heard) MixRise(float[] mix, int channels, int rate, int mark)
        {
            // Frames are whole sample groups, one sample per channel. A trailing partial group is
            // dropped.
            int frames = mix.Length / channels;
            // For example, at 48000 Hz stereo with mark 48000, the press falls at frame 24000.
            int press = mark / channels;                      // input frames before the press
            // At 48000 Hz the window is 480 frames. A rate below 100 still gets a one-frame
            // window.
            int window = Mathf.Max(1, rate / 100);             // 10 ms
            // Gives the largest absolute sample over every channel in the window. It stops at the
            // recording's end, so a late window reads only what exists.
            float WindowPeak(int start)
            {
                float max = 0f;
                for (int i = start; i < start + window && i < frames; i++)
                    for (int ch = 0; ch < channels; ch++)
                        max = Mathf.Max(max, Mathf.Abs(mix[i * channels + ch]));
                return max;
            }

            float floor = 0f;
            // Only whole windows that end at or before the press are read. At 48000 Hz that is the
            // 50 windows from frame 0 to 24000 in the example. A press less than 500 ms into the
            // recording starts at frame 0, so the floor covers less time.
            for (int start = Mathf.Max(0, press - rate / 2); start + window <= press; start += window)
                floor = Mathf.Max(floor, WindowPeak(start));   // the loudest 10 ms 500 ms before the press
            float heard = 0f;
            // At 48000 Hz the range is 7200 frames, or 15 windows. The range is cut at the
            // recording's end. An empty mix leaves both loops unrun and returns (0, 0).
            for (int start = press; start < Mathf.Min(frames, press + (int)(rate * 0.15f)); start += window)
                heard = Mathf.Max(heard, WindowPeak(start));   // the loudest 10 ms within 150 ms after it
            return (floor, heard);
        }

        /// <summary>
        /// The globe's menus: the Explore button opening the project list, a row's "⋯" menu with its
        /// Intro switch flipped and flipped back, and the list's Back leaving the list.
        /// </summary>
        private IEnumerator MenuClicksGlobe()
        {
            // Without a director the check fails once and presses nothing. Everything after it
            // sits in the else block.
            var director = bootstrap.Director;
            if (director == null)
            {
                Check(false, "menu clicks: the planetary view's check needs the planet's director");
            }
            else { var globe = director.Interface;
            // Back to the planetary view, settled, before its controls are pressed.
            director.ReturnToGlobe();
            // The wait needs both the Globe mode and the end of travel. It gives up after
            // SwayPopLimit, and the mode check after it decides the result.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling,
                SwayPopLimit);
            Check(director.Current == GameDirector.Mode.Globe,
                $"menu clicks: the site returns to the planetary view ({director.Current})");
            if (director.Current != GameDirector.Mode.Globe) yield break;

            // The landing card has risen and the Explore button takes the pointer.
            yield return WaitFor(() => globe.LandingCardForTest is VisualElement card
                && card.resolvedStyle.opacity >= 0.99f && OnScreen(globe.ExploreButton)
                && InterfaceClick.PointOn(globe.ExploreButton).HasValue, 5f);

            // The Explore button asks for one full click and no soft click.
            yield return MenuClickPress(globe.ExploreButton, "the planet's Explore projects", 1, 0);
            // The list card's fade is awaited too, so the row's ⋯ below can be pressed while the
            // card stands still.
            yield return WaitFor(() => globe.PickerShown && globe.ListCardForTest.resolvedStyle.opacity >= 0.99f, 2f);
            yield return Frames(5);
            Check(globe.PickerShown, "menu clicks: Explore projects opens the project list");
            if (!globe.PickerShown) yield break;

            // One press flips the Intro switch and the second restores it; the intro wish is put
            // back in the finally below, so the run's choice never sticks.
            string id = director.IntroId("ohia-lani");
            bool seenBefore = ArrivalCamera.IntroSeen(id);
            try
            {
                // The ⋯ of the row asks for one full click.
                yield return MenuClickPress(globe.RowMoreForTest("ohia-lani"), "the \"⋯\" of a project's row", 1, 0);
                yield return Frames(5);
                Toggle intro = globe.PickerIntro("ohia-lani");
                if (intro == null) { Check(false, "menu clicks: the row's menu has its Intro switch"); }
                else
                {
                    bool was = intro.value;
                    // The Intro switch asks for one soft click and no full click, in each
                    // direction.
                    yield return MenuClickPress(intro, "the row's Intro switch", 0, 1);
                    Check(intro.value != was, $"menu clicks: the press flips the Intro switch ({was} to {intro.value})");
                    yield return Frames(3);
                    yield return MenuClickPress(intro, "the row's Intro switch, back", 0, 1);
                    Check(intro.value == was, $"menu clicks: the second press puts the Intro switch back ({intro.value})");
                }
            }
            finally { ArrivalCamera.SetIntroWanted(id, !seenBefore); }
            yield return Frames(5);

            // The Back button is looked up by name on the list card. If it is missing,
            // MenuClickPress fails it as not shown.
            Button leave = globe.ListCardForTest.Q<Button>("planet-card-back");
            // Back asks for one soft click only.
            yield return MenuClickPress(leave, "the project list's Back", 0, 1);
            yield return Frames(HudJobsStopAsksAbove);
            Check(!globe.PickerShown, "menu clicks: the list's Back leaves the project list");
            }  // if (director != null)
        }

        // Every child menu's text follows the panel it sits in: MenuSizingProbe measures each one at
        // both scales, and the child's size must be its parent's within half a pixel.
        private IEnumerator MenuSizingTest()
        {
            yield return Frames(5);
            var pairs = new List<MenuSizingProbe.Pair>();
            yield return MenuSizingProbe.Run(bootstrap.Interface, bootstrap.Controller, bootstrap,
                pairs, Snapshot);
            // The count is fixed at 13, so a menu the probe skipped, or one it added, fails this
            // line before the size checks run.
            Check(pairs.Count == 13,
                $"every child menu was measured at both scales ({pairs.Count} of 13)");
            // A NaN on either side counts as unmeasured and fails. Otherwise the child's text size
            // may differ from its parent's by at most half a point.
            foreach (var p in pairs)
                Check(!float.IsNaN(p.Child) && !float.IsNaN(p.Of) && Math.Abs(p.Child - p.Of) <= 0.5f,
                    $"{p.Menu} draws its text at its parent's size: {p}");
        }

        /// <summary>Which layout this run drew, for the log line.</summary>
        private string MenusLayout =>
            menusTouch ? (TabletLayoutNow ? "tablet" : "phone") : "desktop";

        /// <summary>
        /// The menus step: the desktop player at its window, or a -touchLayout phone/tablet player.
        /// Each menu step opens and closes its menus by their own controls, and the last step reads
        /// every menu against the Dev bar and the safe area.
        /// </summary>
        private IEnumerator MenusTest()
        {
            // The -touchLayout argument decides the run. Without it the desktop layout stays in
            // place; "tablet" forces the tablet layout, and any other value forces the phone
            // layout.
            Hud hud = bootstrap.Interface;
            string forcedLayout = LaunchArguments.Value("-touchLayout");
            if (forcedLayout != null)
            {
                // A touch window on the same interface: a touch device, the forced layout, the
                // simulated device's window, and the panels scaled to its points.
                menusTouch = true;
                // A simulated touchscreen is added and made current, so the interface sees a touch
                // device for the rest of the run.
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(forcedLayout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                var simulated = InterfaceLayout.Simulated;
                // Only a simulated device profile resizes the window. Without one, the window
                // keeps its current size.
                if (simulated is InterfaceLayout.Profile p) yield return WindowOfDevice(p);
                // The panel scale maps the window's pixels to the device's point width. If
                // TouchPoints gave 390 on a 1170-pixel window, the scale would be 3.
                hud.Panel.scale = Screen.width / TouchPoints(forcedLayout == "tablet");
                var director = bootstrap.Director;
                // The planet's panels and overlays take the same scale, so site and planet measure
                // in the same points.
                if (director != null)
                    foreach (var overlay in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                        overlay.scale = hud.Panel.scale;
            }

            // The site's readiness, not only the world's: the world arrived and the session is connected.
            yield return WaitFor(() => bootstrap.View?.World != null
                && (bootstrap.Controller.Session?.Connected ?? false), LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;

            // A desktop run builds no touch frame, and its default palette is gold-green.
            if (!menusTouch && LaunchArguments.Value("-touchFrame") == null)
            {
                Check(!Hud.Frame5, "a desktop run does not build the new touch frame");
                Check(UiPalette.DefaultPalette == "gold-green",
                    "a desktop run's default palette is gold-green, not " + UiPalette.DefaultPalette);
            }
            // A settled background for every menu step.
            yield return SetAnimalsFrozen(true, "menus");
            // SwayMaskLayer frames are let pass after freezing, before the first reading.
            yield return Frames(SwayMaskLayer);

            // Wall-clock trace: a finished menus run logs its layout and window.
            Debug.Log($"SelfTest: menus test, {MenusLayout} layout, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}.");
            // Dialogs are closed before each group of steps, so each group starts with nothing
            // open that an earlier one left behind.
            hud.CloseDialogsForTest();

            yield return MenusSeedBankSteps();
            hud.CloseDialogsForTest();
            yield return MenusDevResetSteps();
            hud.CloseDialogsForTest();
            yield return MenusPouchListSteps();
            hud.CloseDialogsForTest();
            // The Rooms5 steps run only on a touch run with the new frame built. They are followed
            // by closing pages, not dialogs.
            if (Hud.Frame5 && menusTouch)
            {
                yield return MenusRooms5Steps();
                hud.ClosePagesForTest();
            }


            yield return SetAnimalsFrozen(false, "menus");
            // After the animals thaw, last: every menu read against the Dev bar (MenusClearSteps).
            yield return MenusClearSteps();
        }

        // ---- The menus step's moving parts ----

        /// <summary>
        /// A control being pressed the way a player reaches it: the control scrolled into view, then
        /// tapped on a touch window or clicked otherwise.
        /// </summary>
        private IEnumerator MenusPress(VisualElement element, string what)
        {
            // A missing control fails its existence check and nothing is pressed.
            if (element == null) { Check(false, what + " exists"); yield break; }
            yield return ScrollIntoView(element);
            // The touch flag decides how the control is pressed: a tap on a touch run, a player
            // click otherwise.
            if (menusTouch) yield return TapInterface(element, what);
            else yield return PlayerClick(element, what);
            yield return Frames(5);
        }

        private IEnumerator MenusSnapshot(string name)
        {
            yield return Snapshot(name);
            yield return Frames(5);
        }

        /// <summary>The first shown button under an element, by its text (or a label's) and its class.</summary>
        private static Button MenusButton(VisualElement under, string text = null, string className = null)
        {
            if (under == null) return null;
            // The text filter matches the button's own text or the text of any label inside it. A
            // null filter matches everything. Only buttons that are displayed and on a panel are
            // kept, and the first in query order wins. A null parent gives null.
            return under.Query<Button>().ToList().FirstOrDefault(b => Displayed(b) && b.panel != null
                && (text == null || b.text == text || b.Query<Label>().ToList().Any(l => l.text == text))
                && (className == null || b.ClassListContains(className)));
        }

        /// <summary>It is on a panel, displayed, and has a width.</summary>
        private static bool OnScreen(VisualElement element) =>
            element?.panel != null && Displayed(element) && element.worldBound.width > 0f;

        // ---- The menus step's Dev bar clearance ----
        //
        // Every open menu ends above the Dev bar's top and inside the safe area, on the site and on
        // the planet, at the window's own size and, on a desktop run, at each desktop size.

        private IEnumerator MenusClearSteps()
        {
            var director = bootstrap.Director;
            var hud = bootstrap.Interface;
            // The planet half needs the director, so without one the step fails and reads neither
            // view.
            if (director == null)
            {
                Check(false, "menus clear the Dev bar: the check needs the planet's director");
                yield break;
            }
            // Nothing open before the first reading.
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            // The filter menu is closed separately, because the dialog and page closers are not
            // shown to reach it.
            if (hud.FilterMenuOpen) hud.CloseFilterMenu();
            yield return Frames(4);
            yield return MenusClearView("the site", AppMenus());
            // The planet's menus need the planetary view.
            director.ReturnToGlobe();
            // The step waits until the mode is Globe and travel has ended, or until the
            // SwayPopLimit timeout.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && !director.Traveling, SwayPopLimit);
            Check(director.Current == GameDirector.Mode.Globe,
                "menus clear the Dev bar: the site returns to the planet");
            if (director.Current != GameDirector.Mode.Globe) yield break;
            // The return settles before the planet's menus are read.
            float until = Time.realtimeSinceStartup + ClickRiseRatio;
            while (Time.realtimeSinceStartup < until)
                yield return null;
            yield return Frames(HudJobsStopAsksAbove);
            // The planet list screenshot is only taken outside batch mode. The list is closed
            // again before any reading.
            if (!Application.isBatchMode)
            {
                director.Interface.OpenPickerForCapture();
                yield return CardSlid();
                yield return SaveWindow("menus-clear-planet-list");
                director.Interface.ClosePickerForCapture();
                yield return Frames(3);
            }
            // The planet view is read with its own menus and the app menus together.
            yield return MenusClearView("the planet", PlanetMenus().Concat(AppMenus()).ToList());
            Debug.Log($"SelfTest: menus clear the Dev bar: {menusClearChecks} checks.");
            // menusClearChecks rises once for each CheckMenusClear call across both views. At
            // zero, every menu was skipped or failed to open, and this check fails.
            Check(menusClearChecks > 0, $"menus clear the Dev bar: the step checked at least one menu ({menusClearChecks} checks)");
        }

        /// <summary>One view's menus at the window's own size, and on a desktop run at each desktop size.</summary>
        private IEnumerator MenusClearView(string view, List<ClearMenu> menus)
        {
            // The interface root's own size in points, whichever layout the window drew.
            Vector2 reached = bootstrap.Interface.InterfaceRoot.worldBound.size;
            yield return MenusClearAt(view, $"{(menusTouch ? MenusLayout : "window")} {reached.x:0}×{reached.y:0} pt", menus);
            // A touch run is read only at its own window size, because the desktop sizes below
            // force the desktop layout.
            if (menusTouch) yield break;

            // Each desktop size: every panel drawn into a texture of that size at scale 1, the
            // desktop layout forced, and everything put back after.
            Hud hud = bootstrap.Interface;
            GlobeHud globe = bootstrap.Director.Interface;
            var panels = new List<PanelSettings> { hud.Panel, globe.Panel };
            panels.AddRange(globe.OverlayPanels);
            // Each panel's scale, texture and clear flag are saved once, before any size. They are
            // restored after every size, so each size starts from the run's own values.
            var saved = panels.Select(p => (Panel: p, Scale: p.scale, Target: p.targetTexture, Clear: p.clearColor)).ToList();
            var simulated = InterfaceLayout.Simulated;
            var forced = InterfaceLayout.Forced;
            foreach (var (width, height) in MenusClearSizes)
            {
                // The simulated device is cleared and desktop is forced, so the layout follows the
                // texture's size and not a device profile.
                InterfaceLayout.Simulate(null);
                InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
                // Each size draws into its own texture with a 24-bit depth buffer. The texture is
                // released and destroyed once that size has been read.
                var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                foreach (PanelSettings panel in panels)
                {
                    panel.targetTexture = target;
                    panel.scale = 1f;
                    panel.clearColor = true;
                }
                // The refresh runs twice with frames between, so the layout has time to settle at
                // the new size before the Dev bar is looked for.
                hud.ForceRefresh();
                yield return Frames(8);
                hud.ForceRefresh();
                yield return Frames(4);
                Check(DevBarShows(), $"menus clear the Dev bar: the Dev bar shows on {view} (desktop {width}×{height})");
                yield return MenusClearAt(view, $"desktop {width}×{height}", menus);
                foreach (var (panel, scale, texture, clear) in saved)
                {
                    panel.targetTexture = texture;
                    panel.scale = scale;
                    panel.clearColor = clear;
                }
                target.Release();
                Destroy(target);
            }
            // The layout's simulated profile and forced kind are restored only after all sizes,
            // followed by one last refresh.
            InterfaceLayout.Simulate(simulated);
            InterfaceLayout.Force(forced);
            hud.ForceRefresh();
            yield return Frames(8);
        }

        /// <summary>Each menu this view offers, opened, checked against the Dev bar and the safe area, and closed.</summary>
        private IEnumerator MenusClearAt(string view, string size, List<ClearMenu> menus)
        {
            Hud hud = bootstrap.Interface;
            Debug.Log("SelfTest: menus clear the Dev bar: " + view + ", " + size + ": the Dev bar "
                + (DevBarShows() ? $"shows, level {hud.DevBarLevel}, top {DevBarTop():0.0}" : "does not show") + ".");
            foreach (ClearMenu menu in menus)
            {
                // Views differ in what they offer. A menu this view does not offer is logged as
                // skipped and is neither opened nor counted.
                if (!menu.Offered())
                {
                    Debug.Log("SelfTest: menus clear the Dev bar: " + view + ", " + size + ": skipped "
                        + menu.Name + ", which this view does not offer.");
                    continue;
                }
                yield return menu.Open();
                yield return Frames(8);
                // A menu may have no Element getter. It is then opened, no opening check is made,
                // and a null element leaves only the other registered surfaces to be measured.
                VisualElement element = menu.Element?.Invoke();
                if (menu.Element != null)
                {
                    bool shown = element != null && SurfaceShown(element);
                    Check(shown, "menus clear the Dev bar: " + menu.Name + " opens on " + view + " (" + size + ")");
                    // A menu that failed to open is still closed before the next one, so an open
                    // surface cannot carry over into the next reading.
                    if (!shown)
                    {
                        menu.Close();
                        yield return Frames(3);
                        continue;
                    }
                }
                CheckMenusClear(menu.Name, element, view, size);
                menu.Close();
                yield return Frames(4);
            }
        }

        /// <summary>The Dev bar exists and is shown on its panel.</summary>
        private bool DevBarShows()
        {
            VisualElement bar = DevBar();
            return bar != null && SurfaceShown(bar);
        }

        private VisualElement DevBar() => bootstrap.Interface.InterfaceRoot.Q(className: "developer-bar");

        /// <summary>The Dev bar's top: every open menu's rect must end above it.</summary>
        private float DevBarTop() => DevBarShows() ? DevBar().worldBound.yMin : float.PositiveInfinity;

        /// <summary>An element's rect in the interface panel's points, mapped from whichever panel it lives in.</summary>
        private Rect InInterfacePoints(VisualElement element)
        {
            Rect rect = element.worldBound;
            VisualElement root = bootstrap.Interface.InterfaceRoot;
            // The rect is mapped only when the element sits on a different panel and the source
            // panel has a real size. Otherwise it is returned as it is.
            if (element.panel?.visualTree?.worldBound is Rect source && root.panel?.visualTree?.worldBound is Rect target
                && source.width > 0f && source.height > 0f && element.panel != root.panel)
            {
                // The map is a per-axis ratio of the two visual trees. For example, a source of
                // 800×600 and a target of 400×300 turn an xMin of 100 into 50.
                float scaleX = target.width / source.width;
                float scaleY = target.height / source.height;
                return Rect.MinMaxRect(target.xMin + (rect.xMin - source.xMin) * scaleX,
                    target.yMin + (rect.yMin - source.yMin) * scaleY,
                    target.xMin + (rect.xMax - source.xMin) * scaleX,
                    target.yMin + (rect.yMax - source.yMin) * scaleY);
            }
            return rect;
        }

        /// <summary>Dev bar clearance readings taken so far.</summary>
        int menusClearChecks;

        /// <summary>The pull-outs known to reach under the Dev bar (by id prefix), and the work
        /// items the known overlaps are logged under.</summary>
        const string MenusClearKnownPullOuts = "pull-out", MenusClearDialogsItem = "the settings dialog under the Dev bar",
            MenusClearPullOutsItem = "the pull-outs under the Dev bar";

        /// <summary>
        /// The Dev bar clearance for one open menu and every other shown surface: each rect must end
        /// above the Dev bar's top and stay inside the root's safe area. On a desktop window a known
        /// overlap (the work item named for it) is logged rather than failed.
        /// </summary>
        private void CheckMenusClear(string what, VisualElement element, string view, string size)
        {
            string at = $"{view} at {size}";
            var hud = bootstrap.Interface;
            Rect root = hud.InterfaceRoot.worldBound;
            // The safe insets are read at the interface panel's scale, so the area is in the same
            // points as the mapped rects.
            var safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
            Rect area = Rect.MinMaxRect(root.xMin + safe.Left, root.yMin + safe.Top,
                root.xMax - safe.Right, root.yMax - safe.Bottom);
            float devTop = DevBarTop();
            var opens = new List<(string Menu, VisualElement Rect)>();
            // The named menu is measured even if it is not registered as a surface. Without an
            // element, only the registry's surfaces are read.
            if (element != null) opens.Add((what, element));
            // The other open surfaces are walked from the registry rather than listed.
            foreach (Surface s in Surfaces.Registered)
                if (!s.Standing && s.IsOpen && s.Element != null && s.Element != element
                    && s.Kind is SurfaceKind.Dialog or SurfaceKind.Panel or SurfaceKind.Card or SurfaceKind.Popup
                    && SurfaceShown(s.Element))
                    opens.Add((s.Id, s.Element));
            // A rect may pass the Dev bar's top or the safe area's edge by up to 1.5 points before
            // it counts.
            const float PointEpsilon = 1.5f;
            var violations = new List<string>();
            foreach (var (menu, box) in opens)
            {
                Rect safeBox = InInterfacePoints(box);
                // The name comes from the registry and is empty when the element is not
                // registered. An empty name matches neither known case.
                string name = Surfaces.Registered.FirstOrDefault(r => r.Element == box)?.Id ?? "";
                // A dialog whose id equals MenusClearKnownDialog, or a pull-out whose id starts
                // with MenusClearKnownPullOuts, is known. On a desktop run it is logged under its
                // work item. On a touch run the same overlap is still a violation.
                string known = name == MenusClearKnownDialog ? MenusClearDialogsItem
                    : name.StartsWith(MenusClearKnownPullOuts) ? MenusClearPullOutsItem
                    : null;
                if (safeBox.yMax > devTop + PointEpsilon && known != null && !menusTouch)
                    Debug.Log($"SelfTest: menus clear the Dev bar: known ({known}) {menu} {safeBox} ends {safeBox.yMax - devTop:0} pt under the Dev bar's top {devTop:0} ({what} open, {at}).");
                else if (safeBox.yMax > devTop + PointEpsilon)
                    violations.Add($"{menu} {safeBox} ends {safeBox.yMax - devTop:0} pt under the Dev bar's top {devTop:0}");
                // The safe area is checked for every rect, whether or not it is a known overlap,
                // on all four edges.
                if (safeBox.xMin < area.xMin - PointEpsilon || safeBox.yMin < area.yMin - PointEpsilon
                    || safeBox.xMax > area.xMax + PointEpsilon || safeBox.yMax > area.yMax + PointEpsilon)
                    violations.Add($"{menu} {safeBox} passes the safe area {area}");
            }
            // The counter rises once for each call, not for each rect measured.
            menusClearChecks++;
            Debug.Log($"SelfTest: menus clear the Dev bar: {what} open, {at}: {string.Join(", ", opens.Select(o => $"{o.Menu} {InInterfacePoints(o.Rect)}"))}; Dev bar top {devTop:0.0}.");
            // One check covers the whole reading. Every violation from every measured rect is
            // joined into its message.
            Check(violations.Count == 0, "menus clear the Dev bar: with " + what + " open on " + view
                + ", every menu ends above the Dev bar and inside the safe area (" + size
                + (violations.Count == 0 ? "" : "; " + string.Join(" | ", violations)) + ")");
        }
    }
}
