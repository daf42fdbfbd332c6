/*
 * Builds and lays out the Hud's developer tools column. BuildDevPanel creates a heading, a scroll
 * view of lab entries, dev actions and group toggles with their panels, and an add-seeds popover
 * that sits in the overlay layer. Dev actions go to the controller as JObject requests keyed by
 * "type". Adding seeds goes through controller.Submit, which reports whether the request was sent.
 * FitDevPanel uses DevPanelRoom to place the panel absolutely under the context column or top bar,
 * and YieldColumn caps the column so the panel can show its first button. The remaining members
 * read back panel state and label text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // The developer tools column: the datafile and lab entries, the dev actions, the
        // group toggles and their panels, and the add-seeds popover.
        private void BuildDevPanel(VisualElement parent)
        {
            // The panel starts with the hidden class, so FitDevPanel treats it as hidden until
            // something removes that class.
            devPanel = Box(parent, "dev-panel", "glass", "hidden");
            var heading = Box(devPanel, "dev-panel-heading-row");
            Text(heading, "Dev", "dev-panel-heading", "w7");
            CloseX(heading, "dev-panel-close", DismissDevPanel, "close-x");
            // Everything below the heading goes in this scroll view, so the heading and close
            // button stay fixed while the rest scrolls; DevPanelFloorNatural measures from this
            // view's top.
            devScroll = new ScrollView(ScrollViewMode.Vertical);
            devScroll.AddToClassList("dev-panel-scroll");
            devPanel.Add(devScroll);
            datafileToggle = Btn(devScroll, "Save / Load datafiles…",
                OpenDatafiles, "dev-button");
            BuildCharacterCreatorEntry(devScroll);
            BuildCharacterLabEntry(devScroll);
            BuildDogLabEntry(devScroll);
            devActions = Box(devScroll, "dev-actions");
            // Grow selected does nothing when no cell is selected; otherwise it sends debug.grow
            // with all false and the cell's index, while the next button sends all true and no
            // cell.
            growSelected = Btn(devActions, "Grow selected · next stage",
                () => { if (controller.SelectedCell != null) controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = controller.SelectedCell.index }); }, "dev-button");
            Btn(devActions, "Grow all · next stage",
                () => controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = true }), "dev-button");
            // RefreshAddSeeds runs before the toggle so the popover's labels and enabled states
            // match the pouch as it opens; ToggleDevMenu closes the popover instead if it was
            // already open.
            addSeedsToggle = Btn(devActions, "Add seeds",
                () => { RefreshAddSeeds(); ToggleDevMenu(addSeedsMenu, addSeedsToggle); }, "dev-button");
            addSeedsToggle.name = "dev-add-seeds";
            // Next step jumps to the current tutorial step plus one, or to step 1 with no current
            // tutorial; finish passes int.MaxValue. Both buttons start hidden.
            tutorialNext = Btn(devActions, "Tutorial · next step", () => JumpTutorial((TutorialNow?.Step ?? 0) + 1),
                "dev-button", "tutorial-dev", "hidden");
            tutorialFinish = Btn(devActions, "Finish this tutorial", () => JumpTutorial(int.MaxValue),
                "dev-button", "tutorial-dev", "hidden");
            // The switch starts from the field's current highlight state and writes every change
            // back; the tooltip goes on the row that Check creates as the toggle's parent.
            highlightAnimals = Check(devActions, "Highlight animals",
                FieldHooks.GetAnimalHighlight(), value => FieldHooks.SetAnimalHighlight(value));
            highlightAnimals.parent.tooltip =
                "Highlight animals: beams on goats, Bridge, chickens · view only";
            var groups = Box(devScroll, "dev-groups");
            // Each group button only flips the matching PanelOpen property.
            graphicsToggle = Btn(groups, "▶ Graphics", () => GraphicsPanelOpen = !GraphicsPanelOpen, "dev-button", "graphics-toggle");
            graphicsToggle.name = "dev-graphics";
            graphicsToggle.tooltip = "Graphics: time of day, anti-aliasing, wind, test maps";
            interfaceToggle = Btn(groups, "▶ Interface", () => InterfacePanelOpen = !InterfacePanelOpen, "dev-button", "interface-toggle");
            interfaceToggle.tooltip = "Interface: controls, debug info, panel sizes, pouch";
            gameplayToggle = Btn(groups, "▶ Gameplay", () => GameplayPanelOpen = !GameplayPanelOpen, "dev-button", "gameplay-toggle");
            gameplayToggle.tooltip = "Gameplay: God Mode, Action speed ×10, gameplay configs · own progression only";
            var animalsRow = Box(groups, "dev-group-row");
            animalsToggle = Btn(animalsRow, "▶ Animals", () => AnimalsPanelOpen = !AnimalsPanelOpen, "dev-button", "animals-toggle", "dev-group-gap");
            animalsToggle.tooltip = "Animals: freeze, add goat, goat tuning";
            // The Animals toggle shows only when the site has at least one pest kind.
            Show(animalsToggle, PestKind.ForSite(controller.Site).Count > 0);
            plantsToggle = Btn(animalsRow, "▶ Plants", () => PlantsPanelOpen = !PlantsPanelOpen, "dev-button", "plants-toggle");
            plantsToggle.tooltip = "Plants: the tree tools, and the growth look of the selected plant with sliders to try it";
            var mediaRow = Box(groups, "dev-group-row");
            soundsToggle = Btn(mediaRow, "▶ Sounds", () => SoundsPanelOpen = !SoundsPanelOpen, "dev-button", "sounds-toggle", "dev-group-gap");
            soundsToggle.tooltip = "Sounds: play or stop each site clip";
            musicToggle = Btn(mediaRow, "▶ Music", () => MusicPanelOpen = !MusicPanelOpen, "dev-button", "music-toggle");
            musicToggle.tooltip = "Music: on or off, what plays now, and play any track · picks last this session";
            ShowMusicEntry();
            shotsToggle = Btn(groups, "▶ Shots", () => ShotsPanelOpen = !ShotsPanelOpen, "dev-button", "shots-toggle");
            shotsToggle.tooltip = "Shots: camera at each solved video shot";
            playerToggle = Btn(groups, "▶ Player", () => PlayerPanelOpen = !PlayerPanelOpen, "dev-button", "player-toggle");
            playerToggle.tooltip = "Player: Dev tree, XP, reset progression, load a config · own progression only";
            resetToggle = Btn(groups, "▶ Reset", () => ResetPanelOpen = !ResetPanelOpen, "dev-button", "reset-toggle");
            resetToggle.tooltip = "Reset: clear and reset actions · each asks first";
            BuildGraphicsPanel();
            BuildInterfacePanel();
            BuildAnimalsPanel();
            BuildPlantsPanel();
            BuildSoundsPanel();
            BuildMusicPanel();
            BuildResetPanel();
            BuildShotsPanel();
            BuildPlayerPanel();
            BuildGameplayPanel();
            BuildGraphicsMapPanel();
            // AddSeeds writes its outcome to this line, and PouchStatusForTest and DevResultText
            // read it back.
            devResult = Text(devScroll, "", "dev-result");

            // The popover sits in the overlay layer, not inside the panel, so the panel's scroll
            // view does not clip it; it takes the dev sizing.
            addSeedsMenu = Box(overlayLayer, "dev-popover", "hidden");
            InheritSizing(addSeedsMenu, "dev", Vector2.zero);
            DialogHeader(addSeedsMenu, () => CloseDevMenus(), null, "Add seeds")
                .name = "dev-add-seeds-close";
            Text(addSeedsMenu, "Select a pouch to add 5 dry seeds.",
                "dev-popover-text", "mono");
            var seedScroll = new ScrollView(ScrollViewMode.Vertical);
            seedScroll.AddToClassList("dev-popover-scroll");
            addSeedsMenu.Add(seedScroll);
            // Exactly ten choice buttons are made, one for each slot of an upgraded pouch;
            // RefreshAddSeeds hides the ones past the pouch's size.
            for (var index = 0; index < 10; index++)
            {
                // The index is copied so each click handler captures its own slot number, not the
                // loop variable's final value of 10.
                var slotIndex = index;
                addSeedChoices.Add(Btn(seedScroll, "Empty pouch",
                    () => AddSeeds(slotIndex), "dev-button", "dev-popover-button", "seed-choice", "mono"));
            }

            addSeedsStatus = Text(addSeedsMenu, "", "dev-popover-status", "mono");
            datafileStatus = Text(null, "", "dialog-text", "datafile-status");
        }

        // The Character Lab entry, shown only when a Character Lab host resolves on this target.
        private void BuildCharacterLabEntry(VisualElement parent)
        {
            characterLabEntry = Btn(parent, "Character Lab",
                OpenCharacterLab, "dev-button");
            characterLabEntry.name = "dev-character-lab";
            characterLabEntry.tooltip =
                "Inspect the Cast of 16, orbit/zoom, test motions at 1x/1/2x/1/4x, and send screenshots.";
            Show(characterLabEntry, CharacterLabHost != null);
        }

        // The Dog Lab entry, shown only when a Dog Lab host resolves on this target.
        private void BuildDogLabEntry(VisualElement parent)
        {
            dogLabEntry = Btn(parent, "Dog Lab",
                OpenDogLab, "dev-button");
            dogLabEntry.name = "dev-dog-lab";
            dogLabEntry.tooltip =
                "Inspect all dog breeds, orbit/zoom, test gaits, postures, expressions, lighting, rain/wet coat, and sloped ground.";
            Show(dogLabEntry, DogLabHost != null);
        }

        // The label of the button that runs the pouch upgrade or its way back
        public static string PouchToggleLabel(bool upgraded)
        {
            return upgraded ? "Pouch back to 5 species" : "Pouch upgrade: 10 species";
        }

        // The plain sentence for a downgrade, naming the plants that move out of the pouch
        public static string PouchDowngradeNote(IEnumerable<string> movedNames)
        {
            // The names are read into a list once, so they are counted and joined from the same
            // list. ["Fern"] gives "Pouch back to 5 species. Fern moves to Other seeds with all
            // its seeds."; two names take "move" and "their".
            var moved = movedNames.ToList();
            if (moved.Count == 0)
            {
                return "Pouch back to 5 species. Slots 6–10 were empty.";
            }

            return "Pouch back to 5 species. " + string.Join(", ", moved) + " "
                + (moved.Count == 1 ? "moves" : "move") + " to Other seeds with all "
                + (moved.Count == 1 ? "its" : "their") + " seeds.";
        }

        // Upgrades a five-slot pouch, or downgrades a larger one and keeps the note up front.
        private void TogglePouch()
        {
            // Uses the current view model when there is one, else builds one. A pouch of five or
            // fewer slots is upgraded, and anything larger is downgraded.
            var pouch = (current ?? ViewModel()).Pouch;
            if (pouch.Count <= 5)
            {
                controller.DevAction(new JObject { ["type"] = "debug.pouch.upgrade" });
                return;
            }

            // Only the five slots the upgrade added
            var additional = new HashSet<string> { "slot-6", "slot-7", "slot-8", "slot-9", "slot-10" };
            // The note's names are gathered before the downgrade goes out, from slots 6–10 that
            // hold a species. They are ordered by the number after "slot-" (Substring(5)), so
            // slot-10 follows slot-9 instead of slot-1 as a string sort would put it.
            var held = pouch.Where(slot => additional.Contains(slot.SlotId) && slot.Species != null)
                .OrderBy(slot => int.Parse(slot.SlotId.Substring(5), System.Globalization.CultureInfo.InvariantCulture))
                .Select(slot => slot.Name);
            var note = PouchDowngradeNote(held);
            controller.DevAction(new JObject { ["type"] = "debug.pouch.downgrade" });
            // The note is kept whatever DevAction does, since its result is not read.
            pouchNote = note;
        }

        public string PouchStatusForTest => devResult?.text;
        public string DevResultText => devResult?.text;

        private void ShowFreezeTime(float hour)
        {
            if (freezeLabel == null) return;
            // Repeat wraps the hour into [0, 24) before rounding to minutes. The % 1440 folds a
            // value that rounds up to 1440 (23.9995 h) back to 0 so the DateTime hour stays below
            // 24. For example, 13.5 gives 810 minutes, which prints as 1:30 with the afternoon
            // marker in h:mm tt.
            var minutes = Mathf.RoundToInt(Mathf.Repeat(hour, 24f) * 60f) % 1440;
            var time = new DateTime(2000, 1, 1, minutes / 60, minutes % 60, 0);
            freezeLabel.text = "Freeze day/night cycle (" + time.ToString("h:mm tt", SiteRules.Numbers) + ")";
        }
        public string FreezeLabelText => freezeLabel?.text;

        public void SetTimeOfDayForTest(float hour) => timeOfDay.value = hour;
        public void SetHighlightAnimalsForTest(bool on) => highlightAnimals.value = on;
        private void AddSeeds(int index)
        {
            // ElementAtOrDefault gives null for an index past the pouch, so such a choice gets the
            // same message as a slot with no species.
            var slot = (current ?? ViewModel()).Pouch.ElementAtOrDefault(index);
            if (slot == null || slot.Species == null)
            {
                addSeedsStatus.text = "Assign a species to this pouch first.";
                return;
            }

            // This request goes through Submit, whose tuple says whether it was sent and, if not,
            // gives the problem that GameText.DevProblem turns into text.
            var (sent, _, problem) = controller.Submit(new JObject
            {
                ["type"] = "debug.seeds.add",
                ["slotId"] = slot.SlotId,
                ["species"] = slot.Species,
            });
            addSeedsStatus.text = sent
                ? "Adding 5 " + slot.Name + " seeds…"
                : "Not sent: " + GameText.DevProblem(problem);
            devResult.text = sent ? "Change queued for server confirmation." : GameText.DevProblem(problem);
            // The button carries dev-sent for 400 ms as a click flash whether or not the send
            // succeeded, and addSeedsSent counts every click that reached Submit.
            addSeedChoices[index].AddToClassList("dev-sent");
            addSeedChoices[index].schedule.Execute(() => addSeedChoices[index].RemoveFromClassList("dev-sent")).StartingIn(400);
            addSeedsSent++;
        }

        public int AddSeedsClicks => addSeedsSent;
        public string AddSeedsStatus => addSeedsStatus?.text;

        private void RefreshAddSeeds()
        {
            var pouch = (current ?? ViewModel()).Pouch;
            // Choices are enabled only with developer tools on, a connected session and no
            // datafile operation running; each one also needs an assigned species.
            var enabled = controller.DeveloperToolsEnabled && controller.Session?.Connected == true && !datafileBusy;
            for (var index = 0; index < addSeedChoices.Count; index++)
            {
                var slot = index < pouch.Count ? pouch[index] : null;
                var choice = addSeedChoices[index];
                // At least five choices show, or as many as the pouch has slots, so an upgraded
                // pouch shows all ten.
                Show(choice, index < Math.Max(5, pouch.Count));
                var label = slot == null || slot.Species == null
                    ? "Empty pouch" : $"{slot.Name} · {slot.Seeds}";
                // The label is written only when it differs, so repeated refreshes leave an
                // unchanged button alone.
                if (choice.text != label) choice.text = label;
                choice.SetEnabled(enabled && slot?.Species != null);
                choice.tooltip = slot?.Species != null
                    ? "Add 5 dry seeds" : "Assign a species first";
            }
        }

        // The body panel's laid-out height down to its first shown button, unscaled;
        // the last measured value stands while the layout is not ready.
        private float DevPanelFloorNatural()
        {
            // The footer is the first Button in the scroll content that is displayed and has a
            // laid-out height; Query with nulls matches any Button.
            var footer = devScroll.contentContainer.Query<Button>(null, null)
                .Where(button => button.resolvedStyle.display == DisplayStyle.Flex && button.layout.height > 0).First();
            var box = devPanel.resolvedStyle;
            // The floor is the scroll's top offset plus that button's height, vertical margins,
            // and the panel's bottom padding and border. For example, with y 40, height 28,
            // margins 4 + 4, padding 8 and border 1, it gives 85. With no such button, or a NaN
            // layout, the previous devPanelFloor stands.
            if (footer != null && devScroll.layout.height >= 0 && !float.IsNaN(devScroll.layout.y))
            {
                devPanelFloor = devScroll.layout.y + footer.layout.height
                    + footer.resolvedStyle.marginTop + footer.resolvedStyle.marginBottom
                    + box.paddingBottom + box.borderBottomWidth;
            }

            return devPanelFloor;
        }

        /// <summary>
        /// Scaled by DevPanelScale so it compares with heights in the hud's layout space.
        /// </summary>
        public float DevPanelFloorShown => DevPanelFloorNatural() * DevPanelScale;

        // The room for the dev panel in the hud's own layout space: its left and top under the
        // context column (site mode) or the top bar, the floor above the dock row or the
        // developer bar, the column's top, and whether the panel sits in the column.
        private (float x, float top, float bottom, float roof, bool inColumn)? DevPanelRoom()
        {
            // The !(> 0) form also rejects a NaN height.
            if (hud == null || !(hud.layout.height > 0)) return null;

            var column = ContextColumn;
            // The column counts only in site mode, when it is displayed and both its content and
            // its world bound exceed 1 pixel; otherwise the panel goes under the top bar.
            var inColumn = SiteMode && column != null && column.resolvedStyle.display == DisplayStyle.Flex
                && column.contentContainer.layout.height > 1f && column.worldBound.height > 1f;
            var area = inColumn ? column.worldBound : hud.Q(null, "topbar").worldBound;
            if (float.IsNaN(area.yMax) || float.IsNaN(area.xMin)) return null;
            // The seam is the area's bottom-left corner in hud space: its x becomes the panel's
            // left, and the panel's top sits 10 below it.
            var seam = hud.WorldToLocal(new Vector2(area.xMin, area.yMax));
            // The floor is the dock row's top when it shows in site mode, else the developer bar's
            // top when it shows, else the hud's bottom; the returned bottom keeps 8 above it.
            var floor = SiteMode && !dockRow.ClassListContains("hidden")
                ? hud.WorldToLocal(dockRow.worldBound.min).y
                : (!developerBar.ClassListContains("hidden") ? hud.WorldToLocal(developerBar.worldBound.min).y : hud.layout.height);
            // The roof is the column's top in column mode, else the seam itself.
            var lowest = inColumn ? hud.WorldToLocal(column.worldBound.min).y : seam.y;
            return (seam.x, seam.y + DevPanelGapAbove, floor - DevPanelGapBelow, lowest, inColumn);
        }

        // The most the panel may ask of the room: two thirds of the column's span in a
        // column, the whole room otherwise.
        private static float DevPanelFloorRoom((float x, float top, float bottom, float roof, bool inColumn) room)
            => room.inColumn ? (room.bottom - DevPanelGapAbove - room.roof) * 0.6666666f : room.bottom - room.top;

        private void FitDevPanel()
        {
            // The panel is placed here only when touch is off and it is a direct child of the hud.
            var surface = !touchActive && devPanel.parent == hud;
            var hidden = devPanel.ClassListContains("hidden");

            // Nothing to place: release an absolute placement left from the surface and
            // hand back any column yield.
            if (!surface || (hidden && openPullOuts.Count == 0))
            {
                if (!surface && devPanel.style.position.value == Position.Absolute)
                {
                    devPanel.style.position = StyleKeyword.Null;
                    devPanel.style.top = devPanel.style.left = devPanel.style.maxHeight = StyleKeyword.Null;
                }

                YieldColumn(0);
                devPanelPlace = null;
                return;
            }

            var roomed = DevPanelRoom();
            // A null room leaves the previous placement and column cap as they are.
            if (roomed == null) return;
            var (left, top, floor, roofTop, inColumn) = roomed.Value;
            // A shown panel is moved to the hud's last child so it draws over its siblings; the
            // index check skips the move when it is already last.
            if (!hidden && hud.IndexOf(devPanel) != hud.childCount - 1) devPanel.BringToFront();

            // fit is the span from the column's top to 10 above the floor.
            var fit = floor - DevPanelGapAbove - roofTop;

            // In a column, the column yields what the panel's floor does not need and the
            // panel moves up to sit a gap below the yielded column.
            if (inColumn && fit > 0f)
            {
                // The column keeps fit minus the panel's floor, and the floor's share is capped at
                // two thirds of fit. For example, bottom 700 and roof 100 give fit 590; a floor of
                // 85 yields a column cap of 505, the top becomes at most 615, and 85 is left to
                // the floor.
                var most = fit - Mathf.Min(DevPanelFloorNatural() * DevPanelScale, DevPanelFloorRoom(roomed.Value));
                YieldColumn(most);
                // Min means the top only ever rises from the seam, never drops below it.
                top = Mathf.Min(top, roofTop + most + DevPanelGapAbove);
            }
            else YieldColumn(0);

            devPanelPlace = new Vector2(left, top);

            devPanel.style.position = Position.Absolute;
            devPanel.style.left = left;
            devPanel.style.top = top;
            devPanel.style.marginTop = 0;

            // The height cap from the floor, never negative.
            var cap = Mathf.Max(0f, floor - top) / DevPanelScale;
            // Dividing by DevPanelScale turns hud space into the panel's own units; the style is
            // rewritten only when the cap moves by more than 0.5.
            if (Mathf.Abs(devPanel.style.maxHeight.value.value - cap) > 0.5f) devPanel.style.maxHeight = cap;

            // dev-scrolling marks the panel while its content is more than 1 pixel taller than the
            // viewport.
            var overflows = devScroll.contentContainer.layout.height > devScroll.contentViewport.layout.height + 1f;
            devPanel.EnableInClassList("dev-scrolling", overflows);
        }

        // Caps the context column at the given height, or hands back a standing cap when
        // there is nothing to yield; a cap within 0.5 of the one set is left alone.
        private void YieldColumn(float most)
        {
            var column = ContextColumn;
            if (column == null) return;
            // The column panel's applied scale converts a hud-space height into the column's own
            // units, falling back to 1 when it is missing or not positive.
            var applied = Resized(ColumnPanel)?.Applied ?? 1f;
            var scale = applied > 0f ? applied : 1f;
            var up = workspace != null ? workspace.contentRect.height : float.NaN;
            // A yield of zero or less, or one within 0.5 of the workspace's content height, counts
            // as none. With no workspace, up is NaN, the comparison is false, and any positive
            // amount is used.
            var limit = most > 0 && !(most >= up - 0.5f) ? Mathf.Max(0f, most) / scale : 0f;

            if (limit <= 0)
            {
                if (columnYield <= 0f) return;
                columnYield = 0f;
                // The cap is handed back as 100/scale percent instead of being cleared, so scale
                // 0.8 gives 125%; this happens only while a yield is standing.
                column.style.maxHeight = new StyleLength(new Length(100 / scale, LengthUnit.Percent));
                return;
            }

            var held = column.style.maxHeight;
            // A standing pixel cap within 0.5 of the new limit is kept, so repeated fits do not
            // restyle the column.
            if (columnYield > 0 && held.keyword == StyleKeyword.Undefined && held.value.unit == LengthUnit.Pixel
                && Mathf.Abs(held.value.value - limit) < 0.5f) return;

            columnYield = limit;
            column.style.maxHeight = limit;
        }

        /// <summary>
        /// True only while a yield stands and the column's content is taller than it by more than
        /// 0.5.
        /// </summary>
        public bool ColumnMakesRoomForDevPanel => columnYield > 0f && ContextColumn?.contentContainer.layout.height > columnYield + 0.5f;
        public void CloseDevMenusForTest() => CloseDevMenus();

        public int? DebugCountForTest { get; set; }

        public string DebugToggleTextForTest => debugToggle?.text;
        public VisualElement DevPanelElement => devPanel;

        public Button DevToggleForTest => devToggle;
        public Button DebugToggleForTest => debugToggle;
        public VisualElement DebugMessagesPanelForTest => debugMessagesPanel;
        public bool DebugMessagesOpen => debugMessagesPanel != null && !debugMessagesPanel.ClassListContains("hidden");
        public VisualElement DevBarMorePanelForTest => devBarMorePanel;

        public Button AddSeedsToggleForTest => addSeedsToggle;

        public VisualElement AddSeedsMenuForTest => addSeedsMenu;
        public bool AddSeedsOpen => DevMenuOpen;

        public Button PullOutToggleForTest(string name) => PullOutToggle(PullOutForTest(name).Item1);
        public bool PullOutOpenForTest(string name) => PullOutOpen(PullOutForTest(name).Item1);
        public ScrollView DevPanelScroll => devScroll;

        /// <summary>
        /// The column is the mission card's nearest ScrollView ancestor, so this is null when the
        /// card sits in none.
        /// </summary>
        public ScrollView ContextColumn => missionCard.GetFirstAncestorOfType<ScrollView>();

        public void AddDevButtonsForTest(int count)
        {
            for (var index = 0; index < count; index++)
            {
                // The added buttons have no click action, and fonts are applied to the actions box
                // once they are all in.
                Btn(devActions, $"Test tool {index + 1}", null, "dev-button", "dev-test-button");
            }
            UiFonts.Apply(devActions);
        }

        private static Toggle Check(VisualElement parent, string text, bool value, Action<bool> changed,
            string rowClass = "dev-toggle-row", string labelClass = "dev-label")
        {
            var row = Box(parent, rowClass);
            // The toggle is styled as a switch. Clicking its label flips the value, which fires
            // the changed callback just like a direct click.
            var toggle = AsSwitch(new Toggle { value = value });
            toggle.AddToClassList("dev-check");
            if (changed != null) toggle.RegisterValueChangedCallback(change => changed(change.newValue));
            row.Add(toggle);
            var label = Text(row, text, labelClass);
            label.RegisterCallback<ClickEvent>(_ => toggle.value = !toggle.value, TrickleDown.NoTrickleDown);
            label.AddToClassList("pickable");
            return toggle;
        }

        private void PlaceDebugMessagesPanel()
        {
            // Touch: keep it over its own toggle and inside the viewport
            if (touchActive)
            {
                KeepSurfaceInside(debugMessagesSurface);
                return;
            }

            // A bar with no positive width, NaN included, leaves the messages panel where it was.
            if (developerBar == null || !(developerBar.worldBound.width > 0)) return;
            // Rects are converted to root space so the bar and the More panel compare in one
            // space.
            var barRect = root.WorldToLocal(developerBar.worldBound);

            // With the bar's "More" panel showing, place above whichever rect rises highest.
            float gatherTop;
            if (DevBarMoreOpen && devBarMorePanel.worldBound.height > 0)
            {
                var morePanelRect = root.WorldToLocal(devBarMorePanel.worldBound);
                gatherTop = Mathf.Min(barRect.yMin, morePanelRect.yMin);
            }
            else
            {
                gatherTop = barRect.yMin;
            }

            // The panel is placed against the bar's right edge, above the highest top found.
            PlaceOverDevBar(debugMessagesPanel, barRect.xMax, gatherTop);
        }

        private void ToggleDevMenu(VisualElement menu, Button anchor)
        {
            // Hidden is read before CloseDevMenus, so a click on an already open menu only closes
            // it.
            var hidden = menu.ClassListContains("hidden");
            CloseDevMenus();
            if (!hidden) return;
            ShowDevSurface(addSeedsSurface, menu, true);
            SetPicking(menu);

            // Placed now and again after one frame, once the menu has a laid-out rect to measure.
            menu.pickingMode = PickingMode.Position;
            UiFonts.Apply(menu);
            menu.BringToFront();
            menu.schedule.Execute(() => PlaceDevMenu(menu, anchor));
            PlaceDevMenu(menu, anchor);
        }

    }
}
