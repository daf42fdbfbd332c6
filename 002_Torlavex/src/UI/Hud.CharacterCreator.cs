/*
 * Builds and drives the character creator page: each picker lays out a 3 × 3 grid of buttons
 * through CcGrid, and every press writes its choice into ccRecord and goes through
 * ChangedCharacter, which saves the record, shows it on the host and runs every closure in
 * ccRefresh so highlights, enabled state and tooltips follow the record. The builders fill
 * ccRefresh, ccCells and ccColumnWords, so they must run before any refresh or fit uses those
 * lists. Each frame, TickCharacterCreator sizes the host's render to the view in screen pixels and
 * shows the host's frame, while pointer callbacks turn the stage by horizontal drag. Read-only
 * members expose the page's elements and record to tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The character creator page — a modal dialog over the base view with
    /// shape and skin grids, colour swatches and the hairstyle list. The body
    /// is applied and rendered through the character creator host, and the
    /// page shows the frame the host renders, turning it on drag.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays out three rows of three cells, calling cell with the row element, column and row,
        /// and keeps every returned button in ccCells so FitCharacterCreator can size them. With
        /// exactly two axes, the first axis labels the columns and the second labels the rows; with
        /// any other count, including null, the grid has no words.
        /// </summary>
        private void CcGrid(VisualElement parent, CharacterCatalog.Axis[] axes,
            Func<VisualElement, int, int, Button> cell)
        {
            var grid = Box(parent, "cc-grid");
            // Axis words label the grid only when it has two axes.
            bool twoWords = axes != null && axes.Length == 2;
            if (twoWords)
            {
                var columnWords = Box(grid, "cc-grid-row", "cc-axis-row");
                Box(columnWords, "cc-side");
                for (int c = 0; c < 3; c++)
                {
                    // Column 0 shows the axis's Low word, column 1 its label in capitals, column 2
                    // its High word; only the middle word takes the name style.
                    string word = c == 0 ? axes[0].Low
                        : c == 1 ? axes[0].Label.ToUpperInvariant()
                        : axes[0].High;
                    ccColumnWords.Add(Text(columnWords, word,
                        c == 1 ? "cc-axis-name" : "cc-axis-end", "cc-column-word"));
                }
            }
            for (int row = 0; row < 3; row++)
            {
                // Each row opens with the second axis's word in the same Low, label, High order,
                // so the top-left cell reads as low on both axes.
                var line = Box(grid, "cc-grid-row");
                if (twoWords)
                    Text(line, row == 0 ? axes[1].Low
                               : row == 1 ? axes[1].Label.ToUpperInvariant()
                               : axes[1].High,
                        row == 1 ? "cc-axis-name" : "cc-axis-end", "cc-side");
                // col and row run 0 to 2 and are the coordinates the callers turn into picks or
                // indexes.
                for (int col = 0; col < 3; col++)
                    ccCells.Add(cell(line, col, row));
            }
        }

        /// <summary>
        /// For a feature that is built, the heading words the current pick, and each cell's refresh
        /// closure highlights it when it matches the record. For an unbuilt feature, the heading
        /// gets no words and every cell is disabled with no refresh closure, so none of them can
        /// ever show "cc-on".
        /// </summary>
        private void BuildShapePicker(CharacterCatalog.Feature feature)
        {
            string key = feature.Key;
            // Display-only until the feature is built: the grid shows the
            // intended range, but its cells take no presses.
            bool display = !feature.Built;
            var section = CcSection(ccScroll, feature.Label,
                display ? null : () => CcPickWords(feature, ccRecord.Shape(key)), display);
            CcGrid(section, feature.Axes, (line, col, row) =>
            {
                // Each cell captures its own pick, which both the press and the highlight check
                // compare against.
                var pick = new Vector2Int(col, row);
                Button cell = Btn(line, "", () =>
                {
                    ccRecord.SetShape(key, pick);
                    ChangedCharacter();
                }, "cc-cell", "cc-shape");
                // Names follow cc-{key}-{col}-{row}, so column 2, row 0 ends in "-2-0"; tests find
                // cells by these names.
                cell.name = $"cc-{key}-{col}-{row}";
                // The dot ignores picking so that a press on it still lands on the button.
                Box(cell, "cc-dot").pickingMode = PickingMode.Ignore;
                // What this press wants the body to be.
                cell.tooltip = CcPickWords(feature, pick);
                if (display)
                    cell.SetEnabled(false);
                else
                    ccRefresh.Add(() => cell.EnableInClassList("cc-on", ccRecord.Shape(key) == pick));
                return cell;
            });
        }

        /// <summary>
        /// The extremes a grid cell selects, in the feature's own words; only
        /// two-axis features have any.
        /// </summary>
        private static string CcPickWords(CharacterCatalog.Feature feature, Vector2Int pick)
        {
            // 2 maps to the axis's High word, 0 to its Low word, and anything else to the middle
            // phrase built from the lower-cased label. For example, pick (2, 0) reads as the first
            // axis's High word with the second axis's Low word.
            string Word(CharacterCatalog.Axis axis, int value) =>
                value == 2 ? axis.High :
                value == 0 ? axis.Low : Tips.CharacterMiddle(axis.Label.ToLowerInvariant());
            var a = feature.Axes;
            // Without exactly two axes the result is an empty string, so tooltips and headings for
            // such features are blank.
            return a == null || a.Length != 2 ? "" : Tips.CharacterPick(Word(a[0], pick.x), Word(a[1], pick.y));
        }

        /// <summary>
        /// Each cell's coordinate becomes a skin index through SkinIndex, and a press stores that
        /// index. The heading goes the other way, turning the stored index back into a cell with
        /// SkinCell and wording that cell.
        /// </summary>
        private void BuildSkinPicker(CharacterCatalog catalog, CharacterCatalog.Feature feature)
        {
            var section = CcSection(ccScroll, feature.Label,
                () => CcPickWords(feature, CharacterCatalog.SkinCell(ccRecord.Skin)), false);
            CcGrid(section, feature.Axes, (line, col, row) =>
            {
                int index = CharacterCatalog.SkinIndex(new Vector2Int(col, row));
                Button cell = Btn(line, "", () =>
                {
                    ccRecord.Skin = index;
                    ChangedCharacter();
                }, "cc-cell", "cc-swatch");
                cell.name = $"cc-skin-{col}-{row}";
                // A cell whose index has no tone in the catalog gets no colour but stays a live
                // button.
                if (index < catalog.SkinTones.Count)
                    cell.style.backgroundColor = catalog.SkinTones[index].Colour;
                cell.tooltip = CcPickWords(feature, new Vector2Int(col, row));
                ccRefresh.Add(() => cell.EnableInClassList("cc-on", ccRecord.Skin == index));
                return cell;
            });
        }

        /// <summary>
        /// chosen reads the current index and choose writes it, so this one builder can serve any
        /// swatch field of the record; key is used only in cell names.
        /// </summary>
        private void BuildSwatches(string key, string title, List<CharacterCatalog.Swatch> swatches,
            Func<int> chosen, Action<int> choose)
        {
            // Word-less swatches name the chosen one in the section heading.
            var section = CcSection(ccScroll, title,
                () => chosen() < swatches.Count ? swatches[chosen()].Label : "", false);
            // 3 × 3, filled row by row.
            CcGrid(section, null, (line, col, row) =>
            {
                // Cells are filled row by row, so row 1, column 2 gives index 5. A cell at or
                // beyond the swatch count is disabled and gets no colour. The heading is empty
                // when chosen() is out of range.
                int index = row * 3 + col;
                Button cell = Btn(line, "", () => { choose(index); ChangedCharacter(); },
                    "cc-cell", "cc-swatch");
                cell.name = $"cc-{key}-{index}";
                if (index < swatches.Count)
                {
                    cell.style.backgroundColor = swatches[index].Colour;
                    cell.tooltip = swatches[index].Label;
                }
                else
                    cell.SetEnabled(false);
                // Highlights the cell whose index equals the current choice.
                ccRefresh.Add(() => cell.EnableInClassList("cc-on", chosen() == index));
                return cell;
            });
        }

        /// <summary>The hairstyle list; a style the current body doesn't offer is disabled.</summary>
        private void BuildHairstyles(CharacterCatalog catalog)
        {
            // The heading shows the chosen style's catalog label and falls back to the raw key
            // when the catalog does not list it.
            var styles = Box(CcSection(ccScroll, "Hairstyle",
                () => catalog.Hairstyles.FirstOrDefault(s => s.Key == ccRecord.Hairstyle)?.Label
                      ?? ccRecord.Hairstyle, false), "cc-styles");
            foreach (var style in catalog.Hairstyles)
            {
                // Copied for each iteration so that every button's closures hold their own style
                // key.
                string key = style.Key;
                Button button = Btn(styles, style.Label, () =>
                {
                    ccRecord.Hairstyle = key;
                    ChangedCharacter();
                }, "cc-style");
                button.name = "cc-style-" + key;
                ccRefresh.Add(() =>
                {
                    // A style is enabled only when a host exists and lists it for the current sex;
                    // with no host, every style is disabled. For a disabled style, the tooltip
                    // tells a built style that is not on this body apart from one that is not
                    // built yet.
                    bool onBody = (CharacterCreatorHost?.HairstylesOf(ccRecord.Sex)?.Contains(key) == true);
                    button.SetEnabled(onBody);
                    button.tooltip = onBody ? style.Label : style.Built ? Tips.CharacterStyleNotOnBody(style.Label) : Tips.CharacterStyleLater(style.Label);
                    button.EnableInClassList("cc-on", ccRecord.Hairstyle == key);
                });
            }
        }

        /// <summary>
        /// Drag to turn — horizontal movement to yaw: down captures the
        /// pointer, moves turn the stage, up releases.
        /// </summary>
        private void BuildCharacterDrag()
        {
            // Down records the pointer and its start x, then captures the pointer so moves keep
            // arriving after it leaves the view.
            ccView.RegisterCallback<PointerDownEvent>(e =>
            {
                ccDragPointer = e.pointerId;
                ccDragX = e.position.x;
                PointerCaptureHelper.CapturePointer(ccView, e.pointerId);
                e.StopPropagation();
            });
            ccView.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Only the captured pointer turns the stage. With no host, moves are ignored but
                // the drag stays recorded.
                if (e.pointerId != ccDragPointer || CharacterCreatorHost is not { } host) return;
                // Turn by the fraction of the view's width dragged.
                float width = Mathf.Max(1f, (float)ccView.worldBound.width);
                host.Turn((e.position.x - ccDragX) / width * CcDegreesPerViewWidth);
                ccDragX = e.position.x;
                e.StopPropagation();
            });
            ccView.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != ccDragPointer) return;
                // -1 means no drag is in progress.
                ccDragPointer = -1;
                // The pointer is released only if the view still holds it.
                if (ccView.HasPointerCapture(e.pointerId))
                    ccView.ReleasePointer(e.pointerId);
                e.StopPropagation();
            });
            // A lost capture ends the drag too.
            ccView.RegisterCallback<PointerCaptureOutEvent>(_ => ccDragPointer = -1);
        }

        /// <summary>
        /// Choosing the same sex again does nothing, with no save or refresh. Otherwise the
        /// hairstyle is corrected before ChangedCharacter, so the record that is saved and shown
        /// carries a style the new body offers.
        /// </summary>
        private void ChooseSex(string sex)
        {
            if (ccRecord.Sex == sex) return;
            ccRecord.Sex = sex;
            KeepHairstyle(CharacterCreatorHost);
            ChangedCharacter();
        }

        /// <summary>When the body doesn't offer the chosen hairstyle, the first on its list.</summary>
        private void KeepHairstyle(ICharacterCreator host)
        {
            var onBody = host?.HairstylesOf(ccRecord.Sex);
            // With no host, or an empty list, the hairstyle is left as it is.
            if (onBody is { Count: > 0 } && !onBody.Contains(ccRecord.Hairstyle))
                ccRecord.Hairstyle = onBody[0];
        }

        /// <summary>
        /// The single path after every choice: touch feedback, then the record is saved, shown on
        /// the host if there is one, and the page refreshed.
        /// </summary>
        private void ChangedCharacter()
        {
            if (touchActive) Feedback.Raise(Feedback.Kind.ToolChanged);
            ccRecord.Save();
            CharacterCreatorHost?.Show(ccRecord);
            RefreshCharacterCreator();
        }

        private void RefreshCharacterCreator()
        {
            // Nothing runs until the dialog is built; closures then run in the order the builders
            // added them.
            if (ccDialog == null) return;
            foreach (Action action in ccRefresh) action();
        }

        /// <summary>Per frame: viewport size + whatever frame the stage produced.</summary>
        private void TickCharacterCreator()
        {
            if (CharacterCreatorHost is not { } host || ccView == null) return;
            // Size the render in screen pixels, not panel points.
            Rect rect = ccView.worldBound;
            // scale is screen pixels per panel point. With a panel 960 points wide on a 1920-pixel
            // screen, scale is 2, so a 300 × 200 view asks the host for 600 × 400. With no panel,
            // scale is 1.
            float panelToScreen = ccBox.panel is { } panel ? panel.visualTree.worldBound.width : 0f;
            float scale = panelToScreen > 0f ? Screen.width / panelToScreen : 1f;
            host.SetViewSize(new Vector2Int(Mathf.RoundToInt(rect.width * scale),
                                            Mathf.RoundToInt(rect.height * scale)));
            // Until the host has rendered at least one frame, it is treated as having none.
            Texture frame = host.RenderedFrames > 0 ? host.View : null;
            // The background changes only when the texture does, so the per-frame tick does not
            // rebuild the style every frame. A frame that is not a RenderTexture clears the image.
            if (frame != ccShown)
            {
                ccShown = frame;
                ccView.style.backgroundImage = frame is RenderTexture rt
                    ? new StyleBackground(Background.FromRenderTexture(rt))
                    : (StyleBackground)StyleKeyword.None;
            }
            // The host's problem takes precedence; otherwise a setup note shows until the first
            // frame, and an empty note hides the label.
            string note = host.Problem ?? (frame == null ? "Setting up the stage…" : "");
            if (ccViewNote.text != note) ccViewNote.text = note;
            Show(ccViewNote, note.Length > 0);
        }

        // ----------------------------------------------------------------
        // Fit
        // ----------------------------------------------------------------
        private void FitCharacterCreator()
        {
            if (ccBox == null) return;
            float width = ccBox.layout.width, height = ccBox.layout.height;
            // Width is NaN or zero before the first layout pass, and fitting is retried on a later
            // call.
            if (float.IsNaN(width) || width <= 0f) return;    // not laid out yet
            // Narrow means under 760 wide or less than 5% wider than tall: 800 × 780 is narrow
            // because 800 < 819.
            bool narrow = width < 760f || width < height * 1.05f;
            float cell = touchActive ? Mathf.Max(CcCellDesktop, Frame5Layout.LeastButton(tabletSizes)) : CcCellDesktop;
            // Every input the fit depends on goes into this snapshot, and an unchanged snapshot
            // returns early, so frequent calls are cheap. Any new input to the layout must be
            // added here, or the layout will not update when that input changes.
            string snapshot = $"{narrow}|{cell}|{touchActive}|{tabletActive}|{tabletSizes}|{phSafe.Top}|{phSafe.Bottom}|{phContent.Left}|{phContent.Right}";
            if (snapshot == ccFit) return;
            ccFit = snapshot;
            ccBox.EnableInClassList("cc-narrow", narrow);
            ccBox.EnableInClassList("cc-touch", touchActive);
            ccBox.EnableInClassList("cc-tablet", tabletSizes);
            // Side margin kept clear on a tablet.
            float tablet = tabletActive ? 42f : 0f;
            ccBox.style.paddingTop = touchActive ? phSafe.Top : 0;
            ccBox.style.paddingBottom = touchActive ? phSafe.Bottom : 0;
            // On touch, side padding is the larger of the content inset and the tablet margin; on
            // desktop all padding is zero.
            ccBox.style.paddingLeft = touchActive ? Mathf.Max(phContent.Left, tablet) : 0;
            ccBox.style.paddingRight = touchActive ? Mathf.Max(phContent.Right, tablet) : 0;
            foreach (var c in ccCells) { c.style.width = cell; c.style.height = cell; }
            // Column words are 8 wider than the cells beneath them.
            foreach (var word in ccColumnWords) word.style.width = cell + 8f;
            // Segment and hairstyle buttons: 36 px on desktop, the device's
            // least button on touch.
            float least = touchActive ? Frame5Layout.LeastButton(tabletSizes) : 36f;
            // Both queries are turned into lists before being joined, and the result is applied to
            // every segment and hairstyle button.
            foreach (var button in ccBox.Query<Button>(null, "cc-segment").ToList()
                .Concat(ccBox.Query<Button>(null, "cc-style").ToList()))
                button.style.minHeight = least;
            ccBack.style.minHeight = least;
            // On touch, the back button is at least 1.6 times the least button size wide, so a
            // least size of 40 gives 64.
            ccBack.style.minWidth = touchActive ? least * 1.6f : 0;
        }

        // ----------------------------------------------------------------
        // Test seams
        // ----------------------------------------------------------------
        public Button CharacterCreatorEntryForTest => characterCreatorEntry;
        /// <summary>
        /// Calls OpenCharacterCreator directly instead of pressing the entry button.
        /// </summary>
        public void OpenCharacterCreatorForTest() => OpenCharacterCreator();
        public bool CharacterCreatorOpenForTest => CcPageOpen;
        public VisualElement CharacterCreatorBoxForTest => ccBox;
        public VisualElement CharacterCreatorViewForTest => ccView;
        public Button CharacterCreatorBackForTest => ccBack;
        public CharacterRecord CharacterRecordForTest => ccRecord;
        /// <summary>A button on the open page by test name (cc-style-…, cc-male, …).</summary>
        public Button CharacterCreatorButtonForTest(string name) => ccBox?.Q<Button>(name);
    }
}
