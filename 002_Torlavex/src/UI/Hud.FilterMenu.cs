/*
 * Builds and places the one shared floating menu element that serves three purposes: the
 * Raze/Collect filter picker, the right-click menu on the ground, and the right-click menu on a
 * plant row. It also wires the verb tiles, brush-size numerals and seed pouch cards to the
 * controller. Each opener claims filterSurface through Surfaces before drawing and refuses when
 * another surface holds it. It then clears and refills filterMenu, shows the backdrop, applies
 * fonts and positions the menu from panel coordinates. CloseFilterMenu is the single path that
 * hides the menu again and releases the surface. Every change sets dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;


namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // Direct entry for UI automation: render the same filter menu the verb box's tile opens,
        // anchored to that tile.
        public void OpenFilterMenu(Verb verb, VisualElement anchor = null)
        {
            // The pattern only matches a non-null tutorial whose FiltersUnlocked is false, so with
            // no tutorial the menu always opens.
            if ((verb == Verb.Raze || verb == Verb.Collect) && controller.Tutorial is { FiltersUnlocked: false })
                return;
            // Without an explicit anchor, the verb's own tile is used, which is the verbButtons
            // entry keyed with slot -1; if neither exists nothing opens.
            var button = anchor ?? (verbButtons.TryGetValue((verb, -1), out var verbTile) ? (VisualElement)verbTile : null);
            if (button == null) return;
            // The filter picker is Surface-exclusive: opening it over another open surface is refused.
            if (!Surfaces.Open(filterSurface)) return;
            // filterMenuFor holds the verb's name here, FieldMenuClass for the right-click menus,
            // and null once closed.
            filterMenuFor = verb.ToString();
            menuBackdropPressed = false;
            filterMenu.Clear();
            // The shared field menu shape is off for a filter menu.
            filterMenu.EnableInClassList(FieldMenuClass, false);
            var header = Box(filterMenu, "filter-menu-header");
            Text(header, verb == Verb.Raze ? "Raze filter" : "Collect filter", "filter-menu-title", "w7");
            bool fr5 = touchActive && Frame5;
            var close = CloseX(header, "filter-menu-close", CloseFilterMenu, "filter-menu-close");
            close.tooltip = "Close (Esc)";
            var choices = verb == Verb.Raze ? RazeFilterChoices : CollectFilterChoices;
            var active = verb == Verb.Raze ? controller.RazeFilter : controller.CollectFilter;
            bool fr5Flyout = fr5 && Frame5;
            filterMenu.EnableInClassList("fr5-filter", fr5Flyout);
            // Fitting first sets the width and height cap, so the placement below reads the final
            // footprint.
            if (fr5Flyout) FitFilterMenu5();  // the single footprint, before any width reads
            // Frame 5: the header and close stay outside the scrolling body; the options go inside it.
            var parent = fr5 ? Scroll(filterMenu, "fr5-filter-body") : filterMenu;
            // Each option writes the controller only when it picks a value other than the current
            // one, and closes the menu either way.
            foreach (var (value, wording) in choices) {
                var steady = wording;
                var option = Btn(parent, steady, () => {
                    if (verb == Verb.Raze && value != controller.RazeFilter) controller.SetRazeFilter(value);
                    else if (verb == Verb.Collect && value != controller.CollectFilter) controller.SetCollectFilter(value);
                    CloseFilterMenu();
                }, "filter-option");
                option.name = $"{(verb == Verb.Raze ? "raze" : "collect")}-filter-{value}";
                option.EnableInClassList("active", value == active);
                if (fr5Flyout && value == active) {
                    option.AddToClassList("w7");
                    var check = VectorIcon.Check(SolderaApproachMeters);
                    check.StrokeToken = "disc-fill";
                    check.AddToClassList(FilterCheckClass);
                    option.Add(check);
                }
            }
            // The Collect-all check is left out when the tutorial forces collecting every seed.
            if (verb == Verb.Raze)
                AddRazeSkipConfirmation(parent);
            else if (verb == Verb.Collect && controller.Tutorial is not { CollectsAllSeeds: true })
                AddCollectAll(parent);
            Show(menuBackdrop, true);
            Show(filterMenu, true);
            SetPicking(filterMenu);
            menuBackdrop.pickingMode = PickingMode.Position;
            // The open subtree carries the classed UiFonts faces — a menu built after the
            // last face pass would otherwise read in the fallback face.
            UiFonts.Apply(filterMenu);
            menuBackdrop.BringToFront();
            filterMenu.BringToFront();
            var tile = button.worldBound;
            // Before the first layout pass the root reports zero size, so a 1200 by 800 panel is
            // assumed.
            var width = root.layout.width > 0 ? root.layout.width : 1200;
            var height = root.layout.height > 0 ? root.layout.height : 800;
            if (touchActive) {
                // Touch: the menu is placed against the anchor's group, on the side the anchor names.
                var sheet = FilterAnchor();
                if (sheet is { Group: var group } && group.worldBound.width > 0) {
                    var gb = group.worldBound;
                    var screen = TouchSafe;
                    // InBox pins the menu's top-left corner to the group's top-left corner.
                    if (sheet.Side == SheetSide.InBox) {
                            filterMenu.style.right = StyleKeyword.Null; filterMenu.style.bottom = StyleKeyword.Null;
                            filterMenu.style.left = gb.xMin;
                            filterMenu.style.top = gb.yMin;
                    } else if (sheet.Side == SheetSide.LeftOf) {
                        filterMenu.style.left = StyleKeyword.Null; filterMenu.style.bottom = StyleKeyword.Null;
                        // right edge = the verb region's start edge.
                        filterMenu.style.right = width - gb.xMin;
                        // The top follows the tile but never rises above the touch-safe area.
                        filterMenu.style.top = Mathf.Max(screen.yMin, tile.yMin);
                    } else {
                        filterMenu.style.right = StyleKeyword.Null; filterMenu.style.top = StyleKeyword.Null;
                        // Measures the menu's own laid-out width, with the 200 fallback for
                        // a first open before layout:
                        float menuW = filterMenu.layout.width > 0 ? filterMenu.layout.width : 200;
                        // A tile in the right half opens the menu leftward from its right edge.
                        // For example, with width 1200 and a tile spanning 900–1000, the center
                        // 950 is past 600, so x = 1000 − 200 = 800, which is then clamped into the
                        // safe area.
                        var x = tile.center.x > width / 2 ? tile.xMax - menuW : tile.xMin;
                        filterMenu.style.left = Mathf.Clamp(x, screen.xMin, Mathf.Max(screen.xMin, screen.xMax - menuW));
                        // Setting bottom to height minus the group's top puts the menu's bottom
                        // edge on the group's top edge, so it opens above the group.
                        filterMenu.style.bottom = height - gb.yMin;
                    }
                    dirty = true;
                    // Returning here skips the desktop placement; without a laid-out group, touch
                    // falls through to it.
                    return;
                }
            }
            filterMenu.style.right = StyleKeyword.Null; filterMenu.style.top = StyleKeyword.Null;
            // The left edge follows the tile but stays between 8 and the width minus a scaled 220.
            // For example, with width 1200 and scale 1 the upper bound is 980, so a tile at 1100
            // yields 980. The outer Max keeps that bound at or above 8 on narrow panels.
            filterMenu.style.left = Mathf.Clamp(tile.xMin, 8, Mathf.Max(8, width - 220 * MenuScale(filterMenu)));
            // The menu's bottom sits 6 above the tile's top. For example, height 800 and tile top
            // 740 give bottom 66; it never drops below 8.
            filterMenu.style.bottom = Mathf.Max(8, height - tile.yMin + 6);
            dirty = true;
        }

        // Frame 5: the menu keeps the verb box's width and is capped between its roof and foot.
        void FitFilterMenu5()
        {
            var box = fr5MenuBox.worldBound;
            // Before the box is laid out, roof, foot and size keep their previous values.
            if (box.width <= 0) return;
            filterAnchor.Roof = BelowTopStack(box.xMin, box.xMax, Frame5FilterRoof(box));
            filterAnchor.Foot = Frame5FilterFoot(box);
            // Width and max height are written only when they differ from the current style.
            if (Differs(filterMenu.style.width, box.width))
                filterMenu.style.width = box.width;
            // The cap is never shorter than the box itself. For example, a box 300 tall with roof
            // 100 and foot 350 gives max(300, 250) = 300.
            var cap = Mathf.Max(box.height, filterAnchor.Foot - filterAnchor.Roof);
            if (Differs(filterMenu.style.maxHeight, cap))
                filterMenu.style.maxHeight = cap;
        }

        // The roof pushed below every entry of the touch stack that grows down from the top
        // and stands over the span.
        float BelowTopStack(float xMin, float xMax, float roof)
        {
            foreach (var entry in touchStack?.Entries ?? Array.Empty<OverlayStack.Entry>())
                if (entry.InStack && entry.Grow == OverlayStack.Grow.Down && entry.Placed.xMax > xMin && entry.Placed.xMin < xMax)
                    roof = Mathf.Max(roof, entry.Placed.yMax + entry.Gap);
            return roof;
        }

        // The filter's roof: below the mission box line, and below the stock wing when that
        // wing reaches over the menu's left edge; never lower than the box's own top.
        float Frame5FilterRoof(Rect box)
        {
            // Places are stored in the coordinates of the menu box's parent, so with no parent or
            // no places the box's own top is the roof.
            if (fr5Places == null || fr5MenuBox?.parent is not { } plane)
                return box.yMin;
            float roof = fr5Places.TryGetValue("mission box", out var missionBox)
                ? plane.LocalToWorld(missionBox).yMin + Frame5Layout.BoxLine(tabletActive) + 4f
                : box.yMin;
            // Both stock places are merged into one extent; if neither is present the values stay
            // at negative infinity and the wing test below fails.
            float stockRight = float.NegativeInfinity, stockBottom = float.NegativeInfinity;
            foreach (var place in new[] { "stock", "stock handle touch" })
            {
                if (!fr5Places.TryGetValue(place, out var stock)) continue;
                var world = plane.LocalToWorld(stock);
                stockRight = Mathf.Max(stockRight, world.xMax);
                stockBottom = Mathf.Max(stockBottom, world.yMax);
            }
            if (stockRight + 4f > box.xMin)
                roof = Mathf.Max(roof, stockBottom + 4f);
            // Smaller y is higher on the panel, so Min keeps the roof at or above the box's top.
            // For example, a roof of 74 against a box top of 60 returns 60.
            return Mathf.Min(roof, box.yMin);
        }

        // The filter menu's own foot stop beside the shared verb-panel clearance — a
        // "turn right per pip" pill over the menu's span stops it higher.
        float Frame5FilterFoot(Rect box)
        {
            float foot = Mathf.Max(box.yMax, Frame5VerbFoot);
            // The pill counts only when it overlaps the box horizontally.
            if (Frame5TurnRightPlace is { } pill && pill.xMin < box.xMax && pill.xMax > box.xMin)
                foot = Mathf.Min(foot, pill.yMin - 4f);
            // The final Max keeps the foot at or below the box's bottom even when the pill sits
            // higher.
            return Mathf.Max(box.yMax, foot);
        }

        // Raze's filter page also decides whether its own confirmations happen at all.
        void AddRazeSkipConfirmation(VisualElement parent) => AddFilterCheck(parent,
            "raze-skip-confirmation", "Skip confirmation: “Raze” and R raze at once by the filter, as Shift+R",
            "Skip confirmation", controller.AccountRazeSkipsConfirmation,
            on => { if (on != controller.AccountRazeSkipsConfirmation) controller.SetRazeSkipsConfirmation(on); });

        /// <summary>
        /// Every change of this check also tries the collect-all tool card once. The card is
        /// recorded as done only when OpenToolCard reports it opened, so it can be tried again on a
        /// later change.
        /// </summary>
        void AddCollectAll(VisualElement parent) => AddFilterCheck(parent,
            "collect-all-seeds", "Collect all seeds: “Collect” takes every seed on a plant, not half",
            "Collect all seeds", controller.CollectAll,
            on => {
                if (on != controller.CollectAll) controller.SetCollectAll(on);
                string toolId = "collect-all";
                if (ToolCardsLive && !ToolCardDone(toolId) && OpenToolCard(toolId)) RecordToolCard(toolId);
            });

        /// <summary>
        /// The toggle shows value, and every change of its value, including flips made in code by
        /// the row or label handlers below, reaches changed with the new value.
        /// </summary>
        void AddFilterCheck(VisualElement parent, string name, string tooltip, string text,
            bool value, Action<bool> changed)
        {
            var row = Box(parent, "filter-check-row");
            row.name = name; row.tooltip = tooltip;
            var check = new Toggle { value = value }; check.name = name + "-check";
            check.AddToClassList("dev-check");
            check.RegisterValueChangedCallback(change => changed(change.newValue));
            row.Add(check);
            var label = Text(row, text, "filter-check-label");
            if (touchActive && Frame5) {
                // Frame 5 touch: a tap anywhere on the row flips the check.
                row.AddToClassList("pickable");
                row.RegisterCallback<ClickEvent>(click => {
                    var source = click.target as VisualElement;
                    // Clicks whose target is the toggle or one of its parts are left to the toggle
                    // itself.
                    if (source != null && (source == check || check.Contains(source))) return;
                    check.value = !check.value;
                });
                // The toggle's parts stop taking picks, so a tap over the box lands on the row
                // handler.
                IgnoreSkipBoxPicks(check);
            } else {
                label.AddToClassList("pickable");
                label.RegisterCallback<ClickEvent>(_ => check.value = !check.value);
            }
        }

        // Under the row-level click the Toggle's own parts ignore the pick.
        static void IgnoreSkipBoxPicks(Toggle check) =>
            check.Query<VisualElement>().ForEach(part => part.pickingMode = PickingMode.Ignore);

        // Test entry: the open filter picker's check boxes.
        public Toggle RazeSkipConfirmationForTest => FilterMenuVerb == Verb.Raze ? filterMenu.Q<Toggle>("raze-skip-confirmation-check") : null;
        /// <summary>
        /// Both test entries return null unless the open menu belongs to their verb.
        /// </summary>
        public Toggle CollectAllForTest => FilterMenuVerb == Verb.Collect ? filterMenu.Q<Toggle>("collect-all-seeds-check") : null;

        // Right-clicking the ground opens the hex and thing menu without changing the selection;
        // the pointer's panel position is this floating menu's left/bottom edge.
        bool OpenFieldMenu(Vector2 window, Torlavex.World.SiteData.Cell cell)
        {
            // Returning false lets the caller know no menu opened; touch, a missing cell and a
            // detached root never open one.
            if (touchActive || cell == null || root?.panel == null) return false;
            bool similar = controller.SimilarModes(cell).Count > 0;
            var heldPlant = controller.Selection.Count > 0;
            // The plant's ribbon is offered only when the hovered thing is a plant on this same
            // cell.
            var thing = controller.HoverThing is { Kind: "plant", PlantId: { } id, Cell: var hc } && hc == cell ? id : null;
            var ribbon = thing != null ? RibbonChoice(cell, thing, CloseFilterMenu) : null;
            // The surface is claimed only after something is known to be offered, so an empty menu
            // never holds filterSurface.
            if (!similar && !heldPlant && !ribbon.HasValue) return false;
            // Surface-exclusive: over another surface, don't open.
            if (!Surfaces.Open(filterSurface)) return false;
            filterMenuFor = FieldMenuClass;
            menuBackdropPressed = false;
            filterMenu.Clear();
            filterMenu.EnableInClassList(FieldMenuClass, true);
            // Each button closes the menu before running its action.
            if (ribbon.HasValue) { var (label, name, action) = ribbon.Value; Btn(filterMenu, label, () => { CloseFilterMenu(); action(); }, "filter-option").name = name; }
            if (similar) Btn(filterMenu, "Select similar hexes", () => { CloseFilterMenu(); controller.SelectSimilar(cell); }, "filter-option").name = "select-similar-hexes";
            if (heldPlant) Btn(filterMenu, "Deselect", () => { CloseFilterMenu(); controller.Deselect(); }, "filter-option").name = "field-deselect";
            Show(menuBackdrop, true);
            Show(filterMenu, true);
            SetPicking(filterMenu);
            menuBackdrop.pickingMode = PickingMode.Position;
            UiFonts.Apply(filterMenu);
            menuBackdrop.BringToFront();
            filterMenu.BringToFront();
            // Window positions count y from the bottom, while ScreenToPanel expects y from the
            // top, hence the flip. For example, with a screen height of 1080 and y = 100, the
            // point becomes 980 from the top.
            var panelPoint = RuntimePanelUtils.ScreenToPanel(root.panel,
                new(window.x, Screen.height - window.y));
            var height = root.layout.height > 0 ? root.layout.height : 800;
            filterMenu.style.right = StyleKeyword.Null; filterMenu.style.top = StyleKeyword.Null;
            // Bottom is height minus the point's y, so the menu's bottom-left corner sits at the
            // pointer and it opens upward.
            filterMenu.style.left = panelPoint.x; filterMenu.style.bottom = height - panelPoint.y;
            dirty = true;
            return true;
        }

        // A right-click on a plant row opens that plant's own ribbon choice; animal and wild
        // rows stay inert.
        void OpenPlantRowMenu(string key, Vector3 panelPoint)
        {
            if (touchActive || root?.panel == null) return;
            var row = shownRows.FirstOrDefault(candidate => candidate.Key == key);
            if (row == null || row.Animal || row.Wild) return;
            // Ribbon rows carry their own cell and plant; other rows use the selected cell and the
            // row key.
            var cell = row.RibbonRow ? row.RibbonCell : controller.SelectedCell;
            var choices = row.RibbonRow ? row.RibbonPlant : row.Key;
            // When plant rows are species, only ribbon rows get a menu.
            if (controller.PlantRowsAreSpecies && !row.RibbonRow)
                return;
            // Opening it while another surface is open has no effect, never a second live picker.
            var ribbon = RibbonChoice(cell, choices, CloseFilterMenu);
            // RibbonChoice is asked first, so a row with nothing to offer never claims the
            // surface.
            if (ribbon == null || !Surfaces.Open(filterSurface)) return;
            filterMenuFor = FieldMenuClass;
            menuBackdropPressed = false;
            filterMenu.Clear();
            filterMenu.EnableInClassList(FieldMenuClass, true);
            var (label, name, action) = ribbon.Value;
            Btn(filterMenu, label, () => { CloseFilterMenu(); action(); }, "filter-option").name = name;
            Show(menuBackdrop, true);
            Show(filterMenu, true);
            SetPicking(filterMenu);
            menuBackdrop.pickingMode = PickingMode.Position;
            UiFonts.Apply(filterMenu);
            menuBackdrop.BringToFront();
            filterMenu.BringToFront();
            var height = root.layout.height > 0 ? root.layout.height : 800;
            filterMenu.style.right = StyleKeyword.Null; filterMenu.style.top = StyleKeyword.Null;
            // panelPoint arrives already in panel coordinates, so unlike OpenFieldMenu no screen
            // conversion is done.
            filterMenu.style.left = panelPoint.x; filterMenu.style.bottom = height - panelPoint.y;
            dirty = true;
        }

        // True while the open filter menu is the shared field action menu.
        public bool FieldMenuOpen => FilterMenuOpen && filterMenu.ClassListContains(FieldMenuClass);

        public void CloseFilterMenu()
        {
            // Calling this while closed is harmless, and dirty is set only if the menu was open.
            if (filterMenu == null) return;
            if (FilterMenuOpen) dirty = true;
            Show(filterMenu, false);
            Show(menuBackdrop, false);
            menuBackdropPressed = false;
            filterMenuFor = null;
            Surfaces.Closed(filterSurface);   // idempotent — safe from every close path
        }

        void BuildBrushSizes(VisualElement button)
        {
            var sizes = Box(button, "verb-sizes");
            // The numerals ignore picks, so a tap on them lands on the tile itself.
            sizes.pickingMode = PickingMode.Ignore;
            // A null gap at index 0 keeps brushSizeGaps and brushSizeLabels index-aligned with
            // BrushHexes. For example, sizes a, b, c read as "a-b-c" with gaps [null, "-", "-"].
            for (int i = 0; i < HexSelection.BrushHexes.Length; i++)
            {
                brushSizeGaps.Add(i > 0 ? Text(sizes, "-", "verb-size-gap") : null);
                brushSizeLabels.Add(Text(sizes, $"{HexSelection.BrushHexes[i]}", "verb-size", "tabular"));
            }
        }
        // The live size-line readouts, read by the device tests.
        public System.Collections.Generic.IReadOnlyList<Label> BrushSizeLabels => brushSizeLabels;

        // Hovering a verb button points that verb while select-then-act is active;
        // leaving clears the point if it is still this verb and slot.
        void PointWhileHovered(VisualElement element, Verb verb, int slot)
        {
            // Entering points the verb only while select-then-act is active.
            element.RegisterCallback<PointerEnterEvent>(_ => {
                if (current?.SelectThenAct?.Active == true)
                    controller.PointVerb(verb, slot);
            });
            element.RegisterCallback<PointerLeaveEvent>(_ => {
                // A late leave from this tile cannot wipe out a point already set by another tile
                // or slot.
                if (controller.PointedVerb == verb && controller.PointedSlot == slot)
                    controller.PointVerb(null, -1);
            });
        }

        // The verb tile's press handling: down captures the pointer and shows the pressed
        // state; up, cancel and leave free the tile again.
        // A press that select-then-act points a verb with.
        bool pressedBySelectThenAct => current?.SelectThenAct?.Active == true;

        // Lets go of a verb tile: its pointer and its pressed look.
        static void FreeTile(VisualElement element)
        {
            for (int id = 0; id < PointerId.maxPointers; id++)
                if (element.HasPointerCapture(id)) element.ReleasePointer(id);
            element.SetPressed(false);
        }

        void PointWhilePressed(VisualElement element, Verb verb)
        {
            element.RegisterCallback<PointerDownEvent>(evt => {
                // Registered for trickle-down, this runs before children see the event, and it
                // reacts only to presses on the tile itself or a Button inside it.
                if (!(evt.target is VisualElement a && (a == element || a is Button))) return;
                if (evt.pressure <= 0f) { evt.StopPropagation(); return; }      // a zero-pressure down is never a press
                element.pickingMode = PickingMode.Position;
                // With the pointer captured, the up and cancel for this press come back to the
                // tile.
                element.CapturePointer(evt.pointerId);
                // The tile shows pressed unless the shown state says VerbShown is false and
                // select-then-act did not cause the press; a null current or VerbShown counts as
                // shown.
                element.SetPressed(current?.VerbShown != false || pressedBySelectThenAct);
                evt.StopPropagation();
            }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerUpEvent>(evt => { FreeTile(element); evt.StopPropagation(); }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerCancelEvent>(evt => { FreeTile(element); evt.StopPropagation(); }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerLeaveEvent>(evt => { FreeTile(element); evt.StopPropagation(); }, TrickleDown.NoTrickleDown);
        }

        static bool ShiftHeld() => KeyInput.Shift;

        /// <summary>
        /// The Shift state is read at click time, so Shift+click reaches RunVerb as a modifier.
        /// </summary>
        void VerbClicked(Verb verb, int slot) =>
            controller.RunVerb(verb, slot, ShiftHeld(), true);

        void PouchCardClicked(int index)
        {
            // While the pouch list is shown, a card click only retargets the list.
            if (PouchListShown)
            {
                SetPouchListTarget(index);
                return;
            }
            // The pouch is found by its Index field, not by its list position.
            var pouch = current?.Pouch.Find(p => p.Index == index);
            // In select-then-act, a card holding a species plants at once with that slot instead
            // of selecting it.
            if (current?.SelectThenAct?.Active == true && pouch?.Species != null)
            {
                controller.RunVerb(Verb.Plant, index, ShiftHeld(), true);
                return;
            }
            controller.SelectPouchSlot(index);
        }

        /// <summary>
        /// Moves the raze confirmation between the bar and its home, and does nothing when it is
        /// already in place or either part is missing.
        /// </summary>
        void PlaceJobParts(bool inBar)
        {
            void Move(VisualElement part, VisualElement bar, VisualElement home, int homeIndex)
            {
                if (part == null || home == null) return;
                var destination = inBar ? bar : home;
                if (part.parent == destination) return;
                part.RemoveFromHierarchy();
                if (inBar) destination.Add(part);
                else destination.Insert(Mathf.Min(homeIndex, destination.childCount), part);
            }
            Move(razeConfirm, razeHolder, razeHome, 3);
        }

    }
}
