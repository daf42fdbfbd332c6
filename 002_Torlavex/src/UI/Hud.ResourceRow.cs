/*
 * Builds and updates the HUD's resource row (cells for wood, green waste and fertilizer with value
 * labels and progress tracks), the compost bin and chipper switches, a keyed status strip, and the
 * photo button on the compass rail. BuildResourceRow creates a ResourceRowParts once, and
 * RefreshResourceRow later writes a MaterialsView into those same parts by index. Clicks on the
 * compost control go through ToggleCompostBin to the controller and set dirty so the row is
 * redrawn. Status text is kept in the ordered statusLines list, and packDetail is displayed only
 * while that list holds at least one line. The test read-outs choose the touch parts or the land
 * parts according to touchActive and Frame5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Walks ResourceKinds in order. Before the cell at index 1 it inserts the chipper switch
        /// or a dot separator. Before index 2 it inserts the compost control in one of three forms:
        /// a switch, a Frame5 round plate with an arrow, or a plain button with an arrow. Every
        /// kind then gets a cell with an icon and a value label that starts as "–".
        /// </summary>
        ResourceRowParts BuildResourceRow(VisualElement row, string prefix, string itemClass, string iconClass, string valueClass, bool switches = false)
        {
            var parts = new ResourceRowParts { Row = row };
            for (int i = 0; i < ResourceKinds.Length; i += 1)
            {
                string id = ResourceKinds[i].Id;
                // Both the button and its marks are stored, because RefreshResourceRow needs the
                // marks to set the switch's look.
                if (i == 1 && switches) parts.Chipper = (parts.ChipperMarks = ResourceSwitch(row, prefix + "-chipper", ToggleChipper)).Button;
                else if (i == 1) Text(row, "·", "resource-dot");
                if (i == 2 && switches)
                {
                    parts.Bin = (parts.CompostMarks = ResourceSwitch(row, prefix + "-compost-bin", ToggleCompostBin)).Button;
                }
                else if (i == 2 && prefix == "frame" && Frame5)
                {
                    // The plate is built only for the "frame" prefix in Frame5, and its size comes
                    // from the tablet layout's small tier.
                    var plate = new RoundButton(prefix + "-compost-bin", Frame5Layout.TiersOf(InterfaceLayout.Tablet, null).Small, ToggleCompostBin, 44f);
                    plate.AddToClassList("fr-compost-plate");
                    row.Add(plate);
                    parts.Bin = plate;
                    parts.Arrow = new CompostArrow(26f, 14f) { StrokeToken = "disc-ink" };
                    parts.Arrow.style.width = Length.Percent(100f);
                    // 53.846153 percent is 14/26, so the arrow keeps the proportions of its 26 by
                    // 14 construction size.
                    parts.Arrow.style.height = Length.Percent(53.846153f);
                    var holder = new VisualElement();
                    holder.style.alignItems = Align.Center;
                    holder.style.justifyContent = Justify.Center;
                    holder.Add(parts.Arrow);
                    plate.SetIcon(holder, SizeRules.GlyphOf(44f));
                }
                else if (i == 2)
                {
                    // Setting Arrow here sends RefreshResourceRow down its arrow branch instead of
                    // the switch branch.
                    parts.Bin = Btn(row, "", ToggleCompostBin, "compost-bin");
                    parts.Bin.name = prefix + "-compost-bin";
                    parts.Arrow = new CompostArrow(26f, 14f);
                    parts.Bin.Add(parts.Arrow);
                }
                var cell = Box(row, itemClass);
                cell.name = prefix + "-" + id;
                Box(cell, iconClass).Add(ResourceIcon(id));
                var stack = Box(cell, "resource-value-stack");
                var value = Text(stack, "–", valueClass, "w7", "tabular");
                // Tracks start hidden. Index 1's track later shows chipper progress and index 2's
                // shows compost progress, and RefreshResourceRow decides when they are visible.
                if (i == 1 || i == 2)
                {
                    var track = Box(stack, "compost-fill-track", "hidden");
                    var fill = Box(track, "compost-fill");
                    if (i == 1)
                    {
                        parts.ClippingsTrack = track;
                        parts.ClippingsFill = fill;
                    }
                    else
                    {
                        parts.FillTrack = track;
                        parts.Fill = fill;
                    }
                }
                // Items holds only resource cells, in ResourceKinds order, so index i in
                // RefreshResourceRow lines up with ResourceOf(materials, i).
                parts.Items.Add((cell, value));
            }
            return parts;
        }

        /// <summary>
        /// Stacks the running, idle and locked icons at the same spot inside one glyph box, and
        /// SwitchMarks chooses which of them shows. The glyph ignores picking so that clicks land
        /// on the button.
        /// </summary>
        SwitchMarks ResourceSwitch(VisualElement row, string name, Action toggle)
        {
            var button = Btn(row, "", toggle, "resource-switch");
            button.name = name;
            var glyph = Box(button, "resource-switch-glyph");
            glyph.pickingMode = PickingMode.Ignore;
            var running = VectorIcon.PlayTriangle(16f);
            var idle = VectorIcon.PlayOutline(16f);
            var locked = VectorIcon.Lock(16f);
            foreach (var icon in new[] { running, idle, locked })
            {
                icon.StrokeToken = "text";
                icon.style.position = Position.Absolute;
                icon.style.left = icon.style.top = 0f;
                glyph.Add(icon);
            }
            return new SwitchMarks(button, running, idle, locked);
        }

        /// <summary>
        /// Gives the look of whichever compost control is on screen: the Frame5 glyph on touch
        /// Frame5, the arrow's state name in lower case, or the switch marks' look. It returns null
        /// if the row is not built.
        /// </summary>
        public string CompostBinLookForTest
        {
            get
            {
                if (touchActive && Frame5) return Frame5CompostGlyphForTest;
                var parts = touchActive ? frResourceParts : landResources;
                if (parts == null) return null;
                if (parts.Arrow == null) return parts.CompostMarks?.Look;
                return parts.Arrow.State.ToString().ToLowerInvariant();
            }
        }
        /// <summary>
        /// With an arrow, any state other than Off counts as on.
        /// </summary>
        public bool? CompostBinShowsOnForTest
        {
            get
            {
                if (touchActive && Frame5) return fr5CompostMarks?.ShownOn;
                var parts = touchActive ? frResourceParts : landResources;
                if (parts == null) return null;
                if (parts.Arrow == null) return parts.CompostMarks?.ShownOn;
                return parts.Arrow.State != CompostArrow.Look.Off;
            }
        }
        public Button LandChipperForTest => landResources?.Chipper;
        public string LandChipperGlyphForTest => landResources?.ChipperMarks?.Look;
        public string LandCompostGlyphForTest => landResources?.CompostMarks?.Look;
        public static string SwitchLookForTest(bool on) => SwitchMarks.LookOf(on);
        /// <summary>One resource switch's mark, in world space.</summary>
        public static Rect SwitchMarkBoundsForTest(Button button)
        {
            // Gives Rect.zero when the button is null or has no glyph.
            return button?.Q(null, "resource-switch-glyph")?.worldBound ?? Rect.zero;
        }

        /// <summary>
        /// Expects landResources to be built. The icon is found by the "land-resource-icon" class,
        /// so a row built with a different icon class reports zero rects.
        /// </summary>
        public IReadOnlyList<(Rect Icon, Rect Value)> LandResourceSpansForTest =>
            landResources.Items.Select(r => (r.Item1.Q(null, "land-resource-icon")?.worldBound ?? Rect.zero,
                r.Item2.worldBound)).ToList();
        /// <summary>
        /// On touch Frame5 this is the stock handle while the stock is folded and the compost
        /// switch otherwise. Elsewhere it is the Bin of the touch or land row, or null if that row
        /// is missing.
        /// </summary>
        private Button ShownCompostBin =>
            (touchActive && Frame5) ? (StockFolded ? fr5StockHandle : fr5CompostSwitch)
            : (touchActive ? frResourceParts : landResources)?.Bin;
        public Button CompostBinForTest => ShownCompostBin;
        /// <summary>
        /// "fertilizer" uses the fertilize action icon and ignores size. "wood" gets a log, and any
        /// other id gets the clippings icon.
        /// </summary>
        VisualElement ResourceIcon(string id, float size = 16f)
        {
            if (id == "fertilizer")
            {
                var icon = NewActionIcon("fertilize");
                icon.AddToClassList("resource-action-icon");
                return icon;
            }
            return id == "wood" ? VectorIcon.Log(size) : VectorIcon.Clippings(size);
        }

        /// <summary>
        /// Index 0 maps to wood and 1 to clippings. Every other index maps to fertilizer.
        /// </summary>
        static (long?, long?) ResourceOf(MaterialsView materials, int index) =>
            index == 0 ? (materials.WoodTenths, materials.WoodCapTenths)
            : (index == 1 ? (materials.ClippingsTenths, materials.ClippingsCapTenths)
            : (materials.FertilizerTenths, materials.FertilizerCapTenths));

        /// <summary>
        /// Shows tenths with one decimal and grouping from LandCulture, so 12345 becomes 1,234.5
        /// under comma grouping. Null gives null.
        /// </summary>
        public static string ResourceText(long? tenths) =>
            tenths is long value ? (value / 10.0).ToString("#,##0.0", LandCulture) : null;


        public VisualElement LandPlayerForTest => landPlayer;
        public Button LandSkillsForTest => landSkills;
        public Button MoreStatsForTest => moreStatsButton;
        public LevelRing LandRingForTest => landRing;
        public bool MoreStatsOpen => moreStatsOpen;
        public string LandLevelText => landLevel?.text;
        public string LandXpText => landXp?.text;
        public string LandTotalsText => hexTotal == null ? null : $"{hexTotal.text} hexes · {plantTotal.text} plants";
        /// <summary>
        /// Each entry is the kind's letter, the shown value, and " full" when the cell has the
        /// resource-full class.
        /// </summary>
        public IReadOnlyList<string> LandResourceTexts => landResources.Items.Select((r, i) =>
            ResourceKinds[i].Letter + " " + r.Item2.text + (r.Item1.ClassListContains("resource-full") ? " full" : "")).ToList();
        /// <summary>
        /// True where a value label's resolved colour equals the palette's accent.
        /// </summary>
        public IReadOnlyList<bool> LandResourceInAccent => landResources.Items.Select(r => r.Item2.resolvedStyle.color == UiPalette.Color("accent")).ToList();
        public IReadOnlyList<string> LandResourcePartsCrossing
        {
            get
            {
                // Looks at all visible children of the row, including switches and separators. It
                // reports each neighbouring pair where the left one's right edge passes the right
                // one's left edge by more than half a pixel, for example xMax 100.8 against xMin
                // 100.
                var cells = landResources.Row.Children().Where(c => c.resolvedStyle.display != DisplayStyle.None).ToList();
                return cells.Zip(cells.Skip(1), (a, b) => (a, b))
                    .Where(p => p.a.worldBound.xMax > p.b.worldBound.xMin + 0.5f)
                    .Select(p => $"{p.a.name} {p.a.worldBound.xMin:0.#}-{p.a.worldBound.xMax:0.#} into {p.b.name} {p.b.worldBound.xMin:0.#}")
                    .ToList();
            }
        }
        public IReadOnlyList<string> LandResourceTips => landResources.Items.Select(r => r.Item1.tooltip).ToList();
        public IReadOnlyList<string> LandStatLabels => landStats?.Query<Label>(null, "land-stat-label")
            .ToList().Select(l => l.text).ToList();

        /// <summary>
        /// Gives an empty string, not null, when no plant detail line is shown.
        /// </summary>
        public string PackDetailText => StatusLineText(PlantDetailKey) ?? "";
        public string StatusLineText(string key)
        {
            // Gives null whenever the strip is not displayed as Flex, even if a line for the key
            // exists.
            if (packDetail == null || packDetail.style.display != DisplayStyle.Flex) return null;
            foreach ((string entryKey, Label label) in statusLines) if (entryKey == key) return label.text;
            return null;
        }
        /// <summary>
        /// Starts hidden and ignores picking so it never takes input. SetStatusLine shows it once a
        /// line exists.
        /// </summary>
        void BuildPackDetail()
        {
            packDetail = Box(overlayLayer, "pack-detail", "status-slot", "glass");
            packDetail.name = "pack-detail";
            packDetail.style.position = Position.Absolute;
            packDetail.style.paddingTop = packDetail.style.paddingBottom = 6;
            packDetail.style.paddingLeft = packDetail.style.paddingRight = 12;
            packDetail.style.borderTopLeftRadius = packDetail.style.borderTopRightRadius
                = packDetail.style.borderBottomLeftRadius = packDetail.style.borderBottomRightRadius = 10;
            packDetail.style.display = DisplayStyle.None;
            packDetail.pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Does nothing before BuildPackDetail. Null or empty text removes the key's line. An
        /// existing key only has its text updated. A new key appends a label at the end, so lines
        /// keep their first-insertion order.
        /// </summary>
        public void SetStatusLine(string key, string text)
        {
            if (packDetail == null) return;
            int index = statusLines.FindIndex(line => line.Key == key);
            if (string.IsNullOrEmpty(text))
            {
                if (index < 0) return;
                statusLines[index].Text.RemoveFromHierarchy();
                statusLines.RemoveAt(index);
            }
            else if (index >= 0)
            {
                // Skips the write when the text is unchanged, since TickPackDetail calls this
                // every tick.
                if (statusLines[index].Text.text != text) statusLines[index].Text.text = text;
            }
            else
            {
                var label = Text(packDetail, text, "pack-detail-text", "status-line", "w6");
                label.name = "status-" + key;
                label.style.fontSize = 13;
                label.pickingMode = PickingMode.Ignore;
                UiFonts.Apply(label);
                statusLines.Add((key, label));
            }
            // The strip is shown exactly when at least one line remains.
            var show = statusLines.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (packDetail.style.display != show) packDetail.style.display = show;
        }

        void StyleStatusBand(bool top)
        {
            // Returns early when the strip is already in the requested mode, so repeated calls
            // change nothing.
            if (packDetail == null || packDetail.ClassListContains("status-top") == top) return;
            packDetail.EnableInClassList("status-top", top);
            var st = packDetail.style;
            st.paddingTop = st.paddingBottom = top ? 0f : 6f;
            st.paddingLeft = st.paddingRight = top ? 10f : 12f;
            // The top band loses its vertical padding and centres its lines. Leaving it restores
            // the 10 pixel corner radii, while entering it leaves the radii as they were.
            st.justifyContent = top ? Justify.Center : StyleKeyword.Null;
            if (!top) st.borderBottomLeftRadius = st.borderBottomRightRadius = st.borderTopLeftRadius = st.borderTopRightRadius = 10f;
        }

        void TickPackDetail()
        {
            if (packDetail == null) return;
            // Expects the PackDetail hook to be set. A non-null PackDetailForTest replaces the
            // hook's text, and a null or empty result removes the plant detail line.
            string natural = Torlavex.Play.FieldHooks.PackDetail!.Invoke(bootstrap?.siteId, Time.unscaledDeltaTime);
            string fact = PackDetailForTest ?? natural;
            SetStatusLine(PlantDetailKey, fact);
        }


        /// <summary>
        /// While a teach card is open, entry is allowed only if it is the photo tool card. It is
        /// also closed while photo mode is already active.
        /// </summary>
        bool PhotoEntryOpen => PhotoMode.Learned && PhotoMode.Host != null && SiteMode && controller != null
            && !PhotoMode.Active && (!TeachCardOpen || ToolCardShown == "photo") && !PhotoLockedByTutorial;
        /// <summary>
        /// The pattern is false when there is no tutorial, so only an unwon tutorial locks photo
        /// entry.
        /// </summary>
        bool PhotoLockedByTutorial => controller?.Tutorial is { Won: false };

        void BuildPhotoButton()
        {
            // The shot button belongs to the compass on every chrome: the compass icon and the shot
            // are the map's two resting controls, so it sits on the compass's own rail.
            var rail = compass.parent;
            photoButton = Btn(rail, "", TogglePhotoMode, "compass-photo", "photo-button");
            photoButton.name = "photo-button";
            photoButton.tooltip = "Photo Mode (P)";
            photoButton.Add(VectorIcon.PhotoCameraOutline(26));
            Text(photoButton, "P", "compass-photo-key", "mono");
            // Needs a non-null controller. Each call adds these handlers again, so this must run
            // once per controller.
            controller.PhotoModeToggled += TogglePhotoMode;
            controller.PhotoTakeRequested += TakePhoto;
            controller.PhotoBackRequested += PhotoBack;
        }

        // How far the next compost unit has filled, as a percent of the track.
        public float? CompostFillForTest
        {
            get
            {
                var parts = touchActive ? frResourceParts : landResources;
                // Returns null while the fertilizer track is hidden.
                if (parts == null || parts.FillTrack.ClassListContains("hidden")) return null;
                // For example, a 30 pixel fill in a 120 pixel track gives 25. Max(1) keeps a
                // zero-width track before layout from dividing by zero.
                return parts.Fill.resolvedStyle.width / Mathf.Max(1f, parts.FillTrack.resolvedStyle.width) * 100f;
            }
        }

        /// <summary>Writes one building's resource chrome and Play switch, whichever screen owns it.</summary>
        void RefreshResourceRow(ResourceRowParts parts, MaterialsView materials)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Items.Count; i += 1)
            {
                var (cell, value) = parts.Items[i];
                var (tenths, cap) = ResourceOf(materials, i);
                // Outside the economy, or when the amount is unknown, the cell shows "–".
                string next = materials.Economy ? (ResourceText(tenths) ?? "–") : "–";
                if (value.text != next) value.text = next;
                cell.EnableInClassList("resource-full", MaterialsView.Full(tenths, cap, materials.Economy));
            }
            // The controls count as live only in the economy with a known wood amount. Otherwise
            // they are disabled.
            bool live = materials.Economy && materials.WoodTenths != null;
            bool compostLocked = live && materials.CompostLocked;
            bool chipperLocked = live && materials.ChipperLocked;

            parts.Bin.SetEnabled(live);
            // A non-null Chipper means the row was built with switches. Otherwise the row uses the
            // compost arrow.
            if (parts.Chipper != null)
            {
                parts.Bin.EnableInClassList("switch-dead", !live);
                parts.Bin.EnableInClassList("switch-locked", compostLocked);
                parts.CompostMarks.Set(live && materials.CompostOn, compostLocked);
                parts.Chipper.SetEnabled(live);
                parts.Chipper.EnableInClassList("switch-dead", !live);
                parts.Chipper.EnableInClassList("switch-locked", chipperLocked);
                parts.ChipperMarks.Set(live && materials.ChipperOn, chipperLocked);
            var chipperTip = ChipperTip(materials, live);
            if (parts.Chipper.tooltip != chipperTip) parts.Chipper.tooltip = chipperTip;
            }
            else
            {
                // The bin looks off when it is dead, switched off, or locked.
                parts.Bin.EnableInClassList("compost-off", !live || !materials.CompostOn || compostLocked);
                parts.Arrow.State = !live || !materials.CompostOn || compostLocked ? CompostArrow.Look.Off
                    : (materials.CompostRunning ? CompostArrow.Look.Flowing : CompostArrow.Look.Paused);
            }
            var tip = CompostTip(materials, live);
            if (parts.Bin.tooltip != tip) parts.Bin.tooltip = tip;
            // The track also stays visible while the bin is off with partial progress, so a
            // progress of 0.4 keeps a 40 percent fill on screen.
            bool filling = live && (materials.CompostRunning || (!materials.CompostOn && materials.CompostProgress > 0f));
            Show(parts.FillTrack, filling);
            if (filling) parts.Fill.style.width = Length.Percent(100f * materials.CompostProgress);
            if (parts.ClippingsTrack != null)
            {
                bool running = live && materials.ChipperOn && materials.ChipperRunning;
                // The green waste track shows while the chipper is on and unlocked. Its fill drops
                // to zero whenever the chipper is not running.
                Show(parts.ClippingsTrack, live && materials.ChipperOn && !chipperLocked);
                parts.ClippingsFill.style.width = Length.Percent(running ? 100f * materials.ChipperProgress : 0f);
            }
        }
        /// <summary>
        /// The reason is null while running. Otherwise it is "No wood" when wood is below one
        /// chipping's cost, or "Green waste full" when less than one unit (10 tenths) of room
        /// remains, for example cap 500 against 495. A null operand makes these comparisons false.
        /// </summary>
        static string ChipperTip(MaterialsView materials, bool economy)
        {
            if (!economy) return "Wood chipper: not counted in God Mode";
            if (materials.ChipperLocked) return "Wood chipper locked: learn Wood Chipper in the Lumberjack skills";
            string why = materials.ChipperRunning ? null
                : (materials.WoodTenths < materials.ChipperWoodTenths ? "No wood"
                : (materials.ClippingsCapTenths - materials.ClippingsTenths < 10 ? "Green waste full" : null));
            return Tips.Chipper(materials.ChipperOn, why, materials.ChipperMsPerUnit, materials.ChipperWoodTenths);
        }
        /// <summary>
        /// When not running, "No green waste" needs a known amount below 10 tenths. Any other case,
        /// including an unknown amount, is reported as fertilizer full.
        /// </summary>
        static string CompostTip(MaterialsView materials, bool economy)
        {
            if (!economy) return "Compost bin: not counted in God Mode";
            if (materials.CompostLocked) return "Compost bin locked: learn Compost Heap in the Planting skills";
            string why = materials.CompostRunning ? null
                : (materials.ClippingsTenths is long c && c < 10 ? "No green waste" : "Fertilizer full");
            return Tips.CompostBin(materials.CompostOn, why, materials.CompostMsPerUnit, materials.CompostGainTenths);
        }

        /// <summary>
        /// Ignores clicks without a controller, materials or the economy. A locked bin can still be
        /// switched off but not on, and trying to turn it on reports a problem. Setting dirty makes
        /// the next refresh redraw the row.
        /// </summary>
        void ToggleCompostBin()
        {
            var materials = controller == null ? null : current?.Stewardship?.Materials;
            if (materials == null || !materials.Economy) return;
            if (materials.CompostLocked && !controller.CompostOn)
            {
                controller.ReportProblem(GameText.Problem("compost-locked"));
                return;
            }
            controller.SetCompost(!controller.CompostOn);
            dirty = true;
        }
    }
}
