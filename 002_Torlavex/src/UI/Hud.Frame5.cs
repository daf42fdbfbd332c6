/*
 * Builds, lays out and refreshes the frame-5 decor interface: a horizontally scrolling sheet of
 * tiles with one tab and one block per decor group, and the bar shown while the sheet is closed,
 * with its tool buttons and the two tabs above it. Filling the sheet records each tab, block and
 * tile in lookups keyed by group or DecorTileKey, and tile clicks send the choice to the
 * controller and close the sheet. A turn to a group that has no layout yet is held in
 * fr5DecorTurnTo until FitFrame5DecorPages, or a refresh while the sheet is open, completes it.
 * PlaceFrame5DecorD sizes the bar and sheet between the recorded turn controls.
 * RefreshFrame5DecorD maps the controller's state to the controls shown, and changes shell
 * visibility only when its state key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        // The frame-5 decor sheet: one tab and one block per decor group,
        // each block a grid of tiles, laid on horizontally scrolling pages.
        private void FillFrame5DecorSheet()
        {
            // All six collections are emptied first, so a refill rebuilds tabs, blocks and tile
            // lookups instead of appending duplicates to the ones from the last fill.
            fr5DecorSheetTabs.Clear();
            fr5DecorPages.Clear();
            fr5DecorTabs.Clear();
            fr5DecorBlocks.Clear();
            fr5DecorTileCounts.Clear();
            fr5DecorTileOf.Clear();
            fr5DecorLitTab = null;
            foreach (var group in DecorGroupsListed())
            {
                // The click scrolls to this tab's own group, because each pass of the foreach
                // captures a fresh group variable.
                var sheetTab = Btn(fr5DecorSheetTabs, DecorTabWord(group),
                    () => { Feedback.Raise(Feedback.Kind.Selection); TurnFrame5DecorTo(group); },
                    "fr5-decor-sheet-tab");
                sheetTab.name = "decor-tab-" + group;
                // MarkFrame5DecorTab looks tabs up here by group to switch their highlight, so a
                // repeated group name would replace the earlier tab's entry.
                fr5DecorTabs[group] = sheetTab;
                // A rule between blocks, never before the first.
                if (fr5DecorBlocks.Count > 0)
                {
                    // The rule ignores picking, so pointer input passes through it to the scroll
                    // view.
                    Box(fr5DecorPages.contentContainer, "fr5-decor-block-line").pickingMode = PickingMode.Ignore;
                }
                var block = Box(fr5DecorPages.contentContainer, "fr5-decor-block");
                block.name = "frame-decor-block-" + group;
                // Blocks keep the listing order: Frame5DecorRowStart reads the first,
                // FitFrame5DecorPages the last, and MarkFrame5DecorTab scans them in sequence.
                fr5DecorBlocks.Add((group, block));
                Text(block, group, "fr5-decor-block-name", "w6");
                var grid = Box(block, "fr5-decor-block-grid");
                // Two tiles to a column, filled down then across.
                VisualElement column = null;
                // Builders are gathered before any tile is added, so the two-per-column pairing
                // below counts plain tiles and seedling tiles alike.
                var adds = new List<Action<VisualElement>>();
                foreach (var look in DecorLooks.Ordered.Where(look => look.Group == group && DecorLooks.Listed(look)))
                {
                    // A plant look expands into one tile per seedling from DecorSeedlings; any
                    // other look gives a single tile.
                    if (!DecorPlantLook(look))
                    {
                        adds.Add(into => AddFrame5DecorTile(into, look));
                        continue;
                    }
                    foreach (var (speciesId, speciesName) in DecorSeedlings())
                    {
                        adds.Add(into => AddFrame5DecorSpeciesTile(into, look, speciesId, speciesName));
                    }
                }
                // With five builders, ordinals 0, 2 and 4 open columns that hold 2, 2 and 1 tiles.
                // Ordinal 0 always opens one, so column is never null when a builder runs.
                for (var ordinal = 0; ordinal < adds.Count; ordinal++)
                {
                    if (ordinal % 2 == 0)
                    {
                        column = Box(grid, "fr5-decor-column");
                    }
                    adds[ordinal](column);
                }
            }
            // The end marker comes after the last block, and FitFrame5DecorPages sets its width.
            fr5DecorPagesEnd = Box(fr5DecorPages.contentContainer, "fr5-decor-pages-end");
            // Fonts are applied once, after every label in the sheet exists.
            UiFonts.Apply(fr5DecorSheet);
        }

        private void AddFrame5DecorTile(VisualElement column, DecorLooks.Look look)
        {
            // A tile: the decor's picture, its count where it is counted,
            // and its name.
            var id = look.Id;
            // The click passes the id string, which is also the tile's userData. Species tiles
            // store a DecorTileKey there instead.
            var tile = Btn(column, "", () => PickFrame5Decor(id), "fr5-decor-tile");
            tile.name = "decor-tile-" + id;
            tile.userData = id;
            var picture = Box(tile, "fr5-decor-tile-picture");
            var image = DecorPicture(look, 0);
            if (image != null)
            {
                picture.style.backgroundImage = image;
            }
            else
            {
                // A missing picture shows a magenta fill. The error is logged only the first time
                // Add reports the id as new, so refills do not repeat it.
                picture.style.backgroundColor = Color.magenta;
                if (decorPictureMissing.Add(id))
                {
                    Debug.LogError($"Decor: the catalogue has no picture for {id} " +
                        $"({look.Picture ?? "looks.json names none"}): render it into Resources/Decor/Pictures.");
                }
            }
            // Only counted decor gets a count label. The null species keeps a plain tile's key
            // apart from every species tile of the same look.
            if (DecorCounts(id))
            {
                fr5DecorTileCounts[new DecorTileKey(id, null)] = DecorCountLabel(picture, "decor-tile-count-" + id);
            }
            var name = Frame5DecorTileName(look.Name ?? id);
            Text(tile, name, "fr5-decor-tile-name", "w7")
                .EnableInClassList("fr5-decor-tile-name-long",
                    name.Length > 15);
            // The tile is registered under the same kind of key that RefreshFrame5DecorD builds
            // for the chosen item when it calls MarkFrame5DecorChosen.
            fr5DecorTileOf[new DecorTileKey(id, null)] = tile;
        }

        private void AddFrame5DecorSpeciesTile(VisualElement column, DecorLooks.Look look, string species, string name)
        {
            // The key pairs the look's id with the species id, so each seedling of one plant look
            // has its own count and tile entry.
            var key = new DecorTileKey(look.Id, species);
            var tile = Btn(column, "",
                () =>
                {
                    Feedback.Raise(Feedback.Kind.Selection);
                    // A placement mode becomes Place, the seedling goes in
                    // hand, and the sheet closes.
                    if (controller.DecorEditing) controller.SetDecorTool(DecorTool.Place);
                    controller.ChooseDecorPlant(species);
                    ShowFrame5DecorSheet(false);
                }, "fr5-decor-tile");
            // The species id is appended to the name, so one plant look's tiles get distinct
            // element names.
            tile.name = "decor-tile-" + look.Id + "-" + species;
            tile.userData = key;
            var picture = Box(tile, "fr5-decor-tile-picture");
            var image = DecorSpeciesPicture(look, species);
            // Without a picture the tile keeps its default background; unlike plain tiles, it gets
            // no magenta fill and no log.
            if (image is not null)
            {
                picture.style.backgroundImage = image;
            }
            // The variant's own count.
            fr5DecorTileCounts[key] = DecorCountLabel(picture, DecorTileCountName(key));
            // A null display name falls back to the species id.
            var shown = Frame5DecorTileName(name ?? species);
            Text(tile, shown, "fr5-decor-tile-name", "w7")
                .EnableInClassList("fr5-decor-tile-name-long",
                    shown.Length > 15);
            fr5DecorTileOf[key] = tile;
        }

        private void PickFrame5Decor(string id)
        {
            // The same order as a species tile: feedback, an editing mode switched to Place, the
            // choice handed to the controller, then the sheet closed.
            Feedback.Raise(Feedback.Kind.Selection);
            if (controller.DecorEditing) controller.SetDecorTool(DecorTool.Place);
            controller.ChooseDecor(id, -1);
            ShowFrame5DecorSheet(false);
        }

        private void ShowFrame5DecorSheet(bool open)
        {
            // Asking for the state already in place does nothing, so the strip closing and the
            // turn target below happen only on a real change.
            if (fr5DecorSheetShown == open) return;
            // The wall height strip closes as the sheet opens.
            if (open) CloseDecorWallHeightStrip();
            fr5DecorSheetShown = open;
            // Opened with something in hand, the sheet turns to that item's group.
            if (open && !controller.DecorEditing && !controller.DecorHoldsNothing)
            {
                // The turn is only recorded here. When the sheet is open and the shell state
                // changes, RefreshFrame5DecorD calls TurnFrame5DecorTo with it.
                fr5DecorTurnTo = DecorLooks.LookOf(controller.DecorItem).Group;
            }
            // Only flags change here. Showing or hiding the bar and sheet happens in
            // RefreshFrame5DecorD, which reads fr5DecorSheetShown.
            dirty = true;
        }

        // Turn to a group's block by scrolling the pages. A block that has
        // not been laid out yet is remembered and turned to at the fit.
        private void TurnFrame5DecorTo(string group)
        {
            // The pending turn is cleared first, so a turn that succeeds uses it up and only the
            // failure branch below stores it again.
            fr5DecorTurnTo = null;
            var block = fr5DecorBlocks.FirstOrDefault(b => b.group == group).block;
            // A NaN x or a zero width means the block or viewport has not been laid out, so no
            // offset can be computed yet.
            if (block == null || float.IsNaN(block.layout.x) || block.layout.width <= 0f
                || fr5DecorPages.contentViewport.layout.width <= 0f)
            {
                fr5DecorTurnTo = group;                  // complete it at the fit
                return;
            }
            // If the first block sits at x 12 and the target block at 412, the offset is 400,
            // which lines the target up where the first block begins. Max keeps the offset from
            // going below zero.
            fr5DecorPages.scrollOffset = new Vector2(
                Mathf.Max(0f, block.layout.x - Frame5DecorRowStart), 0f);
            MarkFrame5DecorTab();
        }

        // The left edge of the first block.
        private float Frame5DecorRowStart =>
            fr5DecorBlocks.Count > 0 && !float.IsNaN(fr5DecorBlocks[0].block.layout.x)
                ? fr5DecorBlocks[0].block.layout.x
                : 0f;

        // The end marker widens so the last block can scroll to the left
        // edge; a turn waiting on the layout is taken from here.
        private void FitFrame5DecorPages()
        {
            // Nothing can be fitted before the sheet is filled and the end marker exists.
            if (fr5DecorBlocks.Count == 0 || fr5DecorPagesEnd == null) return;
            var last = fr5DecorBlocks[^1].block;
            var viewport = fr5DecorPages.contentViewport.layout.width;
            if (viewport <= 0f || float.IsNaN(last.layout.width)) return;
            // With a viewport 360 wide and a last block 200 wide, the marker becomes round(360 −
            // 200 − 16) = 144. A last block wider than the viewport less 16 gives 0.
            var finished = Mathf.Max(0f, Mathf.Round(viewport - last.layout.width - 16f));
            // The width is written only when it differs by more than half a pixel, so a settled
            // layout is not restyled on every pass.
            if (Mathf.Abs(fr5DecorPagesEnd.resolvedStyle.width - finished) > 0.5f)
            {
                fr5DecorPagesEnd.style.width = finished;
            }
            // Widths now exist, so a turn that was waiting for layout is tried again here.
            if (fr5DecorTurnTo != null) TurnFrame5DecorTo(fr5DecorTurnTo);
            MarkFrame5DecorTab();
        }

        // One tab on, the rest off: the last block whose left edge has
        // reached the window's left edge, else the first.
        private void MarkFrame5DecorTab()
        {
            if (fr5DecorPages == null) return;
            // With an offset of 400 and a row start of 12, the window is 420, so a block at 412
            // counts as reached. The 8 pixels of slack let a block scrolled exactly into place
            // light its tab.
            var window = fr5DecorPages.scrollOffset.x + Frame5DecorRowStart + 8f;
            var lit = fr5DecorBlocks.Count > 0 ? fr5DecorBlocks[0].group : null;
            foreach (var (group, block) in fr5DecorBlocks)
            {
                if (!float.IsNaN(block.layout.x) && block.layout.x <= window) lit = group;
            }
            // Returning when the lit group is unchanged means class toggles and BonusTabShown run
            // only on a change.
            if (lit == fr5DecorLitTab) return;
            fr5DecorLitTab = lit;
            foreach (var (group, tab) in fr5DecorTabs)
            {
                tab.EnableInClassList("fr5-decor-sheet-tab-on",
                    group == lit);
            }
            if (fr5DecorSheetShown && lit != null)
            {
                // BonusTabShown is called only while the sheet is shown and some group is lit.
                BonusTabShown(lit);
            }
        }

        // ---- the decor bar (the sheet's closed state, frame 5) --------------

        private void BuildFrame5DecorBar()
        {
            // fr5DecorD records that the bar is built. The collect handler and
            // PlaceFrame5DecorStatus return early without it.
            fr5DecorD = true;
            frDecor.AddToClassList("fr5-decor-d");
            frDecor.AddToClassList("fr5-decor-bar");
            frDecorStatus.pickingMode = PickingMode.Ignore;
            frDecorBarRow = Box(frDecor, "fr5-decor-bar-row");
            frDecorBarRow.name = "frame-decor-bar";
            BuildFrame5DecorTabs();
            frDecorTools = Box(frDecorBarRow, "fr5-decor-tools");
            frDecorTools.name = "frame-decor-tools";
            frDecorTools.Add(frDecorToolPlace);
            frDecorTools.Add(frDecorToolEdit);
            var tiles = VectorIcon.Tiles(22f);
            frDecorCatalogMark = FrameIcon(tiles);
            frDecorCatalogMark.AddToClassList("fr5-decor-catalog-mark");
            // Inserting at index 0 puts the catalog mark ahead of the item's existing children.
            frDecorItem.Insert(0, frDecorCatalogMark);
            frDecorRestWord = Text(frDecorItem, "Catalog", "fr5-decor-rest-word", "w6");
            frDecorCollect.RemoveFromClassList("on-parent");
            frDecorCollect.clicked += () =>
            {
                // A disabled collect button, or a bar that is not built, ignores the click.
                if (!fr5DecorD || !frDecorCollect.enabledSelf) return;
                Feedback.Raise(Feedback.Kind.Selection);
                controller.CollectDecor();
            };
            // Every slot of frDecorSeps gets a fresh separator. The order list below uses slots 0
            // and 1.
            for (var i = 0; i < frDecorSeps.Length; i++) frDecorSeps[i] = Box(frDecorBarRow, "fr5-decor-sep");
            frDecorSpacer = Box(frDecorBarRow, "fr5-decor-spacer");
            frDecorLetGo = Btn(frDecorBarRow, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                controller.ClearDecorPicks();
            }, "fr-cell", "fr5-decor-go");
            frDecorLetGo.name = "frame-decor-let-go";
            frDecorLetGo.Add(FrameIcon(VectorIcon.Check(16f))); Text(frDecorLetGo, "Done", "fr-label", "w6");
            // Place swaps its own icon for the check.
            var oldIcon = frDecorPlace.Q<VectorIcon>();
            if (oldIcon != null)
            {
                oldIcon.RemoveFromHierarchy();
            }
            frDecorPlace.Insert(0, FrameIcon(VectorIcon.Check(16f)));
            var placeLabel = frDecorPlace.Q<Label>();
            if (placeLabel != null) placeLabel.text = "Place";
            frDecorPlace.AddToClassList("fr5-decor-go");
            frDecorSet.AddToClassList("fr5-decor-go");
            frDecorRemove.AddToClassList("fr5-decor-bin");
            frDecorTurnLeft.AddToClassList("fr5-decor-turn");
            frDecorTurnRight.AddToClassList("fr5-decor-turn");
            frDecorLightStrip.Root.AddToClassList("fr5-decor-lights");
            // Every icon in ink, the catalog mark and the finishing buttons in fill.
            frDecor.Query<VectorIcon>().ForEach(icon => icon.StrokeToken = "disc-ink");
            tiles.StrokeToken = "disc-fill";
            foreach (var finish in new VisualElement[] { frDecorPlace, frDecorSet, frDecorLetGo, frDecorRemove })
            {
                finish.Query<VectorIcon>().ForEach(icon => icon.StrokeToken = "disc-fill");
            }
            // The bar row's order, left to right.
            foreach (var capSurface in new VisualElement[]
                     {
                         frDecorTools, frDecorItem, frDecorSwatches,
                         frDecorSeps[0], frDecorTurnLeft, frDecorTurnRight, frDecorHeight, frDecorWallHeight, frDecorMove, frDecorSeps[1], frDecorRemove,
                         frDecorCollect, frDecorSpacer, frDecorCancel, frDecorUndo, frDecorSet,
                         frDecorPlace, frDecorLetGo,
                     })
            {
                if (capSurface != null) frDecorBarRow.Add(capSurface);
            }
            UiFonts.Apply(frDecorBarRow);
        }

        // The two tabs above the bar: back to planting, and the named
        // Decorations tab.
        private void BuildFrame5DecorTabs()
        {
            // The row ignores picking, so the gaps around the tabs pass input through while the
            // tab buttons stay clickable.
            frDecorTabRow = Box(frDecor, "fr5-decor-tab-row");
            frDecorTabRow.name = "frame-decor-tabs";
            frDecorTabRow.pickingMode = PickingMode.Ignore;
            // Only Seeds is a button, leading back via LeaveFrame5Decor. The Decorations tab is a
            // plain Box with no click.
            frDecorSeedsTab = Btn(frDecorTabRow, "", LeaveFrame5Decor, "fr5-decor-tab");
            frDecorSeedsTab.name = "frame-decor-seeds";
            frDecorSeedsTab.tooltip = "Back to planting";
            // The plate is named after the tab, which is why the tab's name is set first:
            // PlaceFrame5DecorTabs finds plates by that name.
            var seedsRow = Frame5DecorTabPlate(frDecorSeedsTab, false, "decor-page");
            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("fr5-decorations-mark");
            mark.Add(Frame5Shape.Triangle(new Vector2(-1f, 0f)));
            seedsRow.Add(mark);
            Frame5DecorTabWord(seedsRow, "Seeds");
            frDecorNamedTab = Box(frDecorTabRow, "fr5-decor-tab", "fr5-decor-named-tab");
            frDecorNamedTab.name = "frame-decor-named-tab";
            Frame5DecorTabWord(Frame5DecorTabPlate(frDecorNamedTab, true, "decor-sheet-a96"), "Decorations");
            // The named tab's initial fill comes from the current see-through setting.
            PaintFrame5DecorNamedTab();
            UiFonts.Apply(frDecorTabRow);
        }

        private static float Frame5DecorSeedsWidth(bool tablet)
        {
            return tablet ? 86f : 76f;
        }

        // The named tab's fill follows the see-through menus setting.
        private void PaintFrame5DecorNamedTab()
        {
            var shape = frDecorNamedTab?.Q<Frame5Shape>();
            if (shape == null) return;
            var fill = seeThroughMenusOn ? "decor-sheet-a50" : "decor-sheet-a96";
            // An unchanged token returns early, so a repaint is requested only when the fill
            // actually changes.
            if (shape.FillToken == fill) return;
            shape.FillToken = fill;
            shape.MarkDirtyRepaint();
        }

        private static VisualElement Frame5DecorTabPlate(VisualElement tab, bool overLeft, string fill)
        {
            // The plate name depends on tab.name already being set by the caller. Otherwise the
            // queries in PlaceFrame5DecorTabs find nothing and skip the plate.
            var plate = new VisualElement { name = tab.name + "-plate", pickingMode = PickingMode.Ignore };
            plate.AddToClassList("fr5-decor-tab-plate");
            var shape = Frame5Shape.AssignTab(overLeft, false);
            shape.FillToken = fill;
            plate.Add(shape);
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("fr5-decorations-row");
            plate.Add(row);
            tab.Add(plate);
            return row;
        }

        private static void Frame5DecorTabWord(VisualElement row, string word)
        {
            var label = new Label(word) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("fr5-assign-word");
            label.AddToClassList("w6");
            row.Add(label);
        }

        private void PlaceFrame5DecorTabs()
        {
            if (frDecorTabRow == null) return;
            var sizes = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            // The row is at least Touch tall, even when the plate is shorter.
            var plateHeight = sizes.Button / 2f;
            var rowHeight = Mathf.Max(plateHeight, Frame5Layout.Touch);
            var overlap = plateHeight * TeachPaperFade;
            var seedsWidth = Frame5DecorSeedsWidth(tabletActive);
            var namedWidth = Frame5Layout.DecorationsWidth(tabletActive);
            // Half the overlap is rounded down to a tenth: an overlap of 13.37 gives a half of
            // 6.685, so 6.6 is taken off the Seeds hit width.
            var seedsHit = seedsWidth - Mathf.Floor(overlap / 2f * 10f) / 10f;
            var left = 10f;
            // For example, if Button were 56 and TeachPaperFade 0.5, the plate is 28 and the
            // overlap 14. On a phone, Seeds is 76 with a hit width of 69, and with a named width
            // of 120 the span is 182 and the row width 192.
            var span = seedsWidth - overlap + namedWidth;
            fr5DecorTabsWidth = left + span;
            frDecorTabRow.style.width = fr5DecorTabsWidth;
            frDecorTabRow.style.height = rowHeight;
            Place(frDecorSeedsTab, new Rect(left, 0f, seedsHit, rowHeight));
            Place(frDecorNamedTab, new Rect(left + seedsHit, 0f, span - seedsHit, rowHeight));
            var seedsPlate = frDecorSeedsTab.Q("frame-decor-seeds-plate");
            if (seedsPlate != null)
            {
                // Plates sit on the row's bottom edge, so any extra height for touch lies above
                // them.
                Place(seedsPlate, new Rect(0f, rowHeight - plateHeight, seedsWidth, plateHeight));
            }
            var namedPlate = frDecorNamedTab.Q("frame-decor-named-tab-plate");
            if (namedPlate != null)
            {
                // Relative to its tab, the named plate starts at seedsWidth − overlap − seedsHit,
                // which is −7 in the example above, so it slides under the Seeds plate by the
                // overlap.
                Place(namedPlate, new Rect(seedsWidth - overlap - seedsHit, rowHeight - plateHeight, namedWidth, plateHeight));
            }
        }

        // The bar fills the gap between the two turn controls; the sheet
        // sits on the same span above it.
        private void PlaceFrame5DecorD()
        {
            // Until both turn controls have recorded places, nothing is positioned.
            if (fr5Places == null || !fr5Places.TryGetValue("Turn left", out var turnLeft)
                || !fr5Places.TryGetValue("Turn right", out var turnRight))
            {
                return;
            }
            var gap = 6f;
            var x = turnLeft.xMax + gap;
            // With turn left ending at 60 and turn right starting at 420, the bar starts at 66 and
            // is 348 wide.
            var width = turnRight.x - gap - x;
            fr5DecorRoomy = tabletActive && width >= Frame5DecorTabletNeeds;
            frDecor.EnableInClassList("fr5-decor-roomy", fr5DecorRoomy);
            // Roomy needs both a tablet and enough width. Tight is set only when not roomy and
            // narrower than the phone needs, so both classes can be off.
            frDecor.EnableInClassList("fr5-decor-tight", !fr5DecorRoomy && width < Frame5DecorPhoneNeeds);
            var screenHeight = fr5ScreenHeight > 0f ? fr5ScreenHeight : phoneRoot.layout.height;
            var barHeight = Frame5DecorBarHeight;
            Place(frDecor, new Rect(x, screenHeight - barHeight, width, barHeight));
            PlaceFrame5DecorTabs();
            var cell = SizeRules.AndroidNow ? 48f : 44f;
            var closeWidth = CloseXSizeNow.Item2;
            // For a width of 348, a close width of 40 and a cell of 44, this is floor(222 / 12) =
            // 18. The light strip then becomes 18 × 12 + 2 = 218 wide, and never uses more than a
            // cell per box.
            var box = Mathf.Min(cell, Mathf.Floor((width - 16f - 62f - closeWidth - 6f - 2f) / 12f));
            var lights = frDecorLightStrip.Boxes[0].parent;
            lights.style.width = box * 12f + 2f;
            lights.style.height = cell + 2f;
            // The bar, tabs and lights are placed even before the sheet exists.
            if (fr5DecorSheet == null) return;
            var head = tabletActive ? CaptureCellPhone : cell;
            var tileHeight = tabletActive ? 96f : screenHeight >= 375f ? 92f : 84f;
            // On a phone with a screen height of 390 and a cell of 44, the tile height is 92. The
            // sheet is then 288 + SolderaApproachMeters tall, and the pages 24 + 184 + 16 = 224.
            var sheetHeight = 2f + head + 36f + 6f + SolderaApproachMeters + 2f * tileHeight + 8f + 8f;
            Place(fr5DecorSheet, new Rect(x, screenHeight - sheetHeight, width, sheetHeight));
            fr5DecorPages.style.height = 24f + 2f * tileHeight + 8f + 8f;
            fr5DecorSheet.EnableInClassList("fr5-decor-sheet-tall", tabletActive);
            fr5DecorSheet.EnableInClassList("fr5-decor-sheet-short", !tabletActive && screenHeight < 375f);
            fr5DecorSheet.Query(className: "fr5-decor-sheet-head").ForEach(h => h.style.height = head);
        }

        private float Frame5DecorBarHeight => fr5DecorRoomy ? 76f : 62f;

        // The status word sits right of the tabs, or above a colour or wall
        // height strip while one is open in the bar.
        private void PlaceFrame5DecorStatus()
        {
            if (!fr5DecorD || frDecorStatus == null) return;
            // The colour strip wins when both strips are parented in the bar. A strip held
            // elsewhere does not count.
            VisualElement strip = decorColourStrip != null && decorColourStrip.parent == frDecor ? decorColourStrip
                : decorWallHeightStrip != null && decorWallHeightStrip.parent == frDecor ? decorWallHeightStrip
                : null;
            var stripHeight = strip != null && strip.layout.height > 0f ? strip.layout.height : 0f;
            // A strip 40 tall puts the status at left 6 with a bottom margin of 48. With no strip
            // it sits just past the tabs, with a margin of 4.
            var left = stripHeight > 0f ? 6f : fr5DecorTabsWidth + 6f;
            var bottom = stripHeight > 0f ? 4f + stripHeight + 4f : 4f;
            // Each style is written only when the resolved value is more than a quarter pixel off,
            // to avoid restyling a settled layout.
            if (Mathf.Abs(frDecorStatus.resolvedStyle.left - left) > 0.25f)
            {
                frDecorStatus.style.left = left;
            }
            if (Mathf.Abs(frDecorStatus.resolvedStyle.marginBottom - bottom) > 0.25f)
            {
                frDecorStatus.style.marginBottom = bottom;
            }
        }

        void RefreshFrame5DecorD(bool editing, bool any, bool moving, bool height,
            bool orchid, bool flower)
        {
            // Editing closes the sheet.
            if (editing && fr5DecorSheetShown) ShowFrame5DecorSheet(false);
            var sheetOpen = fr5DecorSheetShown;
            var holding = !editing && controller.DecorHoldsNothing;
            // The variant is chosen in order: an open sheet, then nothing in hand (rest), then
            // holding while not editing (placing), then editing with or without any.
            var rvVariant = sheetOpen ? "sheet" : holding ? "rest"
                : !editing ? "placing"
                : any ? "editing" : "edit";
            var rvColourOpen = decorColourStrip != null || decorWallHeightStrip != null;
            // A key is built only while holding something and not editing. Otherwise null is
            // passed for the chosen tile.
            MarkFrame5DecorChosen(!editing && !holding && controller.DecorItem != null
                ? new DecorTileKey(controller.DecorItem, controller.DecorSpecies) : null);
            // Always false with nothing in hand and always true with a wall in hand. With orchid
            // it needs no editing and no ghost whose Item6 is null. Otherwise it needs no editing,
            // or a move with Place disabled.
            var rvMoreVerb = !holding && (controller.DecorWallInHand ? true
                : orchid ? !editing && !(controller.DecorGhost is { } ghost && ghost.Item6 == null)
                : !editing || moving && !frDecorPlace.enabledSelf);
            frDecorStatus.EnableInClassList("fr5-decor-status-on",
                !sheetOpen && rvMoreVerb && !string.IsNullOrEmpty(frDecorStatus.text));
            PlaceFrame5DecorStatus();
            // The shell is re-shown only when its state key changes.
            var rvShellState = $"{rvVariant}|{moving}|{height}|{orchid}|{flower}|{rvColourOpen}";
            // For example, "placing|False|False|False|False|False" compared against the last key
            // decides whether shell visibility is touched on this pass.
            var rvShellChanged = rvShellState != fr5DecorBarState;
            fr5DecorBarState = rvShellState;
            if (rvShellChanged)
            {
                fr5DecorSheetSurface?.SetShown?.Invoke(Surfaces.Shows(fr5DecorSheetSurface));
                Show(frDecor, !sheetOpen);
            }
            // With the sheet open the bar is hidden; only the sheet's tab
            // needs marking.
            if (sheetOpen)
            {
                // While the sheet is open, tab marking and the pending turn run only on the pass
                // where the shell state changed.
                if (!rvShellChanged) return;
                MarkFrame5DecorTab();
                if (fr5DecorTurnTo != null) TurnFrame5DecorTo(fr5DecorTurnTo);
                return;
            }
            var rvPlacing = editing && any;                // a placement mode held with an object
            var rvArea = !editing && !holding;            // something in hand, not editing
            var rvItem = holding || editing && !any;      // the catalog rest shelf
            // The static class is always removed here.
            frDecorItem.EnableInClassList("decor-item-static", false);
            frDecorItem.EnableInClassList("fr5-decor-item-rest", rvItem);
            Show(frDecorCatalogMark, rvItem);
            Show(frDecorRestWord, rvItem);
            // The tab row steps aside while a colour or wall height strip is open.
            Show(frDecorTabRow, !rvColourOpen);
            Show(frDecorSwatches, true);
            Show(frDecorLightStrip.Root, true);
            // Clearing the inline visibility hands it back to the stylesheet.
            frDecorLightStrip.Root.style.visibility = StyleKeyword.Null;
            Show(frDecorTurnLeft, true);
            Show(frDecorTurnRight, true);
            Show(frDecorSeps[0], true);
            Show(frDecorHeight, editing);
            // The wall height control is always hidden on this path.
            Show(frDecorWallHeight, false);
            Show(frDecorMove, editing && !moving && !height);
            var rvPicking = editing && !moving && !height;        // a held cell reached
            var rvFlower = rvPlacing && flower;                  // a placed flower reached
            Show(frDecorRemove, rvPicking);
            Show(frDecorCollect, rvFlower);
            Show(frDecorSeps[1], editing && (rvPicking || rvFlower));
            Show(frDecorCancel, rvPlacing && (moving || height));
            Show(frDecorUndo, rvArea && orchid);
            // Not editing and holding an item with no orchid shows Place. With orchid it is
            // replaced by Undo. While editing, it shows only when placing and moving.
            Show(frDecorPlace, !editing && !(rvArea && orchid) || rvPlacing && moving);
            Show(frDecorSet, rvPlacing && height);
            Show(frDecorLetGo, editing && !moving && !height);
            // Done stays visible while editing but is enabled only when any is true.
            frDecorLetGo.SetEnabled(any);
            // With nothing in hand, the turns and Place are disabled.
            if (holding)
            {
                frDecorTurnLeft.SetEnabled(false);
                frDecorTurnRight.SetEnabled(false);
                frDecorPlace.SetEnabled(false);
            }
        }
    }
}
