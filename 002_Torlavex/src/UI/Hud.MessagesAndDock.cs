/*
 * Builds and refreshes parts of the in-game HUD: paged message lists that either follow the newest
 * entry or keep the reader's scroll position, the land inspector with a toggled diagnostics panel,
 * and the bottom dock with compass, pouch cards and seed menus. Each message list keeps its own
 * state: start index, the range it last rendered, its saved scroll offset and a follow flag. With
 * that state RenderMessages can append only new rows when nothing earlier shifted, and every
 * scroll change waits for the next geometry pass through AfterLayout. RefreshPouch rebuilds the
 * card row only when a composite key changes, then updates counts, shortcuts and tooltips in place
 * on every call. CaptureStates lists named actions that put the HUD into states for screenshot
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>The row of mission dots as shown right now — (finished, current, total) — for testing.</summary>
        public (int done, int current, int total) MissionStepsShownForTest =>
            MissionStepsForTest(missionSteps);

        //§testable-pure
        static (int done, int current, int total) MissionStepsForTest(VisualElement steps)
        {
            // A null row gives (0, -1, 0), so "no current dot" reads the same as FindIndex finding
            // none.
            if (steps == null) return (0, -1, 0);
            // The children are listed once so the counts and the index come from the same
            // snapshot.
            var children = steps.Children().ToList();
            // For example, five dots with two marked done and the third marked now give (2, 2, 5).
            return (children.Count(s => s.ClassListContains("mission-progress-done")),
                children.FindIndex(s => s.ClassListContains("mission-progress-now")), children.Count);
        }

        /// <summary>
        /// Creates the scroll view for one channel and attaches it under parent; open reports
        /// whether the list is shown, so scroll tracking can ignore changes while it is hidden.
        /// </summary>
        private MessageListView MessageList(VisualElement parent, string channel, string empty,
            Button older, Func<bool> open)
        {
            var view = new MessageListView { Channel = channel, Empty = empty, Older = older, Open = open,
                List = new ScrollView(ScrollViewMode.Vertical) };
            view.List.AddToClassList("message-list");
            parent.Add(view.List);
            // Saves the reader's offset and whether they sit at the bottom, so later renders can
            // restore the position or keep following.
            view.List.verticalScroller.valueChanged += value =>
            {
                // A closed list, or one with zero or NaN viewport height, reports offsets that
                // would overwrite the saved position, so those changes are dropped.
                if (!view.Open()) return;
                if (!(view.List.contentViewport.layout.height > 0)) return;
                view.Scroll = value;
                view.Follow = AtBottom(view.List);
            };
            return view;
        }

        /// <summary>
        /// Counts as bottom when within 2 pixels of the end; e.g. content 500, viewport 190, offset
        /// 309 leaves 1, so the list is at the bottom.
        /// </summary>
        private static bool AtBottom(ScrollView list) =>
            list.contentContainer.layout.height - list.contentViewport.layout.height
            - list.scrollOffset.y <= 2f;

        /// <summary>
        /// Runs action once on the element's next GeometryChangedEvent and then unregisters, so
        /// scroll offsets are set only after the new content height is known.
        /// </summary>
        private static void AfterLayout(VisualElement element, Action action)
        {
            // The variable is declared before it is assigned so the lambda can refer to itself
            // when unregistering.
            EventCallback<GeometryChangedEvent> handler = null;
            handler = _ =>
            {
                element.UnregisterCallback(handler);
                action();
            };
            element.RegisterCallback(handler);
        }

        /// <summary>
        /// Shows entries from view.Start to the end of the channel, rebuilding everything or
        /// appending only new rows. allowFollow is false when paging back, so the view does not
        /// snap to the newest page.
        /// </summary>
        private void RenderMessages(MessageListView view, bool allowFollow = true)
        {
            using (PerfMarkers.HudMessages.Auto())
            {
            var messages = controller.Messages.ForChannel(view.Channel);
            int droppedOlder = controller.Messages.Older(view.Channel);
            // When entries are dropped from the front, every index shifts down by the number
            // dropped; e.g. Start 40, OlderSeen 3, now 8 dropped gives Start 35. A negative
            // OlderSeen means nothing was recorded yet, so no shift is made.
            if (view.Start >= 0 && droppedOlder > view.OlderSeen && view.OlderSeen >= 0)
            {
                view.Start = Math.Max(0, view.Start - (droppedOlder - view.OlderSeen));
                // Rendered rows no longer line up with the shifted indices, so a full rebuild
                // is forced.
                view.RenderedResets = -1;
            }
            view.OlderSeen = droppedOlder;
            // A negative Start means no page is chosen yet, so the list opens on the last
            // MessagePage entries.
            if (view.Start < 0) view.Start = Math.Max(0, messages.Count - MessagePage);
            // Clamps Start so it never passes the end after the log shrinks.
            view.Start = Math.Min(view.Start, messages.Count);
            // Live scroll values are trusted only when the list is open and laid out; otherwise
            // the values saved by the scroller callback are used.
            bool open = view.Open() && view.List.contentViewport.layout.height > 0;
            float scroll = open ? view.List.scrollOffset.y : view.Scroll;
            bool follow = allowFollow && (open ? AtBottom(view.List) : view.Follow);
            // Because && binds tighter than ||, a following view jumps back to the last page once
            // more than FollowedMessages rows are shown. Any view does so past MostNewMessages.
            // Both checks apply only when allowFollow is set, which keeps the number of rendered
            // rows bounded.
            if (allowFollow && (follow && messages.Count - view.Start > FollowedMessages
                || messages.Count - view.Start > MostNewMessages))
            {
                view.Start = Math.Max(0, messages.Count - MessagePage);
                follow = true;
            }
            int resets = controller.Messages.Resets;
            // Appending is possible only with the same reset count and start, and a previous end
            // past start that is still within the current count; a reset, a page change or a
            // shrunken log forces a full rebuild.
            bool incremental = view.RenderedResets == resets
                && view.RenderedStart == view.Start && view.RenderedEnd > view.Start
                && view.RenderedEnd <= messages.Count;
            // The rest of the method assumes rows from Start onward exist only when incremental is
            // true.
            if (!incremental) view.List.Clear();
            string messageClass = view.Channel == "debug" ? "mono" : "tabular";
            // The note about discarded history heads the list only on a full render whose first
            // page is shown.
            if (!incremental && view.Start == 0 && droppedOlder > 0)
                Text(view.List, droppedOlder == 1 ? "1 older message is not kept."
                    : droppedOlder.ToString("N0", SiteRules.Numbers) + " older messages are not kept.",
                    "history-empty", messageClass);
            // Appends begin at RenderedEnd so existing rows are kept untouched.
            for (int i = incremental ? view.RenderedEnd : view.Start; i < messages.Count; i++)
            {
                var item = Box(view.List, "message-item");
                var stamp = MessageTime(messages[i].time);
                Text(item, stamp.compact, "message-time", messageClass).tooltip = stamp.full;
                var text = Text(item, messages[i].message, "message-text", messageClass);
                // Keeps the newest entry and its label so MessageUpdated can patch that text
                // without a rebuild.
                if (i == messages.Count - 1) { view.LastEntry = messages[i]; view.LastText = text; }
                // On appends the fonts are applied row by row, because the list-wide call below
                // runs only after a full rebuild.
                if (incremental) UiFonts.Apply(item);
            }
            // The placeholder is added only on a full rebuild, because an incremental pass needs
            // at least one message.
            if (messages.Count == 0)
                Text(view.List, view.Empty, "history-empty", messageClass);
            if (!incremental) UiFonts.Apply(view.List);
            view.RenderedStart = view.Start;
            view.RenderedEnd = messages.Count;
            view.RenderedResets = resets;
            // Records the messageVersion this view reflects.
            view.Rendered = messageVersion;
            FitMessageList(view.List);
            view.Follow = follow;
            view.Scroll = scroll;
            // The "older" button appears only when entries before Start exist.
            Show(view.Older, view.Start > 0);
            // Scrolling waits for layout so the offset is measured against the new content height;
            // following requests the largest offset to reach the newest entry.
            if (open || view.Open())
                AfterLayout(view.List.contentContainer, () =>
                {
                    view.List.scrollOffset = new Vector2(0, follow ? float.MaxValue : scroll);
                    view.Scroll = view.List.scrollOffset.y;
                });
            }
        }

        /// <summary>
        /// When the changed entry is the last one rendered, its label is edited directly. When it
        /// lies elsewhere in the rendered range, RenderedResets is set to -1 so the next
        /// RenderMessages fails its incremental check and rebuilds. Entries are matched by
        /// reference, and entries outside the range are ignored.
        /// </summary>
        private void MessageUpdated(MessageListView view, MessageLog.Entry entry)
        {
            // Nothing is rendered, so there is nothing to patch.
            if (view == null || view.RenderedEnd <= view.RenderedStart) return;
            if (ReferenceEquals(view.LastEntry, entry) && view.LastText != null)
            {
                view.LastText.text = entry.message;
                return;
            }
            var messages = controller.Messages.ForChannel(view.Channel);
            for (int i = view.RenderedStart; i < Math.Min(view.RenderedEnd, messages.Count); i++)
                if (ReferenceEquals(messages[i], entry)) { view.RenderedResets = -1; break; }
        }

        /// <summary>
        /// Caps the list at 190, or at 24% of the root height when that is smaller; e.g. a root of
        /// 600 gives 144. A NaN or zero height before the first layout falls back to 190.
        /// </summary>
        private void FitMessageList(ScrollView list)
        {
            float height = root.layout.height;
            list.style.maxHeight = float.IsNaN(height) || height <= 0 ? 190 : Mathf.Min(190, height * 0.24f);
        }

        /// <summary>
        /// Moves Start back one page and renders without following. After layout it adds the growth
        /// in content height to the old offset, so the rows the reader was viewing stay in place;
        /// e.g. offset 100 with height growing from 400 to 700 gives 400.
        /// </summary>
        private void ShowOlderMessages(MessageListView view)
        {
            // Offset and height are read before rendering, since the render changes both.
            float scroll = view.List.scrollOffset.y, height = view.List.contentContainer.layout.height;
            view.Start = Math.Max(0, view.Start - MessagePage);
            RenderMessages(view, false);
            AfterLayout(view.List.contentContainer, () =>
            {
                view.List.scrollOffset = new Vector2(0, scroll + view.List.contentContainer.layout.height - height);
                view.Scroll = view.List.scrollOffset.y;
                view.Follow = AtBottom(view.List);
            });
        }

        /// <summary>
        /// After layout, the saved offset is restored only if the list was opened before and was
        /// not following; a first opening or a following list goes to the newest entry.
        /// </summary>
        private void MessagesOpened(MessageListView view) => AfterLayout(view.List, () =>
        {
            view.List.scrollOffset = new Vector2(0, view.Opened && !view.Follow ? view.Scroll : float.MaxValue);
            view.Opened = true;
            view.Scroll = view.List.scrollOffset.y;
        });

        //§testable-pure
        private static (string compact, string full) MessageTime(long milliseconds)
        {
            // Converts Unix milliseconds to local time: a 12-hour time with seconds for the row
            // and a full date and time for the tooltip, both formatted with SiteRules.Numbers.
            var local = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime();
            return (local.ToString("hh:mm:ss tt", SiteRules.Numbers),
                local.ToString("M/d/yyyy, h:mm:ss tt", SiteRules.Numbers));
        }

        // ----------------------------------------------------- Land &
        // Stewardship inspector (right column).

        private void BuildInspector(VisualElement parent)
        {
            statusPanel = Box(parent, "status-panel", "glass");
            // The name lets the panel be found by name queries.
            statusPanel.name = "land-stewardship";
            BuildLand(statusPanel);

            // Developer diagnostics, collapsible.
            diagnostics = Box(parent, "debug-panel", "hidden");
            // Diagnostics start hidden; the close button in the heading calls the same toggle.
            var dbgHead = Box(diagnostics, "debug-heading-row");
            Text(dbgHead, "Prototype diagnostics", "debug-heading", "w7");
            CloseX(dbgHead, "diagnostics-close", ToggleDiagnostics, "close-x");
            diagnosticsText = Text(diagnostics, "", "debug-text", "mono");
        }

        /// <summary>
        /// Setting shows or hides the panel and marks the HUD dirty so its contents refresh;
        /// reading checks the hidden class.
        /// </summary>
        public bool DiagnosticsOpen
        {
            set { Show(diagnostics, value); dirty = true; }
            get { return !diagnostics.ClassListContains("hidden"); }
        }
        public string DiagnosticsShownText => diagnosticsText?.text;
        /// <summary>
        /// Unlike the getter above, this checks for null, so it can be read before the panel is
        /// built.
        /// </summary>
        public bool DiagnosticsShown => diagnostics != null && !diagnostics.ClassListContains("hidden");

        private void ToggleDiagnostics()
        {
            // Opening is refused without developer tools, but an open panel can always be closed.
            if (!controller.DeveloperToolsEnabled && diagnostics.ClassListContains("hidden")) return;
            Show(diagnostics, diagnostics.ClassListContains("hidden"));
            dirty = true;
        }

        private void RefreshInspector(SiteViewModel view)
        {
            RefreshLand(view);
        }

        // ----------------------------------------------------- Dock: jobs, compass,
        // ----------------------------------------------------- pouch and menus (bottom)

        private void BuildDock(VisualElement dock)
        {
            // Jobs come first, then the toolbar with compass, species group and seed menus in that
            // order.
            BuildJobs(dock);
            toolbar = Box(dock, "toolbar", "glass");
            // Column 1: compass.
            var compassBox = Box(toolbar, "compass");
            compass = new CompassDial();
            compassBox.Add(compass);
            Text(compassBox, "North up", "compass-label");
            speciesGroup = Box(toolbar, "species-group");
            // Created detached, because RefreshPouch clears speciesGroup and adds the menu stack
            // back after the cards each time it rebuilds.
            seedMenus = Box(null, "seed-menu-stack");
            Box(seedMenus, "seed-menu-divider");
            var seedBank = dockSeedBank = Btn(seedMenus, "", OpenSeedBank, "seed-bank-button");
            seedBank.tooltip = "Seed bank";
            var seedBankArt = Box(seedBank, "seed-bank-art");
            seedBankArt.style.backgroundImage = Image("seed-trays.png");
            seedBankArt.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            // The background is pinned at 74% down from the top, so the covered image shows that
            // part of the picture.
            seedBankArt.style.backgroundPositionY =
                new BackgroundPosition(BackgroundPositionKeyword.Top, new Length(74, LengthUnit.Percent));
            Text(seedBank, "Seed bank", "seed-bank-label");
            // Opens the inventory on the first pouch slot's id, or on null when the pouch is
            // empty.
            var allSeedsButton = allSeeds = Btn(seedMenus, "", () =>
            {
                var model = ViewModel();
                OpenSeedInventory(model.Pouch.FirstOrDefault()?.SlotId);
            }, "all-seeds-button");
            Text(allSeedsButton, "All seeds", "all-seeds-label");
            allSeedsCount = Text(allSeedsButton, "0", "all-seeds-count", "w7");
        }

        private void RefreshDock(SiteViewModel view)
        {
            // Before layout the width falls back to the screen width divided by the panel scale;
            // below 1000 the dock gets the compact class.
            float width = root.layout.width > 0 ? root.layout.width : Screen.width / Panel.scale;
            // Tight the dock's gaps and pins when the row can't show its full width.
            dockRow.EnableInClassList("dock-compact", width < 1000);
            RefreshPouch(view);
            RefreshJobs(view);
            RefreshSkillsEntries();
        }

        private void RefreshPouch(SiteViewModel view)
        {
            // The key holds everything that changes the card structure: each slot's id, species,
            // name, ground cover and index, plus Shift, active index, select-then-act state and
            // slot count. Seed counts are left out because the loop below updates them in place.
            string key = string.Join(";", view.Pouch.Select(s =>
                $"{s.SlotId}:{s.Species}:{s.Name}:{s.GroundCover}:{s.Index}"))
                + $"|{view.Tools.ShiftHeld}|{view.Pouch.FirstOrDefault(s => s.Active)?.Index}|"
                + $"{view.SelectThenAct.Active}|{view.PouchSlots}";
            if (key != pouchKey || pouchCards.Count != view.Pouch.Count)
            {
                pouchKey = key;
                // The one card row, together with the seed menus (below).
                speciesGroup.Clear();
                pouchCards.Clear();
                pouchKeys.Clear();
                // Five slots in one row, or more in two rows; places are held
                // whenever fewer cards arrive than there are slots to show.
                int shown = Mathf.Max(view.Pouch.Count, view.PouchSlots);
                bool upgraded = shown > 5;
                VisualElement grid = upgraded ? Box(speciesGroup, "pouch-grid") : null;
                VisualElement[] rows = upgraded
                    ? new[] { Box(grid, "pouch-row"), Box(grid, "pouch-row") }
                    : null;
                int placed = 0;
                // Indices 0 to 4 go to the first row and everything from 5 onward to the second,
                // since Min caps the row at 1.
                VisualElement RowOf(int index) =>
                    !upgraded ? speciesGroup : rows[Mathf.Min(index / 5, 1)];
                // Fills hidden placeholders from placed up to limit, so each card keeps the
                // position of its slot index.
                void HoldPlacesUpTo(int limit)
                {
                    while (placed < limit) { HeldPouchPlace(RowOf(placed), upgraded); placed++; }
                }
                foreach (var slot in view.Pouch)
                {
                    var index = slot.Index;
                    // hold the places the cards before it left open
                    HoldPlacesUpTo(index);
                    // Max keeps placed from moving backwards when a slot arrives with a lower
                    // index.
                    placed = Mathf.Max(placed, index + 1);
                    // index is a fresh local each iteration, so each click handler keeps its own
                    // slot.
                    var card = Btn(RowOf(index), "", () => PouchCardClicked(index), "pouch-card");
                    PointWhileHovered(card, Verb.Plant, index);
                    card.EnableInClassList("pouch-card-small", upgraded);
                    var portrait = Box(card, "pouch-portrait");
                    if (slot.Species != null) portrait.style.backgroundImage = PouchPictureOrLater(slot.Species);
                    if (upgraded)
                    {
                        // small cards scroll long names
                        var center = new Marquee("pouch-name-text")
                            { Text = slot.Species == null ? "Empty" : slot.Name, Centered = true };
                        center.AddToClassList("pouch-name");
                        card.Add(center);
                    }
                    else
                        // names shrink to fit
                        TextFit.Shrink(Text(card,
                            slot.Species == null ? "Empty" : slot.Name, "pouch-name"), FrameRadius);
                    if (slot.Species != null) CornerDot(card, slot.Species);
                    var quantity = Text(card, "", "seed-quantity", "tabular");
                    pouchKeys.Add(Text(card, "", "seed-shortcut"));
                    // The badge marks the active, non-ground-cover slot while Shift is held; both
                    // inputs are in the key, so the badge appears and disappears through a
                    // rebuild.
                    if (slot.Species != null && slot.Active && view.Tools.ShiftHeld && !slot.GroundCover)
                        Text(card, "⌖", "centered-badge");
                    // pouchCards follows view.Pouch order, so the loop below indexes by list
                    // position, not by slot.Index.
                    pouchCards.Add((card, quantity));
                }
                // slots the pouch doesn't fill yet
                HoldPlacesUpTo(shown);
                // Puts the seed menus back after the cards, since Clear removed them.
                speciesGroup.Add(seedMenus);
                UiFonts.Apply(speciesGroup);
            }
            // Runs on every call, updating counts, active state, shortcut text and tooltips; text
            // is assigned only when it differs.
            for (int index = 0; index < view.Pouch.Count; index++)
            {
                var slot = view.Pouch[index];
                var refs = pouchCards[index];
                var quantity = refs.quantity;
                string text = slot.Seeds.ToString(CultureInfo.InvariantCulture);
                if (quantity.text != text) quantity.text = text;
                refs.card.EnableInClassList("active", slot.Species != null && slot.Active);
                MarkSeedOut(refs.card, slot.Species, slot.Seeds);
                string hint = controller.ShortcutHint($"plant-{slot.Index + 1}") ?? "";
                if (pouchKeys[index].text != hint) pouchKeys[index].text = hint;
                // The extra class marks a hint equal to the tenth slot's "−" label.
                pouchKeys[index].EnableInClassList("seed-shortcut-minus", hint == PouchKeyLabel(9));
                // Empty slots get no tooltip; without a shortcut hint the tooltip falls back to
                // the slot's key label.
                refs.card.tooltip = slot.Species == null ? "" : Tips.PouchCard(slot.Name, StatusNote(slot.Species),
                    slot.Seeds, hint.Length > 0 ? hint : PouchKeyLabel(slot.Index), slot.Unnamed,
                    LightOf(slot.Species));
                if (!refs.card.enabledSelf) refs.card.SetEnabled(true);
            }
            // The button shows a compact count, and its tooltip carries the full count.
            string total = SiteRules.CompactCount(view.TotalCarried);
            if (allSeedsCount.text != total) allSeedsCount.text = total;
            allSeeds.tooltip = Tips.SeedsCarried(SiteRules.Count(view.TotalCarried));
        }

        //§testable-pure
        private static void HeldPouchPlace(VisualElement row, bool small)
        {
            // The placeholder uses the card class so it takes a card's space. It is disabled,
            // unfocusable, ignores the pointer and is hidden, and hidden visibility still keeps
            // its place in the layout.
            var seat = Btn(row, "", null, "pouch-card", PouchPlaceClass);
            seat.EnableInClassList("pouch-card-small", small);
            seat.SetEnabled(false);
            seat.focusable = false;
            seat.pickingMode = PickingMode.Ignore;
            seat.style.visibility = Visibility.Hidden;
        }

        //§testable-pure
        /// <summary>The key label for a pouch slot: its number, and − for the tenth.</summary>
        public static string PouchKeyLabel(int index) => index == 9 ? "−" : (index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Compares the controller's slot-use counter and the active slot with the values seen last
        /// time. The first call only records them, and a detached row still updates them so an old
        /// change is not replayed later. A use brings the used slot forward; otherwise a changed
        /// active slot is brought forward.
        /// </summary>
        private void BringUsedSlotForward(PouchRows rows, SiteViewModel view)
        {
            if (controller == null || rows == null) return;
            // -1 means no slot is active, which never counts as a switch.
            int active = view.Pouch.FirstOrDefault(s => s.Active)?.Index ?? -1;
            bool used = controller.PouchSlotUses != rows.UsesSeen;
            bool switched = active >= 0 && active != rows.ActiveSeen;
            bool first = rows.UsesSeen < 0;
            rows.UsesSeen = controller.PouchSlotUses;
            rows.ActiveSeen = active;
            if (first || rows.Root.panel == null) return;
            if (used && controller.PouchSlotUsed >= 0)
            {
                rows.BringForward(controller.PouchSlotUsed);
                return;
            }
            if (switched) rows.BringForward(active);
        }

        /// <summary>
        /// Each id is paired with an action that sets the HUD state for a screenshot. The debug
        /// preference is read when the list is built, so "hud-overview" can restore it after other
        /// states change it. The tool-card states are appended at the end.
        /// </summary>
        public List<(string name, Action state)> CaptureStates(string selectCell = null)
        {
            var debugInfoPreference = DebugInfo.Preference;
            var states = new List<(string name, Action state)>
            {
                ("hud-overview", () =>
                {
                    DebugInfo.Preference = debugInfoPreference;
                    debugStripOpen = false;
                }),
                ("hud-selected", () =>
                {
                    controller.ApplySelection(new[] { selectCell }, SiteController.SelectOp.Replace);
                }),
                ("hud-fence-ghost", () =>
                {
                    controller.AimFenceLegForCapture(bootstrap.Site.CellsByIndex.GetValueOrDefault("13,8"));
                }),
                ("hud-debug-strip", () => { DebugInfo.Preference = true; debugStripOpen = true; }),
                ("hud-settings", () => OpenSettings()),
                ("hud-window-quit", () => AskWindowQuitForCapture()),
                ("hud-help", () => OpenHelp()),
                ("hud-credits", OpenCredits),
                ("hud-missions", OpenMissions),
                ("hud-collect-filter", () =>
                {
                    OpenFilterMenu(Verb.Collect);
                }),
                ("hud-collect-all-card", () =>
                {
                    OpenFilterMenu(Verb.Collect);
                }),
                ("hud-plant", () => PouchCardClicked(0)),
                ("hud-inventory", () => OpenSeedInventory(null)),
                ("hud-seedbank", () => OpenSeedBank()),
                ("hud-seedbank-storage", () => { OpenSeedBank(); sbStation = "storage"; RefreshSeedBank(); }),
                ("hud-seedbank-slot", () => OpenSeedInventory(ViewModel().Pouch.FirstOrDefault()?.SlotId)),
                ("hud-dev", () => DevPanelOpen = true),
                ("hud-dev-graphics", () => { DevPanelOpen = true; GraphicsPanelOpen = true; }),
                ("hud-decor-place", () =>
                {
                    // Both decor states enter decor mode with the strip asked open; the edit
                    // state also arms the edit-decor tool.
                    EnterDecorForCapture();
                }),
                ("hud-decor-edit", () =>
                {
                    EnterDecorForCapture();
                    controller.SetDecorTool(DecorTool.Edit);
                }),
                ("hud-clear-plants", () => { DevPanelOpen = true; OpenClearDialog("plants", devPanel.Q<Button>(className: "clear-plants")); }),
                ("hud-datafiles", OpenDatafiles),
                ("hud-capture-menu", () => OpenCaptureMenuForTest(true)),
                ("hud-debug-messages", () => OpenDebugMessages()),
                ("hud-dev-bar-more", () => OpenDevBarMoreForTest(true)),
                ("hud-coach-menu", OpenCoachMenu),
                ("hud-orchard-zones", () =>
                {
                    // Opens the Map, which shows the orchard zones.
                    OpenPlanMap();
                }),
                ("hud-orchard-counter", () => Toast.Show("A woven storage box. You collected 12 species!")),
                ("hud-orchard-card", () => Toast.Show("You celebrated an orchard! You collected 3 new species.")),
                ("hud-orchard-card-map", () =>
                {
                    OpenPlanMap();
                    Toast.Show("You celebrated an orchard! Let's open the Map to see all your orchards.");
                }),
                ("hud-orchard-card-grass", () => Toast.Show("You celebrated an orchard! You are allowed to modify 2 seeds in native grass.")),
                ("hud-orchard-win", () => OpenDialog(Confirm(
                    "You collected 5 orchard zones. Next milestone is 25. Run more missions to preserve more and earn new seeds.",
                    () => { }), Here)),
                ("dogs-adopt", () => DogsCaptureAdopt()),
                ("dogs-entry-skill", () => DogsCaptureSkill(false)),
                ("dogs-entry-button", () => DogsCaptureButton()),
                ("dogs-list", () => DogsCaptureList()),
                ("dogs-adopt-long", () => DogsCaptureAdopt(true)),
                ("dogs-list-long", () => DogsCaptureList(true)),
                ("dogs-home-long", () => DogsCaptureHome()),
                ("character-lab", () => OpenCharacterLab()),
                ("dog-lab", () => OpenDogLab())
            };
            // The tool-card states take the same cell as the selection state.
            states.AddRange(ToolCardCaptureStates(selectCell));
            return states;
        }

        /// <summary>A message dialog whose one button closes it and then runs done.</summary>
        Dialog Confirm(string text, Action done)
        {
            VisualElement box = Box(null, "help-dialog", "glass", "clear-dialog");
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            Text(DialogBody(box), text, "dialog-text");
            dialog.Focus = Btn(Box(box, "clear-dialog-actions"), "OK", () => { CloseDialog(dialog); done(); }, "clear-dialog-button");
            return dialog;
        }

        // ------------------------------------------------------- plumbing

        public void ForceRefresh() => dirty = true;

        /// <summary>
        /// Marks the HUD dirty and calls RefreshIfDue, so the refresh happens at once instead of on
        /// a later update.
        /// </summary>
        public void RefreshNowForTest() { dirty = true; RefreshIfDue(); }

        /// <summary>Text in the mission card right now (goal title and description), for testing.</summary>
        public List<string> MissionCardTextForTest() =>
            missionCard.Query<Label>().ToList().Select(text => text.text).ToList();

        public void OpenSeedBankForTest() => OpenSeedBank();

        public void OpenDatafilesForTest() => OpenDatafiles();

        /// <summary>Close all open dialogs, outermost first.</summary>
        public void CloseDialogsForTest()
        {
            while (dialogs.Count > 0) CloseDialog(dialogs[dialogs.Count - 1]);
            // Pages are closed only after every dialog is gone.
            if (pages.Count > 0) CloseAllPages();
        }

        public void CloseTopDialogForTest()
        {
            // Does nothing when no dialog is open.
            if (dialogs.Count > 0) CloseDialog(dialogs[dialogs.Count - 1]);
        }

        /// <summary>
        /// Builds a fresh model from the controller and also stores it in current.
        /// </summary>
        Torlavex.Presentation.SiteViewModel ViewModel() => current = Torlavex.Presentation.SiteViewModel.Build(controller);

        public static bool WorldCovered { get; private set; }
    }
}
