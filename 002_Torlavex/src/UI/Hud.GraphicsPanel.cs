/*
 * Builds the graphics pull-out and the test-map UI on this HUD. Each option row writes through
 * ChangeGraphics into its GraphicsOption and sets dirty, and SyncGraphicsRow copies option values
 * back into the controls without notifying them. The hour slider and the freeze toggle drive
 * bootstrap.Lighting, and restore resets the menu, the lighting and the seasons before it resyncs
 * every row. Test maps run through bootstrap when it is an IGraphicsMap: a dialog opens a map, and
 * a standing floating panel is refilled by TickGraphicsMap only when a state tuple changes.
 * FitGraphicsMapList then caps the panel's test list to the overlay area.
 */
using System.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>The graphics pull-out: time of day, weather, one list per option heading, restore defaults and the test maps entry.</summary>
        void BuildGraphicsPanel()
        {
            // Assigned before any GraphicsMenu option is read further down; it becomes null when
            // bootstrap has no Site.
            Torlavex.World.GraphicsMenu.SiteId = bootstrap.Site?.siteId;
            // Closing from the pull-out goes through the GraphicsPanelOpen setter, the same
            // ShowListPullOut path as any other close.
            var list = ListPullOut("Graphics", "graphics-panel", () => GraphicsPanelOpen = false, out graphicsPanel, out graphicsScroll);
            var timeHeading = PullOutHeading(list, "Time of day");
            var hourBox = Box(list, "dev-row", "graphics-time");
            hourBox.tooltip = "Hour of sun, sky, shadows · start: -hour H";
            Text(hourBox, "Hour", "dev-label");
            // The range stops at 23.9 so the dial stays below 24. It starts at 12, the same noon
            // that RestoreGraphicsDefaults returns to.
            timeOfDay = new Slider(0f, 23.9f, SliderDirection.Horizontal) { value = 12f };
            timeOfDay.AddToClassList("dev-slider");
            timeOfDay.RegisterValueChangedCallback(change =>
            {
                // Rounds to tenths, for example 13.47 → 134.7 → 135 → 13.5. Without lighting only
                // the freeze label takes the new hour.
                var moved = Mathf.Round(change.newValue * 10f) / 10f;
                ShowFreezeTime(moved);
                bootstrap.Lighting?.SetHour(moved);   // dial snaps to tenths, sun follows
            });
            hourBox.Add(timeOfDay);
            // Starts checked when there is no lighting or when its clock does not advance, because
            // a checked box means frozen.
            freezeCycle = Check(list, "Freeze day/night cycle", bootstrap.Lighting == null || !bootstrap.Lighting.advanceTime, SetCycleFrozen, "dev-toggle-row", "dev-label");
            freezeCycle.parent.tooltip = "On: hold this hour · off: clock runs on from it";
            freezeLabel = freezeCycle.parent.Q<Label>(null, "dev-label");
            // The label shows the lighting's own hour and falls back to the slider's 12 when there
            // is no lighting.
            ShowFreezeTime(bootstrap.Lighting?.hour ?? timeOfDay.value);
            var weatherHeading = PullOutHeading(list, "Weather");
            var weatherRows = BuildWeatherRows(list, "graphics", "weather-choice-row", "dev-button", "weather-choice");
            // Kept together so RefreshGraphicsPanel can hide all five as one group while the touch
            // layout is active.
            graphicsTimeRows = new[] { timeHeading, hourBox, freezeCycle.parent, weatherHeading, weatherRows };
            graphicsFieldSwitch = Check(list, "Time of day and weather", frGraphicsOn, SetGraphicsPanel, "dev-toggle-row", "dev-label");
            graphicsFieldSwitch.name = "graphics-time-panel";
            graphicsFieldSwitch.parent.AddToClassList("hidden");   // shown by Refresh only while the touch layout is active
            // Distinct keeps the order in which headings first appear in GraphicsMenu.All. Each
            // heading is emitted once, and GraphicsOptionRows then gathers every option under it,
            // even options that are not adjacent in All.
            foreach (var heading in GraphicsMenu.All.Select(option => option.Heading).Distinct())
            {
                GraphicsOptionRows(list, heading);
            }
            graphicsRestore = Btn(list, "Restore defaults", RestoreGraphicsDefaults, "dev-button", "graphics-restore");
            graphicsRestore.name = "graphics-restore";
            graphicsRestore.tooltip = "World's hour, weather, month · TAA default · wind follows weather";
            BuildTestMapsEntry(list);
        }

        /// <summary>One heading's run of controls: a native toggle for a yes/no read, a titled slider on its own row
        /// for a number. Entries that cannot be changed dim with a reason while unavailable.</summary>
        void GraphicsOptionRows(VisualElement list, string name)
        {
            // Called once per distinct heading. Every row goes into graphicsRows, which restore
            // and refresh walk later to resync the controls.
            PullOutHeading(list, name);
            foreach (var option in GraphicsMenu.All.Where(option => option.Heading == name))
            {
                graphicsRows.Add(GraphicsOptionRow(list, option));
            }
        }

        /// <summary>
        /// Builds one GraphicsRow. Toggle options get Toggle, number options get Slider and a Value
        /// label, and both kinds get Row and Note.
        /// </summary>
        GraphicsRow GraphicsOptionRow(VisualElement list, GraphicsOption option)
        {
            var row = new GraphicsRow { Option = option };
            if (option.Type == GraphicsOption.Kind.Toggle)
            {
                // The float value counts as on above 0.5. Flipping the toggle writes back exactly
                // 1 or 0.
                row.Toggle = Check(list, option.LabelText, option.Get() > 0.5f, value => ChangeGraphics(option, value ? 1f : 0f), "dev-toggle-row", "dev-label");
                row.Row = row.Toggle.parent;
            }
            else
            {
                row.Row = Box(list, "graphics-slider-row");
                var head = Box(row.Row, "goats-control-top");
                Text(head, option.LabelText, "dev-label", "graphics-slider-label");
                row.Value = Text(head, "", "goats-value", "mono");
                row.Slider = new Slider(option.Min, option.Max, SliderDirection.Horizontal) { value = option.Get() };
                row.Slider.AddToClassList("dev-slider");
                row.Slider.AddToClassList("goats-slider");
                row.Slider.RegisterValueChangedCallback(change =>
                {
                    // Snaps to Step when Step is positive: with Step 0.25, a drag to 0.6 gives
                    // 0.6/0.25 = 2.4 → 2 → 0.5. A Step of zero or less passes the raw value
                    // through.
                    var value = option.Step > 0f ? Mathf.Round(change.newValue / option.Step) * option.Step : change.newValue;
                    ChangeGraphics(option, value);
                    // Without a Format the value prints with up to two decimals, so 0.5 shows
                    // "0.5" and 1 shows "1".
                    row.Value.text = option.Format?.Invoke(value) ?? $"{value:0.##}";
                });
                row.Row.Add(row.Slider);
            }
            row.Row.name = "graphics-" + option.Id;
            row.Row.AddToClassList("graphics-option");
            row.Row.tooltip = option.HoverText;
            // The note sits just under its row and stays hidden until SyncGraphicsRow gives it
            // text.
            row.Note = Text(list, "", "graphics-note", "hidden");
            if (option.Footnote != null)
            {
                Text(list, option.Footnote, "graphics-note", "graphics-footnote").name = "graphics-footnote-" + option.Id;
            }
            // Syncs at once so the value label, the enabled state and the note match the option
            // from the start.
            SyncGraphicsRow(row);
            return row;
        }

        /// <summary>
        /// Input on an option that is not Changeable is dropped, and dirty is set only after a real
        /// Set.
        /// </summary>
        void ChangeGraphics(GraphicsOption option, float value)
        {
            if (!option.Changeable)
            {
                return;
            }
            option.Set(value);
            dirty = true;
        }

        void SetCycleFrozen(bool frozen)
        {
            // With no lighting the toggle changes nothing but its own check mark.
            var lighting = bootstrap.Lighting;
            if (lighting == null) { return; }
            lighting.advanceTime = !frozen;
            // On unfreezing, the current hour is passed back through SetHour so the clock resumes
            // from where it stood.
            if (!frozen) { lighting.SetHour(lighting.hour); }
        }

        /// <summary>Back to defaults: the menu's own, noon, the default cycle, the world's weather and month.</summary>
        void RestoreGraphicsDefaults()
        {
            // The menu defaults come first so the row resync at the end reads the restored values.
            GraphicsMenu.RestoreDefaults();
            var defaultCycle = FieldHooks.CycleByDefault();
            // Uses SetValueWithoutNotify so the slider callback does not call SetHour; the
            // lighting is set directly below instead.
            timeOfDay.SetValueWithoutNotify(12f);
            ShowFreezeTime(12f);
            // The toggle means frozen, so it takes the inverse of the default cycle flag.
            freezeCycle.SetValueWithoutNotify(!defaultCycle);
            // The pattern match also skips the whole block when Lighting is null.
            if (bootstrap.Lighting is ISiteLighting lighting)
            {
                lighting.hour = 12f;
                lighting.advanceTime = defaultCycle;
                lighting.FollowWorldHour();
                lighting.Apply();
            }
            // The world's weather and month are chosen again, and RefreshWeatherChoices then
            // brings the weather buttons in line.
            bootstrap.Seasons?.ChooseWeather(SiteSeasons.SkyChoice.World);
            bootstrap.Seasons?.ChooseMonth(null);
            RefreshWeatherChoices();
            foreach (var row in graphicsRows)
            {
                SyncGraphicsRow(row);
            }
            dirty = true;
        }

        /// <summary>
        /// Each control is written only where it differs, and always without notify, so a sync
        /// never calls ChangeGraphics back.
        /// </summary>
        void SyncGraphicsRow(GraphicsRow row)
        {
            var option = row.Option;
            var value = option.Get();
            if (row.Toggle != null && row.Toggle.value != (value > 0.5f))
            {
                row.Toggle.SetValueWithoutNotify(value > 0.5f);
            }
            if (row.Slider != null)
            {
                if (!Mathf.Approximately(row.Slider.value, value))
                {
                    row.Slider.SetValueWithoutNotify(value);
                }
                string text = option.Format?.Invoke(value) ?? $"{value:0.##}";
                if (row.Value.text != text)
                {
                    row.Value.text = text;
                }
            }
            // A Restart option gets the plain text "Needs a restart.". Otherwise a WhyUnavailable
            // of "X" becomes "Not here: X.", and a null reason leaves no note and hides it.
            string note = option.Applies == GraphicsOption.Effect.Restart ? "Needs a restart." : option.WhyUnavailable;
            if (note != null && option.Applies != GraphicsOption.Effect.Restart)
            {
                note = "Not here: " + note + ".";
            }
            // The enabled state follows Changeable alone, whether or not a note is shown.
            bool enabled = option.Changeable;
            if (row.Row.enabledSelf != enabled)
            {
                row.Row.SetEnabled(enabled);
            }
            if (row.Note.text != (note ?? ""))
            {
                row.Note.text = note ?? "";
            }
            Show(row.Note, note != null);
        }

        /// <summary>The graphics heading's switch: the pull-out this mirrors (npc-0125 step 2).</summary>
        public bool GraphicsPanelOpen { get => PullOutOpen(graphicsPanel); set => ShowListPullOut(graphicsPanel, graphicsToggle, "Graphics", value, RefreshGraphicsPanel); }
        /// <summary>
        /// Passed to ShowListPullOut as the refresh step for the pull-out, and run again by the
        /// property setter.
        /// </summary>
        void RefreshGraphicsPanel()
        {
            foreach (var row in graphicsRows)
            {
                SyncGraphicsRow(row);
            }
            foreach (var time in graphicsTimeRows)
            {
                // The time and weather rows show only outside the touch layout.
                Show(time, !touchActive);
            }
            RefreshWeatherChoices();
            // The field switch shows only while touch is active and SiteMode holds, and its check
            // is resynced from frGraphicsOn without notify.
            Show(graphicsFieldSwitch.parent, touchActive && SiteMode);   // its only place is the touch tool layout
            graphicsFieldSwitch.SetValueWithoutNotify(frGraphicsOn);
            PlacePullOut(graphicsPanel, true);
        }

        // Test seams.
        public VisualElement GraphicsPanelElement => graphicsPanel;
        /// <summary>
        /// Read-only handles onto the built elements, used from tests.
        /// </summary>
        public ScrollView GraphicsPanelScroll => graphicsScroll;
        public Toggle GraphicsPanelSwitchForTest => graphicsFieldSwitch;
        public bool DevToolsAvailableForTest => DevToolsAvailable;
        public Button GraphicsRestoreButton => graphicsRestore;
        public Button GraphicsToggleForTest => graphicsToggle;

        // ───── Test maps (npc-0125 step 3) ─────

        /// <summary>The running host's test-map side; null when it has none.</summary>
        IGraphicsMap GraphicsMapHost => bootstrap as IGraphicsMap;

        /// <summary>Tests only: keeps the map panel's test list hidden.</summary>
        public void HideGraphicsTestListForTest()
        {
            // Also clears the saved state so the next TickGraphicsMap refills the panel with the
            // list hidden.
            graphicsMapListHiddenForTest = true;
            graphicsMapState = default;
        }

        void BuildTestMapsEntry(VisualElement list)
        {
            // Clicking calls OpenTestMaps, which builds its dialog fresh on each open.
            testMapsEntry = Btn(list, "Test maps…", OpenTestMaps, "dev-button", "graphics-test-maps");
            testMapsEntry.name = "dev-test-maps";
            testMapsEntry.tooltip = "Test maps: worlds built for graphics checks";
            // The entry is visible only when bootstrap implements IGraphicsMap.
            Show(testMapsEntry, GraphicsMapHost != null);   // the build that can carry a test map
        }

        /// <summary>The test maps menu: one button per map, each with its own name and tooltip, in a help-style dialog.</summary>
        void OpenTestMaps()
        {
            // A second open while the dialog is up is ignored. OnClose clears testMapsDialog,
            // which allows the next open.
            if (GraphicsMapHost == null || testMapsDialog != null) { return; }
            if (touchActive) { Feedback.Raise(Feedback.Kind.ToolChanged); }
            var box = Box(null, "help-dialog", "glass", "test-maps-dialog");
            // On close the field is cleared and focus goes back to the entry button.
            var dialog = testMapsDialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "dev", OnClose = () => { testMapsDialog = null; ReturnFocus(testMapsEntry); } };
            DialogHeader(box, dialog, null, "Test maps");
            var body = DialogBody(box);
            body.AddToClassList("test-maps-list");
            // Touch: every button at least the touch layout's least button height.
            var least = touchActive ? new StyleLength(Frame5Layout.LeastButton(tabletActive)) : new StyleLength(StyleKeyword.Null);
            foreach (var (label, name, id, tip) in TestMaps)
            {
                var mapName = name;   // the click's own copy, not the loop's
                // The dialog closes before the map is asked to open.
                var button = Btn(body, label, () => { CloseDialog(dialog); OpenGraphicsMap(mapName); }, "dev-button", "test-map-button");
                button.name = id;
                button.tooltip = tip;
                button.style.minHeight = least;
                // Only the first button is assigned because later ones find Focus already set.
                dialog.Focus ??= button;   // the first button takes focus
            }
            // The dialog opens only after all buttons are added, so dialog.Focus already holds the
            // first one.
            OpenDialog(dialog, Here);
        }

        void BuildGraphicsMapPanel()
        {
            // Without a host there is no panel. Every later map-panel method checks
            // graphicsMapPanel for null first.
            if (GraphicsMapHost == null) { return; }
            graphicsMapPanel = Box(overlayLayer, "glass", "graphics-map-panel", "hidden");
            graphicsMapPanel.name = "graphics-map-panel";
            // Position picking lets the panel catch pointer events over its own area.
            graphicsMapPanel.pickingMode = PickingMode.Position;
            var heading = Box(graphicsMapPanel, "graphics-map-heading");
            Text(heading, "Graphics tests", "graphics-map-title", "w7");
            // Flips the list state and clears graphicsMapState so the next tick redraws the fold
            // text and the list.
            graphicsMapFold = Btn(heading, "Tests ▾", () => { graphicsMapListOpen = !graphicsMapListOpen; graphicsMapState = default; }, "dev-button", "graphics-map-fold");
            graphicsMapFold.name = "graphics-map-fold";
            graphicsMapFold.tooltip = "Tests: show or hide the list";
            // One button both leaves and closes. FillGraphicsMapPanel switches its tooltip, and
            // LeaveGraphicsMap decides which action runs.
            graphicsMapLeave = BackDisc("graphics-map-leave", LeaveGraphicsMap, "Leave map: back to the player's own world");
            graphicsMapLeave.AddToClassList("graphics-map-leave");
            heading.Add(graphicsMapLeave);
            graphicsMapStatus = Text(graphicsMapPanel, "", "graphics-map-status");
            graphicsMapCurrent = Text(graphicsMapPanel, "", "graphics-map-current", "w7");
            graphicsMapLook = Text(graphicsMapPanel, "", "graphics-map-look");
            // The list is filled later by FillGraphicsMapPanel and height-capped by
            // FitGraphicsMapList.
            graphicsMapList = new ScrollView(ScrollViewMode.Vertical);
            graphicsMapList.AddToClassList("graphics-map-list");
            graphicsMapPanel.Add(graphicsMapList);
        }

        // The map panel as a standing field-scope overlay surface, wanted while a map is up, coming, or has an undismissed problem.
        void RegisterGraphicsMapSurface()
        {
            // Skipped when BuildGraphicsMapPanel made no panel.
            if (graphicsMapPanel == null) { return; }
            // Wanted stays true while a map is up or busy. A problem alone keeps the panel only
            // until the leave button dismisses it.
            graphicsMapSurface = Surfaces.Register(new Surface
            {
                Id = "graphics-map",
                Kind = SurfaceKind.Panel,
                Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float,
                Layer = SurfaceLayer.Overlay,
                Standing = true,
                Element = graphicsMapPanel,
                Owner = this,
                Wanted = () => GraphicsMapHost is { } host && (host.OnMap || host.Busy || (host.Problem != null && !graphicsMapDismissed)),
                SetShown = shown => Show(graphicsMapPanel, shown),
            });
        }

        /// <summary>Open a test map, or say that one is still on its way.</summary>
        void OpenGraphicsMap(string mapName)
        {
            var map = GraphicsMapHost;
            if (map == null) { return; }
            // A busy host gets a toast instead of a second OpenMap, and its own BusyText is
            // preferred over the generic line.
            if (map.Busy) { Toast.ShowInfo(map.BusyText ?? "The graphics test map is on its way…", 3f); return; }
            // Clearing graphicsMapProblemToasted lets a problem that repeats on this new attempt
            // be toasted again.
            graphicsMapDismissed = false;
            graphicsMapListOpen = true;
            // The arrival flag makes TickGraphicsMap close the other pages once, when OnMap turns
            // true.
            graphicsMapArrivalPending = true;
            graphicsMapProblemToasted = null;
            map.OpenMap(mapName);
            Toast.ShowInfo("Building the graphics test map…", 4f);
            graphicsMapState = default;
        }

        /// <summary>Leave: back to the player's own world; while no map is up or coming, put the message away.</summary>
        void LeaveGraphicsMap()
        {
            var host = GraphicsMapHost;
            if (host == null) { return; }
            // With nothing up or coming, the button only dismisses a lingering problem, which
            // turns Wanted false.
            if (!host.OnMap && !host.Busy)
            {
                graphicsMapDismissed = true;
                graphicsMapState = default;
                return;
            }
            // Cleared first so a later tick does not run the arrival steps for a map already left.
            graphicsMapArrivalPending = false;
            host.Leave();
            RefreshWeatherChoices();
            dirty = true;
            graphicsMapState = default;
        }

        /// <summary>Camera to the picked test, its conditions applied.</summary>
        void PickGraphicsTest(GraphicsTest test)
        {
            var host = GraphicsMapHost;
            // A test can be picked only while a map is up.
            if (host == null || !host.OnMap) { return; }
            if (touchActive) { Feedback.Raise(Feedback.Kind.ToolChanged); }
            host.Show(test, true);
            // On touch the list folds after a pick, leaving only the heading, status and look.
            if (touchActive) { graphicsMapListOpen = false; }   // the minimal corner after the zoom
            RefreshWeatherChoices();
            dirty = true;
            graphicsMapState = default;
        }

        /// <summary>Refresh the panel from the map and report a newly arrived problem once: the Toast carries it (ten seconds),
        /// the panel keeps it for the run.</summary>
        void TickGraphicsMap()
        {
            // Runs each tick. The problem is toasted once per distinct value and stays on the
            // panel through FillGraphicsMapPanel.
            if (graphicsMapPanel == null || GraphicsMapHost is not { } map) { return; }
            var problem = map.Problem;
            if (problem != null && problem != graphicsMapProblemToasted)
            {
                graphicsMapProblemToasted = problem;
                Toast.Show(problem, 10f);
            }
            // Runs once per arrival: touch closes every page, desktop closes an open dev panel,
            // and the graphics pull-out closes in both cases.
            if (map.OnMap && graphicsMapArrivalPending)
            {
                graphicsMapArrivalPending = false;
                if (touchActive)
                {
                    CloseAllPages();
                }
                else if (DevPanelOpen)
                {
                    DismissDevPanel();
                }
                if (GraphicsPanelOpen)
                {
                    GraphicsPanelOpen = false;
                }
            }
            // The last item is a nested tuple holding the layout flags. ValueTuple equality
            // compares every element, so any change here triggers one refill.
            var state = (map.OnMap, map.Busy, map.BusyText, map.Tests.Count, map.Current?.id, problem, graphicsMapListOpen, (touchActive, tabletActive, graphicsMapDismissed));
            // Actions elsewhere assign default to this field so the next comparison is made
            // against a fresh value.
            if (state.Equals(graphicsMapState)) { return; }
            graphicsMapState = state;
            FillGraphicsMapPanel(map);
        }

        /// <summary>The map panel's content on its stable handles (no rebuild): status or problem, the current test and its look,
        /// and one button per test with the current one marked.</summary>
        void FillGraphicsMapPanel(IGraphicsMap map)
        {
            var touch = touchActive;
            var least = touch ? Frame5Layout.LeastButton(tabletActive) : 0f;
            graphicsMapPanel.EnableInClassList("graphics-map-touch", touch);
            // Panel width is 420 on a tablet, 284 on a phone and 340 on desktop.
            graphicsMapPanel.style.width = touch
                ? (tabletActive ? 420f : 284f)
                : 340f;
            var (disc, ink) = CloseXSize(touch, least);
            ResizeBackDisc(graphicsMapLeave, disc, ink);
            graphicsMapLeave.tooltip = map.OnMap || map.Busy ? "Leave map: back to the player's own world" : "Close: put this message away";
            // A problem takes the status line ahead of the busy text and adds the gameplay-problem
            // class.
            var status = map.Problem ?? map.BusyText;
            graphicsMapStatus.text = status ?? "";
            Show(graphicsMapStatus, status != null);
            graphicsMapStatus.EnableInClassList("gameplay-problem", map.Problem != null);
            var current = map.Current;
            // The current test's title is joined to its conditions with a middle dot.
            graphicsMapCurrent.text = current == null ? "" : $"{current.title} · {GraphicsTests.Conditions(current)}";
            Show(graphicsMapCurrent, current != null);
            graphicsMapLook.text = current == null
                ? (map.OnMap ? "Pick a test. The camera flies to it and holds its hour, weather and month." : "")
                : $"Look: {current.look}";
            Show(graphicsMapLook, graphicsMapLook.text.Length > 0);
            // On desktop the list shows whenever a map is up. On touch it also needs the list open
            // or no test picked, so a phone with a test picked and the list folded shows only the
            // fold button.
            var list = map.OnMap && !graphicsMapListHiddenForTest && (!touch || graphicsMapListOpen || current == null);
            Show(graphicsMapFold, touch && map.OnMap && current != null);
            graphicsMapFold.text = graphicsMapListOpen ? "Tests ▾" : "Tests ▸";
            Show(graphicsMapList, list);
            // The row cap applies only on a phone. If LeastButton gave 40, the cap would be
            // 40×3+12 = 132; elsewhere it is infinite.
            graphicsMapRowsCap = touch && !tabletActive ? (least * 3f) + 12f : float.PositiveInfinity;
            // The list's floor is two touch rows plus 12 on touch, or GraphicsMapListLeastDesktop
            // on desktop.
            graphicsMapListLeast = touch ? (least * 2f) + 12f : GraphicsMapListLeastDesktop;
            // Rows are rebuilt only when the count changes or the first test differs; otherwise
            // the existing buttons are kept.
            if (graphicsTestButtons.Count != map.Tests.Count || (graphicsTestButtons.Count > 0 && graphicsTestButtons[0].test != map.Tests[0]))
            {
                graphicsMapList.Clear();   // a new round rebuilds the rows
                graphicsTestButtons.Clear();
                foreach (var test in map.Tests)
                {
                    var chosen = test;
                    var button = Btn(graphicsMapList, test.title, () => PickGraphicsTest(chosen), "dev-button", "graphics-test-button");
                    button.name = "graphics-test-" + test.id;   // a script hook and a test node
                    button.tooltip = "Camera to this test, with its hour, weather and month";
                    graphicsTestButtons.Add((button, test));
                }
            }
            // Marks only the button whose test is the current one.
            foreach (var (button, test) in graphicsTestButtons)
            {
                button.EnableInClassList("selected", test == current);
            }
            // Every button except the leave disc gets the touch minimum height. The disc is sized
            // through ResizeBackDisc above.
            foreach (var button in graphicsMapPanel.Query<Button>().Build())
            {
                if (button != graphicsMapLeave)
                {
                    button.style.minHeight = touch ? new StyleLength(least) : new StyleLength(StyleKeyword.Null);
                }
            }
        }

        /// <summary>
        /// The space from the panel's top down to the area's foot less 60, never below zero: yMax
        /// 800 and top 100 give 640.
        /// </summary>
        float GraphicsMapTallest(OverlayStack stack, float top) => Mathf.Max(0f, stack.Area.yMax - top - 60f); // the wiring's viewport bottom margin

        /// <summary>The tests list's height cap: the panel's foot stays inside the overlay area, the list never below
        /// <c>graphicsMapListLeast</c>; on a phone the rows cap holds as well.</summary>
        void FitGraphicsMapList()
        {
            if (graphicsMapPanel == null || graphicsMapList == null) { return; }
            // Uses the stack and placed entry of whichever layout is active.
            var stack = touchActive ? touchStack : desktopStack;
            var entry = touchActive ? graphicsMapTouchEntry : graphicsMapDesktopEntry;
            float cap = graphicsMapRowsCap;
            // The cap is refined only once the entry has been placed with a positive height.
            if (stack != null && entry is { Placed: { height: > 0f, yMin: var top } })
            {
                if (!graphicsMapList.ClassListContains("hidden"))
                {
                    // Chrome is the panel's height outside the list, meaning the heading, status
                    // and look lines. It is NaN until layout has run, and then the cap is left
                    // alone.
                    float chrome = graphicsMapPanel.layout.height - graphicsMapList.layout.height;
                    if (!float.IsNaN(chrome) && chrome >= 0f)
                    {
                        // For example, an infinite desktop cap, tallest 640 and chrome 120 give
                        // min(∞, max(floor, 520)), which is 520 when the floor is smaller.
                        cap = Mathf.Min(cap, Mathf.Max(graphicsMapListLeast, GraphicsMapTallest(stack, top) - chrome));
                    }
                }
            }
            // The style is written only when it changes, so steady ticks leave the list's
            // maxHeight untouched.
            var applied = graphicsMapList.style.maxHeight;
            if (float.IsPositiveInfinity(cap))
            {
                // An infinite cap clears any maxHeight back to the stylesheet.
                if (applied.keyword != StyleKeyword.Null) { graphicsMapList.style.maxHeight = StyleKeyword.Null; }
            }
            else if (applied.keyword != StyleKeyword.Undefined || Mathf.Abs(applied.value.value - cap) > 0.5f)
            {
                // A finite cap is written when no plain length is set yet or when it moves by more
                // than half a point.
                graphicsMapList.style.maxHeight = cap;
            }
        }

        // Test reads.
        public Button TestMapsEntryForTest => testMapsEntry;
        public VisualElement TestMapsWindowForTest => testMapsDialog?.Box;
        /// <summary>
        /// Item3 of the first TestMaps entry is the element name its dialog button was given.
        /// </summary>
        public Button GraphicsMapEntryForTest => testMapsDialog?.Box.Q<Button>(TestMaps[0].Item3);
        public void OpenTestMapsForTest() => OpenTestMaps();
        public VisualElement GraphicsMapPanelForTest => graphicsMapPanel;
        /// <summary>
        /// Returns null when no row has that test id.
        /// </summary>
        public Button GraphicsTestButtonForTest(string id) => graphicsTestButtons.Find(entry => entry.test.id == id).button;
        public Button GraphicsMapLeaveForTest => graphicsMapLeave;
        public Button GraphicsMapFoldForTest => graphicsMapFold;
        public string GraphicsMapLookForTest => graphicsMapLook?.text;
        /// <summary>
        /// Shown means the hidden class is absent and the resolved visibility is Visible.
        /// </summary>
        public bool GraphicsMapPanelShown => graphicsMapPanel != null && !graphicsMapPanel.ClassListContains("hidden")
                                          && graphicsMapPanel.resolvedStyle.visibility == Visibility.Visible;
        /// <summary>
        /// Fits when the panel has a height and its foot lies within the active stack's area, with
        /// half a point of tolerance. The detail string reports both heights.
        /// </summary>
        public bool GraphicsMapFitsForTest(out string detail)
        {
            var stack = touchActive ? touchStack : desktopStack;
            var panel = graphicsMapPanel?.worldBound ?? Rect.zero;
            float area = stack != null ? stack.Area.yMax : float.NaN;
            float listContent = (graphicsMapList as ScrollView)?.contentContainer.layout.height ?? float.NaN;
            detail = $"its foot at {panel.yMax:0} of {area:0} pt; the list shows {graphicsMapList?.layout.height:0} of {listContent:0} pt";
            return stack != null && panel.height > 0f && panel.yMax <= area + 0.5f;
        }

        /// <summary>The history cache this HUD holds.</summary>
        public HistoryCache History => history;
    }
}
