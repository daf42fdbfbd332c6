/*
 * Builds and drives the touch layout's menu pages and floating panels for the site view. Each page
 * opener creates a TouchPage, fills its column with switch and row entries, and passes it to
 * OpenPage. The Credits and Dev pages also attach Closed callbacks that undo the state they set
 * up. BuildTouchPanels creates the mission chip, the new-mission popup, the graphics panel and the
 * capture panel once, all hidden. RefreshTouchPanels then runs on each view refresh: it decides
 * visibility from SiteMode, the fr…On flags and the mission step, and writes the live texts.
 * Setters such as SetGraphicsPanel and SetCapturePanel only change flags and set dirty, so nothing
 * appears or hides until the next refresh.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        private void OpenSettingsPage()
        {
            // The back label reads "Menu" when another page is already open underneath, and "Back
            // to the field" when this is the first page.
            TouchPage page = NewPage("settings", "Settings", pages.Count > 0 ? "Menu" : "Back to the field", null);
            VisualElement children = page.Column;
            AddNameSetting(children, page: true);
            // Field switches are added only in site mode on Frame5.
            if (Frame5 && SiteMode) AddFieldSwitches(children);
            // The speaker icon reads controller.SoundOn through a callback so its glyph follows
            // the current state; the switch ignores the value it is handed and simply flips
            // through ToggleSound.
            PageSwitch(children, "settings-sound", VectorIcon.Speaker(22, () => controller.SoundOn), "Sound", null, () => controller.SoundOn, _ => ToggleSound()).AddToClassList("fr-page-sound");
            // The music row appears only when a player is available, and it reads and writes
            // MusicPlayer.Current.On directly.
            if (MusicPlayer.Available)
                PageSwitch(children, "settings-music", VectorIcon.Note(22), "Music", null, () => MusicPlayer.Current.On, on => MusicPlayer.Current.On = on);
            var wind = FieldHooks.GetPlantWind;
            // The plant wind switch needs both the getter and the setter hook; if either is null,
            // the row is left out.
            if (wind != null && FieldHooks.SetPlantWind != null)
                PageSwitch(children, "settings-plant-wind", VectorIcon.Seed(22), "Plants in the wind", "Off saves battery.", wind, FieldHooks.SetPlantWind);
            AddPaletteSetting(children, page: true);
            // Tapping closes every page before the server picker opens, so the picker is not
            // covered by the page stack.
            PageRow(children, "settings-server", VectorIcon.Globe(22), "World server",
                ServerPicker.Describe(bootstrap.Server), () => { CloseAllPages(); bootstrap.OpenServerPicker(null); });
            OpenPage(page);
        }

        private void OpenHelpPage()
        {
            TouchPage page = NewPage("help", "Help", pages.Count > 0 ? "Menu" : "Back to the field", null);
            // The gesture replay row is offered only in site mode when the map is not flat; it
            // closes the pages before restarting the intro in replay form.
            if (SiteMode && !FieldHooks.FlatMap())
                PageRow(page.Column, "help-replay-gestures", GestureReplayIcon(22), "Replay view gestures", null,
                    () => { CloseAllPages(); StartGestureIntro(replay: true); });
            PhoneHelp(page.Column);
            OpenPage(page);
        }

        private void OpenCreditsPage()
        {
            TouchPage page = NewPage("credits", "Credits and thanks", pages.Count > 0 ? "Menu" : "Back to the field", null);
            FillCredits(page.Column);
            // CreditsList points at the page body only while the page is open; the Closed callback
            // clears it again.
            page.Closed = () => CreditsList = null;
            CreditsList = page.Body;
            OpenPage(page);
        }

        private void OpenDevPage()
        {
            // The Dev page always labels its back button "Menu", and it passes BuildInfo.Id as the
            // fourth argument where the other pages pass null.
            TouchPage page = NewPage("dev", "Dev", "Menu", BuildInfo.Id);
            page.Root.AddToClassList("fr-page-dev");
            VisualElement items = page.Column;
            PageSection(items, "On the field");
            if (SiteMode)
            {
                // These two switches exist only in site mode; the frame-rate switch just sets the
                // flag and dirty, and the next refresh shows or hides frFps.
                PageSwitch(items, "dev-capture-panel", null, "Screenshot and recording panel", "Screenshot, Record and Hide UI on the field", () => frCaptureOn, SetCapturePanel);
                PageSwitch(items, "dev-frame-rate", null, "Frame rate on the field", "Small text over the field", () => frFpsOn, on => { frFpsOn = on; dirty = true; });
            }
            // This label starts empty; page.Refresh fills it with the build, FPS, sync, power and
            // feature lines.
            Label line = Text(items, "", "fr-page-note", "mono");
            PageSection(items, "Messages");
            Button messages = PageRow(items, "dev-debug-messages", null, "Debug messages", null, () =>
            {
                // The row toggles the panel: open is true when the panel is currently hidden.
                bool open = debugMessagesPanel.ClassListContains("hidden");
                ShowDebugMessages(open);
                // Only when opening is the panel raised, re-rendered with force and marked as
                // read.
                if (open) { debugMessagesPanel.BringToFront(); debugMessages.RenderedEnd = -1; RenderMessages(debugMessages); MessagesOpened(debugMessages); }
            });
            // The row stays visible but is disabled when developer tools are off.
            if (!controller.DeveloperToolsEnabled) messages.SetEnabled(false);
            PageSection(items, "This device");
            // reset is declared before it is assigned so the callback can capture it and write the
            // result text into the row's own detail label.
            Button reset = null;
            reset = PageRow(items, "dev-reset-new-player", null, "Reset new-player state…", "First-time card, hints, intros; the tutorials start over",
                () => AskNewPlayerReset(null, text => { Label detail = reset.Q<Label>(className: "fr-page-detail"); if (detail != null) detail.text = text; }));
            PageSection(items, "World");
            // The home parent is recorded only the first time, while the index is taken on every
            // open. Both must be read before items.Add moves the panels, so that
            // RestoreDeveloperPanels can put them back where they were.
            if (devPanelHome == null) devPanelHome = devPanel.parent;
            devPanelHomeIndex = devPanelHome.IndexOf(devPanel);
            if (diagnosticsHome == null) diagnosticsHome = diagnostics.parent;
            diagnosticsHomeIndex = diagnosticsHome.IndexOf(diagnostics);
            items.Add(devPanel);
            items.Add(diagnostics);
            // ToggleDevPanel is called with true right after the move into the page.
            ToggleDevPanel(true);
            page.Refresh = () => line.text = BuildInfo.Identity + "\n" +
                fpsValue.text + " FPS · " + syncStatus.text + "\n" + FieldHooks.PowerStatus() + "\n" + DevFeaturesLine;
            // Closing the page hands devPanel and diagnostics back to their recorded homes.
            page.Closed = RestoreDeveloperPanels;
            OpenPage(page);
        }

        // ---- Icon paths -------------------------------------------------------

        private static VectorIcon BackArrow(float size) => new VectorIcon(size, (p, s) =>
        {
            p.lineWidth = 2f * s;
            // The first stroke is the horizontal shaft and the second is the arrowhead.
            p.BeginPath(); p.MoveTo(new Vector2(19f * s, 12f * s)); p.LineTo(new Vector2(5f * s, 12f * s)); p.Stroke();
            p.BeginPath(); p.MoveTo(new Vector2(11f * s, 6f * s)); p.LineTo(new Vector2(5f * s, 12f * s)); p.LineTo(new Vector2(11f * s, SolderaApproachMeters * s)); p.Stroke();
        });

        private static VectorIcon Question(float size) => new VectorIcon("question", size, (p, s) =>
        {
            p.lineWidth = 2f * s;
            // The outer circle comes first; the two Bezier curves then draw the hook, and a tiny
            // circle makes the dot.
            Circle(p, new Vector2(12f * s, 12f * s), 9f * s); p.Stroke();
            p.BeginPath();
            p.MoveTo(new Vector2(9.5f * s, 9.5f * s)); p.BezierCurveTo(new Vector2(9.5f * s, 6.5f * s), new Vector2(14.5f * s, 6.5f * s), new Vector2(14.5f * s, 9.5f * s));
            p.BezierCurveTo(new Vector2(14.5f * s, 11.5f * s), new Vector2(12f * s, 11.5f * s), new Vector2(12f * s, 13.5f * s)); p.Stroke();
            Circle(p, new Vector2(12f * s, 16.8f * s), 0.6f * s); p.Stroke();
        });

        // One stroked segment, and one stroked polyline through x, y pairs, in drawing units
        // scaled by s.
        private static void Line(Painter2D p, float x1, float y1, float x2, float y2, float s)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x1 * s, y1 * s));
            p.LineTo(new Vector2(x2 * s, y2 * s));
            p.Stroke();
        }

        private static void Poly(Painter2D p, float[] xy, float s)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(xy[0] * s, xy[1] * s));
            for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(new Vector2(xy[i] * s, xy[i + 1] * s));
            p.Stroke();
        }

        private static VectorIcon Lines(float size) => new VectorIcon("book", size, (p, s) =>
        {
            p.lineWidth = 2f * s;
            // Four segments draw the square outline, then three text lines follow, the last of
            // them shorter.
            Line(p, 4f, 4f, 20f, 4f, s); Line(p, 20f, 4f, 20f, 20f, s);
            Line(p, 20f, 20f, 4f, 20f, s); Line(p, 4f, 20f, 4f, 4f, s);
            Line(p, 8f, 9f, 16f, 9f, s); Line(p, 8f, 13f, 16f, 13f, s); Line(p, 8f, 17f, 13f, 17f, s);
        });

        private static VectorIcon Code(float size) => new VectorIcon("code", size, (p, s) =>
        {
            p.lineWidth = 2f * s;
            // Two chevrons, one opening each way, and a slanted stroke between them.
            Poly(p, new[] { 8f, 7f, 3f, 12f, 8f, 17f }, s); Poly(p, new[] { 16f, 7f, 21f, 12f, 16f, 17f }, s);
            Poly(p, new[] { 14f, 4f, 10f, 20f }, s);
        });

        private static VectorIcon Sparkle(float size) => new VectorIcon("frame", size, (p, s) =>
        {
            p.lineWidth = 2f * s;
            // The frame repeats its first point at the end to close the rectangle; the second
            // polyline is the ridge drawn inside it.
            Poly(p, new[] { 3f, 5f, 21f, 5f, 21f, 19f, 3f, 19f, 3f, 5f }, s);
            Poly(p, new[] { 3f, 17f, 8f, 11f, 12f, 15f, 15f, 12f, 21f, 17f }, s);
            Circle(p, new Vector2(16f * s, FrameRadius * s), ThenNowSweepSeconds * s); p.Stroke();
        });

        // ---- The touch interface’s own panels --------------------------------

        // What the touch layout shows, for tests.
        public bool MissionChipShown => touchActive && frMission != null && !frMission.ClassListContains("hidden");
        /// <summary>
        /// Like the other Shown properties, this is false whenever the touch layout is inactive,
        /// whatever the element's class says.
        /// </summary>
        public bool NewMissionShown => touchActive && frMissionNew != null && !frMissionNew.ClassListContains("hidden");
        /// <summary>
        /// Hiding the popup and setting dirty leaves frMissionSeen alone, so the same step does not
        /// announce itself again.
        /// </summary>
        private void CloseNewMission() { Show(frMissionNew, false); dirty = true; }
        /// <summary>
        /// Lowering frMissionSeen makes the next refresh see mission.Step greater than the seen
        /// step and raise the popup. This happens only once the step is known; otherwise the
        /// refresh would just record the step silently.
        /// </summary>
        public void ShowNewMissionForTest() { if (frMissionKnown) frMissionSeen--; dirty = true; }
        public void CloseNewMissionForTest() { Show(frMissionNew, false); dirty = true; }
        public bool GraphicsPanelShown => touchActive && frGraphics != null && !frGraphics.ClassListContains("hidden");
        public bool CapturePanelShown => touchActive && frCapture != null && !frCapture.ClassListContains("hidden");
        /// <summary>
        /// Gives the progress line's share of the chip width, for example 90 px in a 300 px chip
        /// gives 0.3; before layout, when the chip width is 0, it returns 0.
        /// </summary>
        public float MissionLineFraction => frMissionLine != null && !(frMission.layout.width <= 0f)
            ? frMissionLine.layout.width / frMission.layout.width : 0f;

        public string TimeOfDayText => frTimeValue?.text;
        public string WindText => frWindValue?.text;
        public Slider TimeOfDaySlider => frTimeSlider;
        public Slider WindSlider => frWindSlider;

        public bool MissionChipOn
        {
            get
            {
                // The nullable field caches the preference, so DevicePrefs is read only once. A
                // read that throws counts as off.
                if (missionChipOn.HasValue) return missionChipOn.Value;
                try { missionChipOn = DevicePrefs.GetInt(MissionChipKey, 0) != 0; }
                catch (Exception) { missionChipOn = false; }
                return missionChipOn.Value;
            }
        }
        /// <summary>
        /// With save false, only the in-memory value changes. A failed save is logged, and the new
        /// value still applies for this session.
        /// </summary>
        private void SetMissionChip(bool on, bool save = true)
        {
            missionChipOn = on;
            if (save)
                try { DevicePrefs.SetInt(MissionChipKey, on ? 1 : 0); DevicePrefs.Save(); }
                catch (Exception e) { Debug.LogWarning("Touch: the mission chip setting was not saved (" + e.Message + ")."); }
            dirty = true;
        }

        public void SetGraphicsPanel(bool on)
        {
            frGraphicsOn = on;
            // Opening the graphics panel closes the pouch list. Every call also clears
            // frArrangement and sets dirty.
            if (on) ClosePouchList(retainClose: true);
            frArrangement = null;
            dirty = true;
        }
        // The recording stops when the panel closes.
        public void SetCapturePanel(bool on)
        {
            // Turning the panel off stops a recording that is running or finishing.
            if (!on && (Captures.Recording || Captures.Finishing)) Captures.StopRecording();
            frCaptureOn = on;
            frArrangement = null;
            dirty = true;
        }

        private void BuildTouchPanels()
        {
            // The chip starts hidden; a tap raises feedback and opens the missions view.
            frMission = Btn(phoneRoot, "", () => { Feedback.Raise(Feedback.Kind.ToolChanged); OpenMissions(); }, "fr-popup", "fr-mission", "hidden");
            frMission.name = "frame-mission";
            VisualElement words = Box(frMission, "fr-mission-words");
            Text(words, "MISSION", "fr-eyebrow", "w6");
            frMissionTitle = Text(words, "", "fr-mission-title", "w6");
            VectorIcon chevron = FrameIcon(VectorIcon.Chevron());
            // The chevron is turned by -90 degrees.
            chevron.style.rotate = new Rotate(-90);
            Box(frMission, "fr-mission-chevron").Add(chevron);
            frMissionLine = Box(frMission, "fr-mission-line");

            frMissionNew = Box(phoneRoot, "fr-popup", "fr-mission-new", "hidden");
            frMissionNew.name = "frame-mission-new";
            // While the popup is shown on Frame5 and its pile is not yet decided, every geometry
            // change sets dirty again. This lets the refresh rerun once the popup's real size is
            // known.
            frMissionNew.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (Frame5 && NewMissionShown && !fr5NewMissionPileDecided) dirty = true;
            });
            VisualElement newHead = Box(frMissionNew, "fr-mission-new-head");
            VisualElement newWords = Box(newHead, "fr-mission-new-lines");
            Text(newWords, "NEW MISSION", "fr-eyebrow", "w6");
            frMissionNewTitle = Text(newWords, "", "fr-mission-new-title", "w6");
            frMissionNewSite = Text(newWords, "", "fr-mission-new-site", "w5");
            CloseX(newHead, "frame-mission-close", CloseNewMission, "fr-popup-close");
            // The Missions button closes the popup before opening the missions view.
            Btn(Box(frMissionNew, "fr-popup-choices"), "Missions",
                () => { Feedback.Raise(Feedback.Kind.ToolChanged); CloseNewMission(); OpenMissions(); },
                "fr-popup-choice", "fr-popup-grow", "w6").name = "frame-mission-open";

            BuildGraphicsPanelTouch();
            BuildCapturePanel();
        }

        private void BuildGraphicsPanelTouch()
        {
            frGraphics = Box(phoneRoot, "fr-popup", "fr-graphics", "hidden");
            frGraphics.name = "frame-graphics";
            frGraphicsHead = Box(frGraphics, "fr-graphics-row", "fr-graphics-head");
            Text(frGraphicsHead, "Graphics", "fr-graphics-title", "w6");
            Box(frGraphicsHead, "fr-popup-grow");
            frGraphicsClose = CloseX(frGraphicsHead, "frame-graphics-close", () => SetGraphicsPanel(false), "fr-popup-close");
            // On Frame5 the rows go into a scroll view; otherwise they are added straight into the
            // panel.
            frGraphicsBody = Frame5 ? Scroll(frGraphics, "fr5-scroll-body") : frGraphics;
            frGraphicsSliders = Box(frGraphicsBody, "fr-graphics-sliders");

            // A slider takes continuous values: the day at five minutes, the wind at the menu's
            // own step, and the value written the way a tap of the chip would write it.
            frTimeSlider = GraphicsSlider("Time of day", 0f, 24f, out frTimeValue, "frame-time-of-day");
            frTimeSlider.RegisterValueChangedCallback(change =>
            {
                // The value is snapped to 1/12 hour, which is five minutes. For example, 13.37 ×
                // 12 = 160.44 rounds to 160, giving 13.333 hours.
                float hour = Mathf.Round(change.newValue * 12f) / 12f;
                // The label updates even when there is no lighting. The hour sent to the lighting
                // is capped at 23.99, so the slider's top value of 24 is never passed on.
                frTimeValue.text = ClockText(hour);
                if (bootstrap.Lighting == null) return;
                bootstrap.Lighting.SetHour(Mathf.Min(hour, 23.99f));
            });
            GraphicsOption level = GraphicsMenu.Find("wind-level");
            // The range comes from the wind-level option; when that option is missing, the range
            // falls back to 0–2.5 and the row is hidden below.
            frWindSlider = GraphicsSlider("Wind", level?.Min ?? 0f, level?.Max ?? 2.5f, out frWindValue, "frame-wind");
            frWindSlider.parent.AddToClassList("fr-slider-second");
            frWindSlider.RegisterValueChangedCallback(change =>
            {
                if (level == null) return;
                // The value is snapped to the option's step; with a step of 0.25, 1.13 / 0.25 =
                // 4.52 rounds to 5, giving 1.25. A step of zero keeps the raw value.
                float value = level.Step > 0f ? Mathf.Round(change.newValue / level.Step) * level.Step : change.newValue;
                ChangeGraphics(level, value);
                frWindValue.text = WindWord(value);
            });
            GraphicsOption follows = GraphicsMenu.Find("wind-follows");
            frWindFollows = Btn(frGraphicsBody, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                // The option flips between 0 and 1, reading anything above 0.5 as on.
                if (follows != null) ChangeGraphics(follows, follows.Get() > 0.5f ? 0f : 1f);
                RefreshGraphicsTouch();
            }, "fr-graphics-row", "fr-switch-row");
            frWindFollows.name = "frame-wind-follows";
            Text(frWindFollows, "Wind follows the weather", "fr-graphics-label", "fr-switch-label", "w6");
            Box(Box(frWindFollows, "fr-switch"), "fr-switch-knob");
            if (level == null)
                frWindSlider.parent.style.display = DisplayStyle.None;
            if (follows == null) frWindFollows.style.display = DisplayStyle.None;

            frFreezeCycle = Btn(frGraphicsBody, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                Torlavex.Play.ISiteLighting lighting = bootstrap.Lighting;
                // Passing the current advanceTime freezes a running cycle and unfreezes a frozen
                // one. The freezeCycle control is updated without notify, so its own callback does
                // not run again.
                if (lighting != null) { SetCycleFrozen(lighting.advanceTime); freezeCycle?.SetValueWithoutNotify(!lighting.advanceTime); }
                RefreshGraphicsTouch();
            }, "fr-graphics-row", "fr-switch-row");
            frFreezeCycle.name = "frame-freeze-cycle";
            Text(frFreezeCycle, "Freeze day/night cycle", "fr-graphics-label", "fr-switch-label", "w6");
            Box(Box(frFreezeCycle, "fr-switch"), "fr-switch-knob");

            // Weather rows are built last, below the switches.
            frWeatherRows = BuildWeatherRows(frGraphicsBody, "frame", "fr-weather-row", "fr-style-choice", "w6");
        }

        private Slider GraphicsSlider(string label, float min, float max, out Label value, string name)
        {
            // Rows are added to frGraphicsSliders, so this must run only after that box exists.
            VisualElement row = Box(frGraphicsSliders, "fr-graphics-row", "fr-slider-row");
            Text(row, label, "fr-graphics-label", "w6");
            var slider = new Slider(min, max) { name = name };
            slider.AddToClassList("fr-slider");
            row.Add(slider);
            // The value label sits after the slider in the same row and is handed back through
            // value.
            value = Text(row, "", "fr-graphics-value", "w6");
            return slider;
        }

        private void BuildCapturePanel()
        {
            frCapture = Box(phoneRoot, "fr-capture", "hidden");
            frCapture.name = "frame-capture";
            // The screenshot and hide cells discard their labels; only the record label changes
            // later.
            frShot = CaptureCell("Screenshot", CameraIcon(20f), TouchScreenshot, "frame-screenshot", out _);
            frShot.AddToClassList("fr-capture-shot");
            // The icon reads ClipRecorder.Recording through a callback. The refresh repaints it
            // whenever that state flips.
            frRecordIcon = RecordIcon(20f, () => ClipRecorder.Recording);
            frRecord = CaptureCell("Record", frRecordIcon, TouchRecord, "frame-record", out frRecordLabel);
            frRecord.AddToClassList("fr-capture-rec");
            frHideUi = CaptureCell("Hide UI", EyeIcon(20f), () => { Feedback.Raise(Feedback.Kind.ToolChanged); SetInterfaceHidden(true); }, "frame-hide-ui", out _);
            frHideUi.AddToClassList("fr-capture-hide");
            frCaptureClose = CloseX(frCapture, "frame-capture-close", () => SetCapturePanel(false), "fr-capture-close");
            // On Frame5 the cells are refitted each time the panel's geometry changes.
            frCapture.RegisterCallback<GeometryChangedEvent>(_ => { if (Frame5) FitCaptureCells(); });

            frFps = Text(phoneRoot, "", "fr-fps", "mono", "hidden");
            frFps.name = "frame-fps";

            // The way back while nothing else belongs to the field.
            frShowUi = Btn(null, "", () => { Feedback.Raise(Feedback.Kind.ToolChanged); SetInterfaceHidden(false); }, "fr-cell", "fr-show-ui", "hidden");
            frShowUi.name = "frame-show-ui";
            // The eye icon's stroke is set to the text token.
            VectorIcon eyeIcon = EyeIcon(SolderaApproachMeters); eyeIcon.StrokeToken = "text";
            frShowUi.Add(eyeIcon);
            Text(frShowUi, "Show UI", "fr-label", "w6");
            // frShowUi is created without a parent and placed on topLayer, outside frCapture.
            topLayer.Add(frShowUi);
            SetPicking(frShowUi);
            UiFonts.Apply(frShowUi);
        }

        private Button CaptureCell(string label, VectorIcon icon, Action run, string name, out Label text)
        {
            Button cell = Btn(frCapture, "", run, "fr-cell", "fr-capture-cell");
            cell.name = name;
            cell.Add(icon);
            text = Text(cell, label, "fr-label", "fr-capture-label", "w6");
            return cell;
        }

        private void TouchScreenshot() { Feedback.Raise(Feedback.Kind.ActionSent); SendScreenshot(); }
        private void TouchRecord()
        {
            // A new recording cannot start while the last clip is finishing, a report dialog is
            // open or a report grab is running. Stopping is always allowed.
            if (!ClipRecorder.Recording && (ClipRecorder.Finishing || ReportDialogOpen || reportGrabbing)) return;
            // The feedback kind is picked before ToggleClip, so it matches the action being taken.
            Feedback.Raise(ClipRecorder.Recording ? Feedback.Kind.ClipStopped : Feedback.Kind.ClipStarted);
            ToggleClip();
            dirty = true;
        }

        private void SetTouchCaptureVisible(bool visible)
        {
            // Changing visibility rather than display keeps the elements' layout space. The null
            // keyword hands visibility back to the stylesheet.
            foreach (VisualElement shown in new[] { frCapture, frCaptureClose, frFps })
                if (shown != null) shown.style.visibility = visible ? (StyleEnum<Visibility>)StyleKeyword.Null : Visibility.Hidden;
        }

        private void TickTouchState()
        {
            // A pending state waits until touch is active, the site view is up and a world is
            // loaded.
            if (pendingTouchState == null || !touchActive || !SiteMode || controller.World == null) return;
            // The first eligible tick only arms a 3-second delay on unscaled time. For example,
            // armed at 10 s, the state runs on the first tick at or after 13 s.
            if (touchStateAt <= 0f) { touchStateAt = Time.unscaledTime + 3f; return; }
            if (Time.unscaledTime < touchStateAt) return;
            string wanted = pendingTouchState;
            // The request is cleared before the lookup, so an unknown name is warned about once
            // and not retried.
            pendingTouchState = null;
            (_, Action state) = PhoneCaptureStates().FirstOrDefault(s => s.name == wanted);
            if (state == null)
            {
                Debug.LogWarning("Touch: -touchState " + wanted + " is not a capture state.");
                return;
            }
            Debug.Log("Touch: entering the capture state " + wanted + " (-touchState).");
            state();
            dirty = true;
        }

        private void RefreshTouchPanels(SiteViewModel view)
        {
            TickTouchState();
            bool site = SiteMode;
            MissionView mission = view.Mission;
            // The first mission to show on a site is what it already is; only a later move announces itself.
            string siteNow = controller.Site?.siteId;
            // Leaving the site view, losing the mission or world, or a change of site id forgets
            // the known step.
            if (!site || mission == null || controller.World == null || siteNow != frMissionSite)
            {
                frMissionKnown = false;
                frMissionSite = siteNow;
            }
            if (site && mission != null && controller.World != null)
            {
                // The first mission seen on a site only records its step, so no popup appears.
                if (!frMissionKnown)
                {
                    frMissionKnown = true;
                    frMissionSeen = mission.Step;
                }
                else if (mission.Step > frMissionSeen)
                {
                    frMissionSeen = mission.Step;
                    frMissionNewTitle.text = mission.Title ?? "";
                    frMissionNewSite.text = locationName.text;
                    Show(frMissionNew, true);
                    // Missions and Help opening after it stay on top of it.
                    frMissionNew.PlaceBehind(frPageLayer);
                    Feedback.Raise(Feedback.Kind.ActionSent);
                }
                else frMissionSeen = Mathf.Min(frMissionSeen, mission.Step);
            }
            // The popup is forced hidden whenever the site view is not shown.
            if (!site) Show(frMissionNew, false);
            // Frame 5 keeps the tracker up with its own rendering.
            Show(frMission, site && MissionChipOn && mission != null && !NewMissionShown && !Frame5Tracks);
            if (Frame5) RefreshFrame5Tracker(mission);
            if (MissionChipShown)
            {
                if (frMissionTitle.text != mission.Title) frMissionTitle.text = mission.Title ?? "";
                // The line's width is step / count as a percent; step 3 of 4 gives 75%. The clamp
                // keeps it within 0–100%, and a count of 0 gives 0%.
                frMissionLine.style.width = Length.Percent(mission.Count > 0 ? 100f * Mathf.Clamp(mission.Step, 0, mission.Count) / mission.Count : 0f);
            }
            Show(frGraphics, site && frGraphicsOn);
            // Graphics values are refreshed only while the panel is visible.
            if (GraphicsPanelShown) RefreshGraphicsTouch();
            Show(frCapture, site && frCaptureOn);
            // A close X that is no longer on the panel shows on its own.
            if (frCaptureClose != null && frCaptureClose.parent != frCapture) Show(frCaptureClose, site && frCaptureOn);
            // The frame-rate text shows with the capture panel or with the frame-rate switch.
            Show(frFps, site && (frCaptureOn || frFpsOn));
            Show(frShowUi, touchActive && uiHidden);
            if (CapturePanelShown)
            {
                bool recording = ClipRecorder.Recording;
                int seconds = Mathf.FloorToInt(ClipRecorder.Seconds);
                // While recording, the label shows minutes and seconds, with 75 s shown as "1:15".
                // While finishing it shows an ellipsis, otherwise "Record".
                string want = recording ? $"{seconds / 60}:{seconds % 60:00}" : ClipRecorder.Finishing ? "…" : "Record";
                if (frRecordLabel.text != want) frRecordLabel.text = want;
                frRecord.EnableInClassList("fr-capture-on", recording || ClipRecorder.Finishing);
                // The icon is repainted only when recording changes, not on every refresh.
                if (recording != frRecordIconStop) { frRecordIconStop = recording; frRecordIcon.MarkDirtyRepaint(); }
            }
            if (!frFps.ClassListContains("hidden"))
            {
                // Texts are written only when they differ, which avoids needless relayout each
                // refresh.
                string fps = fpsValue.text + " fps" + FieldHooks.PowerFieldNote();
                if (frFps.text != fps) frFps.text = fps;
            }
        }
    }
}
