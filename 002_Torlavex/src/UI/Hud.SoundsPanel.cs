/*
 * Runs the developer side of the on-screen display. It places and dismisses the developer menu
 * and, each refresh, enables or disables the developer controls based on connection and server
 * state. It builds the sounds pull-out, which mirrors the current soundscape into per-clip
 * buttons, and builds the confirmation dialogs that send clear and reset actions. It also builds
 * the animals panel, which has a freeze toggle and goat tuning. State is shared across calls:
 * RefreshSoundsPanel fills soundStates, soundsLayout, soundButtons and soundNow, which ClickSound
 * and SoundButton then read. AwaitDevNotice stores devNotice for DevNotice to use, and
 * FreezeAnimalsChanged sets freezeWanted, which RefreshFreeze later settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Places the menu just below its anchor button. Touch mode hands the work to
        /// PlaceTouchMenu with a 240 width. Otherwise the anchor and the surface area are both
        /// converted into root-local coordinates, and the menu is measured at its current scale.
        /// Example: scale 2, area height 600 and layout width 150 give maxHeight 300 and a width of
        /// 300. The candidate rect starts 8 below the anchor's bottom edge and goes through
        /// SurfaceLayout.Inside with the area. The result's corner becomes the menu's left and top.
        /// </summary>
        private void PlaceDevMenu(VisualElement menu, Button anchor)
        {
            if (touchActive)
            {
                PlaceTouchMenu(menu, anchor, 240f);
                return;
            }
            // Written as a negated comparison so a NaN width, seen before the first layout pass,
            // also stops placement.
            if (root == null || !(root.layout.width > 0f)) return;
            Rect anchorRect = root.WorldToLocal(anchor.worldBound);
            Rect area = SurfaceArea();
            // SurfaceArea is in panel space, so subtracting root's world position makes it
            // comparable to the root-local anchor rect.
            area.position = area.position - root.worldBound.position;
            Rect layout = menu.layout;
            // The 0.01 floor keeps the division on the next line away from zero.
            float scale = Mathf.Max(0.01f, MenuScale(menu));
            SetIfChanged(menu.style.maxHeight, v => menu.style.maxHeight = v, area.height / scale);
            // Before the menu has been laid out its size is NaN, so a 190 width and a 0 height
            // stand in until a later call.
            float width = (float.IsNaN(layout.width) ? 190f : layout.width) * scale;
            float height = Mathf.Min(float.IsNaN(layout.height) ? 0f : layout.height * scale, area.height);
            Rect placed = SurfaceLayout.Inside(new Rect(anchorRect.xMin, anchorRect.yMax + 8f, width, height), area);
            menu.style.left = placed.xMin;
            menu.style.top = placed.yMin;
        }

        /// <summary>
        /// The menu counts as open exactly when it exists and lacks the "hidden" class. No separate
        /// flag is kept.
        /// </summary>
        private bool DevMenuOpen => addSeedsMenu != null && !addSeedsMenu.ClassListContains("hidden");

        /// <summary>
        /// Returns true only if the menu was visible before closing. It returns false when the menu
        /// was never built or was already hidden.
        /// </summary>
        private bool CloseDevMenus()
        {
            if (addSeedsMenu == null) return false;
            bool wasOpen = !addSeedsMenu.ClassListContains("hidden");
            ShowDevSurface(addSeedsSurface, addSeedsMenu, false);
            return wasOpen;
        }

        /// <summary>
        /// Acts only in a frame where the left or right button went down. Mouse y is flipped
        /// because Input System screen positions start at the bottom while panel conversion expects
        /// a top origin. A press inside the menu or on its toggle button leaves the menu alone.
        /// </summary>
        private void DismissDevMenusOnOutsidePress()
        {
            var mouse = MouseInput.Current;
            if (mouse == null || (!mouse.leftButton.wasPressedThisFrame && !mouse.rightButton.wasPressedThisFrame) || root.panel == null) return;
            Vector2 screen = mouse.position.ReadValue();
            Vector2 point = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
            if (!addSeedsMenu.ClassListContains("hidden")
                && !addSeedsMenu.worldBound.Contains(point)
                && !addSeedsToggle.worldBound.Contains(point))
                CloseDevMenus();
        }

        /// <summary>
        /// The time-of-day slider follows the lighting hour only while time advances. The freeze
        /// checkbox is forced to the inverse of advanceTime whenever the two agree, meaning the
        /// checkbox is stale. These lines and the look override run even when nothing is shown;
        /// everything after the early return is skipped while the dev panel is hidden and no
        /// pull-out is open.
        /// </summary>
        private void RefreshDevPanel()
        {
            if (bootstrap.Lighting != null && bootstrap.Lighting.advanceTime)
                timeOfDay.SetValueWithoutNotify(bootstrap.Lighting.hour);
            if (bootstrap.Lighting != null && freezeCycle.value == bootstrap.Lighting.advanceTime)
                freezeCycle.SetValueWithoutNotify(!bootstrap.Lighting.advanceTime);
            ShowFreezeTime(bootstrap.Lighting != null ? bootstrap.Lighting.hour : timeOfDay.value);
            RefreshLookOverride();
            if (devPanel.ClassListContains("hidden") && openPullOuts.Count == 0) return;

            // A null session counts as disconnected and a null director as not traveling. Any
            // failing condition disables every developer button together.
            bool enabled = controller.DeveloperToolsEnabled
                && (controller.Session?.Connected ?? false)
                && !datafileBusy
                && !(bootstrap.Director?.Traveling ?? false);
            devActions.Query<Button>().ForEach(button => button.SetEnabled(enabled));
            resetActions.Query<Button>().ForEach(button => button.SetEnabled(enabled));
            addGoat?.SetEnabled(enabled);
            timeOfDay.SetEnabled(enabled);
            freezeCycle.SetEnabled(enabled);
            highlightAnimals.SetEnabled(enabled);
            // Growing also needs a selected cell, so it stays disabled with nothing selected even
            // when the other tools are usable.
            growSelected.SetEnabled(enabled && controller.SelectedCell != null);

            // A missing pouch, or one that is not a JSON array, counts as not upgraded. The pouch
            // counts as upgraded only with more than 5 entries.
            var pouch = controller.SeedBank?["pouch"] as JArray;
            bool upgraded = pouch != null && pouch.Count > 5;
            pouchUpgrade.SetEnabled(enabled);
            string pouchLabel = PouchToggleLabel(upgraded);
            // The label is written only when it differs, as with the other text updates in this
            // file.
            if (pouchUpgrade.text != pouchLabel) pouchUpgrade.text = pouchLabel;

            // The capability must be exactly true. A missing key, a null value or false all hide
            // the reset rows.
            bool debugResets = controller.DeveloperToolsEnabled && (bool?)controller.Capabilities?["debugResets"] == true;
            Show(clearStoredSeeds, debugResets);
            Show(clearHistory, debugResets);
            Show(savedDataHeading, debugResets);
            Show(datafileToggle, DatafilesAvailable);

            // Tools unavailable closes the panel. Tools available but neither developer actions
            // nor datafiles shows a waiting notice. Otherwise the result text is cleared only if
            // it still holds one of those two notices, so other results stay.
            if (!DevToolsAvailable)
                ToggleDevPanel(false);
            else if (!controller.DeveloperToolsEnabled && !DatafilesAvailable)
                devResult.text = Stage2 ? Stage2Notice : WaitingNotice;
            else if (devResult.text == Stage2Notice || devResult.text == WaitingNotice)
                devResult.text = "";

            // Only open pull-outs are refreshed; closed ones keep stale content until they are
            // reopened.
            if (!addSeedsMenu.ClassListContains("hidden")) RefreshAddSeeds();
            ShowMusicEntry();
            if (SoundsPanelOpen) RefreshSoundsPanel();
            if (MusicPanelOpen) RefreshMusicPanel();
            if (AnimalsPanelOpen) RefreshGoatsPanel(false);
            if (PlantsPanelOpen) RefreshPlantsPanel();
            if (GraphicsPanelOpen) RefreshGraphicsPanel();
            if (InterfacePanelOpen) RefreshListPullOut(interfacePanel, interfaceResult);
            if (ResetPanelOpen) RefreshListPullOut(resetPanel, resetResult);
            if (ShotsPanelOpen) RefreshShotsPanel();
            if (PlayerPanelOpen || GameplayPanelOpen) RefreshGameplayPanel();
        }

        /// <summary>
        /// Builds the panel hidden, in the overlay layer, sized like "dev". Picking by position
        /// lets it catch pointer presses. Its rows are filled later by RefreshSoundsPanel, and the
        /// "last sound" line sits outside the scroll view so it stays visible.
        /// </summary>
        private void BuildSoundsPanel()
        {
            soundsPanel = Box(overlayLayer, new[] { "sounds-panel", "hidden" });
            UiClicks.Quiet(soundsPanel);
            InheritSizing(soundsPanel, "dev", Vector2.zero);
            soundsPanel.pickingMode = PickingMode.Position;
            VisualElement heading = Box(soundsPanel, new[] { "sounds-heading" });
            Text(heading, "Sounds playing", new[] { "sounds-title", "mono" });
            soundsNote = Text(heading, "", new[] { "sounds-note", "mono" });
            CloseX(heading, "dev-sounds-close", () => SoundsPanelOpen = false, new[] { "close-x" });
            soundsScroll = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
            soundsScroll.AddToClassList("sounds-scroll");
            soundsPanel.Add(soundsScroll);
            soundsRows = Box(soundsScroll, new[] { "sounds-rows" });
            soundsLast = Text(soundsPanel, "", new[] { "sounds-last", "mono" });
        }

        /// <summary>
        /// The open state is read from the "hidden" class. The setter does nothing before the panel
        /// is built, updates the toggle arrow, and refreshes immediately on opening so the rows are
        /// never empty while shown.
        /// </summary>
        public bool SoundsPanelOpen
        {
            get => soundsPanel != null && !soundsPanel.ClassListContains("hidden");
            set
            {
                if (soundsPanel == null) return;
                Show(soundsPanel, value);
                soundsToggle.text = value ? "▼ Sounds" : "▶ Sounds";
                PullOutShown(soundsPanel, value);
                if (value) RefreshSoundsPanel();
            }
        }

        /// <summary>
        /// Public entry point. It is a no-op while the panel is closed.
        /// </summary>
        public void RefreshSoundsNow()
        {
            if (SoundsPanelOpen) RefreshSoundsPanel();
        }

        /// <summary>
        /// Looks up the button built by the last layout rebuild. It returns null for a clip that is
        /// not in the current layout.
        /// </summary>
        public Button SoundButton(string clip)
        {
            if (!soundButtons.TryGetValue(clip, out var entry)) return null;
            return entry.Item1;
        }

        /// <summary>
        /// Toggles a clip using the soundNow snapshot from the last refresh. A bed counts as on
        /// whenever it is unmuted; any other sound counts as on only while playing. A clip missing
        /// from the snapshot is treated as off and played. A non-empty string returned by Play is
        /// shown as a note. The panel is refreshed afterwards so the buttons reflect the change.
        /// </summary>
        private void ClickSound(string clip)
        {
            ISoundscape soundscape = Soundscape.Current;
            if (soundscape == null)
            {
                ShowSoundsMessage("No site sound.");
                return;
            }
            if (soundNow.TryGetValue(clip, out var state) && (state.bed ? !state.muted : state.playing))
            {
                soundscape.Stop(clip);
            }
            else
            {
                string message = soundscape.Play(clip);
                if (!string.IsNullOrEmpty(message)) ShowSoundsMessage(message);
            }
            RefreshSoundsPanel();
        }

        private void ShowSoundsMessage(string text)
        {
            // The message stays for 3 seconds of unscaled time, so it also expires while the game
            // is paused.
            soundsMessage = text;
            soundsMessageUntil = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Fills soundStates from the soundscape and clears it when there is no soundscape or
        /// SoundStates returns false. The note takes the first match in this order: a live message,
        /// no states, sound off, an altitude fade below 0.98, land samples, or else empty. Example:
        /// altitude 120 with a fade of 0.5 gives "camera 120 m up: 50 %". A land share of 0.634
        /// gives "land 63 % native".
        /// </summary>
        private void RefreshSoundsPanel()
        {
            ISoundscape soundscape = Soundscape.Current;
            if (soundscape == null || !soundscape.SoundStates(soundStates)) soundStates.Clear();
            bool soundOn = controller.SoundOn;

            string note;
            if (soundsMessage != null && Time.unscaledTime < soundsMessageUntil)
                note = soundsMessage;
            else if (soundStates.Count == 0)
                note = "no site sound";
            else if (!soundOn)
                note = "sound is off";
            else if (soundscape != null && Soundscape.AltitudeFade(soundscape.Altitude) < 0.98f)
                note = string.Format("camera {0:0} m up: {1:0} %", soundscape.Altitude, Soundscape.AltitudeFade(soundscape.Altitude) * 100f);
            else if (soundscape != null && soundscape.LandSamples > 0)
                note = string.Format("land {0} % native", Mathf.RoundToInt(soundscape.LandShare * 100f));
            else
                note = "";
            if (soundsNote.text != note) soundsNote.text = note;

            // Rows are rebuilt only when the clip sequence changes. The comparison is by
            // reference, so an equal string held in a new instance also triggers a rebuild.
            bool sameLayout = soundsLayout.Count == soundStates.Count;
            for (int i = 0; sameLayout && i < soundStates.Count; i++)
                sameLayout = ReferenceEquals(soundsLayout[i], soundStates[i].clip);
            if (!sameLayout)
            {
                soundsLayout.Clear();
                foreach (var state in soundStates) soundsLayout.Add(state.clip);
                soundsRows.Clear();
                soundButtons.Clear();
                VisualElement row = null;
                string rowName = null;
                // Consecutive states with the same row name share one row. A row name that
                // reappears after a different one starts a new row. The row label's tooltip comes
                // from the first state in it.
                foreach (var state in soundStates)
                {
                    if (state.row != rowName)
                    {
                        rowName = state.row;
                        row = Box(soundsRows, new[] { "sounds-row" });
                        VisualElement name = Text(row, state.row, new[] { "sound-name" });
                        name.tooltip = state.name;
                        name.pickingMode = PickingMode.Position;
                    }
                    string clip = state.clip;
                    // Each button's handler passes its own clip to ClickSound.
                    Button button = Btn(row, "", () => ClickSound(clip), new[] { "sound-button" });
                    button.tooltip = state.name + ": " + clip;
                    Label label;
                    VisualElement fill = null;
                    // Bed buttons get a text label plus a fill bar; other sounds get only a number
                    // label. Children ignore picking so clicks reach the button.
                    if (state.bed)
                    {
                        button.AddToClassList("sound-bed");
                        label = Text(button, "", new[] { "sound-bed-text" });
                        fill = Box(button, new[] { "sound-fill" });
                        fill.pickingMode = PickingMode.Ignore;
                        label.pickingMode = PickingMode.Ignore;
                    }
                    else
                    {
                        label = Text(button, "", new[] { "sound-number" });
                        label.pickingMode = PickingMode.Ignore;
                    }
                    if (state.dog) button.AddToClassList("sound-dog");
                    // The tuple holds the button, the label, the fill (null for non-bed sounds)
                    // and the state's number, which later indexes the label arrays. A repeated
                    // clip overwrites the earlier entry.
                    soundButtons[clip] = (button, label, fill, state.number);
                }
            }

            // The snapshot is rebuilt on every refresh, even when the layout is kept, so
            // ClickSound always sees the latest states.
            soundNow.Clear();
            foreach (var state in soundStates)
            {
                soundNow[state.clip] = state;
                if (!soundButtons.TryGetValue(state.clip, out var entry)) continue;
                // Sounds marked as dog stay clickable while sound is off; all others are disabled.
                bool playable = soundOn || state.dog;
                if (entry.Item1.enabledSelf != playable) entry.Item1.SetEnabled(playable);
                if (state.bed)
                {
                    entry.Item1.EnableInClassList("sound-on", state.playing && !state.muted);
                    entry.Item1.EnableInClassList("sound-muted", state.muted);
                    // The volume is shown in decibels. Example: 0.1 gives 20·log10(0.1) = −20 dB.
                    // The 0.0001 floor keeps the logarithm finite, so the lowest shown value is
                    // −80 dB.
                    string text = state.muted ? "▶ muted"
                        : state.playing ? string.Format("■ {0:0} dB", 20f * Mathf.Log10(Mathf.Max(state.volume, 0.0001f)))
                        : "▶";
                    if (entry.Item2.text != text) entry.Item2.text = text;
                    // The fill is volume over 0.3, clamped to 0–1. Example: 0.15 gives 50 %, and
                    // anything from 0.3 up gives 100 %.
                    entry.Item3.style.width = Length.Percent(Mathf.Clamp01(state.volume / 0.3f) * 100f);
                }
                else
                {
                    entry.Item1.EnableInClassList("sound-on", state.playing);
                    // The clamp maps negative numbers to the first label and too-large numbers to
                    // the last, so indexing never goes out of range.
                    string text = state.playing
                        ? StopLabels[Mathf.Clamp(entry.Item4, 0, StopLabels.Length - 1)]
                        : NumberLabels[Mathf.Clamp(entry.Item4, 0, NumberLabels.Length - 1)];
                    if (entry.Item2.text != text) entry.Item2.text = text;
                }
            }

            // The "last" line changes only when a new timestamp arrives. It is cleared only when
            // there is no soundscape; a soundscape with no last clip leaves the old text.
            if (soundscape != null && soundscape.Last.clip != null && soundscape.Last.at != soundsLastAt)
            {
                soundsLastAt = soundscape.Last.at;
                LastSound last = soundscape.Last;
                soundsLast.text = string.Format("Last: {0}, {1}, {2:0} m{3}",
                    Soundscape.Label(last.clip), last.from, last.meters, last.dev ? " (clicked)" : "");
            }
            else if (soundscape == null)
            {
                soundsLast.text = "";
            }
            // Placement runs after the content has changed.
            PlacePullOut(soundsPanel, true);
        }

        private static string[] Labels(string prefix)
        {
            // Returns 17 strings, each the prefix followed by its index from 0 to 16.
            var labels = new string[17];
            for (int i = 0; i < labels.Length; i++) labels[i] = prefix + i;
            return labels;
        }

        /// <summary>
        /// Builds, but does not open, a parentless dialog with a title, a scrolling text and an
        /// empty body handed back through the out parameter for extra controls. Callers add actions
        /// and set Focus before calling OpenDialog. Closing returns focus to the opener.
        /// </summary>
        private Dialog ClearDialog(string title, string text, Button opener, out VisualElement body)
        {
            VisualElement box = Box(null, new[] { "help-dialog", "glass", "clear-dialog" });
            Text(box, title, new[] { "dialog-title", "w7" });
            ScrollView scroll = DialogBody(box);
            Text(scroll, text, new[] { "dialog-text", "clear-dialog-text" });
            body = Box(scroll, new[] { "confirm-body" });
            return new Dialog
            {
                Box = box,
                Backdrop = "backdrop-help",
                OnClose = () => ReturnFocus(opener),
                Parent = "dev",
            };
        }

        /// <summary>
        /// Only the kind "plants" picks the plant wording and extra options; any other kind
        /// produces the fence dialog. Cancel gets the initial focus.
        /// </summary>
        private void OpenClearDialog(string kind, Button opener)
        {
            bool plants = kind == "plants";
            Dialog dialog = ClearDialog(
                plants ? "Clear plants?" : "Clear fences?",
                plants
                    ? "Clear player plants and naturally recruited plants in the playable area. Buildings, fences, and seeds remain. Save a datafile first if you need recovery."
                    : "Clear player fences in the playable area. Buildings, plants, and seeds remain. Save a datafile first if you need recovery.",
                opener, out VisualElement body);
            Toggle all = Check(body, plants ? "Also pre-placed plants" : "Also pre-placed fences", false, null, "clear-scope-choice", "dialog-text");
            Toggle wild = null;
            Toggle soil = null;
            if (plants)
            {
                wild = Check(body, "Include wild grasses", false, null, "clear-scope-choice", "dialog-text");
                wild.tooltip = "Also wild grass slots · regrows outside tutorials";
                soil = Check(body, "Also empty the soil seed bank", false, null, "clear-scope-choice", "dialog-text");
                soil.tooltip = "Also the soil seed bank · else natives sprout, and weeds outside tutorials";
            }
            VisualElement actions = Box(dialog.Box, new[] { "clear-dialog-actions" });
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), new[] { "clear-dialog-button" });
            // Scope is "all" when pre-placed items are included and "player" otherwise. wildCover
            // and soilBank are added only when checked, and their toggles exist only for plants.
            // The dialog closes and the done notice is registered before the action is sent.
            Btn(actions, plants ? "Clear plants" : "Clear fences", () =>
            {
                var action = new JObject
                {
                    ["type"] = plants ? "debug.clear.plants" : "debug.clear.fences",
                    ["scope"] = all.value ? "all" : "player",
                };
                if (wild?.value ?? false) action["wildCover"] = true;
                if (soil?.value ?? false) action["soilBank"] = true;
                CloseDialog(dialog);
                AwaitDevNotice(plants ? "Clearing plants…" : "Clearing fences…", plants ? "Plants cleared." : "Fences cleared.");
                controller.DevAction(action);
            }, new[] { "clear-dialog-button", "clear-dialog-confirm" });
            OpenDialog(dialog, Here);
        }

        private void OpenResetMap(Button opener)
        {
            // Counts session changes plus mass actions still waiting. Example: 1 gives "The 1
            // change still waiting for the server is cancelled"; 3 gives "changes … are".
            int waiting = (controller.Session?.Pending.Count ?? 0) + MassActions.Waiting;
            string pending = waiting > 0
                ? string.Format(" The {0} {1} still waiting for the server {2} cancelled, and running timed actions stop.",
                    waiting, waiting == 1 ? "change" : "changes", waiting == 1 ? "is" : "are")
                : " Running timed actions stop.";
            string tuning = GoatTuning.Tuned(controller.World) ? " The goat tuning stays (Animals › Reset to defaults)." : "";
            // A missing site gives an empty list, which takes the single-button path with no start
            // map.
            List<SiteData.StartMap> maps = bootstrap.Site?.startMaps ?? new List<SiteData.StartMap>();
            string choose = maps.Count > 1 ? " Choose the map to start from." : "";
            Dialog dialog = ClearDialog("Reset this map to its start?",
                "Your changes here are lost. Player plants and fences are removed" + ResetAnimals()
                + ", pre-placed plants return, and the pouch holds the starting seeds again." + pending
                + " Regional stored seeds and graph history remain." + tuning
                + " Save a datafile first if you need recovery." + choose,
                opener, out _);
            dialog.Box.AddToClassList("reset-map-dialog");
            VisualElement actions = Box(dialog.Box, new[] { "clear-dialog-actions" });
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), new[] { "clear-dialog-button" });
            if (maps.Count > 1)
            {
                // With more than one start map, each map gets its own confirm button, and its
                // handler captures that map's id.
                foreach (SiteData.StartMap map in maps)
                {
                    string id = map.id;
                    Btn(actions, "Reset to " + map.label, () =>
                    {
                        CloseDialog(dialog);
                        ForceReset(id);
                    }, new[] { "clear-dialog-button", "clear-dialog-confirm", "reset-map-" + id }).tooltip = Tips.ResetToMap(map.label);
                }
            }
            else
            {
                Btn(actions, "Reset map", () =>
                {
                    CloseDialog(dialog);
                    ForceReset(null);
                }, new[] { "clear-dialog-button", "clear-dialog-confirm", "reset-map-confirm" });
            }
            OpenDialog(dialog, Here);
        }

        /// <summary>
        /// The start map is included only when one was chosen. The result text is set only if the
        /// action was sent. Example: 2 cancelled gives "Resetting the map. 2 waiting changes were
        /// cancelled."
        /// </summary>
        private void ForceReset(string startMap = null)
        {
            var action = new JObject { ["type"] = "reset" };
            if (startMap != null) action["startMap"] = startMap;
            AwaitDevNotice("Resetting the map…", "Map reset to default.");
            var (sent, cancelled) = controller.ForceDevAction(action, true);
            if (sent)
            {
                devResult.text = cancelled > 0
                    ? string.Format("Resetting the map. {0} waiting {1} cancelled.", cancelled, cancelled == 1 ? "change was" : "changes were")
                    : "Resetting the map.";
            }
        }

        /// <summary>
        /// Stores the completion text for DevNotice, closes all pages in touch mode, and shows the
        /// sending toast for 10 seconds.
        /// </summary>
        private void AwaitDevNotice(string sending, string done)
        {
            devNotice = done;
            if (touchActive) CloseAllPages();
            Toast.ShowInfo(sending, 10f, null);
        }

        /// <summary>
        /// Does nothing if no notice is awaited, and ignores the queued message. A server
        /// confirmation or the reset text shows the stored completion message; any other text is
        /// shown as is. Either way the stored notice is cleared, so only the first non-queued
        /// message per action is handled.
        /// </summary>
        private void DevNotice(string text)
        {
            if (devNotice == null || text == "Change queued for server confirmation.") return;
            if (text.StartsWith("Server confirmed") || text == "Map reset to default.")
                Toast.ShowInfo(devNotice, 4f, null);
            else
                Toast.Show(text, 5f, null);
            devNotice = null;
        }

        /// <summary>
        /// Reuses the sounds-panel classes for its frame. Editing a goat field records the draft
        /// value with the time it was entered, and step buttons call StepGoats with the tuning key.
        /// Step labels use a minus sign, so −10 shows as "−10" and 30 as "+30 s".
        /// </summary>
        private void BuildAnimalsPanel()
        {
            goatsPanel = Box(overlayLayer, new[] { "sounds-panel", "animals-panel", "hidden" });
            InheritSizing(goatsPanel, "dev", Vector2.zero);
            goatsPanel.pickingMode = PickingMode.Position;
            VisualElement heading = Box(goatsPanel, new[] { "sounds-heading" });
            Text(heading, "Animals", new[] { "sounds-title", "mono" });
            Box(heading, new[] { "pull-out-spacer" });
            CloseX(heading, "dev-animals-close", () => AnimalsPanelOpen = false, new[] { "close-x" });
            animalsScroll = new ScrollView(ScrollViewMode.Vertical);
            animalsScroll.AddToClassList("pull-out-scroll");
            goatsPanel.Add(animalsScroll);
            VisualElement rows = animalsRows = Box(animalsScroll, new[] { "pull-out-rows" });
            Text(Box(rows, new[] { "pull-out-heading-row" }), "All animals", new[] { "pull-out-heading", "w7" });
            freezeAnimals = Check(rows, "Freeze animals", false, FreezeAnimalsChanged, "dev-toggle-row", "dev-label");
            freezeAnimals.AddToClassList("freeze-animals");
            freezeAnimals.parent.tooltip = FreezeTooltip;
            freezeNote = Text(rows, "", new[] { "goats-herd", "mono", "freeze-note" });

            // Marks the first child index of the goat rows, so only those rows are hidden on sites
            // without goats. The freeze rows above stay visible.
            int goatsFirst = rows.childCount;
            VisualElement goatsHeading = Box(rows, new[] { "pull-out-heading-row" });
            Text(goatsHeading, "Goats", new[] { "pull-out-heading", "w7" });
            goatsNote = Text(goatsHeading, "", new[] { "sounds-note", "mono" });
            addGoat = Btn(rows, "Add goat", () => controller.DevAction(new JObject { ["type"] = "debug.goat.add" }),
                new[] { "dev-button", "add-goat" });
            addGoat.tooltip = "Add goat: at an open border entrance";
            goatsMeals = GoatsControl("Meals for a kid", "goats-meals", 1, ToolBloomMs, new[] { -10, -1, 1, 10 },
                step => step > 0 ? string.Format("+{0}", step) : string.Format("−{0}", -step),
                out goatsMealsValue,
                value => mealsDraft = (value, Time.unscaledTime),
                step => StepGoats("birthMeals", step));
            goatsStarve = GoatsControl("Starves after", "goats-starve", 10, 3600, new[] { -30, -5, 5, 30 },
                step => step > 0 ? string.Format("+{0} s", step) : string.Format("−{0} s", -step),
                out goatsStarveValue,
                value => starveDraft = (value, Time.unscaledTime),
                step => StepGoats("starvationSeconds", step));
            goatsHerd = Text(rows, "", new[] { "goats-herd", "mono" });
            VisualElement actions = Box(rows, new[] { "goats-actions" });
            goatsReset = Btn(actions, "Reset to defaults", ResetGoatTuning, new[] { "dev-button", "goats-reset" });
            goatsReset.tooltip = Tips.GoatsReset(200, 120);
            goatsStatus = Text(actions, "", new[] { "goats-status", "mono" });
            goatsMeals.parent.tooltip = "Meals of stored energy for a kid; a kid halves it · more: fewer births · all goats here";
            goatsStarve.parent.tooltip = "Time with an empty belly before starving · all goats here";

            bool goatsHere = PestKind.ForSite(controller.Site).Contains(PestKind.Goats);
            for (int i = goatsFirst; i < rows.childCount; i++) Show(rows[i], goatsHere);
        }

        /// <summary>
        /// Returns null when freezing is available. With developer actions allowed, the only other
        /// case is a missing connection. Without them the server message is returned whatever the
        /// connection state.
        /// </summary>
        public static string FreezeUnavailableReason(bool developerActions, bool connected)
        {
            if (developerActions)
                return connected ? null : "Unavailable: not connected to the server.";
            return "Unavailable: this server does not allow developer actions (a development server with WORLD_DEBUG=1 does).";
        }

        /// <summary>
        /// When freezing is unavailable or the value would not change, the checkbox reverts to the
        /// pending wish, or else to the world state, without firing again. Otherwise the wish and
        /// its time are recorded before the action is sent.
        /// </summary>
        private void FreezeAnimalsChanged(bool on)
        {
            if (FreezeUnavailableReason(controller.DeveloperToolsEnabled, controller.Session?.Connected ?? false) != null
                || AnimalsFrozen == on)
            {
                freezeAnimals.SetValueWithoutNotify(freezeWanted ?? AnimalsFrozen);
                return;
            }
            freezeWanted = on;
            freezeWantedAt = Time.unscaledTime;
            controller.DevAction(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = on });
        }

        /// <summary>
        /// Frozen only when the world holds an object under "animalsFrozen". A null world, a
        /// missing key or any other value reads as not frozen.
        /// </summary>
        private bool AnimalsFrozen => controller.World?["animalsFrozen"] is JObject;

        /// <summary>
        /// A pending wish is dropped once the world matches it or after 10 seconds. Example:
        /// wanting frozen at t=5 while the world never changes drops the wish at t=16, and the
        /// checkbox falls back to false. The row is enabled only when no unavailability reason
        /// exists.
        /// </summary>
        private void RefreshFreeze()
        {
            bool frozen = AnimalsFrozen;
            if (freezeWanted is bool wanted && (wanted == frozen || Time.unscaledTime - freezeWantedAt > 10f))
                freezeWanted = null;
            bool shown = freezeWanted ?? frozen;
            if (freezeAnimals.value != shown) freezeAnimals.SetValueWithoutNotify(shown);
            string reason = FreezeUnavailableReason(controller.DeveloperToolsEnabled, controller.Session?.Connected ?? false);
            if (freezeAnimals.parent.enabledSelf != (reason == null)) freezeAnimals.parent.SetEnabled(reason == null);
            freezeNote.text = reason ?? (freezeWanted.HasValue
                ? "Waiting for the server…"
                : frozen ? "Frozen: the goats, cows, Bridge and the chickens stand still." : "Off: the animals move.");
        }
    }
}
