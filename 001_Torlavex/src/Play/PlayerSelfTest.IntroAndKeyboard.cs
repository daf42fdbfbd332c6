/*
 * Drives the running app the way a player would and turns what it shows into pass/fail checks. The
 * intro test resets the intro record, opens the project list and a row's menu, and clicks the
 * Intro box. It then travels to the project, watches the drive-in camera, comes back and toggles
 * the box twice before restoring the record. Every click goes through PlayerClick: in batch mode
 * it presses the element through pointer events, otherwise it queues real mouse events at window
 * coordinates worked out by PanelToWindow. The keyboard checks set a simulated keyboard height,
 * draw a band where the keyboard would sit and compare element bounds with the keyboard's top. The
 * lab walk taps fixed fractions of the panel and falls back to a click when the touch never
 * arrives. The mouse, keyboard and keyboardBand fields are shared between these routines and live
 * across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Globe;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Action = System.Action;
using Button = UnityEngine.UIElements.Button;
using Toggle = UnityEngine.UIElements.Toggle;
using Object = UnityEngine.Object;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>
    /// Drives the app the way a player does and checks what it shows.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        UnityEngine.UIElements.VisualElement keyboardBand;

        // IntroCheckTest steps

        /// <summary>
        /// The app-just-started case, end to end: the scene begins on the
        /// planetary view with the Loading… startup screen, the intro is set
        /// on from the row's menu on the planetary view's list, the drive-in
        /// intro plays on the visit, and the box is set on and off again.
        /// </summary>
        private IEnumerator IntroCheckTest()
        {
            // With no director there is no planetary view to drive, so the test records one
            // failure and ends.
            GameDirector director = bootstrap.Director;
            if (director == null)
            {
                Check(false, "the app has a planetary view");
                yield break;
            }
            GlobeHud globe = director.Interface;
            // the scene reaches the planetary view on its own
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && !director.Traveling, 30f);
            // WaitFor may give up after 30 s, so this check reports the mode that was actually
            // reached.
            Check(director.Current == GameDirector.Mode.Globe,
                $"the app starts on the planetary view ({director.Current})");
            // When there is no startup screen, the message says so and the comparison with the
            // title fails.
            Check(startupScreen?.Title == "Loading…",
                "the startup screen's title is the opening title (" + (startupScreen?.Title ?? "no startup screen") + ")");
            yield return Frames(30);

            Debug.Log($"SelfTest: intro checkbox test, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}, clicks by {(Application.isBatchMode ? "pointer events (InterfaceClick)" : "the mouse device")}.");
            // ohia-lani is a seeded project the list can look up; the intro
            // keys name the server too, so another server's answers never
            // clear this one's record
            GlobeData.Project project = director.Globe.Data.ProjectById("ohia-lani");
            // A missing project stops the test. A project that is listed but not playable only
            // fails this check, and the walk goes on.
            Check(project != null && project.playable, "the planetary view lists ohia-lani as playable");
            if (project == null)
            {
                yield break;
            }
            string id = director.IntroId("ohia-lani");
            string expectedServer = bootstrap.AuthorityConfigForChecks().BaseUrl;
            Debug.Log($"SelfTest: the intro key on the planetary view is {id}; the app connects to {expectedServer} (scene default {bootstrap.authority?.BaseUrl}).");
            // For a server base URL U, the key must begin with U followed by a bar, so records
            // made against another server never match this one.
            Check(id.StartsWith(expectedServer + "|"),
                $"the planetary view's intro key names the server the app connects to ({id}; server {expectedServer})");
            // The original record is saved so that every exit below can put it back.
            // SetIntroWanted(id, !seenBefore) restores it, as the final check shows.
            bool seenBefore = ArrivalCamera.IntroSeen(id);
            // the test owns the starting state: the intro counts as seen,
            // whatever the record said before
            ArrivalCamera.SetIntroWanted(id, false);
            // the list with the menu open on the row, the way a click leaves it
            yield return OpenProjectList(globe);
            yield return OpenIntroMenu(globe, project);
            Toggle box = globe.PickerIntro("ohia-lani");
            Check(box != null && OnScreen(box), $"{project.name}'s row menu has an Intro checkbox");
            if (box == null)
            {
                // The test restores the record before leaving early, so a failed run does not
                // change the player's intro setting.
                ArrivalCamera.SetIntroWanted(id, !seenBefore);
                yield break;
            }
            // the record says seen, so the box starts unchecked
            Check(box.value == false, "the box is unchecked after the intro was seen");

            // a single click turns it on
            yield return PlayerClick(box, "the Intro checkbox");
            // The box was unchecked, so one click should flip it. The next two checks show that
            // the click also writes the record and does not close the list or the menu.
            Check(box.value == true, "a click on the unchecked Intro box checks it");
            Check(!ArrivalCamera.IntroSeen(id), "checking it clears the record, so the next visit plays the intro");
            Check(globe.PickerShown && OnScreen(box), "the project list and the row menu stay open after the click on the box");

            // a visit through this list plays the intro and records it
            Button row = globe.PickerEntry(project.name);
            Check(row != null, "the project list has " + project.name);
            if (row == null)
            {
                ArrivalCamera.SetIntroWanted(id, !seenBefore);
                yield break;
            }
            // Clicking the row starts the travel. The check accepts either a running travel or an
            // arrival that has already happened.
            yield return PlayerClick(row, project.name);
            Check(director.Traveling || director.Current == GameDirector.Mode.Site,
                $"a click on {project.name} starts the travel ({director.TravelPhase})");
            // the travel cover names the project it is loading; the title is
            // sampled while the cover is up
            string coverTitle = null;
            // The predicate runs every time the wait polls. While the cover is loading it keeps
            // the latest cover title. The wait ends as soon as the arrival camera exists or the
            // site is reached with no travel left.
            yield return WaitForLoad(() =>
                {
                    if (globe.CoverLoading)
                    {
                        coverTitle = globe.CoverTitle;
                    }

                    return director.Arrival != null || (director.Current == GameDirector.Mode.Site && !director.Traveling);
                });
            // coverTitle stays null when the site loaded before the cover ever showed as loading,
            // so the title check is skipped rather than failed.
            if (coverTitle != null)
            {
                Check(coverTitle == GlobeHud.CoverTitleFor(project.name), "the travel cover names " + project.name + " while it loads (" + coverTitle + ")");
            }
            else
            {
                Debug.Log("SelfTest: " + project.name + " loaded before the travel cover showed its title; its title is not checked.");
            }
            // Arrival is null when the site was reached without an intro playing. The check below
            // then fails and the timing part is skipped.
            ArrivalCamera arrival = director.Arrival;
            Check(arrival != null, $"the drive-in intro starts at {project.name} (travel {director.TravelPhase}, site {bootstrap.siteId})");
            if (arrival != null)
            {
                string firstPart = arrival.Part;
                // A realtime wait keeps the 3 s independent of the game's time scale.
                yield return new WaitForSecondsRealtime(3f);
                // The same instance must still be the director's arrival. A replaced or ended
                // intro would fail here.
                Check(ReferenceEquals(director.Arrival, arrival),
                    $"the intro keeps running ({firstPart} → {arrival.Part}, {arrival.Seconds:0} s long)");
                if (!Application.isBatchMode)
                {
                    yield return SaveWindow("intro-check-drive");
                }
            }
            // The key is read again after the visit, so this checks both that the intro is now
            // seen and that the key did not change during the travel.
            Check(ArrivalCamera.IntroSeen(director.IntroId("ohia-lani")) && director.IntroId("ohia-lani") == id,
                "the intro is recorded as seen under the planetary view's key (" + director.IntroId("ohia-lani") + ")");
            // back up, as the globe button does: the intro key is the server
            // and planet, not a project's, so the list still shows the row
            director.ReturnToGlobe();
            // The wait also covers the travel cover fading away, so the list is not opened under
            // it.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && !director.Traveling && !director.Cover.Active, 30f);
            Check(director.Current == GameDirector.Mode.Globe, "the globe button returns to the planetary view");
            yield return Frames(10);
            yield return OpenProjectList(globe);
            yield return OpenIntroMenu(globe, project);
            // The box is looked up again after the list is reopened rather than reusing the
            // earlier reference.
            box = globe.PickerIntro("ohia-lani");
            Check(box != null && box.value == false, $"after the intro the box is unchecked ({box?.value})");
            // two clicks on the box: the first checks it and clears the
            // record, the second unchecks it and records the intro as seen
            if (box != null)
            {
                yield return PlayerClick(box, "the Intro checkbox");
                Check(box.value && !ArrivalCamera.IntroSeen(id),
                    $"a click checks it again and clears the record ({box.value})");
                if (!Application.isBatchMode)
                {
                    yield return SaveWindow("intro-check-on");
                }
                yield return PlayerClick(box, "the Intro checkbox");
                Check(!box.value && ArrivalCamera.IntroSeen(id),
                    $"a second click unchecks it and records the intro as seen ({box.value})");
            }
            // Passing !seenBefore puts the record back to its state before the test; the next line
            // confirms it.
            ArrivalCamera.SetIntroWanted(id, !seenBefore);
            Check(ArrivalCamera.IntroSeen(id) == seenBefore, "the intro record is as it was before the test");
        }

        /// <summary>
        /// Explore is clicked only when the list is hidden, so calling this with the list already
        /// open just waits. It waits up to 2 s for the card's opacity to reach 0.99, then lets 5
        /// frames run before checking.
        /// </summary>
        private IEnumerator OpenProjectList(GlobeHud globe)
        {
            if (!globe.PickerShown)
            {
                yield return PlayerClick(globe.ExploreButton, "Explore projects");
            }
            // wait for the panel's enter fade
            yield return WaitFor(() => globe.PickerShown
                && globe.ListCardForTest.resolvedStyle.opacity >= 0.99f, 2f);
            yield return Frames(5);
            Check(globe.PickerShown, "Explore projects opens the project list");
        }

        /// <summary>
        /// When the row has no menu button, the check fails and nothing is clicked; callers then
        /// find no Intro box and handle that case.
        /// </summary>
        private IEnumerator OpenIntroMenu(GlobeHud globe, GlobeData.Project project)
        {
            Button more = globe.RowMoreForTest(project.id);
            Check(more != null, $"{project.name}'s row has a \"⋯\" menu");
            if (more == null)
            {
                yield break;
            }
            yield return PlayerClick(more, "the \"⋯\" of " + project.name + "'s row");
            yield return Frames(5);
        }
        
        /// <summary>A click like a user's: the device builds move the mouse,
        /// press and release while frames run between; the batch builds
        /// have no device and press the element through pointer
        /// events.</summary>
        private IEnumerator PlayerClick(VisualElement element, string what)
        {
            // A null element fails as "… exists" and nothing is pressed.
            if (element == null)
            {
                Check(false, what + " exists");
                yield break;
            }
            // put the element where a press reaches it
            yield return ScrollIntoView(element);
            // PointOn returns null when no point of the element is reached by the pointer.
            // WhyNot's explanation is then added to the failing check.
            Vector2? point = InterfaceClick.PointOn(element);
            Check(point != null, $"the pointer over {what} reaches it" + (point == null ? " (" + InterfaceClick.WhyNot(element) + ")" : ""));
            // The batch path clicks only when a point was found, and it lets 3 frames run either
            // way so the UI can react.
            if (Application.isBatchMode)
            {
                // no device reads the mouse in batch mode: the press goes
                // through pointer events
                if (point != null)
                {
                    InterfaceClick.Click(element);
                }

                yield return Frames(3);
                yield break;
            }
            // Outside batch mode the mouse still presses at the element's center when no reachable
            // point was found, after the check above has already failed.
            yield return DeviceClick(element.panel, point ?? element.worldBound.center);
        }

        /// <summary>Moves the mouse to a panel point and lets the pointer
        /// resolve it, then presses and releases the left button, with
        /// frames run between the events.</summary>
        private IEnumerator DeviceClick(IPanel panel, Vector2 point)
        {
            // The mouse is added on first use and made current so input reads this device.
            // LandOnlyTest sets the same field, which skips this step.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            Vector2 window = PanelToWindow(panel, point);
            // First the mouse moves with no button held, and 3 frames let hover resolve. Then the
            // left button goes down for 2 frames and comes up again, with 3 frames for the click
            // to be handled.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window }, -1);
            yield return Frames(3);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window }.WithButton(MouseButton.Left), -1);
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window }, -1);
            yield return Frames(3);
        }

        /// <summary>
        /// Measures the linear map from window to panel at two points 100 px apart and inverts it.
        /// Example: a 2000×1000 window where the center maps to panel (500,250) and center+100 to
        /// (550,300) gives a scale of 0.5. Panel point (550,300) then gives (1100,600), which comes
        /// back as mouse (1100,400).
        /// </summary>
        private static Vector2 PanelToWindow(IPanel panel, Vector2 point)
        {
            // panel points in window coordinates: the map is measured with
            // the center and the center shifted 100 points along each axis
            Vector2 center = new(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector2 far = center + new Vector2(100f, 100f);
            Vector2 p0 = RuntimePanelUtils.ScreenToPanel(panel, center);
            Vector2 p1 = RuntimePanelUtils.ScreenToPanel(panel, far);
            Vector2 scale = new((p1.x - p0.x) / 100f, (p1.y - p0.y) / 100f);
            Vector2 panelSpace = new(center.x + (point.x - p0.x) / scale.x, center.y + (point.y - p0.y) / scale.y);
            // window coordinates put y down from the top, the mouse position
            // puts it up from the bottom
            return new Vector2(panelSpace.x, Screen.height - panelSpace.y);
        }

        // the keyboard check builds

        /// <summary>The simulated keyboard's height in panel points: the
        /// -keyboardHeight argument, else the device family's own.</summary>
        private static float KeyboardHeightFor(InterfaceLayout.Profile device)
        {
            // The argument is parsed with the invariant culture, so "250.5" reads the same under
            // any locale. An unparsable value falls through to the device rules.
            string given = LaunchArguments.Value("-keyboardHeight");
            if (given != null && float.TryParse(given, NumberStyles.Float, CultureInfo.InvariantCulture, out float height))
            {
                return height;
            }
            // The prefixes are tested in order and are case-sensitive. The first match wins, and
            // names that match none fall to the last rule.
            if (device.Name.StartsWith("iphone"))
            {
                return 209f;
            }
            if (device.Name.StartsWith("ipad"))
            {
                return 398f;
            }
            if (device.Name.StartsWith("galaxy-fold"))
            {
                return 300f;
            }
            if (device.Name.StartsWith("android"))
            {
                // Android heights scale with the profile, so a height of 800 gives Round(508) =
                // 508 pt. Any other device gets 45 %, so 1000 gives 450.
                return Mathf.Round(device.Height * 0.635f);
            }
            return Mathf.Round(device.Height * 0.45f);
        }

        /// <summary>Settings' player name with the keyboard up: it stands
        /// above the keyboard, and goes back to its place when it closes.</summary>
        private IEnumerator KeyboardSettingsSteps(Torlavex.UI.Hud hud, string device, float height)
        {
            // The player-name field opens from the menu's Settings item. When it is missing, the
            // pages are closed so the next step starts clean.
            yield return FromMenu("menu-settings", "Settings");
            yield return Frames(6);
            VisualElement field = Find(e => e is TextField && e.name == "settings-player-name");
            Check(field != null, device + ": Settings shows the player's name");
            if (field == null)
            {
                hud.ClosePagesForTest();
                yield break;
            }
            // The field's bounds are taken before the keyboard shows, so the check after closing
            // can compare against its resting place within 1 pt.
            UnityEngine.Rect rest = field.worldBound;
            yield return KeyboardUnder(field, "the player's name", device, height);
            yield return SaveReportWindow("keyboard-" + device + "-settings-name");
            yield return KeyboardClosed(hud);
            yield return Frames(6);
            Check(hud.KeyboardLiftForTest == 0f && Vector2.Distance(field.worldBound.position, rest.position) < 1f,
                $"{device}: the name goes back to its place ({rest.position} → {field.worldBound.position})");
            hud.ClosePagesForTest();
            yield return Frames(4);
        }

        /// <summary>The server picker's address box with the keyboard up:
        /// it stands above the keyboard inside the picker's own screen.</summary>
        private IEnumerator KeyboardPickerSteps(string device, float height)
        {
            // The picker is opened with callbacks that do nothing; only its layout is under test.
            // Choosing Custom makes the address box appear.
            ServerPicker picker = ServerPicker.Open(ServerPicker.Purpose.Settings, bootstrap.Server, _ => { }, () => { });
            yield return Frames(6);
            picker.Select(ServerPicker.Choice.Lan);
            yield return Frames(6);
            VisualElement root = picker.GetComponent<UIDocument>().rootVisualElement;
            // Several fields share the server-field class, so the first one that is not
            // display:none is taken as the address box.
            TextField address = root.Query<TextField>(className: "server-field").ToList()
                .FirstOrDefault(f => f.resolvedStyle.display != DisplayStyle.None);
            Check(address != null, device + ": the server picker shows the address box");
            if (address != null)
            {
                // The picker's own root bounds serve as the screen, so the keyboard's top is
                // measured inside the picker rather than the main interface.
                yield return KeyboardUnder(address, "the server's address", device, height, root.worldBound);
                yield return SaveReportWindow("keyboard-" + device + "-server-picker");
                // The address box loses focus, the simulated height is cleared and the band is
                // removed before the picker is destroyed. The picker is destroyed even when the
                // box was missing.
                address.Blur();
                KeyboardCover.Simulated = null;
                HideKeyboardBand();
                yield return Frames(8);
            }
            Destroy(picker.gameObject);
            yield return Frames(4);
        }

        /// <summary>
        /// The cast makes null bind to the screen parameter of the other overload instead of being
        /// taken as the params array.
        /// </summary>
        private IEnumerator KeyboardUnder(VisualElement box, string what, string device, float height, params (VisualElement, string)[] finish)
            => KeyboardUnder(box, what, device, height, (UnityEngine.Rect?)null, finish);

        /// <summary>Focuses the box, raises the simulated keyboard and checks
        /// the box and the other named elements stand above it.</summary>
        private IEnumerator KeyboardUnder(VisualElement box, string what, string device, float height, UnityEngine.Rect? screen, params (VisualElement, string)[] finish)
        {
            if (box == null)
            {
                Check(false, device + ": " + what + " exists");
                yield break;
            }
            // Focus comes first and 2 frames pass before the keyboard is simulated. The 14 frames
            // after that give the layout time to lift before any bounds are read.
            box.Focus();
            yield return Frames(2);
            KeyboardCover.Simulated = height;
            ShowKeyboardBand(box.panel.visualTree, height);
            yield return Frames(14);
            // Without a given screen, the bounds of the main interface root stand for the screen.
            UnityEngine.Rect area = screen ?? bootstrap.Interface.InterfaceRoot.worldBound;
            CheckAboveKeyboard(box, what, device, area, height);
            // Under keyboard-short the log gives the space left. A 390 pt area with a 209 pt
            // keyboard leaves 181 pt.
            if (bootstrap.Interface.InterfaceRoot.ClassListContains("keyboard-short"))
            {
                Debug.Log($"SelfTest: {device}: {area.height - height:0} pt above the keyboard: the dialogs drop their titles.");
            }
            foreach ((VisualElement element, string name) in finish)
            {
                CheckAboveKeyboard(element, name, device, area, height);
            }
        }

        private void CheckAboveKeyboard(VisualElement element, string what, string device, UnityEngine.Rect screen, float height)
        {
            if (element == null)
            {
                Check(false, device + ": " + what + " exists");
                return;
            }
            // With a screen from 0 to 390 pt and a 209 pt keyboard, the top is at 181. The
            // element's bottom must then be at or above 181.5, since half a point is allowed for
            // rounding in every comparison here.
            float keyboardTop = screen.yMax - height;
            UnityEngine.Rect bounds = element.worldBound;
            Check(bounds.yMax <= keyboardTop + 0.5f,
                $"{device}: {what} stands above the keyboard (its bottom at {bounds.yMax:0.#} pt, the keyboard's top at {keyboardTop:0.#} pt)");
            Check(bounds.yMin >= screen.yMin - 0.5f && bounds.xMin >= screen.xMin - 0.5f && bounds.xMax <= screen.xMax + 0.5f,
                $"{device}: {what} stands inside the screen ({bounds}, screen {screen})");
            // An element inside a scroll view must also sit wholly in the viewport, since being
            // above the keyboard is not enough if it has scrolled out of sight.
            ScrollView scroll = element.GetFirstAncestorOfType<ScrollView>();
            if (scroll != null)
            {
                UnityEngine.Rect view = scroll.contentViewport.worldBound;
                Check(bounds.yMin >= view.yMin - 0.5f && bounds.yMax <= view.yMax + 0.5f,
                    $"{device}: {what} shows whole in its scroll view ({bounds}, view {view})");
            }
        }

        private IEnumerator KeyboardClosed(Torlavex.UI.Hud hud)
        {
            // The simulation is cleared and the focus dropped before waiting up to 2 s for the
            // interface's keyboard room and lift to return to zero.
            KeyboardCover.Simulated = null;
            HideKeyboardBand();
            (hud.FocusedElement as VisualElement)?.Blur();
            yield return Frames(4);
            yield return WaitFor(() => hud.KeyboardRoomForTest == 0f && hud.KeyboardLiftForTest == 0f, 2f);
        }

        /// <summary>A dark band where the keyboard would be, so the
        /// screenshots show what it covers.</summary>
        private void ShowKeyboardBand(VisualElement tree, float height)
        {
            // The band is created once and reused. Ignoring picks lets presses reach the controls
            // beneath it.
            if (keyboardBand == null)
            {
                keyboardBand = new VisualElement { name = "selftest-keyboard", pickingMode = PickingMode.Ignore };
            }
            IStyle style = keyboardBand.style;
            style.position = Position.Absolute;
            style.left = 0f;
            style.right = 0f;
            style.bottom = 0f;
            style.height = height;
            style.backgroundColor = new Color(0.1f, 0.1f, 0.12f, 0.8f);
            // The band is reparented only when it sits in another tree. BringToFront keeps it
            // drawn over everything else in that panel.
            if (keyboardBand.parent != tree)
            {
                tree.Add(keyboardBand);
            }
            keyboardBand.BringToFront();
        }

        private void HideKeyboardBand()
        {
            // Removing the band keeps the element in the field, so the next ShowKeyboardBand
            // reuses it.
            keyboardBand?.RemoveFromHierarchy();
        }

        /// <summary>The lab phone's size in points (iphone17-landscape).</summary>
        const float LabWalkPhoneWidth = 874f, LabWalkPhoneHeight = 402f;

        /// <summary>The lab walk: from the planetary view at the lab phone's
        /// size it taps Menu, Send screenshot and Next as a player would,
        /// each step verified by where the page moved to, then checks where
        /// a tap on Send lands.</summary>
        private IEnumerator LabWalkTest()
        {
            Torlavex.UI.Hud hud = bootstrap.Interface;
            GameDirector director = bootstrap.Director;
            // A wrong layout or profile only fails this check; the walk still runs, and the shape
            // check below will show the difference.
            Check(LaunchArguments.Value("-touchLayout") == "phone"
                && LaunchArguments.Value("-phoneProfile") == "iphone17-landscape",
                "-labWalkTest runs with -touchLayout phone -phoneProfile iphone17-landscape, the lab phone's size");
            // the walk starts on the planetary view, so the build needs the
            // planet's director
            if (director == null)
            {
                Check(false, "-labWalkTest needs the planet's director: the walk starts on the planetary view");
                yield break;
            }
            yield return TouchLayoutForTutorials();
            // wait for the world's snapshot and a connected session
            float deadline = Time.realtimeSinceStartup + 30f;
            // The loop waits up to 30 s for both a world snapshot and a connected session; only
            // the snapshot is required to go on.
            while ((bootstrap.View?.World == null || bootstrap.Controller.Session?.Connected != true) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null)
            {
                yield break;
            }
            // back to the planet with no dialog or page open
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe
                && !director.Traveling, 40f);
            Check(director.Current == GameDirector.Mode.Globe,
                $"the walk starts on the planetary view ({director.Current})");
            if (director.Current != GameDirector.Mode.Globe)
            {
                yield break;
            }
            // wait out the landing card's fade in
            GlobeHud globe = director.Interface;
            // Reading bounds mid-fade could catch the landing card mid-transition, so the wait
            // runs until its opacity reaches 0.99 (up to 5 s), followed by 20 frames.
            yield return WaitFor(() => { VisualElement g = globe.LandingCardForTest; return g != null && g.resolvedStyle.opacity >= 0.99f; }, 5f);
            yield return Frames(20);

            UnityEngine.Rect panelRect = hud.InterfaceRoot.panel.visualTree.worldBound;
            Debug.Log($"SelfTest: lab walk taps, panel {panelRect.width:0.#}×{panelRect.height:0.#}, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}.");
            // Only the aspect ratio is compared, within 0.02, because the panel's scale can differ
            // from the phone's points.
            Check(Mathf.Abs((panelRect.width / panelRect.height) - LabWalkPhoneWidth / LabWalkPhoneHeight) < 0.02f,
                $"the panel has the lab phone's shape ({panelRect.width:0.#}×{panelRect.height:0.#}, the phone {LabWalkPhoneWidth}×{LabWalkPhoneHeight})");
            // the Menu icon opens the Menu page, its Send screenshot item the
            // report dialog, and Next its second step
            yield return LabWalkTap(1, "Menu", () => hud.PageOpen, 3f);
            Check(hud.PageOpen, "the walk's Menu tap opens the Menu page");
            if (!hud.PageOpen)
            {
                yield break;
            }
            yield return Frames(4);
            yield return LabWalkTap(2, "Send screenshot", () => hud.ReportDialogOpen, 15f);
            Check(hud.ReportDialogOpen, "the walk's Send screenshot tap opens the Send screenshot screen");
            if (!hud.ReportDialogOpen)
            {
                yield break;
            }
            yield return Frames(10);
            // ReportStepForTest counts from zero, so 1 is Step 2. The step must also be settled
            // before the next tap.
            yield return LabWalkTap(3, "Next", () => hud.ReportStepForTest == 1
                && hud.ReportStepSettledForTest, 3f);
            Check(hud.ReportStepForTest == 1, "the walk's Next tap shows Step 2");
            yield return Frames(4);
            // Step 4 is located and its tap position tested, but Send is never pressed, so no
            // report is sent.
            VisualElement send = LabWalkElement(4);
            Check(send != null, "Step 2 shows Send (report-send)");
            if (send != null)
            {
                // Send is only checked for where the tap lands, not pressed
                LabWalkPicks(4, send, "Send");
            }
            hud.CloseDialogsForTest();
            yield return Frames(4);
        }

        /// <summary>The interface element the walk's step <paramref name="index"/>
        /// taps: shown, with a size, and reachable by the pointer.</summary>
        private VisualElement LabWalkElement(int index)
            => InterfaceElementAny(e => e.name == LabWalkReportTaps[index].Item1
                && e.worldBound.width > 1f && InterfaceClick.PointOn(e) != null);

        /// <summary>The panel point a walk step presses: the step's spot
        /// inside the panel's rectangle.</summary>
        private static Vector2 LabWalkPoint(int index, IPanel panel)
        {
            // The step's across and down are fractions of the panel. In a panel at (0,0) that is
            // 800×400, the pair 0.9, 0.1 gives (720, 40).
            UnityEngine.Rect window = panel.visualTree.worldBound;
            (string name, float across, float down) = LabWalkReportTaps[index];
            return new Vector2(window.xMin + across * window.width, window.yMin + down * window.height);
        }

        private bool LabWalkPicks(int index, VisualElement element, string what)
        {
            (string name, float across, float down) = LabWalkReportTaps[index];
            Vector2 point = LabWalkPoint(index, element.panel);
            // Pick returns the topmost element at the point, which may be a child of the control
            // or something covering it.
            VisualElement picked = element.panel.Pick(point);
            // the tap reaches the control when the pick is the control or
            // one of its children
            bool reached = picked != null && (ReferenceEquals(picked, element) || element.Contains(picked));
            // the nearest named element at or above the pick, for the report
            VisualElement named = picked;
            // The loop climbs to the nearest element that has a name, for the failure message
            // only.
            while (named != null && string.IsNullOrEmpty(named.name))
            {
                named = named.parent;
            }
            Check(reached, $"the walk's {what} tap at {across}, {down} (panel {point.x:0}, {point.y:0}) lands on {name} "
                + $"(picked {picked?.GetType().Name} in '{named?.name}'; {name} spans {element.worldBound})");
            return reached;
        }

        /// <summary>A tap where a player's is; when the touch does not
        /// arrive (batch mode) and the tap would reach the control, the
        /// control is pressed as a click.</summary>
        private IEnumerator LabWalkTap(int index, string what, Func<bool> done, float within = 3f)
        {
            VisualElement element = LabWalkElement(index);
            Check(element != null, what + " (" + LabWalkReportTaps[index].Item1 + ") is shown");
            if (element == null)
            {
                yield break;
            }
            // The pick is checked before the tap, so the report says where the tap lands even when
            // the touch works.
            bool reached = LabWalkPicks(index, element, what);
            yield return Tap(NextInterfaceTouch(), PanelToWindow(element.panel, LabWalkPoint(index, element.panel)));
            yield return WaitFor(done, 1f);
            // The click fallback is used only when the tap's point reaches the control, so a
            // covered control is never pressed through. The step can take up to 1 s plus within in
            // all.
            if (!done() && reached)
            {
                Debug.Log($"SelfTest: lab walk: the touch on {what} did not arrive (batch mode); pressing it as a click.");
                InterfaceClick.Click(element);
            }
            yield return WaitFor(done, within);
        }

        /// <summary>
        /// The land screen's test on its own: waits for the site and its
        /// interface, runs the land test and finishes the report.
        /// </summary>
        private IEnumerator LandOnlyTest()
        {
            // the offline start loads its bundles first: the wait is as long
            // as the editor test's
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // The loop waits up to OfflineStartSeconds for both the world and the interface.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Only a missing interface ends the run early. A missing world fails the check, but
            // the land test still runs.
            if (bootstrap.Interface == null)
            {
                Finish();
                yield break;
            }
            yield return Frames(20);
            yield return LandTest();
            Finish();
        }

        /// <summary>The phone layout's answers: no Land Stewardship panel,
        /// and the level the Menu page's Skills row shows.</summary>
        private IEnumerator LandPhone(Torlavex.UI.Hud hud)
        {
            yield return Frames(6);
            VisualElement scroll = hud.InterfaceRoot.Q("land-stewardship");
            // The check passes whether the panel is absent or present but not displayed.
            Check(scroll == null || !Displayed(scroll), "the phone layout has no Land Stewardship panel");
            SaveSized("land-5-phone");
            hud.OpenMenuPageForTest();
            yield return Frames(4);
            VisualElement skills = hud.InterfaceRoot.Q("menu-skills");
            string skillDetail = skills?.Q<Label>(classes: "fr-page-detail")?.text;
            // The Skills row's detail must start with "Level 4," in an ordinal comparison. A
            // missing row or label fails, and the message shows null.
            Check(skills != null && Displayed(skills) && skillDetail != null && skillDetail.StartsWith("Level 4,", StringComparison.Ordinal),
                "the phone's Menu page shows the level on its Skills row (" + skillDetail + ")");
            SaveSized("land-6-phone-menu");
            hud.ClosePagesForTest();
            yield return Frames(4);
        }

        /// <summary>Runs the switch taps, with the machine gates opened and
        /// restored after when the economy pass needs them.</summary>
        private IEnumerator LandSwitches(Torlavex.UI.Hud hud, VisualElement panel, bool economy)
        {
            // the gates open for the economy pass when they are not open
            // already
            bool opens = economy && !MachineGatesOpen();
            if (opens)
            {
                yield return OpenMachineGates();
            }
            // When this run opened the gates, the taps are wrapped so the gates return to their
            // earlier state after the taps.
            yield return opens
                ? WithMachineGatesRestored(LandSwitchTaps(hud, panel, economy))
                : LandSwitchTaps(hud, panel, economy);
        }
    }
}
