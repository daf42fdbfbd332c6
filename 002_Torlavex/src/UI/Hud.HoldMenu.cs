/*
 * Builds and drives the touch overlay's floating boxes: the paged plant box, the animal box with
 * Follow and Shoo, and one shared hold menu that long presses on tools, rows and the field fill.
 * BuildTouchPopups must run first, since it creates every element the other methods reach through
 * fields and subscribes to the controller's hold events. Long presses go through OnHoldWhen, which
 * times each press and marks the element held so TakeHeld can keep that release from acting as a
 * tap. Every menu, and the move's Cancel/Confirm sheet, passes through OpenHoldSheet, which
 * rebuilds frHoldMenu, places it against a SheetAnchor and opens holdMenuSurface. CloseHoldMenu
 * hides the menu, closes the surface and resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// The touch player's HUD: the plant and animal boxes, the hold menus and the sheets they open.
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// The plant box's shown rows: the row's key, its name text, and whether the row is picked.
        public IEnumerable<ValueTuple<string, string, bool>> PlantDisplayRows =>
            frInfoRowCells.Where(cell => !cell.Item1.ClassListContains("hidden") && cell.Item1.userData is string)
                          .Select(cell => (Key: (string)cell.Item1.userData, Text: cell.Item2.text,
                                           Picked: cell.Item1.ClassListContains("fr-picked")));

        /// <summary>
        /// Creates every element the other methods use, so it must run before any of them. Most
        /// Frame5 branches add pieces or callbacks; without Frame5 the plant box instead gets a
        /// close x that deselects.
        /// </summary>
        void BuildTouchPopups()
        {
            // The plant display box: a header with its title, page arrows and (outside Frame5) a
            // close x, then the column headers and the row buttons the projection fills.
            frInfo = PassingList(phoneRoot, "fr-popup", "fr-info", "hidden");
            frInfo.name = "frame-plant-display";
            var header = Box(frInfo, "fr-info-header");
            var titles = frInfoTitles = Box(header, "fr-info-titles");
            frInfoTitle = Text(titles, "", "fr-info-title", "w6");
            // frInfoHint is assigned only here, so it exists only under Frame5.
            if (Frame5)
            {
                frInfoHint = Text(titles, "", "fr-info-hint", "w5", "hidden");
                frInfoHint.name = "frame-info-hint";
            }
            frInfoPage = Text(titles, "", "fr-info-page", "w5");
            if (Frame5)
            {
                // The header is refitted whenever its titles' layout changes.
                titles.RegisterCallback<GeometryChangedEvent>(_ => FitInfoHeader());
            }
            // Records the titles' picking mode as built, before SetPicking runs on the whole box
            // at the end of this method.
            frInfoTitlesPicking = titles.pickingMode;
            // Each arrow steps one page; StepInfoPage clamps, so pressing past the first or last
            // page keeps the page and only renders again.
            frInfoPrevious = Btn(header, "", () => StepInfoPage(-1), "fr-info-button");
            frInfoPrevious.name = "frame-info-previous";
            frInfoPrevious.AddToClassList("fr-info-page-arrow");
            frInfoPrevious.Add(FrameIcon(VectorIcon.Chevron(12, false)));
            // One chevron shape serves both arrows: previous turns it 90 degrees and next turns it
            // -90.
            frInfoPrevious.Q<VectorIcon>().style.rotate = new Rotate(90f);
            frInfoNext = Btn(header, "", () => StepInfoPage(1), "fr-info-button");
            frInfoNext.name = "frame-info-next";
            frInfoNext.AddToClassList("fr-info-page-arrow");
            frInfoNext.Add(FrameIcon(VectorIcon.Chevron(12, false)));
            frInfoNext.Q<VectorIcon>().style.rotate = new Rotate(-90f);
            if (!Frame5)
            {
                CloseX(header, "frame-deselect", () => controller.Deselect(), "fr-info-close");
            }

            if (Frame5)
            {
                // Frame5 gives the box its rounded corner.
                frInfo.AddToClassList(CornerClass);
                // The bar carries the hex arrow and takes presses itself.
                fr5HexArrow = BarArrow5(header);
                TakeHexBarPress5(header);
                // The header's page arrows go without a stroke.
                foreach (var arrow in new[] { frInfoPrevious, frInfoNext })
                {
                    arrow.Q<VectorIcon>().StrokeToken = null;
                }
            }

            var columns = Box(frInfo, "fr-info-columns");
            Text(columns, "Plant", "fr-info-column", "fr-info-name", "w5");
            frInfoMiddle = Text(columns, "Size", "fr-info-column", "fr-info-middle", "w5");
            Text(columns, "Seeds", "fr-info-column", "fr-info-seeds", "w5");

            frInfoRows = Box(frInfo, "fr-info-rows");
            // Tight rows apply only when the launch argument -plantRows is exactly tight; any
            // other value, or none, leaves the class off.
            frInfo.EnableInClassList("fr-rows-tight", LaunchArguments.Value("-plantRows") == "tight");
            // Eight row buttons are made once and reused. Rendering only refills, keys and hides
            // them, and frInfoRowCells keeps them in slot order for InfoRowTapped and
            // PlantDisplayRows.
            for (var row = 0; row < 8; row++)
            {
                // A copy per pass, so each closure keeps its own index; a for loop's variable is
                // shared by every closure that captures it.
                var slot = row;
                // Rows start hidden, and PlantDisplayRows skips hidden rows and rows whose
                // userData is not a string key.
                var raw = Btn(frInfoRows, "", () => InfoRowTapped(slot), "fr-info-row", "hidden");
                raw.name = $"frame-row-{row}";
                Box(raw, "fr-info-face");  // the backing under name/middle/seeds
                raw.Add(new RibbonGlyph(15) { name = "fr-row-ribbon" });
                var name = Text(raw, "", "fr-info-name", "w5");
                var middle = Text(raw, "", "fr-info-middle", "w5");
                var seeds = Text(raw, "", "fr-info-seeds", "w5");
                frInfoRowCells.Add((raw, name, middle, seeds));
                // A row takes both a tap and a hold. The hold marks the row, so the tap handler's
                // TakeHeld drops the release that ends a hold.
                OnHold(raw, () => InfoRowHeld(slot));
            }
            // The ribbon strip at the bottom of the box.
            touchRibbon = BuildRibbonStrip(frInfo, touch: true);
            if (Frame5)
            {
                BuildFrame5HexDetailTab();
            }
            if (Frame5)
            {
                BuildFrame5WeedDisc();
                BuildFrame5MulchDisc();
            }
            if (Frame5)
            {
                // A shown box whose height changes how many rows fit renders its rows again.
                frInfo.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // A hidden box is skipped, so only a shown box whose fitting row count differs
                    // from frInfoRowsShown renders again.
                    if (!frInfo.ClassListContains("hidden") &&
                        InfoRowsPerPage != frInfoRowsShown) RenderInfoRows();
                });
            }

            // The animal box: its two options, standing alone while an animal is selected.
            frAnimal = PassingList(phoneRoot, "fr-popup", "fr-info", "fr-animal", "hidden");
            frAnimal.name = "frame-animal-box";
            var animalHeader = Box(frAnimal, "fr-info-header");
            if (Frame5)
            {
                frAnimal.AddToClassList(CornerClass);
            }
            frAnimalName = Text(Box(animalHeader, "fr-info-titles"), "", "fr-info-title", "w6");
            CloseX(animalHeader, "frame-animal-close", () => controller.Deselect(), "fr-info-close");
            var animalActions = Box(frAnimal, "fr-animal-actions");
            frAnimalFollow = Btn(animalActions, "Follow", () =>
            {
                // Feedback is raised on every press, before the verb runs and whatever the verb
                // then does.
                Feedback.Raise(Feedback.Kind.ActionSent);
                controller.RunVerb(Verb.Follow);
            }, "fr-animal-action", "w6");
            frAnimalFollow.name = "frame-follow";
            frAnimalShoo = Btn(animalActions, "Shoo", () =>
            {
                Feedback.Raise(Feedback.Kind.ActionSent);
                controller.RunVerb(Verb.Shoo);
            }, "fr-animal-action", "w6");
            frAnimalShoo.name = "frame-shoo";
            if (Frame5)
            {
                BuildFrame5Block();
            }

            // The hold menu: while it is up a full-screen backdrop swallows presses on the field so
            // the tap that puts it away does not also plant or select.
            frHoldBackdrop = Box(phoneRoot, "fr-hold-backdrop", "pickable", "hidden");
            // The press is recorded for the release check and stopped here, so it reaches nothing
            // under the backdrop.
            frHoldBackdrop.RegisterCallback<PointerDownEvent>(e =>
            {
                holdBackdropPressed = true;
                e.StopPropagation();
            });
            frHoldBackdrop.RegisterCallback<PointerUpEvent>(e =>
            {
                // Only a press that began on the backdrop puts the menu away.
                if (!holdBackdropPressed) return;
                CloseHoldMenu();
                e.StopPropagation();
            });
            frHoldMenu = Box(phoneRoot, "fr-popup", "fr-hold-menu", "hidden");
            frHoldMenu.name = "frame-hold-menu";
            // The surface gets the menu element only when a surface exists; OpenHoldSheet later
            // asks Surfaces to open this same surface.
            if (holdMenuSurface != null) holdMenuSurface.Element = frHoldMenu;

            // Long presses on the brush and the tool buttons open their menus.
            OnHold(frBrush, OpenBrushMenu);
            // Collect and Raze open their filter menu anchored on their own tool button.
            OnHold(frCells[Verb.Collect].Button, () => OpenTouchFilter(Verb.Collect));
            OnHold(frCells[Verb.Raze].Button, () => OpenTouchFilter(Verb.Raze));
            OnHold(frCells[Verb.Delete].Button, HoldDelete);
            // Holding Fence starts a fence line.
            OnHoldWhen(frCells[Verb.Fence].Button, StartFenceLineByTouch);

            // Holds on the field open the hex's menu or the plant's.
            controller.HexHeld += (window, cell) => OpenHexMenu(window, cell);
            controller.PlantHeld += OpenFieldPlantMenu;
            // Starting a touch box closes any hold menu that is up.
            controller.TouchBoxStarted += CloseHoldMenu;

            // Boxes are picking so dragging one does not drag the terrain under it.
            SetPicking(frInfo);
            SetPicking(frAnimal);
            UiFonts.Apply(frInfo);
            UiFonts.Apply(frAnimal);
        }

        /// <summary>
        /// Wraps an action that always succeeds, so once the hold fires its element is always
        /// marked held.
        /// </summary>
        void OnHold(VisualElement element, System.Action hold) =>
            OnHoldWhen(element, () => { hold(); return true; });

        /// A press held past the threshold without moving far runs `hold`; when it succeeds the
        /// element is marked held, so its release can be told apart from a tap (see TakeHeld).
        /// Any new press clears that mark.
        void OnHoldWhen(VisualElement element, Func<bool> hold)
        {
            // Stored per element so HoldForTest can run the hold without the timer; registering
            // the element again replaces the stored action.
            holdActions[element] = () => hold();
            // timer, start and pressedAt are captured by this element's callbacks alone, so each
            // element times its own press.
            IVisualElementScheduledItem timer = null;
            Vector2 start = Vector2.zero;
            float pressedAt = 0;
            // All four callbacks use TrickleDown, so a press on a child, such as a row's texts,
            // reaches them before the child.
            element.RegisterCallback<PointerDownEvent>(e =>
            {
                // A new press clears any mark that an earlier hold left and no release consumed.
                heldNow.Remove(element);
                start = e.position;
                pressedAt = Time.unscaledTime;
                // The previous press's schedule is paused, so only one timer runs per element.
                timer?.Pause();
                // A wall clock check too: the schedule repeats until the press has lasted the
                // threshold, and only then does the hold fire.
                timer = element.schedule.Execute(() =>
                {
                    // The schedule first runs after 500 ms and then on every update until this
                    // passes. Example: pressed at 2.0 s, a check at 2.49 s returns and waits, and
                    // the one at 2.5 s goes on.
                    if (Time.unscaledTime - pressedAt < 0.5f) return;
                    timer?.Pause();
                    // The timer is paused before the hold runs, so a refused hold is not retried
                    // while the finger stays down.
                    if (!hold()) return;  // a refused hold opens nothing
                    heldNow.Add(element);
                    Feedback.Raise(Feedback.Kind.Selection);
                }).StartingIn(500).Every(0);
            }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Strict: a move of exactly the threshold still lets the hold fire.
                if (((Vector2)e.position - start).magnitude > 10f) timer?.Pause();
            }, TrickleDown.TrickleDown);
            // Releasing or cancelling before the threshold pauses the timer, so a short press
            // never becomes a hold.
            element.RegisterCallback<PointerUpEvent>(_ => timer?.Pause(), TrickleDown.TrickleDown);
            element.RegisterCallback<PointerCancelEvent>(_ => timer?.Pause(), TrickleDown.TrickleDown);
        }
        /// <summary>
        /// Reports whether a path is active after the verb runs, so the button counts as held only
        /// when a line actually started.
        /// </summary>
        bool StartFenceLineByTouch()
        {
            // The hold starts a line only when the fence entry allows it.
            if (!FenceEntry.HoldStartsLine(controller.PathActive, controller.FenceAroundOpen))
            {
                return false;
            }
            controller.RunVerb(Verb.FenceLine, -1, false, true);
            return controller.PathActive;
        }
        /// Whether `element`'s long press is recorded as held, consuming the mark: a long press
        /// opens its menu and runs nothing on release.
        bool TakeHeld(VisualElement element) => heldNow.Remove(element);

        /// Test access to a long press's action: runs the held action of the element or of its
        /// nearest ancestor that has one, without scheduling the timer.
        public bool HoldForTest(VisualElement element)
        {
            // Walks from the element up through its parents, so the nearest registered ancestor of
            // a pressed child is the one whose hold runs.
            for (var e = element; e != null; e = e.parent)
            {
                if (holdActions.TryGetValue(e, out var hold)) { hold(); return true; }
            }
            return false;
        }

        /// A floating list at `anchor` — hold choices, a brush's size list, plant commands — over
        /// the backdrop.
        void OpenHoldMenu(SheetAnchor anchor, params ValueTuple<string, string, Action, bool>[] choices) =>
            OpenHoldSheet(anchor, null, true, choices);

        /// <summary>
        /// Returns false and changes nothing when a move is held and a backdrop is asked for, when
        /// the anchor lacks a Group or Control, or when the surface will not open. Otherwise it
        /// rebuilds, shows and places the menu and returns true.
        /// </summary>
        bool OpenHoldSheet(SheetAnchor anchor, string note, bool backdrop,
            params ValueTuple<string, string, Action, bool>[] choices)
        {
            // The move's own sheet passes backdrop false, so it still opens while a move holds;
            // every other menu is refused then.
            if (controller.MoveHeld && backdrop) return false;
            if (anchor?.Group == null || anchor.Control == null) return false;
            if (!Surfaces.Open(holdMenuSurface)) return false;
            holdAnchor = anchor;
            moveSheetShown = false;
            frHoldMenu.Clear();
            // Cleared so that a press begun before this opening cannot put the new menu away on
            // its release.
            holdBackdropPressed = false;
            // An in-box sheet fills its box's width; it and a sheet given a grid width lay their
            // choices out in columns.
            var fills = anchor.Side == SheetSide.InBox;
            var grid = fills || anchor.GridWidth > 0;
            frHoldMenu.EnableInClassList("fr5-box-sheet", grid);
            frHoldMenu.EnableInClassList("fr5-box-two", grid && anchor.Columns == 2);
            frHoldMenu.EnableInClassList("fr5-box-one", grid && anchor.Columns == 1);
            // A multi-column in-box sheet whose box is too short for its rows packs them tighter.
            var rowCount = (choices.Length + Mathf.Max(1, anchor.Columns) - 1) / Mathf.Max(1, anchor.Columns);
            // Tight needs an in-box sheet with more than one column whose box is shorter than 47
            // per row plus 20 when there is a note, plus 15. Example without a note:
            // 3 rows need 156, so a box 150 high is tight.
            var tight = fills && anchor.Columns > 1 &&
                anchor.Group.worldBound.height < 47 * rowCount + (note != null ? 20 : 0) + 15;
            frHoldMenu.EnableInClassList("fr5-box-tight", tight);
            // StyleKeyword.Null clears the inline width, so a free sheet takes its width from its
            // content.
            frHoldMenu.style.width = grid ? (fills ? anchor.Group.worldBound.width : anchor.GridWidth) : StyleKeyword.Null;
            // The box's height is taken only when the tight rows fit in it; otherwise the natural
            // height stands.
            frHoldMenu.style.height = tight && 44 * rowCount + (note != null ? 20 : 0) <= anchor.Group.worldBound.height
                ? anchor.Group.worldBound.height : StyleKeyword.Null;
            foreach (var (label, name, run, mark) in choices)
            {
                // The menu is closed before the choice runs, so a choice that opens another sheet
                // is not closed again right after.
                var button = Btn(frHoldMenu, label, () => { CloseHoldMenu(); run(); }, "fr-hold-choice", "w6");
                button.name = name;
                button.EnableInClassList("fr-hold-on", mark);
            }
            if (note != null)
            {
                Text(frHoldMenu, note, "fr-hold-note", "w5").name = "hold-note";
            }
            SetPicking(frHoldMenu);
            UiFonts.Apply(frHoldMenu);
            // A sheet without a backdrop, such as the move sheet, leaves the field pressable
            // around it.
            Show(frHoldBackdrop, backdrop);
            Show(frHoldMenu, true);
            // The backdrop comes to the front first and the menu second, so the menu ends up above
            // the backdrop and both above everything else.
            frHoldBackdrop.BringToFront();
            frHoldMenu.BringToFront();
            dirty = true;

            // A grid sheet is as wide as its box or grid and has a row per column's worth of
            // choices; a free sheet stacks its choices in one column.
            var size = grid
                ? new Vector2(fills ? anchor.Group.worldBound.width : anchor.GridWidth, 47 * rowCount + (note != null ? 20 : 0) + 4)
                : new Vector2(180f, 47 * choices.Length + (note != null ? 40 : 0) + 4);
            // SheetPlace returns the menu's top-left world point and the placement it chose; that
            // placement is stored back on the anchor.
            var placed = SheetPlace(size, anchor, anchor.Group.worldBound, anchor.Control.worldBound);
            var p = placed.Item1;
            anchor.Placed = placed.Item2;
            var area = frHoldMenu.parent.worldBound;
            var style = frHoldMenu.style;
            // Right and bottom are cleared so left and top alone position the menu, turned from
            // world space into the parent's by subtracting its corner. Example: p = (300, 200) in
            // a parent at (0, 40) gives left 300 and top 160.
            style.right = StyleKeyword.Null;
            style.bottom = StyleKeyword.Null;
            style.left = p.x - area.xMin;
            style.top = p.y - area.yMin;
            return true;
        }

        /// <summary>
        /// Can run with no menu up: it then resets state and hides both elements, and marks dirty
        /// only when a menu was shown. Clearing moveSheetShown lets RefreshMoveSheet open the move
        /// sheet again on its next call.
        /// </summary>
        void CloseHoldMenu()
        {
            if (HoldMenuShown) dirty = true;
            holdBackdropPressed = false;
            holdAnchor = null;
            moveSheetShown = false;
            Show(frHoldMenu, false);
            Show(frHoldBackdrop, false);
            Surfaces.Closed(holdMenuSurface);
        }

        /// The brush's held menu: off, then each open brush size, with the active choice marked.
        void OpenBrushMenu()
        {
            // With no current SelectThenAct, Off is the marked choice and no size is marked.
            var sv = current?.SelectThenAct;
            var brushSelect = sv?.BrushSelect ?? false;
            var armed = sv?.ActiveBrush != null;
            var active = sv?.BrushSizeIndex ?? 0;
            var choices = new List<ValueTuple<string, string, Action, bool>>
            {
                ("Off", "brush-off", () => controller.SetTouchBrush(-1), !brushSelect && !armed),
            };
            // Only the first BrushSizesOpen sizes are listed; with no SelectThenAct every entry of
            // HexSelection.BrushHexes is.
            for (var i = 0; i < (sv?.BrushSizesOpen ?? HexSelection.BrushHexes.Length); i++)
            {
                var chosen = i;
                var size = HexSelection.BrushHexes[i];
                // Example: a size of 1 gives the label 1 hex and the name brush-1; a size of 7
                // gives 7 hexes and brush-7.
                choices.Add(($"{size} {(size == 1 ? "hex" : "hexes")}", $"brush-{size}",
                    () => controller.SetTouchBrush(chosen),
                    (brushSelect || armed) && active == i));
            }
            if (Frame5)
            {
                OpenFrame5BrushMenu(choices);
                return;
            }
            // Outside Frame5 the brush menu opens above the tools, against the tool group's edge.
            OpenHoldMenu(new SheetAnchor { Group = frTools, Control = frBrush, Side = SheetSide.Above, ToGroupEdge = true }, choices.ToArray());
        }

        void OpenTouchFilter(Verb verb) => OpenFilterMenu(verb, frCells[verb].Button);

        /// The hex's menu for a hold on the field, anchored at the finger.
        void OpenHexMenu(Vector2 window, SiteData.Cell cell)
        {
            // Without a panel no finger point can be mapped, so the hold opens nothing.
            if (root.panel == null) return;
            OpenHexMenuAt(FingerAnchor(window), cell);
        }

        void OpenHexMenuAt(SheetAnchor anchor, SiteData.Cell cell)
        {
            // Every check fails quietly: off touch, outside site mode, on a null cell or without a
            // panel, nothing opens.
            if (!touchActive || !SiteMode || cell == null || root.panel == null) return;
            if (controller.SimilarModes(cell).Count == 0) return;  // an empty place opens no menu
            OpenHoldMenu(anchor, ("Select similar hexes", "select-similar-hexes", () => controller.SelectSimilarInView(cell), false));
        }

        /// A sheet anchored at the finger's point on the root; without a panel, the field
        /// controls' anchor.
        SheetAnchor FingerAnchor(Vector2 window)
        {
            var panel = root?.panel;
            if (panel == null) return FieldSheetAnchor();
            // Window coordinates are top-left; the screen works bottom-left.
            var at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, Screen.height - window.y));
            // Point places the sheet at the finger; root serves as both Group and Control so the
            // anchor passes OpenHoldSheet's null checks.
            return new SheetAnchor { Group = root, Control = root, Side = SheetSide.Above, Point = at };
        }

        /// A sheet anchored at the middle of the root: no control stands there.
        SheetAnchor MiddleAnchor() => new SheetAnchor
        {
            Group = root, Control = root, Side = SheetSide.Above, Point = root.worldBound.center,
        };

        /// The default sheet anchor: above the field controls, at their box's edge.
        SheetAnchor FieldSheetAnchor() => new SheetAnchor
        {
            Group = frBottom, Control = frBottom, Side = SheetSide.Above, ToGroupEdge = true,
        };

        void OpenPlantMenu(PlantTarget plant, SheetAnchor anchor)
        {
            // A target with no species opens no menu.
            if (plant?.Species == null) return;
            var actions = new List<ValueTuple<string, string, Action, bool>>
            {
                ("Select similar", "select-similar-species",
                    () => controller.SelectSpeciesInView(plant.Species, plant.Wild, plant.Cell), false),
            };
            // Move tree is offered only while moving is open and the hex detail does not cover the
            // field; a move the field refuses shows its reason as the sheet's note.
            var movable = controller.MoveOpen && !(FieldHooks.HexDetailCoversField?.Invoke() ?? false);
            var problem = movable
                ? controller.MoveTreeProblem(plant.Cell, plant.PlantId, plant.Wild ? null : plant.Species)
                : null;
            if (problem == null && movable)
            {
                actions.Add(("Move tree", "move-tree", () =>
                {
                    // The move's sheets anchor where the plant's menu was asked for.
                    moveAnchor = anchor;
                    controller.StartTouchMove(plant.Cell, plant.PlantId);
                }, false));
            }
            // The ribbon's choice for this plant, when it has one.
            if (plant.PlantId != null && plant.Cell != null &&
                RibbonChoice(plant.Cell, plant.PlantId) is var choice && choice.HasValue)
            {
                var (label, name, run) = choice.Value;
                actions.Add((label, name, run, false));
            }
            // A non-null problem becomes the sheet's note, so a refused move shows its reason
            // below the other choices instead of a Move tree entry.
            OpenHoldSheet(anchor, problem, true, actions.ToArray());
        }

        /// The plant under a hold on the field; a hex without a plant opens the hex's menu.
        void OpenFieldPlantMenu(SiteData.Cell cell, string plantId, Vector2 window)
        {
            if (!touchActive || !SiteMode || cell == null) return;
            OpenFieldPlantMenuAt(cell, plantId, FingerAnchor(window));
        }

        void OpenFieldPlantMenuAt(SiteData.Cell cell, string plantId, SheetAnchor anchor)
        {
            if (!touchActive || !SiteMode || cell == null) return;
            // A hex where no species is found opens the hex's menu instead of a plant's.
            var species = controller.SpeciesOf(cell, plantId);
            if (species == null)
            {
                OpenHexMenuAt(anchor, cell);
                return;
            }
            OpenPlantMenu(new PlantTarget { Cell = cell, PlantId = plantId, Species = species }, anchor);
        }

        /// Keeps a Cancel/Confirm sheet up for as long as a move lasts on the site, and closes it
        /// when the move ends. The sheet anchors where the move was asked for while that anchor's
        /// controls still show, else above the field controls; Frame5 puts it in its Done box.
        void RefreshMoveSheet(bool site)
        {
            // Meant to be called repeatedly. It closes its sheet and forgets the asked anchor when
            // the move or site mode ends, returns while its sheet still shows, and otherwise opens
            // the sheet again.
            if (!(site && controller.MoveHeld))
            {
                if (moveSheetShown) CloseHoldMenu();
                moveAnchor = null;
                return;
            }
            // Both flags are needed: any other sheet opening clears moveSheetShown, so the move
            // sheet comes back on the next call even while a menu is shown.
            if (moveSheetShown && HoldMenuShown) return;
            SheetAnchor standing;
            if (Frame5)
            {
                standing = new SheetAnchor
                {
                    Group = fr5DoneBox, Control = fr5DoneBox, Side = SheetSide.InBox, Columns = 2,
                };
            }
            else
            {
                var asked = moveAnchor;
                // A finger anchor, one that has a Point, is never reused, nor is one whose group
                // or control is hidden.
                var usable = asked != null && !asked.Point.HasValue && asked.Group != null && asked.Control != null &&
                    !asked.Group.ClassListContains("hidden") && !asked.Control.ClassListContains("hidden");
                standing = usable ? asked : FieldSheetAnchor();
            }
            // Cancel has no label because CancelCross draws a cross on it; Confirm is the marked
            // choice.
            moveSheetShown = OpenHoldSheet(standing, null, false,
                ("", "move-cancel", controller.CancelMove, false),
                ("Confirm", "move-confirm", controller.ConfirmMove, true));
            if (moveSheetShown)
            {
                var cancel = frHoldMenu.Q<Button>("move-cancel");
                if (cancel != null) CancelCross(cancel, CancelCrossTouch);
            }
        }

        /// Steps the plant box's pages, clamped to the pages its rows fill.
        void StepInfoPage(int step)
        {
            // Example: 17 rows at 8 per page give (17 + 7) / 8 = 3 pages, numbered 0 to 2, so
            // stepping 1 from page 2 stays on page 2. An empty list still counts as one page.
            var per = Mathf.Max(1, InfoRowsPerPage);
            var pages = Mathf.Max(1, (frRows.Count + per - 1) / per);
            frInfoPage0 = Mathf.Clamp(frInfoPage0 + step, 0, pages - 1);
            RenderInfoRows();
        }

        void InfoRowTapped(int slot)
        {
            var cell = frInfoRowCells[slot].Item1;
            // The release that ends a hold is consumed here and does nothing, and so does a tap on
            // a row with no string key.
            if (TakeHeld(cell) || cell.userData is not string key) return;
            // Rows are found by key, not slot, so the page shown does not change which row is
            // meant.
            var row = frRows.FirstOrDefault(r => r.Key == key);
            if (row == null) return;
            // While a plant is being moved the rows pick which plant moves; animals and the
            // ribbon row aren't plants.
            if (controller.MoveHeld)
            {
                if (row.Animal || row.RibbonRow) return;
                var before = controller.MovingPlantId;
                controller.PickPlant(key, PlantPick.Only);
                // Feedback comes only when the pick changed which plant moves.
                if (controller.MovingPlantId != before) Feedback.Raise(Feedback.Kind.Selection);
                return;
            }
            Feedback.Raise(Feedback.Kind.Selection);
            // Outside a move, a plant row toggles its pick over the row's species keys, while a
            // move uses Only to pick one plant.
            if (row.Animal) controller.SelectAnimal(key);
            else if (row.RibbonRow) controller.GoToRibbon(row.RibbonCell, row.RibbonPlant);
            else controller.PickPlant(key, PlantPick.Toggle, row.SpeciesKeys);
        }
    }
}
