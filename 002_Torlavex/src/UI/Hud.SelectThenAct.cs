/*
 * Renders the select-then-act view model onto UI Toolkit elements and positions the floating
 * pieces that follow the pointer. RefreshSelect is the entry point. When the panel is not shown it
 * hides every site-floating piece. Otherwise it updates the title, the verb buttons, the brush
 * sizes, the plant list, the focus and mode rows, the follow chip, the selection box and the hint
 * in that order. The plant list pages through a pool of row slots, and plantPage, plantPages and
 * shownRows are shared state between RefreshPlantList, RenderPlantPage, StepPlantPage and the
 * click handlers, so a click resolves its key against the list last rendered. The focus and mode
 * rows rebuild only when a string key made from their inputs changes. UpdatePointerFeedback runs
 * separately to place the pointer label and apply the cursor that RefreshSelect stored in
 * pointerCursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // ---- renderer ----

        private void RefreshSelect(SiteViewModel view)
        {
            var select = view.SelectThenAct;
            // The panel needs both the view model's Active flag and SiteMode; if either is false
            // the teardown branch below runs and returns.
            var shown = select.Active && SiteMode;
            Show(actionGrid, shown);
            Show(actionOptions, shown);
            // This runs before the branch, so the job parts are repositioned on both the show and
            // the hide paths.
            PlaceJobParts(shown);            // the desk grid now lives inside #site, not at the screen's edges
            if (!shown)
            {
                // Leaving the site hands follow back; DialogOpen (true on site too, for modal dialogs) no longer masks the site, so followWanted is what says "following".
                followWanted = false;
                Show(followChip, false);
                Show(selectBox, false);
                Show(pointerHint, false);
                Show(pointerLabel, false);
                CloseFilterMenu();           // gone with the plants
                RefreshDebugStrip(select, false);
                // PointerCursorWanted reads this field, so after teardown it reports the default
                // cursor.
                pointerCursor = "default";
                // The desk strip hides; their place takes the dashes.
                foreach (var effect in deskEffects.Values) RenderEffectLine(effect, null, false);
                return;
            }

            actionTitle.Text = select.Title ?? "";
            RefreshDebugStrip(select, true);
            deselectButton.EnableInClassList("verb-disabled", !select.CanClear);
            var desel = deselectButton.Q<Label>(null, "verb-key");
            // The deselect key caption comes from the controller; it becomes empty when there is
            // no hint.
            if (desel != null) desel.text = controller.ShortcutHint("deselect") ?? "";
            // A pending raze confirmation swaps the options lines for the raze card, and plant
            // rows can only show when no raze is pending.
            var razing = view.RazeConfirmation != null;
            Show(razeHolder, razing);            // hexMenu, narrowly, until pages (land): the raze card wears the menu's filled-white look while it asks
            Show(optionsLines, !razing);
            var plantRows = !razing && select.PlantRows.Count > 0;
            RefreshPlantList(select, plantRows);
            // A "result" line is dropped while the queue has entries. For example, with one queued
            // job and LineKind "result", line is null and both the plain line and the marquee
            // hide.
            var line = view.Queue.Count > 0 && select.LineKind == "result" ? null : select.Line;
            // Exactly one carrier shows a non-empty line: the marquee when the plant list takes
            // the space, the plain label otherwise.
            Show(actionLine, !plantRows && !string.IsNullOrEmpty(line));
            Show(actionMarquee, plantRows && !string.IsNullOrEmpty(line));
            actionLine.text = line ?? "";                            // the line's one reader is the selection summary
            if (plantRows) actionMarquee.Text = line ?? "";
            // Each kind toggles its own class on both carriers. "summary" is styled as "result",
            // so LineKind "summary" turns on only line-result. An unknown kind turns all four off.
            foreach (var kind in new[] { "preview", "result", "problem", "hint" })
            {
                var active = select.LineKind == kind || (kind == "result" && select.LineKind == "summary");
                actionLine.EnableInClassList("line-" + kind, active);
                actionMarquee.Label.EnableInClassList("line-" + kind, active);
            }

            if (collectCount != null)
            {
                // A null CollectCount gives an empty string, which hides the label; otherwise the
                // formatted count is wrapped in parentheses. The text is written only when it
                // changes.
                var count = select.CollectCount is { } n ? $"({SiteRules.Count(n)})" : "";
                if (collectCount.text != count) collectCount.text = count;
                Show(collectCount, count.Length > 0);
            }
            // Collect is left out here because its count label is handled above. Buttons are
            // looked up by (verb, -1), and a verb with no registered button is skipped.
            foreach (var v in select.Verbs.Where(v => v.Verb != Verb.Collect))
            {
                if (!verbButtons.TryGetValue((v.Verb, -1), out var button)) continue;
                button.EnableInClassList("verb-disabled", !v.Enabled);
                button.EnableInClassList("active", v.Active);
                button.tooltip = v.Tooltip;
                var key = button.Q<Label>(null, "verb-key");
                if (key != null && key.text != v.Key) key.text = v.Key;
                if (v.Verb == Verb.Fence)
                {
                    var verbLabel = button.Q<Label>(null, "verb-label");
                    if (verbLabel != null && verbLabel.text != v.Label) verbLabel.text = v.Label; // "nothing"/"line"
                }
                // Whether the fence line mark shows is left to FenceEntry.LineMarkShows. The
                // tutorial flag counts as unlocked when there is no tutorial.
                if (v.Verb == Verb.Fence && deskLineMark != null)
                    Show(deskLineMark, FenceEntry.LineMarkShows(FenceLineMark.On, controller.PathActive,
                        tutorial == null || tutorial.Unlocked(Verb.Fence), controller.FenceAroundOpen));
                var actionIcon = button.Q<ActionIcon>();
                if (actionIcon != null)
                {
                    // A null icon from the view model keeps the icon already on the button;
                    // graying always follows the enabled flag.
                    if (v.Icon != null) actionIcon.Icon = v.Icon;
                    actionIcon.Gray = !v.Enabled;
                }
                // The effect line is open only when the verb is enabled, EffectOpen agrees and the
                // button is enabled in the hierarchy.
                if (deskEffects.TryGetValue(v.Verb, out var effectLine)) RenderEffectLine(effectLine, v, v.Enabled && EffectOpen(null, button) && button.enabledInHierarchy);
            }
            var deselectIcon = deselectButton.Q<ActionIcon>();
            if (deselectIcon != null) deselectIcon.Gray = !select.CanClear;
            if (verbButtons.TryGetValue((Verb.Brush, -1), out var brush)) ShowAddHexes(brush, select.AddHexesOpen);
            // brushSizeLabels and brushSizeGaps are indexed together, so the gap list must be at
            // least as long as the label list. For example, with five labels, BrushSizesOpen 3 and
            // BrushSizeIndex 1, slots 0 to 2 display, slots 3 and 4 collapse, and slot 1 is marked
            // active.
            for (int i = 0; i < brushSizeLabels.Count; i++)
            {
                brushSizeLabels[i].EnableInClassList("active", i == select.BrushSizeIndex);
                var display = i < select.BrushSizesOpen ? DisplayStyle.Flex : DisplayStyle.None;
                if (brushSizeLabels[i].style.display != display) brushSizeLabels[i].style.display = display;
                var gap = brushSizeGaps[i];
                // A null gap entry is skipped, and display is written only when it differs, to
                // avoid redundant style writes.
                if (gap != null && gap.style.display != display) gap.style.display = display;
            }
            RefreshFocusRow(select);
            RefreshModeRow(select);
            // The ribbon strip is offered only without touch, without a mode and without focus
            // items; the call returns whether it actually showed.
            var ribbonShown = RefreshRibbonStrip(deskRibbon, !touchActive && select.Mode == null && select.FocusItems.Count == 0);
            // The context row stays visible while any one of its possible contents is showing.
            Show(contextRow, select.Mode != null || select.FocusItems.Count > 0 || ribbonShown || tendEntryShown);
            RefreshFollowChip(select);
            // The disc: the slot out beside Follow, revealed by the same swing (`SelectHereOpen` on the chip's own
            // hover), sampled like every other click, picked by the always-on pointer ray.
            RefreshFollowPortrait(select, razing);
            RefreshBox(select);
            RefreshPointerHint(select);
            // The cursor stored here is applied later by UpdatePointerFeedback, which uses it only
            // while the label conditions hold.
            pointerLabelText.text = select.PointerLabel ?? "";
            pointerCursor = select.Cursor;
        }

        /// <summary>
        /// A snapshot of the current page index, the page count and the rows per page.
        /// </summary>
        public (int Page, int Pages, int PerPage) PlantListPage => (plantPage, plantPages, plantRowsPerPage);

        // What the list shows as text and highlight, in order — the slots are pooled and hide, so
        // a reader of the markup would count dead live divs. Run 601 step 6: the test clicks this anchor.
        public IEnumerable<(string Key, string Text, bool Selected)> PlantRowsShown =>
            plantRowSlots.Where(slot => !slot.Row.ClassListContains("hidden")).Select(slot =>
                (slot.Key, slot.Label.Text, slot.Row.ClassListContains("plant-row-selected")));
        /// <summary>
        /// An out-of-range slot yields null rather than throwing.
        /// </summary>
        public Marquee PlantRowMarquee(int slot) => slot >= 0 && slot < plantRowSlots.Count ? plantRowSlots[slot].Label : null;
        public Marquee ActionMarquee => actionMarquee;    // the desk line's marquee
        /// <summary>
        /// A slot that is out of range or has no bound key is ignored. This path goes straight to
        /// PlantRowClicked, skipping the double-press detection in PlantRowPressed.
        /// </summary>
        public void ClickPlantRow(int slot, PlantPick pick)
        {
            if (slot >= 0 && slot < plantRowSlots.Count && plantRowSlots[slot].Key is { } key) PlantRowClicked(key, pick);
        }
        /// <summary>The strip's keyboard/wheel hand: -1 to step back, 1 forward. True if a paged list is showing — the
        /// caller ate the key — with `plantPage` already moved a page on.</summary>
        private bool StepPlantPage(int step)
        {
            // Returns false, leaving the input to others, when there is no list, it is hidden, or
            // there is only one page.
            if (plantList == null || plantList.ClassListContains("hidden") || plantPages <= 1) return false;
            var turn = System.Diagnostics.Stopwatch.StartNew();
            // At either end the clamp leaves the page unchanged and nothing re-renders, yet true
            // is still returned. For example, on page 0 with step -1, next is 0 and the key is
            // consumed.
            var next = Mathf.Clamp(plantPage + step, 0, plantPages - 1);
            // LastPageTurnMs is updated only when a page actually turns, and it times the
            // re-render.
            if (next != plantPage) { plantPage = next; RenderPlantPage(); LastPageTurnMs = turn.Elapsed.TotalMilliseconds; }
            return true;
        }
        /// <summary>A plant row: first pick selects, a second pick while it's selected helps ("give" / "(+)") — the same trip as
        /// the badge — and a third opens the menu. A double click is one trip ending where the doubling started; shift is
        /// the Shift+click companion. No selection in a shift click (shift is the OPTION).</summary>
        private void PlantRowPressed(string key, bool shift)
        {
            var now = Time.unscaledTime;
            // A press counts as doubled when it repeats the same key with the same shift state
            // within 0.4 seconds of unscaled time, so pausing game time does not stretch the
            // window.
            var doubled = key == lastRowPress && shift == lastRowPressShift && now - lastRowPressTime < 0.4f;
            // After a double the remembered key is cleared, so a third quick press starts a new
            // sequence. For example, presses on A at 10.0, 10.3 and 10.5 give Select, Invoke, then
            // Select again.
            lastRowPress = doubled ? null : key;
            lastRowPressShift = shift;
            lastRowPressTime = now;
            PlantRowClicked(key, doubled ? (shift ? PlantPick.AddSpecies : PlantPick.Species) : (shift ? PlantPick.Toggle : PlantPick.Only));
        }
        /// <summary>The tooltip's target: the species' own strip row while the list is shown, else the field ground.</summary>
        public VisualElement PlantRowElement(int slot) => slot < 0 || slot >= plantRowSlots.Count || plantRowSlots[slot].Row.ClassListContains("hidden") ? null : plantRowSlots[slot].Row;
        private void PlantRowClicked(string key, PlantPick pick)
        {
            // The key is searched in the whole list, not just the visible page. A key that is no
            // longer listed does nothing.
            var row = shownRows.FirstOrDefault(r => r.Key == key);    // the VM's page reaches the screen
            if (row == null) return;
            // Animal rows and ribbon rows ignore the pick kind; only plant rows pass the pick and
            // their species keys on.
            if (row.Animal) { controller.SelectAnimal(key); return; }
            if (row.RibbonRow)
            {
                controller.GoToRibbon(row.RibbonCell, row.RibbonPlant);   // a mark row: the plant, selected where it stands
                return;
            }
            controller.PickPlant(key, pick, row.SpeciesKeys);         // native, cultivated and wild forms of one plant
        }

        /// <summary>The index when the list is shown: the strip's own components, nothing else moved during a turn.
        /// The pooled components resize to the page, so a count change is hidden today.</summary>
        private void RefreshPlantList(SelectView select, bool visible)
        {
            Show(plantList, visible);
            actionOptions.EnableInClassList("with-plant-list", visible);
            // Clearing shownRows when hidden means any later click by key finds no row, and both
            // arrows are disabled.
            if (!visible) { shownRows = new List<PlantRowView>(); ShowPageArrows(false); return; }
            // The page resets to 0 only when the selection version or the species flag changes.
            // Otherwise the current page is kept and clamped.
            var seen = $"{controller.SelectionVersion}|{select.PlantRowsAreSpecies}";
            if (seen != plantRowsFor) { plantRowsFor = seen; plantPage = 0; }                 // a new list starts at the top (lists)
            shownRows = select.PlantRows;
            // The floor of 1 keeps the page count division safe when no row count has been set.
            var perPage = Mathf.Max(1, plantRowsPerPage);
            // This is ceiling division with a minimum of one page. For example, 23 rows at 10 per
            // page give 3 pages, and 0 rows give 1 page; a stored page of 4 then clamps to 2.
            plantPages = Mathf.Max(1, (shownRows.Count + perPage - 1) / perPage);
            plantPage = Mathf.Clamp(plantPage, 0, plantPages - 1);
            RenderPlantPage();
        }
        private void ShowPageArrows(bool listShown = true)
        {
            // The arrows enable by bounds, and the tooltip uses a 1-based page only when there is
            // more than one page. For example, page 0 of 3 gives previous disabled, next enabled
            // and Tips.PlantPage(1, 3).
            pagePrevious.SetEnabled(listShown && plantPage > 0);
            pageNext.SetEnabled(listShown && plantPage < plantPages - 1);
            var tip = listShown && plantPages > 1 ? Tips.PlantPage(plantPage + 1, plantPages) : null;
            pagePrevious.tooltip = pageNext.tooltip = tip;
        }
        public (Button Previous, Button Next) PlantPageArrows => (pagePrevious, pageNext);
        public double LastPageTurnMs { get; private set; }
        /// <summary>Repaint the visible page — from the index when shown, the field by the desk's flag above it.</summary>
        private void RenderPlantPage()
        {
            // The same floor as RefreshPlantList, so both agree on the page arithmetic.
            var perPage = Mathf.Max(1, plantRowsPerPage);
            ShowPageArrows();
            // The pool grows to the page size but never shrinks; slots beyond the page size are
            // hidden by the loop below.
            while (plantRowSlots.Count < perPage)
            {
                var row = Box(plantList, "plant-row", "pickable");
                var text = new Marquee("plant-row-text");
                text.AddToClassList("pickable");
                row.Add(text);
                row.Add(new PlantStatusDot("native") { name = "plant-row-dot" });
                row.Add(new RibbonGlyph(13f) { name = "plant-row-ribbon" });    // the horizontal strip's twin
                // The callback captures the slot index, not the key, and reads the key when the
                // event fires. A reused slot therefore acts on whatever key it last bound.
                var slot = plantRowSlots.Count;
                row.RegisterCallback<PointerDownEvent>(e =>
                {
                    // A right click anywhere on the row snaps the menu to the far corner — the badge's, because the channel's.
                    if (e.button == (int)MouseButton.RightMouse && plantRowSlots[slot].Key is { } rowKeyR) { OpenPlantRowMenu(rowKeyR, e.position); e.StopPropagation(); return; }
                    if (e.button == (int)MouseButton.LeftMouse && plantRowSlots[slot].Key is { } rowKey) PlantRowPressed(rowKey, e.shiftKey || ShiftHeld());
                });
                // A new slot starts unbound with a null key until the render loop fills it.
                plantRowSlots.Add((row, text, null));
                UiFonts.Apply(row);
            }
            for (int i = 0; i < plantRowSlots.Count; i++)             // shown, not "page-visible" — the name's own mix
            {
                var (row, text, boundKey) = plantRowSlots[i];
                var absolute = plantPage * perPage + i;
                // The slot maps to row plantPage × perPage + i. For example, on page 1 with 10 per
                // page and 12 rows, slots 0 and 1 show rows 10 and 11 and the rest hide.
                var vm = i < perPage && absolute < shownRows.Count ? shownRows[absolute] : null;
                Show(row, vm != null);
                // A hidden slot drops its key, so clicks routed to it by index are ignored.
                if (vm == null) { plantRowSlots[i] = (row, text, null); continue; }
                // The second argument is true only when the slot now holds a different key, so an
                // unchanged row keeps its marquee state.
                text.SetText(vm.Text, boundKey != vm.Key);            // told TO animate, or we alone swing the reel — MoveSelection's is gone
                row.EnableInClassList("plant-row-selected", vm.Selected);
                row.EnableInClassList("plant-row-animal", vm.Animal);   // which strip; the tile keeps "the other kind"
                row.EnableInClassList("plant-row-wild", vm.Wild);   // the VM's classification, the strip's background
                row.tooltip = vm.Animal ? Tips.SelectAnimal(vm.Name) : vm.Tooltip;
                row.EnableInClassList("plant-row-ribboned", vm.RibbonColor != null);  // the dark mark slid to the left
                SetRibbonMark(row.Q<RibbonGlyph>("plant-row-ribbon"), vm.RibbonColor);
                var rowDot = row.Q<PlantStatusDot>("plant-row-dot");           // the status dot & tier icon: the bundle's own widget — it sizes and reads status and tier itself
                // The dot hides when there is no status, and Status is assigned only when it
                // differs.
                if (rowDot != null) { Show(rowDot, vm.Status != null); if (vm.Status != null && rowDot.Status != vm.Status) rowDot.Status = vm.Status; }
                // The bound key is stored for the next render's comparison and for the pointer
                // callbacks.
                plantRowSlots[i] = (row, text, vm.Key);
            }
        }

        /// <summary>The pointer's name over the field: a translucent glass note one notch above the pointer, clamped inside
        /// the page and kept clear of the desk's dock — the same affordance idiom as the pointer's.</summary>
        private void UpdatePointerFeedback()
        {
            // Nothing runs before the label exists.
            if (pointerLabel == null) return;
            var select = current?.SelectThenAct;
            // The pen's floating label: the glass note over the SOLDERA button and pen — its tip can't be the pointer ray
            // (the finger sits over the board to draw one), so this label and the button inside it are wire-and-paint. Showing-glass
            // and touch agree only until menus wake.
            if (touchActive && select != null && select.Active && SiteMode && !DialogOpen && !string.IsNullOrEmpty(select.PointerLabel) && controller.PathActive)
            {
                // The callout rides the drawing tip, not the button's silhouette — a label carried over the clamped drawing would lie about where ground it points to.
                var pending = controller.PathPendingScreen();
                // If there is no pending path point on screen, this falls through to the mouse
                // placement below.
                if (pending is { } toolTip)
                {
                    Show(pointerLabel, true);
                    // Dividing screen pixels by this factor gives panel units. The fallback sizes
                    // of 200, 22 and 1200 cover frames before layout has measured.
                    var unitTap = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;   // the fixed size pouch clamped against the canvas, not the window
                    var tipW = pointerLabel.layout.width > 0f ? pointerLabel.layout.width : 200f;
                    var tipH = pointerLabel.layout.height > 0f ? pointerLabel.layout.height : 22f;
                    var pageW = root.layout.width > 0f ? root.layout.width : 1200f;
                    // The label is centred on the tip and kept 8 units inside both edges; the Max
                    // keeps the upper bound valid when the label is wider than the page. For
                    // example, with pageW 1200, tipW 200 and a tip at 1150, left is 1050, clamped
                    // to 992.
                    pointerLabel.style.left = Mathf.Clamp(toolTip.x / unitTap - tipW / 2f, 8f, Mathf.Max(8f, pageW - 8f - tipW));
                    // In reference points, so the style number is the unit.
                    pointerLabel.style.top = Mathf.Max(8f, (FixedCanvas.PointerHeight - toolTip.y) / unitTap - 44f - tipH);
                    pointerLabel.BringToFront();
                    return;
                }
            }
            var mouse = MouseInput.Current;
            // The mouse label needs an active panel on site, no touch, no dialog, a mouse, the
            // pointer off the interface, a focused screen and the mouse inside the canvas.
            var showing = select != null && select.Active && SiteMode && !touchActive && !DialogOpen && mouse != null
                          && !PointerOverInterface() && SharedScreen.Focused && FixedCanvas.MouseInside;   // suppressed over floating controls, not only while a menu covers the site
            // The label is suppressed while a selection box is present.
            var shown = showing && !string.IsNullOrEmpty(select.PointerLabel) && select.Box is null;   // the box names itself; one floating name is enough
            Show(pointerLabel, shown);
            // The converters' drag: crosshair for the line already planted under the pointer, ew/ns resize beside a
            // fence or gate — the race's idle, and the resize hand once. The resize hand is the affordance, independent of
            // a selection.
            PointerCursors.Apply(ResizeCursor ?? (showing ? pointerCursor : "default"));
            if (!shown) return;
            var unit = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;
            var pointer = FixedCanvas.Pointer(mouse.position.ReadValue());
            var width = root.layout.width > 0f ? root.layout.width : 1200f;
            var w = pointerLabel.layout.width > 0f ? pointerLabel.layout.width : 200f;
            var left = pointer.x / unit + SolderaApproachMeters;                      // the configured distance (overridden in edit mode)
            // The label moves to the pointer's other side when its right edge would pass 8 units
            // from the page edge. For example, with width 1200, w 200, pointer x 1100 and left at
            // 1110, left becomes 1100 − 12 − 200 = 888.
            if (left + w > width - 8f) left = pointer.x / unit - 12f - w;                     // flip left near the right edge
            pointerLabel.style.left = left;
            pointerLabel.style.top = BesidePointer((FixedCanvas.PointerHeight - pointer.y) / unit, 20f,
                pointerLabel.layout.height > 0f ? pointerLabel.layout.height : 22f);
            pointerLabel.BringToFront();                                          // above the dock's glass
        }
        /// <summary>One notch above the pointer, nudged below when the desk's dock holds that ground — the shared
        /// half of the hint pair (`Hud.EffectHint`'s `BlockedBelow`), the dock's top edge the observer's.</summary>
        private float BesidePointer(float pointerTop, float gap, float height)
        {
            // With no dock, or a dock of zero height, the limit is float.MaxValue, so the first
            // candidate always wins.
            var dockTop = dockRow != null && dockRow.worldBound.height > 0f ? dockRow.worldBound.yMin : float.MaxValue;
            var above = pointerTop + gap;
            // The first candidate places the label's top gap units further down the panel than the
            // pointer; if its bottom would come within 4 units of the dock's top, the label
            // instead ends gap units before the pointer, moved back by 6 and floored at 8. For
            // example, with pointerTop 500, gap 20, height 22 and dockTop 530, 542 is greater than
            // 526, so the result is 464.
            return above + height <= dockTop - 4f ? above : Mathf.Max(8f, pointerTop - gap - height + 6f);
        }
        public string PointerLabelWanted => current?.SelectThenAct?.PointerLabel;
        // The last cursor the view commanded — tests read this; the pointer class itself fights in a headless pass.
        public string PointerCursorWanted => pointerCursor;

        // The verb confirms where its verb lives: orange in the focus row above the deselect row, green in its
        // place for selected plants, fireworks over the tree always (renamed "Ashes"/"Vengeance"). The row names every
        // verb its kind answers to; the target's footprint shows only once something is armed.
        private void RefreshFocusRow(SelectView select)
        {
            // The rebuild key covers every focus item field plus the mode, so identical input
            // skips the rebuild. Each rebuild replaces the button objects that FocusButtons
            // exposes.
            var key = string.Join(";", select.FocusItems.Select(i => $"{i.Verb}|{i.Label}|{i.Key}|{i.Enabled}|{i.Armed}")) + "|" + select.Mode;
            if (key == focusKey) return;
            focusKey = key;
            focusRow.Clear();
            focusButtons.Clear();
            // The row is hidden while a mode is active, even though its buttons are still rebuilt.
            Show(focusRow, select.FocusItems.Count > 0 && select.Mode == null);               // Done/Undo line: one row above the field
            foreach (var item in select.FocusItems)
            {
                // The verb is copied to a local so each button's lambda runs its own item's verb.
                var verb = item.Verb;
                var button = Btn(focusRow, "", () => controller.RunFocusVerb(verb), "focus-item");
                Text(button, item.Label, "focus-label");
                if (!string.IsNullOrEmpty(item.Key)) Text(button, item.Key, "focus-key", "mono");
                button.EnableInClassList("verb-disabled", !item.Enabled);
                button.EnableInClassList("focus-armed", item.Armed);
                // An armed item gets the raze prompt; otherwise the tooltip is the key, or nothing
                // when there is no key.
                button.tooltip = item.Armed ? "Click again: raze · Esc: keep" : string.IsNullOrEmpty(item.Key) ? null : Tips.Key(item.Key);
                focusButtons.Add(button);
            }
            SetPicking(focusRow);
            UiFonts.Apply(focusRow);
        }

        /// <summary>The fence-line and move rows: one active at a time — drawing a line replaces a selection, moving
        /// a tree is one grab.</summary>
        private void RefreshModeRow(SelectView select)
        {
            // A local helper that adds the mode-button class first and a key tooltip only when a
            // shortcut is given.
            Button Add(string label, string shortcut, Action run, params string[] classes)
            {
                var button = Btn(modeRow, label, run, classes.Prepend("mode-button").ToArray());
                if (shortcut != null) button.tooltip = Tips.Key(shortcut);
                return button;
            }
            // The mode row rebuilds only when the mode or the path corner and leg counts change.
            var key = $"{select.Mode}|{select.PathCorners}|{select.PathLegs}";
            if (key == modeKey) return;
            modeKey = key;
            modeRow.Clear();
            Show(modeRow, select.Mode != null);
            // A null or unknown mode leaves the row cleared and hidden.
            switch (select.Mode)
            {
                case "path":
                    Text(modeRow, "Fence line", "mode-label", "w7");
                    Add("Done", "Esc, Enter, right click, or the last corner", controller.CancelPath, "mode-done", "mode-primary", "mode-cancel");
                    // Undo is disabled until at least one leg exists.
                    Add("Undo line", "Delete (⌫)", controller.RemoveLastCorner, "mode-undo").SetEnabled(select.PathLegs > 0);
                    break;
                case "move":
                    Text(modeRow, "Moving a tree", "mode-label", "w7");
                    Add("Confirm", "Enter", controller.ConfirmMove, "mode-done", "mode-primary").name = "move-confirm";
                    // The cancel button has no text; CancelCross supplies its visual.
                    var cancel = Add("", "Esc", controller.CancelMove, "mode-cancel");
                    cancel.name = "move-cancel";
                    CancelCross(cancel, CancelCrossDesktop);
                    break;
            }
            SetPicking(modeRow);
            UiFonts.Apply(modeRow);
        }

        /// <summary>Following any escaper's name — the view's own note, one box wide, never the desk strip. One strip serves all
        /// followers: the chip HE last followed, not kept per kind, so the operator reads who's going to hand over.
        /// The chip is no longer the handoff's target, so it rides the pointer — wire-and-test until its hunt parks never pins
        /// the cursor; the chip's own clicks are real hand-operated ones.</summary>
        private void RefreshFollowChip(SelectView select)
        {
            // followWanted follows the view model, but the chip's visibility comes from
            // Surfaces.Shows, not from this flag.
            followWanted = select.Following != null;
            Show(followChip, Surfaces.Shows(followSurface));
            // The label is updated only while following, and written only when the text changes.
            if (!followWanted) return;
            var text = "Following " + select.Following;
            if (followLabel.text != text) followLabel.text = text;
            SetPicking(followChip);
            followChip.BringToFront();
        }
        // The touch chip is the hunt's — follow/capture it ride their escapers' hunts.
        private void RefreshFollowChipTouch(SiteViewModel view)
        {
            // Off site, follow is dropped and the chip hidden, matching the teardown in
            // RefreshSelect.
            if (SiteMode) RefreshFollowChip(view.SelectThenAct);
            else { followWanted = false; Show(followChip, false); }
        }
        // The mechanical follow/capture strip is retired — the face is the whole relationship; the disc's job moves onto the face's own hover. The readback stays the tests'.
        public bool FollowChipShown => followChip != null && !followChip.ClassListContains("hidden");

        /// <summary>A view with nothing selected on it owns nothing on its screen: the pair of floating name notes — the two
        /// named for the same selection, and doubling is never honest. Called by the site's swap, which may Hide while invisible;
        /// the hunt's next trip re-placed anyway, so this keeps the dismissal honest, not immediate.</summary>
        private void HideSelectFloating()
        {
            // This hides the same floating pieces as the teardown in RefreshSelect but leaves the
            // follow chip and the effect lines alone.
            Show(selectBox, false);
            Show(pointerHint, false);
            Show(pointerLabel, false);
            pointerCursor = "default";
            PlaceJobParts(false);            // the drag handle steps back out of the device strokes
        }

        private void RefreshBox(SelectView select)
        {
            Show(selectBox, select.Box.HasValue);
            // With no box the element hides and keeps its previous geometry.
            if (select.Box is not { } b) return;
            var unit = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;  // the box is ground-pixel coordinates → reference points
            selectBox.style.left = b.xMin / unit;
            // The rectangle is in pointer pixels with y counting up, so its top edge comes from
            // yMax. For example, with unit 2, PointerHeight 1080, yMax 800 and height 100, top is
            // 140 and height is 50.
            selectBox.style.top = (FixedCanvas.PointerHeight - b.yMax) / unit;
            selectBox.style.width = b.width / unit;
            selectBox.style.height = b.height / unit;
            selectBox.BringToFront();
        }

        private void RefreshPointerHint(SelectView select)
        {
            // The hint shows only while HintAge is under 7 and no dialog is open.
            var shown = select.Hint != null && select.HintAge < 7f && !DialogOpen;   // the click lesson keeps its room while a dialog reads on the wall
            Show(pointerHint, shown);
            if (!shown) return;
            pointerHint.Q<Label>().text = select.Hint;
            var mouse = MouseInput.Current;
            var unit = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;  // pointer pixels → panel points at this size
            // Without a mouse the hint is placed from the screen centre.
            var point = mouse == null ? new Vector2(Screen.width / 2f, Screen.height / 2f) : FixedCanvas.Pointer(mouse.position.ReadValue());
            var width = root.layout.width > 0f ? root.layout.width : 1200f;
            // The hint sits 22 units right of the pointer and is kept between 8 from the left and
            // 330 from the right edge.
            pointerHint.style.left = Mathf.Clamp(point.x / unit + 22f, 8f, width - 330f);
            // Above the pointer, below it when the desk's dock is there instead — one notch closer is ~18 px, the smallest gap that reads as a label when the form has to drop.
            pointerHint.style.top = BesidePointer((FixedCanvas.PointerHeight - point.y) / unit, 50f,
                pointerHint.layout.height > 0f ? pointerHint.layout.height : 60f);
            pointerHint.BringToFront();
            // Setting dirty keeps the refresh going while the hint is showing, so it tracks the
            // pointer.
            dirty = true;
        }

        // ---- the keyboard sheet ----

        private bool ShortcutSheetOnTop =>
            shortcutSheet != null && dialogs.Count > 0 && dialogs[dialogs.Count - 1] == shortcutSheet
            && Time.frameCount > shortcutSheetOpenedFrame;

        private void ToggleShortcutSheet()
        {
            // Pressing again while the sheet is open closes it instead of opening a second copy.
            if (shortcutSheet != null && dialogs.Contains(shortcutSheet)) { CloseDialog(shortcutSheet); return; }
            var box = Box(null, "help-dialog", "glass", "shortcut-sheet");
            // The dialog is kept in shortcutSheet so the toggle and ShortcutSheetOpen can find it.
            var sheet = shortcutSheet = new Dialog { Box = box, Backdrop = "backdrop-light" };
            sheet.Focus = DialogHeader(box, sheet, "SHORTCUTS", "Select, then act");
            var body = DialogBody(box);
            var columns = Box(body, "sheet-columns");
            AddSheetColumn(columns, "Camera", SelectThenActHelp.CameraNow);
            AddSheetColumn(columns, "Select", SelectThenActHelp.Selecting);
            // The act column falls back to 5 when there is no current view or pouch.
            AddSheetColumn(columns, "Act", SelectThenActHelp.ActingFor(current?.Pouch?.Count ?? 5));
            Text(body, "Press ? again or Esc to close. The “?” button at the top has the full controls.", "help-paragraph");
            // The opening frame is recorded for ShortcutSheetOnTop before the dialog opens.
            shortcutSheetOpenedFrame = Time.frameCount;
            OpenDialog(sheet, SurfaceScope.Site);
        }

        public bool ShortcutSheetOpen => shortcutSheet != null && dialogs.Contains(shortcutSheet);

        /// <summary>
        /// Returns the first focus button whose label starts with the given text, or null when none
        /// matches.
        /// </summary>
        public Button FocusButton(string label) =>
            focusButtons.FirstOrDefault(b => b.Q<Label>(null, "focus-label")?.text?.StartsWith(label) == true);

        public IReadOnlyList<Button> FocusButtons => focusButtons;
    }
}
