/*
 * Lays out the captured report picture on the phone report stage, fitting it to the free space at
 * the current zoom and pan, and keeps the zoom buttons in step. It also frees capture textures,
 * reports capture failures both as a toast and as a player-affecting failure notice, and deletes
 * leftover capture files. The settings dialog is built from section headers, rows, link rows and
 * segmented choice buttons. Each choice group has a refresh action that runs once at build time
 * and again on the matching change event, so the highlight follows changes made elsewhere. Those
 * actions are handed to CloseSettings when the dialog closes. The name and palette builders draw
 * either a dialog row or a page row, depending on the page flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Torlavex.Play;
using Torlavex.Live;
using Torlavex.Net;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Fits the picture to the stage by aspect, scales it by zoom, then clamps pan so the
        /// picture cannot slide past its own overflow. Example: a 400×800 stage with PadL+PadR of
        /// 16 on a phone gives a room of 384×784. A 1.5 aspect picture is width-limited, so it is
        /// 384×256; at 2× zoom it becomes 768×512, and pan x may range over ±184 while pan y stays
        /// 0.
        /// </summary>
        void PlaceMobileReportPicture()
        {
            MobileReportView view = mobileReport;
            if (view == null || reportPicture == null)
            {
                return;
            }
            float width = view.Stage.contentRect.width;
            float height = view.Stage.contentRect.height;
            // A stage of a pixel or less has not been laid out yet, so the picture's style is left
            // as it was until a later call.
            if (width <= 1f || height <= 1f)
            {
                return;
            }
            view.StageWidth = width;
            view.StageHeight = height;
            // Clip captures and captures taken with the interface show the picture with interface;
            // others show the one without. With no capture the image is null.
            Texture2D image = reportCapture != null ? (reportCapture.Kind == "clip" || reportCapture.Interface ? reportCapture.PictureWith : reportCapture.PictureWithout) : null;
            // Without an image, or when its height is zero, the stage's own aspect is used, which
            // keeps the division away from zero.
            float aspect = image != null && image.height > 0 ? (float)image.width / image.height : width / height;
            float pad = view.IsTablet ? 14f : 8f;
            // Both room sizes are floored at PhotoWordsProbeSize, so a stage smaller than its
            // padding still yields a positive base size.
            float roomW = Mathf.Max(PhotoWordsProbeSize, width - view.PadL - view.PadR);
            float roomH = Mathf.Max(PhotoWordsProbeSize, height - pad * 2f);
            float baseW;
            float baseH;
            // When the room is relatively wider than the picture, height is the limit; otherwise
            // width is, so the picture always fits inside the room at 1×.
            if (roomW / roomH > aspect)
            {
                baseH = roomH;
                baseW = baseH * aspect;
            }
            else
            {
                baseW = roomW;
                baseH = baseW / aspect;
            }
            // The clamped zoom is written back, so the stored zoom always stays within 1 to 4.
            float zoom = Mathf.Clamp(view.Zoom, 1f, 4f);
            view.Zoom = zoom;
            float drawnWidth = baseW * zoom;
            float drawnHeight = baseH * zoom;
            // Pan may move the picture by half its overflow beyond the stage in each direction; no
            // overflow gives a limit of zero.
            float panLimitX = Mathf.Max(0f, drawnWidth - width) * 0.5f;
            float panLimitY = Mathf.Max(0f, drawnHeight - height) * 0.5f;
            // At about 1× (1.01 absorbs float drift) pan is reset, so returning to 1× always
            // recentres the picture.
            view.Pan = zoom <= 1.01f ? Vector2.zero : new Vector2(Mathf.Clamp(view.Pan.x, -panLimitX, panLimitX), Mathf.Clamp(view.Pan.y, -panLimitY, panLimitY));
            // At 1× the picture is centred inside the padded room, offset by PadL. When zoomed it
            // is centred on the whole stage plus pan, because padding no longer applies to an
            // overflowing picture.
            float left = zoom <= 1.01f ? view.PadL + (roomW - drawnWidth) * 0.5f : (width - drawnWidth) * 0.5f + view.Pan.x;
            float top = (height - drawnHeight) * 0.5f + view.Pan.y;

            reportPicture.style.width = drawnWidth;
            reportPicture.style.height = drawnHeight;
            reportPicture.style.left = left;
            reportPicture.style.top = top;
            // The zoomed class is set only when the picture is zoomed and reaches within 2 px of
            // the stage edge in either direction.
            bool filled = zoom > 1.01f && (drawnWidth >= width - 2f || drawnHeight >= height - 2f);
            reportPicture.EnableInClassList("report-mobile-picture-zoomed", filled);
            // Shows at most one decimal, e.g. "2.5×" or "2×".
            view.ZoomResetBtn.text = string.Format("{0:0.#}×", zoom);
            // The 1.01 and 3.99 thresholds match the 1 to 4 clamp with the same drift tolerance,
            // so the buttons disable exactly at the limits.
            view.ZoomOutBtn.SetEnabled(zoom > 1.01f);
            view.ZoomInBtn.SetEnabled(zoom < 3.99f);
        }

        /// <summary>
        /// Destroys both textures and nulls the references, so later reads see null rather than
        /// destroyed objects. The capture itself must not be null.
        /// </summary>
        static void ReleaseReportPictures(PendingCapture capture)
        {
            if (capture.PictureWith != null) UnityEngine.Object.Destroy(capture.PictureWith);
            if (capture.PictureWithout != null) UnityEngine.Object.Destroy(capture.PictureWithout);
            capture.PictureWith = capture.PictureWithout = null;
        }

        /// <summary>
        /// Remembers the problem, shows it for 8 seconds and sets the notice to clear 15 seconds
        /// later on unscaled time, so pausing or time scale does not delay it. The problem is then
        /// recorded as a failure notice.
        /// </summary>
        void ReportProblem(string problem, string noticeKey = "capture-report:capture", string logDetail = null)
        {
            LastReportProblem = problem;
            Toast?.Show(problem, 8f, null);
            captureNoticeClearAt = Time.unscaledTime + OneShotCaptureNoticeSeconds;
            RecordCaptureReportProblem(problem, noticeKey, logDetail);
        }

        /// <summary>Make a report failure part of startup evidence too.</summary>
        internal static void RecordCaptureReportProblem(string problem, string noticeKey = "capture-report:capture", string logDetail = null)
        {
            FailureNotice.ReportPlayerAffecting(noticeKey, problem, logDetail);
        }

        /// <summary>
        /// Missing or empty paths are ignored. An IOException while deleting is only logged as a
        /// warning; other exception types are not caught here.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException exception)
            {
                UnityEngine.Debug.LogWarning("Capture report: " + path + " was not removed (" + exception.Message + ").");
            }
        }

        /// <summary>
        /// Test hook that switches which capture picture is shown.
        /// </summary>
        public void ChooseReportInterfaceForTest(bool withInterface)
        {
            ShowReportPicture(withInterface);
        }

        // ---- settings --------------------------------------------------------
        public void OpenSettingsForTest()
        {
            OpenSettings();
        }

        /// <summary>
        /// Rows appear in the order they are built here. Sections that depend on music availability
        /// or map type are skipped entirely, and their refresh actions then stay null when passed
        /// to CloseSettings.
        /// </summary>
        void OpenSettings()
        {
            VisualElement box = Box(null, new[] { "help-dialog", "glass", "settings-dialog" });
            Dialog dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            dialog.Focus = DialogHeader(box, dialog, "SETTINGS", "Your settings");
            ScrollView body = DialogBody(box);
            SettingsSection(body, "You", true);
            AddNameSetting(body, false);
            SettingsSection(body, "Display", false);
            AddPaletteSetting(body, false);
            AddRenderSizeSetting(body);
            SettingsLink(body, "settings-status-colors", "Plant status colors", "The dots beside each plant", OpenStatusColors);

            // Declared outside the if so the close handler can receive them even when the music
            // section is not built.
            List<Button> music = null;
            Action showMusic = null;
            if (MusicPlayer.Available)
            {
                SettingsSection(body, "Sound", false);
                SettingsRow(body, "Music", null, out VisualElement musicEnd).name = "settings-music";
                music = SettingsChoices(musicEnd,
                    ("Off", "settings-music-off", () => { MusicPlayer.Current.On = false; }),
                    ("On", "settings-music-on", () => { MusicPlayer.Current.On = true; }));
                // The highlight is set once now and again on every MusicPlayer.Changed, so a
                // change made elsewhere shows up while the dialog is open.
                showMusic = () => ShowMusicSetting(music);
                showMusic();
                MusicPlayer.Changed += showMusic;
            }

            SettingsSection(body, "Play", false);
            Action showControls = null;
            // The control scheme rows are built only when FieldHooks.FlatMap() is false.
            if (!FieldHooks.FlatMap())
            {
                VisualElement controlsRow = SettingsRow(body, "Controls", "Slide to move or look. Add " + ControlScheme.ZoomKeyName + " to zoom, " + ControlScheme.OrbitKeyName + " to turn.", out VisualElement controlsEnd);
                controlsRow.name = "settings-controls";
                // The detail label is looked up by class so ShowControlsSetting can rewrite it
                // when the scheme changes.
                Label controlsDetail = controlsRow.Q<Label>(null, "settings-item-detail");
                List<Button> controlChoices = SettingsChoices(controlsEnd,
                    ("Mouse", "settings-controls-mouse", () => ControlScheme.Choose(false)),
                    ("Trackpad", "settings-controls-trackpad", () => ControlScheme.Choose(true)));
                VisualElement speedRow = SettingsRow(body, "Slide speed", null, out VisualElement speedEnd);
                speedRow.name = "settings-slide-speed";
                // Slow, Normal and Fast pass indexes 0, 1 and 2 into this same speeds collection.
                var speeds = ControlScheme.SlideSpeeds;
                List<Button> speedChoices = SettingsChoices(speedEnd,
                    ("Slow", "settings-slide-slow", () => ChooseSlideSpeed(speeds, 0)),
                    ("Normal", "settings-slide-normal", () => ChooseSlideSpeed(speeds, 1)),
                    ("Fast", "settings-slide-fast", () => ChooseSlideSpeed(speeds, 2)));
                VisualElement invertRow = SettingsRow(body, "Invert look", null, out VisualElement invertEnd);
                invertRow.name = "settings-invert-look";
                List<Button> invertChoices = SettingsChoices(invertEnd,
                    ("Off", "settings-invert-off", () => { ControlScheme.InvertLook = false; }),
                    ("On", "settings-invert-on", () => { ControlScheme.InvertLook = true; }));
                showControls = () => ShowControlsSetting(controlsDetail, controlChoices, speedRow, speeds, speedChoices, invertRow, invertChoices);
                showControls();
                ControlScheme.Changed += showControls;
            }

            List<Button> shooChoices = null;
            // The lambda captures the variable, not its current null value. It reads the list
            // assigned below when it first runs at the showShoo() call.
            Action showShoo = () => ShowClickShooSetting(shooChoices);
            SettingsRow(body, "Click on hex to shoo pests", null, out VisualElement shooEnd).name = "settings-click-shoo";
            shooChoices = SettingsChoices(shooEnd,
                ("Off", "settings-shoo-off", () => ChooseClickShoo(false)),
                ("On", "settings-shoo-on", () => ChooseClickShoo(true)));
            showShoo();

            SettingsSection(body, "This world", false);
            // The server description is read once, when the dialog opens.
            SettingsLink(body, "settings-world-server", "World server", ServerPicker.Describe(bootstrap.Server), () => OpenWorldServerSetting(dialog));
            SettingsSection(body, "About", false);
            SettingsLink(body, "settings-open-credits", "Credits and thanks", null, OpenCredits);
            // The build detail label is named so it can be found by name.
            SettingsRow(body, "This build", BuildInfo.About, out VisualElement _).Q<Label>(null, "settings-item-detail").name = "settings-about";
            // Quit is offered in settings only on layouts that are neither phone nor tablet.
            if (!InterfaceLayout.PhoneOrTablet)
            {
                Btn(Box(box, new[] { "dialog-actions", "settings-actions" }), QuitLabel, () => QuitFromSettings(dialog), new[] { "dialog-button" }).name = "settings-quit";
            }
            // Besides running once now, the click-shoo highlight refreshes whenever the controller
            // reports a settings change.
            controller.SettingsChanged += showShoo;
            // All three refresh actions go to CloseSettings, and the music and controls ones may
            // be null.
            dialog.OnClose = () => CloseSettings(showMusic, showControls, showShoo);
            OpenDialog(dialog, Here);
        }

        /// <summary>
        /// The first flag adds the class that marks the opening section; only "You" passes true.
        /// </summary>
        static Label SettingsSection(VisualElement parent, string text, bool first = false)
        {
            Label section = Text(parent, text.ToUpperInvariant(), new[] { "settings-section", "w6" });
            section.EnableInClassList("settings-section-first", first);
            return section;
        }

        /// <summary>
        /// Builds a row holding a line with the label and an end box, plus an optional detail label
        /// below the line. The caller receives the end box through end and puts its controls there.
        /// </summary>
        static VisualElement SettingsRow(VisualElement parent, string label, string detail, out VisualElement end)
        {
            VisualElement row = Box(parent, new[] { "settings-item" });
            VisualElement line = Box(row, new[] { "settings-item-line" });
            Text(line, label, new[] { "settings-item-label", "w5" });
            end = Box(line, new[] { "settings-item-end" });
            if (detail != null)
            {
                Text(row, detail, new[] { "settings-item-detail" });
            }
            return row;
        }

        /// <summary>
        /// The whole row is one button, so a click anywhere on it runs the action. A chevron turned
        /// a quarter turn counterclockwise sits in the end box.
        /// </summary>
        static Button SettingsLink(VisualElement parent, string name, string label, string detail, Action run)
        {
            Button link = Btn(parent, "", run, new[] { "settings-item", "settings-link" });
            link.name = name;
            VisualElement line = Box(link, new[] { "settings-item-line" });
            Text(line, label, new[] { "settings-item-label", "w5" });
            VisualElement end = Box(line, new[] { "settings-item-end" });
            VectorIcon chevron = VectorIcon.Chevron(14f, false);
            chevron.StrokeToken = "text";
            chevron.style.rotate = new Rotate(new Angle(-90f));
            chevron.AddToClassList("settings-chevron");
            end.Add(chevron);
            if (detail != null)
            {
                Text(link, detail, new[] { "settings-item-detail" });
            }
            return link;
        }

        /// <summary>
        /// Buttons are returned in option order, so an option's index is also its index for
        /// ShowChoice. The first and last buttons get edge classes.
        /// </summary>
        static List<Button> SettingsChoices(VisualElement parent, params (string label, string name, Action run)[] options)
        {
            VisualElement row = Box(parent, new[] { "settings-choices" });
            List<Button> buttons = new List<Button>();
            for (int i = 0; i < options.Length; i++)
            {
                (string label, string name, Action run) = options[i];
                Button choice = Btn(row, label, run, new[] { "settings-choice" });
                choice.name = name;
                choice.EnableInClassList("settings-choice-first", i == 0);
                choice.EnableInClassList("settings-choice-last", i == options.Length - 1);
                buttons.Add(choice);
            }
            return buttons;
        }

        /// <summary>
        /// Marks only the button at chosen as active; an index outside the list clears every
        /// button.
        /// </summary>
        static void ShowChoice(List<Button> buttons, int chosen)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].EnableInClassList("active", i == chosen);
            }
        }

        // ----- the settings dialog's choices: each marks the current setting, and a choice is
        // sent only when it differs from what holds -----

        static void ShowMusicSetting(List<Button> music)
        {
            // Choice 1 marks music on and choice 0 marks it off.
            if (music != null) ShowChoice(music, MusicPlayer.Current.On ? 1 : 0);
        }

        /// <summary>The scheme, the slide speed and the inversion; sliding's own rows show only
        /// with the trackpad scheme, and the detail names the keys of the chosen one.</summary>
        static void ShowControlsSetting(Label detail, List<Button> controlChoices, VisualElement speedRow, float[] speeds,
            List<Button> speedChoices, VisualElement invertRow, List<Button> invertChoices)
        {
            bool trackpad = ControlScheme.Trackpad;
            ShowChoice(controlChoices, trackpad ? 1 : 0);
            if (detail != null)
                detail.text = trackpad
                    ? "Slide to move or look. Add " + ControlScheme.ZoomKeyName + " to zoom, " + ControlScheme.OrbitKeyName + " to turn."
                    : "Drag to move. Right or middle drag to turn and tilt, scroll to zoom.";
            Show(speedRow, trackpad);
            Show(invertRow, trackpad);
            ShowChoice(speedChoices, Array.IndexOf(speeds, ControlScheme.SlideSpeed));
            ShowChoice(invertChoices, ControlScheme.InvertLook ? 1 : 0);
        }

        static void ChooseSlideSpeed(float[] speeds, int index) => ControlScheme.SlideSpeed = speeds[index];

        void ShowClickShooSetting(List<Button> choices) => ShowChoice(choices, controller.AccountClickShoo ? 1 : 0);

        void ChooseClickShoo(bool on)
        {
            if (controller.AccountClickShoo != on) controller.SetClickShoo(on);
        }

        /// <summary>The settings close before the server picker opens.</summary>
        void OpenWorldServerSetting(Dialog dialog)
        {
            CloseDialog(dialog);
            bootstrap.OpenServerPicker(null);
        }

        void QuitFromSettings(Dialog dialog) => AskQuit();

        /// <summary>Removes the handlers the settings dialog added; music and controls may have
        /// none.</summary>
        void CloseSettings(Action showMusic, Action showControls, Action showShoo)
        {
            controller.SettingsChanged -= showShoo;
            if (showMusic != null) MusicPlayer.Changed -= showMusic;
            if (showControls != null) ControlScheme.Changed -= showControls;
        }

        // ----- the palette tiles: a tile chooses its palette; while the tiles are on a panel
        // they follow palette changes made elsewhere -----

        readonly Dictionary<List<Button>, Action> paletteTileWatchers = new Dictionary<List<Button>, Action>();

        void ChoosePalette(string id, List<Button> buttons)
        {
            Feedback.Raise(Feedback.Kind.Selection);
            UiPalette.Set(id);
            ShowPaletteChoice(buttons);
        }

        static void ShowPaletteChoice(List<Button> buttons)
            => ShowChoice(buttons, Array.FindIndex(UiPalette.Palettes, palette => palette.id == UiPalette.Current));

        void PaletteTilesAttached(List<Button> buttons)
        {
            PaletteTilesDetached(buttons);
            Action show = () => ShowPaletteChoice(buttons);
            paletteTileWatchers[buttons] = show;
            UiPalette.Changed += show;
            show();
        }

        void PaletteTilesDetached(List<Button> buttons)
        {
            if (!paletteTileWatchers.TryGetValue(buttons, out var show)) return;
            UiPalette.Changed -= show;
            paletteTileWatchers.Remove(buttons);
        }

        /// <summary>
        /// The name is saved only when the field loses focus, not on each keystroke; a null stored
        /// name shows as empty. With page true, a page row with an icon is built instead of a
        /// settings row.
        /// </summary>
        void AddNameSetting(VisualElement parent, bool page)
        {
            TextField field = new TextField();
            field.value = ServerSetting.DisplayName ?? "";
            field.textEdition.placeholder = "Your name";
            field.textEdition.hidePlaceholderOnFocus = true;
            field.maxLength = 40;
            field.AddToClassList("settings-name-field");
            field.name = "settings-player-name";
            field.RegisterCallback<FocusOutEvent>(_ => ServerSetting.DisplayName = field.value);
            if (page)
            {
                VisualElement row = Box(parent, new[] { "fr-page-row", "fr-page-name-row", "player-name-row" });
                VectorIcon icon = VectorIcon.Person(22f);
                icon.AddToClassList("fr-page-icon");
                row.Add(FrameIcon(icon));
                Text(row, "Your name", new[] { "fr-page-label", "w6", "fr-page-name-label" });
                row.Add(field);
                return;
            }
            SettingsRow(parent, "Your name", null, out VisualElement end).AddToClassList("player-name-row");
            end.AddToClassList("settings-item-field");
            end.Add(field);
        }

        /// <summary>
        /// Draws a rounded rectangle from x 4 to 20 with 2-unit corners, split by dividers at 9.33
        /// and 14.67. These are 4 + 16/3 and 4 + 32/3, making three equal columns. Every coordinate
        /// is multiplied by s.
        /// </summary>
        static VectorIcon Swatches(float size)
        {
            return new VectorIcon("colors", size, (Painter2D p, float s) =>
            {
                p.lineWidth = 1.8f * s;
                p.BeginPath();
                p.MoveTo(new Vector2(6f * s, 6f * s));
                p.LineTo(new Vector2(SolderaApproachMeters * s, 6f * s));
                p.ArcTo(new Vector2(20f * s, 6f * s), new Vector2(20f * s, 8f * s), 2f * s);
                p.LineTo(new Vector2(20f * s, 16f * s));
                p.ArcTo(new Vector2(20f * s, SolderaApproachMeters * s), new Vector2(SolderaApproachMeters * s, SolderaApproachMeters * s), 2f * s);
                p.LineTo(new Vector2(6f * s, SolderaApproachMeters * s));
                p.ArcTo(new Vector2(4f * s, SolderaApproachMeters * s), new Vector2(4f * s, 16f * s), 2f * s);
                p.LineTo(new Vector2(4f * s, 8f * s));
                p.ArcTo(new Vector2(4f * s, 6f * s), new Vector2(6f * s, 6f * s), 2f * s);
                p.ClosePath();
                p.Stroke();
                foreach (float x in new[] { 9.33f, 14.67f })
                {
                    p.BeginPath();
                    p.MoveTo(new Vector2(x * s, 6f * s));
                    p.LineTo(new Vector2(x * s, SolderaApproachMeters * s));
                    p.Stroke();
                }
            });
        }

        /// <summary>
        /// Builds one tile per entry in UiPalette.Palettes, each with three bands coloured from
        /// that tile's own palette rather than the current one. Clicking a tile passes its id and
        /// the full button list to ChoosePalette.
        /// </summary>
        void AddPaletteSetting(VisualElement parent, bool page)
        {
            VisualElement row;
            if (page)
            {
                row = Box(parent, new[] { "fr-page-row", "fr-page-palette" });
                VisualElement line = Box(row, new[] { "fr-page-palette-line" });
                VectorIcon icon = Swatches(22f);
                icon.AddToClassList("fr-page-icon");
                line.Add(FrameIcon(icon));
                Text(line, "Colors", new[] { "fr-page-label", "w6" });
            }
            else
            {
                row = SettingsRow(parent, "Colors", null, out VisualElement _);
            }
            row.name = "settings-colors";
            VisualElement tiles = Box(row, new[] { "palette-tiles" });
            tiles.name = "settings-palette";
            List<Button> buttons = new List<Button>();
            for (int i = 0; i < UiPalette.Palettes.Length; i++)
            {
                (string id, string title) = UiPalette.Palettes[i];
                // The buttons list is captured before it is filled, so by the time a click runs it
                // holds every tile.
                Button tile = Btn(tiles, "", () => ChoosePalette(id, buttons), new[] { "palette-tile" });
                tile.name = "palette-" + id;
                tile.tooltip = Tips.Palette(title);
                tile.EnableInClassList("palette-tile-first", i == 0);
                tile.EnableInClassList("palette-tile-last", i == UiPalette.Palettes.Length - 1);
                VisualElement swatch = Box(tile, new[] { "palette-swatch" });
                foreach (string token in new[] { "shade-24", "shade-38", "accent" })
                {
                    VisualElement band = Box(swatch, new[] { "palette-band" });
                    // With Frame5Room the colour is applied as a background image tint; otherwise
                    // it is applied as the background colour.
                    if (Frame5Room)
                    {
                        band.style.unityBackgroundImageTintColor = UiPalette.ColorIn(id, token);
                    }
                    else
                    {
                        band.style.backgroundColor = UiPalette.ColorIn(id, token);
                    }
                }
                Text(tile, title, new[] { "palette-tile-name" });
                buttons.Add(tile);
            }
            // The current palette is marked at build time; attach and detach callbacks let further
            // updates start and stop with the tiles' presence on a panel.
            ShowPaletteChoice(buttons);
            tiles.RegisterCallback<AttachToPanelEvent>(e => PaletteTilesAttached(buttons));
            tiles.RegisterCallback<DetachFromPanelEvent>(e => PaletteTilesDetached(buttons));
        }
    }
}
