/*
 * Runs the plan-map flags, the plant sheets, the plant status colour settings, the render-size
 * setting and slow-play hint, and the entry points that attach lab captures to a feedback report,
 * all within the Hud class. A flag press runs down, then move, then up: PlanMapDown records the
 * start and the flag under the finger and captures the pointer, PlanMapMove drags the icon once it
 * passes an 8-pixel threshold, and PlanMapUp chooses between moving, picking up, putting back or
 * placing a flag. Flag changes reach the world only through controller.Submit. Setting pmFlagsKey
 * to null before RefreshPlanMapFlags makes the icons redraw from the world. Plant sheets, dots and
 * notes all read their status through StatusOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torlavex.Play;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
{
    /// <summary>
    /// A numbered flag in its own colour. The icon is picking-disabled, so presses
    /// underneath still reach the chart.
    /// </summary>
    private VisualElement FlagIcon(int n)
    {
        // Every part of the icon ignores picking, and its name carries the flag number, so flag 3
        // becomes plan-map-flag-3.
        var icon = new VisualElement { name = "plan-map-flag-" + n, pickingMode = PickingMode.Ignore };
        icon.AddToClassList("plan-map-flag");
        var pole = new VisualElement { pickingMode = PickingMode.Ignore };
        pole.AddToClassList("plan-map-flag-pole");
        icon.Add(pole);
        var cloth = new VisualElement { pickingMode = PickingMode.Ignore };
        cloth.AddToClassList("plan-map-flag-cloth");
        // The cloth colour and the number colour both come from the flag number, so a flag keeps
        // its colours wherever it is moved.
        cloth.style.backgroundColor = (Color)PlanFlagColours.ColourOf(n);
        icon.Add(cloth);
        var number = new Label(n.ToString()) { pickingMode = PickingMode.Ignore };
        number.AddToClassList("plan-map-flag-number");
        number.style.color = (Color)PlanFlagColours.NumberColour(n);
        cloth.Add(number);
        return icon;
    }

    /// <summary>
    /// The icon's top-left sits 1 pixel left of the foot and 32 pixels above it, so a foot at (100,
    /// 200) puts the icon at left 99, top 168; PlanMapFlagAt reverses these offsets, so the two
    /// must change together.
    /// </summary>
    private static void PlaceFlagIcon(VisualElement icon, Vector2 foot)
    {
        icon.style.left = foot.x - 1f;
        icon.style.top = foot.y - PlanMapPinHeight;
    }

    private void PlaceTakeDown()
    {
        // With no take-down control built there is nothing to place; it is hidden when no flag is
        // picked or the picked flag has no icon.
        if (pmTakeDown == null) return;
        bool shown = pmPicked != 0 && pmIcons.ContainsKey(pmPicked);
        Show(pmTakeDown, shown);
        if (!shown) return;
        var icon = pmIcons[pmPicked];
        float w = pmTakeDown.layout.width, h = pmTakeDown.layout.height;
        // The control starts 30 pixels right of the icon's left edge and 2 pixels above its top.
        float x = icon.style.left.value.value + 22f + 8f;          // beside the peg head
        float y = icon.style.top.value.value - 2f;
        // Keep it on the open map. The measured size falls back to a fixed size before
        // layout has run.
        if (w <= 1f || float.IsNaN(w)) w = 96f;
        if (h <= 1f || float.IsNaN(h)) h = 48f;
        float mapW = pmPicture.style.width.value.value, mapH = pmPicture.style.height.value.value;
        // If it would run past the right edge, it flips to the flag's left side: on a 300-wide map
        // with the icon at left 250 and w 96, x is 280, 376 exceeds 296, so x becomes 250 - 96 - 8
        // = 146.
        if (x + w > mapW - 4f) x = icon.style.left.value.value - w - 8f;
        if (y + h > mapH - 4f) y = mapH - h - 4f;
        // The 4-pixel floor is applied last, so it wins over the flip when the map is narrower
        // than the control.
        pmTakeDown.style.left = Mathf.Max(4f, x);
        pmTakeDown.style.top = Mathf.Max(4f, y);
        // Brought to the front so the flag icons never cover it.
        pmTakeDown.BringToFront();
    }

    /// <summary>
    /// Returns the number of the flag a point hits, or 0 when none is in reach. A flag counts if
    /// the point lies within 22 pixels of its foot or inside a 32-wide rectangle that starts 4
    /// pixels left of and 4 pixels above the icon, with height PhotoWordsProbeSize. A hit inside
    /// the rectangle has its distance capped at 11, so it beats a flag that is only near: 15 pixels
    /// from flag 2 but inside flag 5's rectangle at 30 scores 11 for flag 5 and wins. On a tie the
    /// flag met first keeps it.
    /// </summary>
    private int PlanMapFlagAt(Vector2 at)
    {
        int nearest = 0;
        float best = float.MaxValue;
        foreach (var (n, icon) in pmIcons)
        {
            // The foot is recovered by undoing PlaceFlagIcon's offsets.
            var foot = new Vector2(icon.style.left.value.value + 1f, icon.style.top.value.value + PlanMapPinHeight);
            // The square in the picture, whatever covers it, or the nearest within reach.
            bool square = new Rect(foot.x - 4f, foot.y - PlanMapPinHeight - 4f, 32f, PhotoWordsProbeSize).Contains(at);
            float d = Vector2.Distance(foot, at);
            if (!square && d > PlanMapFlagReach) continue;
            if (square) d = Mathf.Min(d, 11f);
            if (d < best) { nearest = n; best = d; }
        }
        return nearest;
    }

    private void PlanMapDown(PointerDownEvent e)
    {
        // Only the primary button counts, presses on buttons such as take-down are left to them,
        // and nothing happens while no chart is shown.
        if (e.button != 0 || e.target is Button || pmShown == null) return;
        pmDownAt = e.localPosition;
        // pmDragging is 0 for a press on empty map, yet the pointer is still captured so the
        // release can place or put back a flag.
        pmDragging = PlanMapFlagAt(pmDownAt);
        pmMoved = false;
        // Capture keeps move and up events coming to the picture when the finger leaves it; both
        // handlers check for it.
        PointerCaptureHelper.CapturePointer(pmPicture, e.pointerId);
        e.StopPropagation();
    }

    private void PlanMapMove(PointerMoveEvent e)
    {
        if (pmDragging == 0 || !PointerCaptureHelper.HasPointerCapture(pmPicture, e.pointerId)) return;
        Vector2 at = e.localPosition;
        // An 8-pixel dead zone keeps a tap with slight jitter a press; once it is crossed, pmMoved
        // stays true until release.
        if (!pmMoved && Vector2.Distance(at, pmDownAt) < PlanMapTapSlop) return;
        pmMoved = true;
        if (pmIcons.TryGetValue(pmDragging, out var icon)) PlaceFlagIcon(icon, at);   // follow the finger
        // The take-down control would point at the flag's old spot, so it is hidden during the
        // drag.
        Show(pmTakeDown, false);
    }

    /// <summary>
    /// A moved flag goes to MovePlanFlag, a still press on a flag toggles its pick, a drag on empty
    /// map does nothing, and a still press on empty map puts back a picked flag or else places the
    /// next one.
    /// </summary>
    private void PlanMapUp(PointerUpEvent e)
    {
        if (!PointerCaptureHelper.HasPointerCapture(pmPicture, e.pointerId)) return;
        PointerCaptureHelper.ReleasePointer(pmPicture, e.pointerId);
        Vector2 at = e.localPosition;
        int dragging = pmDragging;
        // Movement is also judged from the release point, because the pointer can travel 8 pixels
        // or more after the last move event handled.
        bool moved = pmMoved || Vector2.Distance(at, pmDownAt) >= PlanMapTapSlop;
        // The press state is cleared before acting, so a later EndPlanMapDrag finds nothing to
        // undo.
        pmDragging = 0;
        pmMoved = false;
        e.StopPropagation();
        if (dragging != 0 && moved) { MovePlanFlag(dragging, at); return; }
        if (dragging != 0)
        {
            // Pressing the picked flag again drops the pick: with flag 4 picked, a press on 4
            // gives 0 and a press on 7 gives 7.
            pmPicked = pmPicked == dragging ? 0 : dragging;    // a press without a drag picks the flag up
            pmFlagsKey = null;
            RefreshPlanMapFlags();
            return;
        }
        // An empty-map drag ends here without effect.
        if (moved) return;
        if (pmPicked != 0) { pmPicked = 0; pmFlagsKey = null; RefreshPlanMapFlags(); return; }   // a press puts it back
        PlaceNextPlanFlag(at);
    }

    /// <summary>
    /// Cancels a drag without submitting anything, and the redraw from the world returns the icon
    /// to its recorded hex; with no flag under the press it does nothing.
    /// </summary>
    private void EndPlanMapDrag()
    {
        if (pmDragging == 0) return;
        pmDragging = 0;
        pmMoved = false;
        pmFlagsKey = null;
        RefreshPlanMapFlags();      // back to where it was
    }

    /// <summary>The world hex under a point in the displayed chart, or null.</summary>
    private string PlanMapHexAt(Vector2 at)
    {
        // A hex needs both a shown chart and a site.
        var site = pmShown != null ? controller?.Site : null;
        if (site == null) return null;
        // Dividing by pmScale turns picture pixels into chart units before the MapRect test and
        // ToWorld.
        var onMap = at / pmScale;
        if (!pmShown.MapRect.Contains(onMap)) return null;
        var world = pmShown.ToWorld(onMap);
        // The nearest cell centre, and only one within reach.
        Torlavex.World.SiteData.Cell nearest = null;
        float best = float.MaxValue;
        foreach (var cell in site.cells)
        {
            // The chart point's y is compared with the cell's z, so the map lies on the ground
            // plane.
            float dx = cell.x - world.x, dz = cell.z - world.y;
            float d = dx * dx + dz * dz;
            if (d < best) { best = d; nearest = cell; }
        }
        // best is a squared distance, so it is held against PlanMapHexReach squared, a reach of 4.5
        // world units; a point farther from every cell, or a site with no cells, gives null.
        return nearest != null && best <= PlanMapHexReach * PlanMapHexReach ? nearest.index : null;
    }

    /// <summary>
    /// Places the flag that NextFree gives on the hex under the point; a 0 from NextFree means
    /// every flag is out, and the player is told so.
    /// </summary>
    private void PlaceNextPlanFlag(Vector2 at)
    {
        var flags = PlanFlags.Of(controller.World);
        int n = PlanFlags.NextFree(flags);
        if (n == 0)
        {
            controller.ReportProblem("All 10 flags are out. Move one, or take one down.");
            return;
        }
        string to = PlanMapHexAt(at);
        // A press off every cell does nothing.
        if (to == null) return;
        // A hex that already holds a flag gets that flag picked up rather than a second one.
        if (PlanFlags.On(flags, to) is { } other)
        {
            pmPicked = other.n;     // a press on a flag that is already out picks it up
            pmFlagsKey = null;
            RefreshPlanMapFlags();
            return;
        }
        // The submitted action is kept in PlanMapLastActionForTest as it goes to the controller.
        controller.Submit(PlanMapLastActionForTest = PlanFlags.Place(n, to));
        RefreshPlanMapFlags();
    }

    /// <summary>
    /// The move is submitted only onto a hex that is free or already holds flag n; otherwise
    /// nothing is submitted, and the redraw sends the icon back to where the world has it.
    /// </summary>
    private void MovePlanFlag(int n, Vector2 at)
    {
        var flags = PlanFlags.Of(controller.World);
        string to = PlanMapHexAt(at);
        var onto = to == null ? null : PlanFlags.On(flags, to);
        if (to != null && (onto == null || onto.Value.n == n))
            controller.Submit(PlanMapLastActionForTest = PlanFlags.Place(n, to));
        pmFlagsKey = null;
        RefreshPlanMapFlags();
    }

    private void TakeDownPickedFlag()
    {
        // With no flag picked there is nothing to remove; after removal the pick is cleared and
        // the icons are redrawn.
        if (pmPicked == 0) return;
        controller.Submit(PlanMapLastActionForTest = PlanFlags.Remove(pmPicked));
        pmPicked = 0;
        pmFlagsKey = null;
        RefreshPlanMapFlags();
    }

    // -------------------------------------------------------------------------------
    // Plants, at a glance: their sheets and status colours.
    // -------------------------------------------------------------------------------
    /// <summary>The last plant sheet opened, for a test to read.</summary>
    public string PlantInfoShownForTest { get; private set; }

    /// <summary>The sheet itself, so a test can press its close button.</summary>
    public VisualElement PlantInfoForTest { get; private set; }

    /// <summary>The Light line the sheet shows, so a test can read what the player is shown.</summary>
    public string PlantInfoLightForTest { get; private set; }

    /// <summary>Every line of text the open sheet shows, one per label; null with no sheet open.</summary>
    public string PlantInfoTextForTest => PlantInfoForTest == null ? null
        : string.Join("\n", PlantInfoForTest.Query<Label>().ToList().ConvertAll(label => label.text));

    /// <summary>Closes the open sheet as its own close does, leaving the dialogs under it open.</summary>
    public void ClosePlantInfoForTest()
    {
        var sheet = dialogs.FindLast(dialog => dialog.Box == PlantInfoForTest);
        if (sheet != null) CloseDialog(sheet);
    }

    /// <summary>The word for a plant's light need.</summary>
    private string LightOf(string species)
        => species != null ? GameText.LightNeed(controller.Catalog?.Get(species)?.lightNeeds) : null;

    /// <summary>The button that opens a plant's sheet.</summary>
    private Button PlantInfoButton(VisualElement parent, string species, string name, params string[] classes)
    {
        // Each button's callback keeps its own species, and selection feedback is raised before
        // the sheet opens.
        var info = Btn(parent, "", () => { Feedback.Raise(Feedback.Kind.Selection); OpenPlantInfo(species); }, "plant-info-button");
        foreach (var cls in classes) info.AddToClassList(cls);
        info.name = "plant-info-" + species;
        info.tooltip = Tips.PlantInfo(name);
        // The icon is drawn at 22 on touch and 20 otherwise.
        var icon = VectorIcon.Info(touchActive ? 22 : 20);
        icon.StrokeToken = "shade-37";
        icon.AddToClassList("plant-info-icon");
        info.Add(icon);
        return info;
    }

    private void OpenPlantInfo(string species)
    {
        // A null species, or one the catalog lacks, opens nothing.
        var entry = species == null ? null : controller.Catalog?.Get(species);
        if (entry == null) return;
        string name = TutorialNames.Display(bootstrap.Site, controller.World, species, controller.Catalog.Name(species));
        var box = Box(null, "plant-info-dialog");
        box.name = "plant-info";
        // The sheet opens over the seed bank when that is open and over the tray otherwise, and a
        // press outside closes it.
        var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = SeedBankOpen ? SbParent : "tray", CloseOutside = true };
        dialog.Focus = DialogHeader(box, dialog, null, name);
        var titles = box.Q(null, "dialog-titles");
        var title = titles.Q<Label>(null, "dialog-title");
        // The title's weight class changes from w7 to w6.
        title.RemoveFromClassList("w7");
        title.AddToClassList("w6");
        title.AddToClassList("plant-info-title");
        if (!TutorialNames.Unnamed(bootstrap.Site, controller.World, species) && !string.IsNullOrEmpty(entry.scientificName))
            Text(titles, entry.scientificName, "plant-info-latin");     // no Latin without a name to put it under
        FillPlantInfo(DialogBody(box), species);
        // Closing clears the test values only if this box is still the current sheet, so closing
        // an older sheet leaves a newer one's values alone.
        dialog.OnClose = () => { if (PlantInfoForTest == box) { PlantInfoForTest = null; PlantInfoShownForTest = null; } };
        UiFonts.Apply(box);
        // The test values are set only when OpenDialog reports that the sheet opened.
        if (OpenDialog(dialog, Here)) { PlantInfoShownForTest = species; PlantInfoForTest = box; }
    }

    private void FillPlantInfo(VisualElement parent, string species)
    {
        // The entry is not null-checked here; callers must pass a species the catalog holds, as
        // OpenPlantInfo does.
        var entry = controller.Catalog.Get(species);
        // An unnamed plant loses its form, size and shade and gets the hint note instead; its
        // status and light always show.
        bool unnamed = TutorialNames.Unnamed(bootstrap.Site, controller.World, species);

        // The plant's picture alongside its words.
        var top = Box(parent, "plant-info-top");
        Box(top, "plant-info-picture").style.backgroundImage = PouchPicture(species);
        var words = Box(top, "plant-info-words");

        var status = Box(words, "plant-info-status");
        status.Add(new PlantStatusDot(StatusOf(species)));
        string form = unnamed ? null : GameText.FormWord(entry.form, entry.isGroundCover);
        // Reads as the status word, then " · " and the form word, or the status word alone when
        // there is no form.
        Text(status, PlantStatusColors.Word(StatusOf(species)) + (form != null ? " · " + form : ""), "plant-info-status-word");
        if (unnamed) Text(words, GameText.TutorialNameHint, "plant-info-note");

        string light = GameText.LightNeed(entry.lightNeeds);
        PlantInfoLightForTest = light;
        // The row falls back to "Not known yet" when LightNeed gives null, while
        // PlantInfoLightForTest keeps the null.
        Row(words, BonusGroup, light ?? "Not known yet", "plant-info-light");

        // The size, once the plant is named.
        if (!unnamed)
        {
            var size = GameText.MatureSize(entry.matureHeightMeters, entry.matureSpreadMeters);
            if (size != null) Row(words, "Size", size, "plant-info-size");
        }

        // The shade a ground cover gives, once the plant is named.
        if (!unnamed)
        {
            var shade = GameText.GroundCoverShade(entry);
            if (shade != null) Text(words, shade, "plant-info-note", "plant-info-shade");
        }

        void Row(VisualElement parent, string label, string value, string name)
        {
            var row = Box(parent, "plant-info-row");
            row.name = name;                                // what a test reads
            Text(row, label, "plant-info-label");
            Text(row, value, "plant-info-value");
        }
    }

    /// <summary>The words the tooltip is showing, or null, for a test to read.</summary>
    public string TooltipTextForTest
    {
        get
        {
            // Null when the label is not on a panel or carries the hidden class.
            if (tooltipLabel?.panel == null || tooltipLabel.ClassListContains("hidden")) return null;
            return tooltipLabel.text;
        }
    }

    /// <summary>Test hook: the sheet, without finding the button the player would press.</summary>
    public void OpenPlantInfoForTest(string species) => OpenPlantInfo(species);

    /// <summary>What the plant's corner dot shows; an unknown plant wears the native dot rather than none.</summary>
    private string StatusOf(string species)
        => species != null ? controller.Catalog.Get(species)?.Status(bootstrap.Site.Region) ?? "native" : null;

    /// <summary>A plant card's status dot in its corner.</summary>
    private PlantStatusDot CornerDot(VisualElement card, string species)
    {
        // A null species gives the dot a null status.
        var dot = new PlantStatusDot(StatusOf(species));
        dot.AddToClassList("status-dot-corner");
        card.Add(dot);
        return dot;
    }

    /// <summary>A plant's name with its status dot beside it.</summary>
    private Label RowName(VisualElement parent, string text, string species, params string[] classes)
    {
        var box = Box(parent, "status-name-row");
        var label = Text(box, text, classes);
        box.Add(new PlantStatusDot(StatusOf(species)));
        return label;
    }

    /// <summary>
    /// Gives " · " and the status word, or an empty string for a null species, so it can always be
    /// appended.
    /// </summary>
    private string StatusNote(string species) => species != null ? " · " + PlantStatusColors.Word(StatusOf(species)) : "";

    private void OpenStatusColors()
    {
        // The dialog lists one row per status, then a shapes toggle and a reset button.
        var box = Box(null, "help-dialog", "glass", "settings-dialog", "status-colors-dialog");
        var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
        dialog.Focus = DialogHeader(box, dialog, "SETTINGS", "Plant status colors");
        var scroll = DialogBody(box);

        // Rebuilt in place on a reset.
        var rows = Box(scroll, "status-color-rows");
        // Rows clears and rebuilds the list, so a reset and the colour picker, which gets it as a
        // callback, both show current colours.
        void Rows()
        {
            rows.Clear();
            for (int i = 0; i < PlantStatusColors.Count; i++)
            {
                // The loop index is copied so each click handler opens its own row, not the final
                // value of i.
                int at = i;
                var row = Box(rows, "settings-row", "status-color-row");
                UiSettingsSwatches.Put(Box(row, "status-color-swatch-holder"),
                    new UiSettingsSwatches.Shape(PlantStatusColors.ShapeOf(i), PlantStatusColors.DotDiameterAt(i), PlantStatusColors.ColourAt(i)));
                var words = Box(row, "status-color-words");
                var name = Text(words, PlantStatusColors.NameAt(i), "settings-label");
                name.AddToClassList("status-color-name");
                name.AddToClassList("pickable");
                name.pickingMode = PickingMode.Position;
                name.name = "status-color-name-" + i;
                name.tooltip = Tips.StatusColorChoose;
                name.RegisterCallback<ClickEvent>(_ => { Feedback.Raise(Feedback.Kind.Selection); OpenStatusColorPicker(at, Rows); });
                Text(words, PlantStatusColors.MeaningAt(i), "status-color-meaning");
            }
        }
        Rows();

        var shapesRow = Box(scroll, "settings-row");
        var shapes = new Toggle(null) { value = PlantStatusColors.Shapes, name = "status-shapes" };
        shapes.AddToClassList("settings-check");
        shapesRow.Add(shapes);
        var shapesLabel = Text(shapesRow, "Use shapes", "settings-label", "status-shapes-label");
        shapesLabel.name = "status-shapes-label";
        shapesLabel.tooltip = "Circle: native · diamond: non-native · square: invasive";
        shapesLabel.AddToClassList("pickable");
        // Clicking the label flips the toggle, whose value-changed callback then stores the
        // choice, so label and box both reach SetShapes.
        shapesLabel.RegisterCallback<ClickEvent>(evt => { shapes.value = !shapes.value; evt.StopPropagation(); });
        shapes.RegisterValueChangedCallback(e => PlantStatusColors.SetShapes(e.newValue));

        var actions = Box(box, "fence-modes", "status-presets");
        // The reset restores defaults, then rebuilds the rows to show them.
        var reset = Btn(actions, "Reset to defaults", () => { PlantStatusColors.Reset(); Rows(); }, "fence-mode");
        reset.name = "status-reset";
        OpenDialog(dialog, Here);
    }

    /// <summary>
    /// The palette for one status: a swatch per colour, the current one marked active. A swatch
    /// stores its colour, closes the picker and calls picked so the rows show the change.
    /// </summary>
    private void OpenStatusColorPicker(int at, Action picked)
    {
        var status = PlantStatusColors.Statuses[at];
        var box = Box(null, "help-dialog", "glass", "settings-dialog", "status-color-picker");
        var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
        dialog.Focus = DialogHeader(box, dialog, "PLANT STATUS COLORS", PlantStatusColors.NameAt(at));
        var swatches = Box(DialogBody(box), "status-swatches");
        string current = PlantStatusColors.HexOf(status);
        foreach (var (choice, word) in PlantStatusColors.Palette)
        {
            var swatch = Btn(swatches, "", () =>
            {
                PlantStatusColors.Set(status, choice);
                CloseDialog(dialog);
                picked?.Invoke();
            }, "status-swatch");
            swatch.style.backgroundColor = PlantStatusColors.Hex(choice);
            swatch.EnableInClassList("active", string.Equals(choice, current, StringComparison.OrdinalIgnoreCase));
            swatch.tooltip = word;
            swatch.name = "status-swatch-" + status + "-" + word;
        }
        OpenDialog(dialog, Here);
    }

    /// <summary>Test hook: the Seeds dialog, without finding its header button.</summary>
    public void OpenSeedInventoryForTest() => OpenSeedInventory(null);

    /// <summary>Test hook: the Notes dialog, without finding its header button.</summary>
    public void OpenMissionsForTest() => OpenMissions();

    /// <summary>Test hook: the colour settings dialog, without finding its header button.</summary>
    public void OpenStatusColorsForTest() => OpenStatusColors();

    /// <summary>Whether the render-size suggestion is showing.</summary>
    public bool SlowNoticeVisible => slowNotice != null && slowNotice.style.display == DisplayStyle.Flex;

    private void AddRenderSizeSetting(VisualElement box)
    {
        // Each choice fraction becomes a percent label and name, so 0.75 gives "75 %" and
        // render-size-75.
        var row = SettingsRow(box, "Render size", "Smaller is faster.", out var choices);
        row.AddToClassList("render-size-row");
        var whole = new (string, string, Action)[FieldHooks.RenderSize.Choices.Length];
        for (int i = 0; i < whole.Length; i++)
        {
            // The fraction is copied per turn so each button sets its own choice.
            float pick = FieldHooks.RenderSize.Choices[i];
            int percent = Mathf.RoundToInt(pick * 100f);
            whole[i] = (percent + " %", "render-size-" + percent, () => FieldHooks.RenderSize.Set(pick));
        }
        var buttons = SettingsChoices(choices, whole);
        // Tooltips index Choices by button position, which needs SettingsChoices to return one
        // button per choice in the same order.
        for (int i = 0; i < buttons.Count; i++)
            buttons[i].tooltip = "World: " + Mathf.RoundToInt(FieldHooks.RenderSize.Choices[i] * 100f) + " %; interface: full";

        void Refresh()
        {
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].EnableInClassList("on", Mathf.Abs(FieldHooks.RenderSize.Fraction - FieldHooks.RenderSize.Choices[i]) < 0.0001f);
        }
        Refresh();
        FieldHooks.RenderSize.Changed += Refresh;
        // The handler is removed when the box leaves its panel, so a closed settings box is no
        // longer refreshed.
        box.RegisterCallback<DetachFromPanelEvent>(_ => FieldHooks.RenderSize.Changed -= Refresh);
    }

    private void BuildSlowNotice()
    {
        slowNotice = Box(overlayLayer, "update-notice", "glass");
        slowNotice.name = "slow-notice";
        var style = slowNotice.style;
        style.position = Position.Absolute;
        // Left 50% with a translate of -50% of its own width centres the notice across the
        // overlay.
        style.left = Length.Percent(50);
        style.translate = new StyleTranslate(new Translate(Length.Percent(-50), 0));
        style.maxWidth = ProjectNoticeWidth;
        style.paddingTop = style.paddingBottom = 12;
        style.paddingLeft = style.paddingRight = 16;
        style.borderTopLeftRadius = style.borderTopRightRadius = style.borderBottomLeftRadius = style.borderBottomRightRadius = 14;
        style.borderLeftWidth = 4;
        style.borderLeftColor = (Color)new Color32(0x90, 0xD1, 0x6B, 0xFF);
        // The notice starts hidden until TickSlowNotice shows it.
        style.display = DisplayStyle.None;
        slowNoticeText = Text(slowNotice, "", "update-notice-text", "w6");
        slowNoticeText.style.fontSize = 15;
        slowNoticeText.style.whiteSpace = WhiteSpace.Normal;
        var actions = Box(slowNotice, "update-notice-actions");
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.marginTop = 10;
        // OK only hides the notice; slowNoticeShown stays as it was.
        var dismiss = Btn(actions, "OK", HideSlowNotice, "settings-credits");
        dismiss.name = "slow-notice-dismiss";
        dismiss.style.marginTop = 0;
    }

    /// <summary>Hide the suggestion.</summary>
    public void HideSlowNotice()
    {
        if (slowNotice != null) slowNotice.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Does nothing if the notice is unbuilt or already showing, if the render-size rule gives no
    /// suggestion, or while a dialog, mass action or update notice is up; only then is
    /// slowNoticeShown set and the text shown.
    /// </summary>
    private void TickSlowNotice()
    {
        if (slowNotice == null) return;
        if (SlowNoticeVisible) return;
        // The rule is given slowNoticeShown, so whether it suggests again after a showing is
        // decided there.
        if (!FieldHooks.RenderSize.ShouldSuggest(FieldHooks.RenderSize.StillSlow, FieldHooks.RenderSize.Fraction, slowNoticeShown, FieldHooks.SelfTestRequested())) return;
        if (DialogOpen || MassActionActive || UpdateNoticeVisible) return;
        slowNoticeShown = true;
        slowNoticeText.text = FieldHooks.RenderSize.Suggestion(FieldHooks.RenderSize.Fraction);
        slowNotice.style.display = DisplayStyle.Flex;
        slowNotice.BringToFront();
        Debug.Log("Render size: suggesting \"" + slowNoticeText.text + "\".");
    }

    /// <summary>
    /// True while the feedback dialog is among the open dialogs.
    /// </summary>
    public bool FeedbackOpen => feedbackDialog != null && dialogs.Contains(feedbackDialog);

    /// <summary>The status line's words, read rather than pictured, for a test.</summary>
    public string FeedbackStatusText => feedbackStatus?.text;

    /// <summary>The file names offered with the next report.</summary>
    public IReadOnlyList<string> FeedbackAttachments => feedbackFiles;

    /// <summary>The identifier of the last report sent, for a test.</summary>
    public string LastFeedbackId { get; private set; }

    /// <summary>The typing box, for a test exercising the draft ↔ memory path.</summary>
    public TextField FeedbackTextField => feedbackText;

    /// <summary>The name and email boxes, for the same reason.</summary>
    public TextField FeedbackNameField => feedbackName;
    public TextField FeedbackEmailField => feedbackEmail;

    /// <summary>Where reports go, or "no server" on a build without one.</summary>
    private string FeedbackServer => controller.Session?.Client?.BaseUrl ?? "no server";
    /// <summary>
    /// Empty when there is no session or client.
    /// </summary>
    private string FeedbackWorld => controller.Session?.Client?.WorldNamespace ?? "";

    /// <summary>Opens the report with a character lab capture attached as a file.</summary>
    private void OpenFeedbackWithAttachment(string path, CharacterLabSnapshot snap)
    {
        // The report is opened first, so the fields and file list below exist.
        if (!FeedbackOpen) OpenFeedback();
        // A path is added only if the file exists and is not already listed, so attaching one
        // capture twice lists it once.
        if (!string.IsNullOrEmpty(path) && File.Exists(path) && !feedbackFiles.Contains(path))
            feedbackFiles.Add(path);
        // The capture's summary goes in as text, only until the player has typed something of their own.
        if (snap != null && feedbackText != null && string.IsNullOrWhiteSpace(feedbackText.value))
            feedbackText.value = "[" + snap.SummaryLine() + "]\n";
        // The list is redrawn, and setting nextDraftSave to now makes the draft due for saving at
        // once.
        ShowFeedbackAttachments();
        feedbackDraftChanged = true;
        nextDraftSave = Time.unscaledTime;
        // A problem with the attached files is shown as an error status; none leaves the status
        // alone.
        string problem = FeedbackPackage.AttachmentProblem(feedbackFiles);
        if (problem != null) ShowFeedbackStatus(problem, true);
    }

    private void OpenFeedbackWithAttachment(string path, DogLabSnapshot snap)
    {
        // As above, the report opens before the file list and text box are used.
        if (!FeedbackOpen) OpenFeedback();
        // The same rule applies: an existing file, listed once.
        if (!string.IsNullOrEmpty(path) && File.Exists(path) && !feedbackFiles.Contains(path))
            feedbackFiles.Add(path);
        // As with the character lab: the capture's summary as text, until the player has typed.
        if (snap != null && feedbackText != null && string.IsNullOrWhiteSpace(feedbackText.value))
            feedbackText.value = "[" + snap.SummaryLine() + "]\n";
        // Redrawn and marked as a changed draft that is due for saving now.
        ShowFeedbackAttachments();
        feedbackDraftChanged = true;
        nextDraftSave = Time.unscaledTime;
        // Any attachment problem shows as an error status line.
        string problem = FeedbackPackage.AttachmentProblem(feedbackFiles);
        if (problem != null) ShowFeedbackStatus(problem, true);
    }
}
}
