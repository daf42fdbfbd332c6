/*
 * Builds the touch decorate frame and, on each refresh, keeps both the desktop and the touch
 * decorate controls in step with the site controller. BuildTouchDecor creates the elements once
 * and wires each cell to a controller call through FrameDecorCell. TakeDecorCollectPress then adds
 * trickle-down handlers so the Collect button inside the item button is pressed on its own.
 * RefreshDecor compares formatted signature strings with cached ones and rebuilds only what
 * changed: item name, picture and swatches, counts, the light choice, and the status and cell
 * states. Pictures come from DecorPicture, and the wall and height wording from DecorWallStatus
 * and HeightWords.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Torlavex.UI;

public sealed partial class Hud : MonoBehaviour, IFieldProjector
{
    /// <summary>
    /// Runs once and stores every touch element in an frDecor* field. RefreshDecor later enables
    /// and shows these fields, and its touch block only runs once frDecorMove exists.
    /// </summary>
    void BuildTouchDecor()
    {
        // Starts with the hidden class; RefreshDecor's Show(frDecor, mode) reveals it only while
        // decoration mode is on.
        frDecor = Box(frBottom, "fr-decor", "hidden");
        frDecor.name = "frame-decor";
        // Two-across below 360 css: the row's own breakpoint.
        frDecor.RegisterCallback<GeometryChangedEvent>(_ => frDecor.EnableInClassList("fr-decor-narrow", frDecor.layout.width < 360f));
        // The top row holds the Place and Edit tools, the item card with Collect inside it, the
        // swatches and Done.
        var decorRow = Box(frDecor, "fr-row", "fr-decor-row", "fr-decor-top");
        frDecorToolPlace = DecorToolButton(decorRow, "frame-decor-tool-place", "Place", DecorTool.Place, "fr-cell", "fr-decor-tool");
        frDecorToolEdit = DecorToolButton(decorRow, "frame-decor-tool-edit", "Edit", DecorTool.Edit, "fr-cell", "fr-decor-tool");
        // The whole item card is the catalogue button, so any press on the nested Collect button
        // would reach it unless the handlers installed below stop it.
        frDecorItem = Btn(decorRow, "", OpenDecorCatalogue, "fr-cell", "fr-decor-item");
        frDecorItem.name = "frame-decor-catalogue";
        frDecorItemPicture = Box(frDecorItem, "decor-item-picture");
        frDecorItemPicture.name = "frame-decor-item-picture";
        frDecorItemCount = DecorCountLabel(frDecorItemPicture, "frame-decor-item-count");
        var itemWords = Box(frDecorItem, "decor-item-words");
        frDecorItemEyebrow = Text(itemWords, "Catalogue", "decor-item-eyebrow");
        frDecorItemName = Text(itemWords, "", "decor-item-name", "w6");
        // Collect sits inside the item; its press is handled by TakeDecorCollectPress.
        frDecorCollect = Btn(frDecorItem, "", () => { }, "fr-cell", "fr-decor-collect", "on-parent");
        frDecorCollect.name = "frame-decor-collect";
        frDecorCollect.Add(FrameIcon(VectorIcon.Seed(SolderaApproachMeters)));
        Text(frDecorCollect, "Collect", "fr-label", "w5");
        // Must come after both frDecorItem and frDecorCollect exist, because its handlers read
        // them. Collect's own click action is empty, so these handlers are the only path to
        // CollectDecor.
        TakeDecorCollectPress();
        // `touch.js` gives wide colour sheets a scrollable title row: close,
        // name, and four visible counts; narrower pages keep the dots beneath.
        // Feedback stays in the row — tapping the box's root flows to the
        // catalogue and would close the whole page.
        frDecorSwatches = Box(decorRow, "decor-swatches", "fr-decor-swatches");
        // Done only turns decor mode off; the next RefreshDecor sees the mode change and hides the
        // frame, closes the colour page and resets the cached signatures.
        var decorDone = Btn(decorRow, "", () =>
        {
            Feedback.Raise(Feedback.Kind.ToolChanged);
            controller.SetDecorMode(false);
        }, "fr-cell", "fr-decor-done");
        decorDone.name = "frame-decor-done";
        decorDone.Add(FrameIcon(VectorIcon.Check(20f)));
        Text(decorDone, "Done", "fr-label", "w5");
        frDecorStatus = Text(frDecor, "", "fr-decor-status");
        frDecorStatus.name = "frame-decor-status";
        // The light choice between status and the row of actions — the row
        // this could overflow must stay short.
        var decorChoice = Box(frDecor, "fr-decor-choice");
        // The strip is kept in a field so the light choice can be redrawn on its own when the
        // light signature changes.
        frDecorLightStrip = BuildDecorLightStrip(decorChoice, "frame-decor-light", true, "decor-light-strip", "fr-decor-lights");
        // Every cell in this row is created up front. RefreshDecor's signature block alone decides
        // which ones show and which are enabled for the current Place, Edit, move or height state.
        var cells = Box(frDecor, "fr-row", "fr-decor-row", "fr-decor-cells");
        // With a wall in hand the turn cells undo and redo, and Height
        // switches the wall's corner.
        frDecorTurnLeft = FrameDecorCell(cells, "frame-decor-turn-left", VectorIcon.Turn(20f, false), "Turn left", () => { if (controller.DecorWallInHand) controller.UndoDecorWall(); else controller.TurnDecor(-15); });
        // A plain press turns the piece by 15 each time, and the left cell passes -15.
        frDecorTurnRight = FrameDecorCell(cells, "frame-decor-turn-right", VectorIcon.Turn(20f, true), "Turn right", () => { if (controller.DecorWallInHand) controller.RedoDecorWall(); else controller.TurnDecor(15); });
        frDecorHeight = FrameDecorCell(cells, "frame-decor-height", VectorIcon.Height(SolderaApproachMeters), "Height", () => { if (controller.DecorWallInHand) controller.SwitchDecorWallCorner(); else controller.StartDecorHeight(); });
        // Hand-made walls' height control, hidden to start.
        frDecorWallHeight = FrameDecorCell(cells, "frame-decor-wall-height", VectorIcon.Height(SolderaApproachMeters), "Height", ToggleDecorWallHeightStrip);
        // Starts hidden so that only the ordinary Height cell shows in the row at first.
        Show(frDecorWallHeight, false);
        // Put here is also the cell that commits a move, which is why RefreshDecor shows it while
        // moving even in Edit.
        frDecorPlace = FrameDecorCell(cells, "frame-decor-place", VectorIcon.Plus(20f), "Put here", controller.PlaceDecor);
        frDecorUndo = FrameDecorCell(cells, "frame-decor-undo", VectorIcon.Undo(SolderaApproachMeters), "Undo", controller.UndoOrchid);
        frDecorMove = FrameDecorCell(cells, "frame-decor-move", VectorIcon.Move(SolderaApproachMeters), "Move", controller.StartDecorMove);
        // Set only shows during a height adjustment in Edit, where it commits the height that
        // StartDecorHeight began.
        frDecorSet = FrameDecorCell(cells, "frame-decor-set", VectorIcon.Check(SolderaApproachMeters), "Set", controller.CommitDecorHeight);
        // Cancel abandons whatever mode is open — between "it gave me all the
        // positions" (mode open, held object on what it was) and "put it back"
        // (mode open, what it was lifted off in hand), cancel is the way out
        // of both.
        frDecorCancel = FrameDecorCell(cells, "frame-decor-cancel", VectorIcon.Close(SolderaApproachMeters), RazeCancelLabel, () => { if (controller.DecorWallInHand) controller.CancelDecorWall(); else { controller.CancelDecorMove(); controller.CancelDecorHeight(); } });
        // Remove shares the close icon with Cancel; RefreshDecor hides Remove whenever Cancel is
        // shown in Edit, so the two never show at once there.
        frDecorRemove = FrameDecorCell(cells, "frame-decor-remove", VectorIcon.Close(SolderaApproachMeters), "Remove", controller.RemoveDecor);
    }
    /// <summary>One touch cell: icon, label, and the frame's detent tick on a
    /// tap, like every other touch control. <c>fr-cell</c> too, because
    /// `.fr-cell .fr-cell-hit::before` is what gives the ~44px floor.</summary>
    Button FrameDecorCell(VisualElement parent, string name, VectorIcon icon, string label, Action run)
    {
        // Selection feedback is raised before the action runs, on every press that reaches the
        // button, whatever the action then does.
        var b = Btn(parent, "", () =>
        {
            Feedback.Raise(Feedback.Kind.Selection);
            run();
        }, "fr-cell", "fr-decor-cell");
        b.name = name;
        b.Add(FrameIcon(icon));
        Text(b, label, "fr-label", "w5");
        // The button is returned so the caller can keep it in a field and toggle its visibility
        // and enabled state on each refresh.
        return b;
    }
    /// <summary>The LED is one control, but its Collect target is a disabled
    /// <see cref="Button"/> with normal Toolkit semantics. Own only a press on
    /// that target: the surrounding picture/count area and already-enabled Back
    /// path keep their native behaviour, while status remains non-blocking.</summary>
    void TakeDecorCollectPress()
    {
        // Trickle-down lets the item card see the press before its children do. The flag records
        // whether the press began on the Collect target as FeltTarget judges it, and stopping the
        // press keeps the card from starting its own catalogue press.
        // A target counts when it is the Collect target or lies inside it.
        bool FeltTarget(IEventHandler target)
        {
            for (var element = target as VisualElement; element != null && element != frDecorItem; element = element.parent)
                if (element == frDecorCollect) return true;
            return false;
        }
        frDecorItem.RegisterCallback<PointerDownEvent>(e =>
        {
            frDecorCollectPressed = FeltTarget(e.target);
            if (frDecorCollectPressed) e.StopPropagation();
        }, TrickleDown.TrickleDown);
        frDecorItem.RegisterCallback<PointerUpEvent>(e =>
        {
            // Collect fires on pointer-up, and only when the press both began
            // and ended on an enabled Collect target.
            if (!frDecorCollectPressed && !FeltTarget(e.target)) return;
            // Any release that began or ends on Collect is stopped, even when it will not collect,
            // so a press that slid off Collect cannot open the catalogue instead.
            e.StopPropagation();
            // All three must hold. For example, a press that starts on Collect and is dragged off
            // before release leaves the flag true but fails the bounds test, so nothing is
            // collected.
            bool hit = frDecorCollectPressed && frDecorCollect.enabledSelf
                && frDecorCollect.worldBound.Contains(e.position);
            // The flag is cleared before the early return, so a missed press never carries over
            // into the next one.
            frDecorCollectPressed = false;
            if (!hit) return;
            Feedback.Raise(Feedback.Kind.Selection);
            controller.CollectDecor();
        }, TrickleDown.TrickleDown);
        // Click events are stopped as well, because the card's own button action would otherwise
        // fire from a click on Collect.
        frDecorItem.RegisterCallback<ClickEvent>(e => { if (FeltTarget(e.target)) e.StopPropagation(); }, TrickleDown.TrickleDown);
        // Stop mouse events on the Collect target too, not just clicks, so
        // the catalogue underneath cannot open from them either.
        frDecorItem.RegisterCallback<MouseDownEvent>(e => { if (FeltTarget(e.target)) e.StopPropagation(); }, TrickleDown.TrickleDown);
        frDecorItem.RegisterCallback<MouseUpEvent>(e => { if (FeltTarget(e.target)) e.StopPropagation(); }, TrickleDown.TrickleDown);
    }
    /// <summary>
    /// Decoration mode counts only when the controller is in decor mode and the site mode is on.
    /// Everything after the early return runs only in that mode.
    /// </summary>
    void RefreshDecor()
    {
        bool mode = controller.DecorMode && SiteMode;
        if (decorButton != null)
        {
            // StyleKeyword.Null clears the inline visibility so the stylesheet decides again.
            // Hidden keeps the button's layout space while it is not drawn.
            decorButton.style.visibility = controller.DecorateOpen ? new StyleEnum<Visibility>(StyleKeyword.Null) : Visibility.Hidden;
            var tip = mode ? "Leave decoration mode (O or 0)" : DecorateTip;
            if (decorButton.tooltip != tip) decorButton.tooltip = tip;
        }
        RefreshFrame5Decorations();
        // On entering or leaving the mode, all three signatures are nulled so the next pass
        // rebuilds name, swatches, light and status from scratch. The colour page and wall height
        // strip are closed so neither lingers across the change.
        if (mode != decorShown)
        {
            decorShown = mode;
            decorSignature = decorSwatchSignature = decorLightSignature = null;
            CloseColourPage();
            CloseDecorWallHeightStrip();
            toolbar?.EnableInClassList("decor-mode", mode);
            if (decorBar != null) Show(decorBar, mode);
            decorButton?.EnableInClassList("active", mode);
            if (decorButtonLabel != null) decorButtonLabel.text = mode ? "Done" : "Decorate";
            if (phoneRoot != null)
            {
                phoneRoot.EnableInClassList("decor-mode", mode);
                Show(frDecor, mode);
                if (mode && PouchListShown) ClosePouchList(false);
                if (fr5DecorD) Frame5DecorModeChanged(mode);
            }
            ShowDecorStrip();
        }
        if (!mode) return;
        // The open catalogue card is the one read for the decorate button
        // and its row: which mode the piece will take, what it costs, and
        // (in Edit) what this piece is.
        var held = controller.DecorGhost;
        bool editing = controller.DecorEditing;
        // In Edit the tuple describes the selection: Item1 is the look id, Item2 the palette,
        // Item3 whether it can be recoloured and Item4 how many pieces are selected. It is null
        // when nothing is selected.
        var selection = editing ? controller.DecorSelectionLook() : null;
        // In Place the look is the catalogue item unless the hand holds nothing; in Edit it is the
        // selection's look, or null with no selection.
        string lookId = editing ? selection?.Item1 : (controller.DecorHoldsNothing ? null : controller.DecorItem);
        // Editing with nothing selected gives palette -1.
        int palette = editing ? selection?.Item2 ?? -1 : controller.DecorPalette;
        // Place is always recolourable. Edit is recolourable only when the selection says so, and
        // a null selection counts as false.
        bool recolourable = !editing || selection?.Item3 == true;
        // A catalogue plant still has its species once its tile is closed; a
        // selected one wins because its variant picture is the object in hand.
        // A non-plant must not keep a leftover true from that earlier close.
        // This is the same rule behind the counts, open page, and six tools.
        string decorSpecies = !editing ? controller.DecorSpecies : null;
        string seedlingSpecies = editing && selection?.Item4 == 1 && DecorPlantLook(Torlavex.Live.DecorLooks.LookOf(lookId))
            ? controller.DecorSelectedSpecies() : null;
        // Keyed on what the signature formats, not the object: a light pick
        // for another family leaves it unchanged and its check would not come off.
        var lights = controller.DecorLightChoice();
        // Counts are left out of this key on purpose, since they are set on every pass below. A
        // change of item, palette, selection size or input mode rebuilds the name, picture and
        // swatches of both sets.
        var swatchSignature = $"{editing}|{lookId}|{palette}|{recolourable}|{touchActive}|{selection?.Item4}|{decorSpecies}|{seedlingSpecies}|{lights.HasValue}";
        if (swatchSignature != decorSwatchSignature)
        {
            decorSwatchSignature = swatchSignature;
            var lookTab = Torlavex.Live.DecorLooks.LookOf(lookId);
            // The same work is applied to the desktop set and the touch set. A set whose name
            // label was never built is skipped.
            foreach (var (eyebrow, itemName, picture, swatches) in new[]
            {
                (decorItemEyebrow, decorItemName, decorItemPicture, decorSwatches),
                (frDecorItemEyebrow, frDecorItemName, frDecorItemPicture, frDecorSwatches),
            })
            {
                if (itemName == null) continue;
                eyebrow.text = editing ? "Selected" : "Catalogue";
                // Touch shortens the shown name.
                var speciesName = decorSpecies != null && DecorPlantLook(lookTab) ? controller.DecorSpeciesName(decorSpecies)
                    : seedlingSpecies != null ? controller.DecorSeedlingName(seedlingSpecies) : lookTab.Name ?? lookId;
                if (touchActive && speciesName != null) speciesName = DecorTileName(speciesName);
                // In Edit with no selection the name reads "Nothing yet". A single recolourable
                // piece shows its name, and anything else shows the count, so 3 selected pieces
                // read "3 items". In Place it falls back to "Choose an item".
                itemName.text = editing
                    ? (selection == null ? "Nothing yet"
                        : selection.Value.Item3 && selection.Value.Item4 <= 1 ? speciesName : $"{selection.Value.Item4} items")
                    : speciesName ?? "Choose an item";
                // Passing a null look when nothing is selected in Edit clears both the image and
                // the swatch colour.
                ShowDecorItemPicture(picture, editing && selection == null ? null : lookTab, palette);
                // Swatch picks recolour the selected pieces in Edit but set the palette for the
                // next placement in Place.
                Action<int> pickPalette = editing ? controller.RecolourDecor : controller.ChooseDecorPalette;
                // Frame5DecorColours picks which one set gets the FillDecorColours layout: the
                // desktop set when it is false and the touch set when it is true. The other set is
                // emptied on desktop, or on touch gets plain swatches when recolourable, otherwise
                // nothing.
                if ((swatches == decorSwatches) != Frame5DecorColours)
                    FillDecorColours(swatches, picture, lookTab, palette, pickPalette, recolourable && lookId != null, lights.HasValue);
                else if (swatches == decorSwatches) swatches.Clear();
                else if (recolourable && lookId != null) FillSwatches(swatches, lookTab, palette, pickPalette,
                    swatches == frDecorSwatches ? "frame-decor-swatch" : "decor-swatch", "decor-swatch");
                else
                {
                    swatches.Clear();
                    // With no swatches left on touch, the colour page is closed so it is not left
                    // open on an item it cannot recolour.
                    if (touchActive) CloseColourPage();
                }
            }
            ((VisualElement)decorItemButton)?.EnableInClassList("decor-item-static", editing);
            ((VisualElement)frDecorItem)?.EnableInClassList("decor-item-static", editing);
            // The button is solid while tapping it opens the page, so the
            // tooltip says that once — not "Count: n left" on a thing you can
            // press. Edit's item is not a button at all (Move and Remove below).
            if (decorItemButton != null)
                decorItemButton.tooltip = editing ? "" : "Open or close the catalogue";
            // The strip and tile marks are redone here because the chosen item or palette they
            // highlight may have changed.
            ShowDecorStrip();
            MarkDecorTiles(decorStripView);
            MarkDecorTiles(decorPageView);
        }
        // Counts are worked out on every pass. In Place a counted look shows its stock, a plant
        // with a species shows its seed count, and otherwise the count is empty.
        var world = controller.World;
        // Each family counts its own way: an item's patch stock, a plant's
        // seeds. Edit counts nothing.
        var count = !editing && lookId != null && DecorCounts(lookId)
            ? Torlavex.Play.Decor.Stock(world, lookId).ToString()
            : decorSpecies != null && DecorPlantLook(Torlavex.Live.DecorLooks.LookOf(lookId)) ? DecorSeedCount(decorSpecies).ToString() : "";
        // Captured before DecorSeedlingsChanged, so the check after it can tell whether seedlings
        // went from none to some, or from some to none.
        bool hadDecorSeedlings = decorSeedlingsShown.Count > 0;
        // Categories that become empty disappear, so a cached index must be
        // refilled; a sentinel-only tab would stay as stale as an ordinary one.
        // Counts depend on the species as well as the look id: Seed Statue
        // reads the patch's perennial seeds live (`treeSeeds(s.species)`), so
        // each beech patch carries a different number under the same tile.
        // The page is outside the signature so counts *under* it change one
        // tile's Text (FillFrame5DecorSheet) rather than the whole sheet — the
        // rig samples the element a gesture lifted; `touch.js` refreshes
        // `decorView()` after its tapped autosave. The header and the strip
        // beneath the page both change when any catalogue count does.
        if (DecorSeedlingsChanged())
        {
            // True in both directions, whether the seedling tab appears or disappears.
            bool seedTabAppeared = (decorSeedlingsShown.Count > 0) != hadDecorSeedlings;
            foreach (var catalogue in new[] { decorStripView, decorPageView })
                if (catalogue?.Tiles != null)
                {
                    if (seedTabAppeared)
                    {
                        // A tab that appeared or vanished needs a full refill. Otherwise only
                        // catalogues showing a group that contains a plant look are redrawn.
                        RefillDecorCatalogue(catalogue);
                    } else if (Torlavex.Live.DecorLooks.Ordered.Any(row => row.Group == catalogue.Group && DecorPlantLook(row)))
                    {
                        // A rebuilt item could contain a newly created plant.
                        // Otherwise value changes rewrite only its existing tile.
                        ShowDecorTab(catalogue, catalogue.Group);
                    }
                }
            if (fr5DecorSheetTabs != null)
            {
                FillFrame5DecorSheet();
                fr5DecorChosenTile = null;
            }
        }
        // Both sets get the same count every pass; an empty string is passed when nothing is
        // counted.
        SetDecorCount(decorItemCount, count);
        SetDecorCount(frDecorItemCount, count);
        MarkDecorCounts(decorStripView, world);
        MarkDecorCounts(decorPageView, world);
        MarkFrame5DecorCounts(world);
        // The owner key joins the light family id, the edit flag and the selected ids. When any
        // part changes, DecorLightBox goes back to 0; for example, selecting another piece that
        // has the same light family still resets it.
        var lightChoice = controller.DecorLightChoice();
        var lightOwner = lightChoice.HasValue
            ? $"{lightChoice.Value.Item1.Id}|{controller.DecorEditing}|{string.Join(",", controller.DecorSelection)}"
            : "";
        if (lightOwner != decorLightBoxOwner)
        {
            decorLightBoxOwner = lightOwner;
            controller.DecorLightBox = 0;
        }
        // Unlike the owner key, this key also carries the chosen values and the input mode. A move
        // from some light choice to none yields an empty string, which also triggers a redraw.
        var lightSignature = lightChoice.HasValue
            ? $"{lightChoice.Value.Item1.Id}|{string.Join(",", lightChoice.Value.Item2)}|{controller.DecorEditing}|{touchActive}"
            : "";
        if (lightSignature != decorLightSignature)
        {
            decorLightSignature = lightSignature;
            ShowDecorLight(lightChoice);
        }
        // Get-more is offered only in Edit, and only when the controller
        // offers it for the selection.
        bool collect = editing && controller.DecorCollectOffered;
        // Every value the status and cell block reads belongs in this key. A state left out would
        // only show once something else in the key changed. The light and swatch signatures are
        // included so that changes to either also refresh the status.
        var signature = $"{controller.DecorWallInHand}|{controller.DecorWallDraft.Version}|{controller.DecorWallSelectedPoint}|{controller.DecorWallSelectedStretch}|{controller.DecorWallRefusal}|{controller.DecorWallLong}|{decorWallHeightStrip != null}|{lightSignature}|{swatchSignature}|{string.Join(",", controller.DecorSelection)}|{held?.Item6}|{held != null}|{controller.DecorMoving}|{controller.DecorJoined}|{controller.DecorMoveByDrag}|{controller.DecorMoveRefusal}|{controller.OrchidStatusKey}|{controller.DecorHeightOn}|{controller.DecorHeightOffered}|{controller.DecorHeightShown}|{controller.DecorHeightLimits}|{controller.DecorNote}|{collect}|{fr5DecorSheetShown}|{decorColourStrip != null}|{controller.DecorHoldsNothing}";
        if (signature != decorSignature)
        {
            decorSignature = signature;
            var status = DecorStatus();
            // Out of range is a refusal wherever it shows: a phone has no
            // status strip beside the item row, so the row gains the tone.
            bool refused = controller.DecorWallInHand ? controller.DecorWallRefusal != null
                : editing ? controller.DecorMoveRefusal != null : held?.Item6 != null;
            // The long-wall tone shows only when nothing is refused, so a refusal always wins the
            // styling.
            bool longInformational = !refused && controller.DecorWallInHand && controller.DecorWallLong;
            foreach (var area in new[] { decorStatus, frDecorStatus })
                if (area != null)
                {
                    area.text = status;
                    area.EnableInClassList("decor-status-refused", refused);
                    area.EnableInClassList("decor-status-long", longInformational);
                }
            PlaceDecorStatus();
            // Edit needs at least one selected piece for Move, Remove and turning.
            bool anything = controller.DecorSelection.Count > 0;
            bool moving = controller.DecorMoving;
            // `.on` marks which of Place and Edit the controller says picking
            // a spot would do.
            ((VisualElement)decorToolPlace)?.EnableInClassList("decor-tool-on", !editing);
            ((VisualElement)decorToolEdit)?.EnableInClassList("decor-tool-on", editing);
            ((VisualElement)frDecorToolPlace)?.EnableInClassList("fr-decor-tool-on", !editing);
            ((VisualElement)frDecorToolEdit)?.EnableInClassList("fr-decor-tool-on", editing);
            frDecorTools?.EnableInClassList("fr5-decor-tools-edit", editing);
            var gesture = controller.OrchidGesture;
            bool heightOn = controller.DecorHeightOn;
            // Height is greyed where the piece has no range up or down (a bed
            // edge as lifted could be nothing but down, a mushroom log nothing at
            // all) and where a half-placed piece could not take it either.
            bool turnable = (!editing || anything) && !heightOn && !gesture;
            // Height is offered either while it is already on or when the controller reports a
            // height offer for the piece.
            bool heightable = heightOn || controller.DecorHeightOffered.HasValue;
            // decorMove stands for the whole desktop cell set, which is assumed to exist whenever
            // it does.
            if (decorMove != null)
            {
                decorMove.SetEnabled(editing && anything && !heightOn);
                decorMove.EnableInClassList("active", moving);
                decorHeight.SetEnabled(heightable);
                decorHeight.EnableInClassList("active", heightOn);
                decorTurnLeft.SetEnabled(turnable);
                decorTurnRight.SetEnabled(turnable);
                decorRemove.SetEnabled(editing && anything && !moving && !heightOn);
                decorCollect?.SetEnabled(collect);
            }
            if (frDecorMove != null)
            {
                // Place stands in the edit row while moving, not beside Move:
                // it commits the move (and raises nothing new to commit), and
                // five cells of `flex:1 1` no longer fit a 56px column.
                Show(frDecorPlace, !editing && !gesture || moving);
                // Undo replaces Place in Place mode while OrchidGesture is set, and is greyed
                // unless the controller offers an undo.
                if (frDecorUndo != null)
                {
                    Show(frDecorUndo, !editing && gesture);
                    frDecorUndo.SetEnabled(controller.OrchidUndoOffered);
                }
                // Edit shows Move and Remove when idle, Place and Cancel while moving, and Set and
                // Cancel while adjusting height. Place mode keeps Remove shown but disabled.
                Show(frDecorSet, editing && heightOn);
                Show(frDecorCancel, editing && (moving || heightOn));
                Show(frDecorMove, editing && !moving && !heightOn);
                Show(frDecorRemove, !editing || !(moving || heightOn));
                frDecorCollect?.SetEnabled(collect);
                frDecorHeight.SetEnabled(heightable);
                frDecorHeight.EnableInClassList("active", heightOn);
                frDecorMove.SetEnabled(anything);
                frDecorRemove.SetEnabled(editing && anything);
                frDecorTurnLeft.SetEnabled(turnable);
                frDecorTurnRight.SetEnabled(turnable);
                // While moving, Place commits only if the move is not refused. Otherwise it needs
                // a held piece with no refusal in Item6, the same field the refused test above
                // reads.
                frDecorPlace.SetEnabled(moving ? controller.DecorMoveRefusal == null : held.HasValue && held.Value.Item6 == null);
            }
            // Its own states with their own actions (DecorWallControls), so
            // the placement cells above stay out of a drawing's way.
            ShowDecorWallControls();
            // The last argument tells RefreshFrame5DecorD whether the selected look counts stock;
            // it is false outside Edit.
            if (fr5DecorD) RefreshFrame5DecorD(editing, anything, moving, heightOn, gesture,
                editing && DecorCounts(selection?.Item1));
            if (fr5DecorD) ShowDecorWallControls();
        }
    }
    /// <summary>A catalogue card's art. The real image wears a dark rim (the
    /// bundled <c>--color-face</c>, <tt>.dot1/.solderaPic</tt>); where the
    /// save has none, the card keeps its flat token circle.</summary>
    void ShowDecorItemPicture(VisualElement picture, DecorLooks.Look look, int palette)
    {
        // An image clears the inline colour. With no image, the look's swatch for the palette
        // fills the circle, and a null look clears both.
        var image = DecorPicture(look, palette);
        picture.style.backgroundImage = image != null
            ? new StyleBackground(image) : new StyleBackground(StyleKeyword.None);
        picture.style.backgroundColor = image != null || look == null
            ? new StyleColor(StyleKeyword.Null) : (StyleColor)look.Swatch(palette);
    }
    /// <summary>The artwork, one rule everywhere (the static description lives on
    /// <see cref="DecorLooks.Look"/>): a content provider's renderings, else the
    /// looks' own renderings in <c>Resources</c>, else the look's fixed
    /// <c>Picture</c>, else none.</summary>
    UnityEngine.Texture2D DecorPicture(DecorLooks.Look look, int palette)
    {
        // When a provider exists its answer is returned as given, even null, with no fall back to
        // resources.
        if (look == null) return null;
        var provider = bootstrap?.DecorPictures;
        if (provider != null) return provider.Picture(look, palette);
        if (look.Picture == null) return null;
        var resource = look.PictureOf(palette);
        var texture = UnityEngine.Resources.Load<UnityEngine.Texture2D>(resource);
        // The palette rendering is returned when found, or when its path is the base Picture and
        // there is nothing to fall back to. Otherwise a missing rendering of a non-retired look is
        // logged once per look and palette, since the set's Add is false on repeats, and the base
        // Picture is loaded instead.
        if (texture != null || resource == look.Picture) return texture;
        // Retired looks are not reported.
        if (!(Torlavex.Play.Decor.Catalog.TryGetValue(look.Id, out var entry) && entry.Retired)
            && decorPictureMissing.Add($"{look.Id}-{palette}"))
            UnityEngine.Debug.LogError(
                $"Decor: no picture for {look.Id} in palette {palette} ({resource}): render it with decor_palette_pictures.py or palette_pictures.py.");
        return UnityEngine.Resources.Load<UnityEngine.Texture2D>(look.Picture);
    }
    /// <summary>Tests read what Toolkit drew: whether the decorate button is
    /// shown along with its ancestors, and whether it is drawn visible.</summary>
    public bool DecorateButtonShownForTest =>
        ShownWithAncestors(decorButton);
    /// <summary>
    /// Resolved visibility reflects what the stylesheet and inline style produced together, so a
    /// button made visible through StyleKeyword.Null reads Visible here.
    /// </summary>
    public bool DecorateDrawnForTest =>
        decorButton != null && decorButton.resolvedStyle.visibility == Visibility.Visible;
    /// <summary>Height in words (<c>catalogue.js</c> <c>heightWords</c>): a wall
    /// says cm up, a lift-type piece cm up the trunk, the ground pieces
    /// degrees up or down with zero spoken as level.</summary>
    static string HeightWords(SiteController.DecorHeightKind kind, int value)
    {
        // Worked values: Up with 30 gives "30 cm up the trunk", and Up with 0 gives "0 cm up the
        // trunk". Cm with 0 gives "On the ground" and Cm with -5 gives "5 cm down". Any other kind
        // with 10 gives "10° up" and with 0 gives "Level".
        if (kind == SiteController.DecorHeightKind.Up) return $"{value} cm up the trunk";
        var unit = kind == SiteController.DecorHeightKind.Lift ? " cm" : "°";
        if (value == 0) return kind == SiteController.DecorHeightKind.Lift ? "On the ground" : "Level";
        return value > 0 ? $"{value}{unit} up" : $"{-value}{unit} down";
    }
    /// <summary>The wall status as it reads WITH the wall in hand
    /// (catalogue.js wallStatus): the spot to start at first (then what the
    /// draft will measure once it has a point), the wall's length
    /// named out loud and where refusal lands, then what Enter would do.</summary>
    string DecorWallStatus()
    {
        // A refusal replaces all other text. An empty draft asks for the first point, worded for
        // mouse or touch.
        var draft = controller.DecorWallDraft;
        var refusal = controller.DecorWallRefusal;
        if (refusal != null) return refusal;
        if (draft.Empty && !touchActive)
            return "Click the first point.";
        if (draft.Empty)
            return "Tap the first point.";
        // With readout R and HeightCm 120 this reads "R, 120 cm high". One point adds a prompt for
        // the next point. Two or more add the Enter and height keys on desktop, while touch shows
        // the measure alone.
        var measure = $"{controller.DecorWallReadout}, {draft.HeightCm} cm high";
        if (draft.Points.Count < 2)
        {
            if (!touchActive)
                return measure + ". Click the next point, or drag to draw.";
            return measure + ". Tap the next point.";
        }
        if (!touchActive)
            return measure + ". Enter builds it; H or [ ] for height.";
        return measure;
    }
}
