/*
 * Fills the plant-list popup from the current selection and pages its rows. It shrinks the header
 * labels to fit, and holding a row builds a plant target and opens the plant menu beside it.
 * RefreshTouchPopups is the entry point: it picks the animal popup or the plant list, then
 * RenderInfoRows pages frRows and calls FitInfoHeader. The page position lives in frInfoPage0,
 * frInfoPerPage and frInfoOwner, so it survives refreshes until the selection changes. The seed
 * pouch opens either as a Frame5 pouch list or as a stacked page, with a way back to the seed bank
 * at its old scroll offset. The touch stick is built lazily into jobBarLayer and placed on each
 * update from the controller's stick, and StickDrawnRing maps its drawn centre back to screen
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Touch;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // A held plant row opens the plant menu beside it (or in the frame-5 menu box).
        private void InfoRowHeld(int slot)
        {
            // The cell's userData holds the row key that RenderInfoRows wrote; hidden cells carry
            // null, so holding them opens nothing.
            var cell = frInfoRowCells[slot].Item1;
            if (cell.userData is not string key) return;
            // The key, not the slot, finds the row, so the lookup works on any page; a key no
            // longer in frRows gives null.
            var row = frRows.FirstOrDefault(r => r.Key == key);
            if (row == null || row.Animal) return;

            // The target names one plant only when rows are plants and the row isn't wild; species
            // rows or wild rows target the species.
            bool speciesRows = current?.SelectThenAct?.PlantRowsAreSpecies == true;
            bool byPlant = !row.Wild && !speciesRows;
            PlantTarget target;
            if (!row.RibbonRow)
            {
                target = new PlantTarget
                {
                    Cell = speciesRows ? null : controller.SelectedCell,
                    PlantId = byPlant ? key : null,
                    Species = row.Species,
                    Wild = row.Wild,
                };
            }
            else
            {
                // Ribbon rows carry their own cell and plant, so the controller's selection is
                // ignored and Wild keeps its default.
                target = new PlantTarget { Cell = row.RibbonCell, PlantId = row.RibbonPlant, Species = row.Species };
            }

            var anchor = Frame5
                ? new SheetAnchor { Group = fr5MenuBox, Control = cell, Side = SheetSide.InBox, Columns = 2 }
                : new SheetAnchor { Group = frInfo, Control = cell, Side = SheetSide.LeftOf };
            OpenPlantMenu(target, anchor);
        }

        private void RefreshTouchPopups(SelectView select)
        {
            // A null selection counts as inactive, so both popups hide.
            bool active = SiteMode && (select?.Active ?? false);
            // Animal needs zero hexes, so animal and hexes are never both true: Hexes 3 with an
            // Animal set gives hexes true and animal false.
            bool animal = active && select.Animal != null && select.Hexes == 0;
            bool hexes = active && select.Hexes > 0 && !animal;
            if (Frame5 && active) FollowSelection5(hexes);
            if (Frame5)
            {
                RefreshFrame5Block(hexes, animal, select);
            }
            else
            {
                Show(frInfo, hexes);
                Show(frAnimal, animal);
            }
            // Leaving the selection closes any hold menu, so no menu stays open over rows that are
            // gone.
            if (!active) CloseHoldMenu();
            RefreshMoveSheet(active);

            if (!Frame5)
            {
                foreach (var popup in new VisualElement[] { frInfo, frAnimal })
                    Round(popup, !FrameColumn || phSafe.Top > 0f, false, false, true, 10f);
            }

            if (animal)
            {
                frAnimalName.text = Capital(select.Animal);
                // Either verb may be missing; the null fallbacks then leave Follow unmarked and
                // Shoo hidden.
                var follow = select.Verbs.FirstOrDefault(v => v.Verb == Verb.Follow);
                var shoo = select.Verbs.FirstOrDefault(v => v.Verb == Verb.Shoo);
                frAnimalFollow.EnableInClassList("fr-hold-on", follow?.Active ?? false);
                Show(frAnimalShoo, shoo?.Enabled ?? false);
                // The animal path returns here, so the ribbon strip and plant rows keep their last
                // state.
                return;
            }

            // The ribbon strip is refreshed before the hexes test, so it is also updated when
            // hexes is false.
            RefreshRibbonStrip(touchRibbon, hexes);
            if (!hexes)
            {
                if (Frame5)
                {
                    // With no hexes, Frame5 clears the inline sizes FitInfoHeader set, so the
                    // stylesheet sizes hold until the next fit.
                    if (frInfoTitle != null && frInfoTitle.style.fontSize.keyword != StyleKeyword.Null)
                        frInfoTitle.style.fontSize = StyleKeyword.Null;
                    if (frInfoHint != null && frInfoHint.style.fontSize.keyword != StyleKeyword.Null)
                        frInfoHint.style.fontSize = StyleKeyword.Null;
                }
                return;
            }

            if (!Frame5) frInfoTitle.text = select.Title ?? "";
            frInfoSelectTitle = select.Title ?? "";
            frInfoMiddle.text = select.PlantRowsAreSpecies ? "Count" : "Size";
            // The owner joins the selection version and the row kind, for example "7|True". A
            // change in either resets to the first page, while a refresh of the same selection
            // keeps the page.
            string owner = string.Format("{0}|{1}", controller.SelectionVersion, select.PlantRowsAreSpecies);
            if (owner != frInfoOwner)
            {
                frInfoOwner = owner;
                frInfoPage0 = 0;
            }
            frRows = select.PlantRows;
            RenderInfoRows();
        }

        // A label's text width at the sheet's font size, whatever size it's drawn at now.
        private static float NaturalLabelWidth(Label label, float sheet)
        {
            // Hidden, null or empty labels count as zero width, so they take no room in the
            // header.
            if (label == null || label.ClassListContains("hidden") || string.IsNullOrEmpty(label.text)) return 0f;
            float size = label.resolvedStyle.fontSize;
            float width = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            // Scales the measured width to the sheet size: 60 measured at a drawn 10 with sheet 13
            // gives 78. An unresolved size near zero returns the raw width.
            return size > 0.01f ? width * sheet / size : width;
        }

        private static void ApplyHeaderFont(Label label, float fit, float sheet)
        {
            if (label == null) return;
            // At or near the sheet size the inline size is cleared rather than set, so the
            // stylesheet governs; 0.01 absorbs float noise.
            if (fit >= sheet - 0.01f)
            {
                if (label.style.fontSize.keyword != StyleKeyword.Null) label.style.fontSize = StyleKeyword.Null;
            }
            else if (Differs(label.style.fontSize, fit))
            {
                // The size is written only when Differs reports a change, so an unchanged fit
                // doesn't restyle the label.
                label.style.fontSize = fit;
            }
        }

        // Fits the plant list's title, hint and page words into the header, stacking them when they don't share a line.
        private void FitInfoHeader()
        {
            // Before layout the width can be zero or NaN; !(room > 0) rejects both.
            if (!Frame5 || frInfoTitles?.panel == null) return;
            float room = frInfoTitles.contentRect.width;
            if (!(room > 0f)) return;

            float titleSheet = tabletActive ? 14f : 13f;
            float hintSheet = tabletActive ? 13f : 12f;
            float least = SizeRules.Now.Least;
            bool hint = frInfoHint != null && !frInfoHint.ClassListContains("hidden") && !string.IsNullOrEmpty(frInfoHint.text);
            bool paged = frInfoPage != null && !frInfoPage.ClassListContains("hidden") && !string.IsNullOrEmpty(frInfoPage.text);
            float titleWide = NaturalLabelWidth(frInfoTitle, titleSheet);
            float hintWide = hint ? NaturalLabelWidth(frInfoHint, hintSheet) : 0f;
            float pageWide = paged ? WideAtSheet(frInfoPage) : 0f;
            // A hint takes precedence over the page words as the neighbour on the title's line,
            // with a 5 pt gap against 8 pt for page words.
            float beside = hint ? InfoHintGap + hintWide : paged ? InfoPageGap + pageWide : 0f;

            // Stacks when title and neighbour overrun the room less 2 pt: room 200, title 150 and
            // hint 60 give 215 > 198, so the header is stacked.
            bool stacked = (hint || paged) && titleWide + beside > room - 2f;
            if (frInfoTitles.ClassListContains("fr-info-stacked") != stacked)
                frInfoTitles.EnableInClassList("fr-info-stacked", stacked);

            // A stacked title gets the whole width; otherwise it gets what the neighbour leaves,
            // never less than 1.
            float titleRoom = stacked ? room : Mathf.Max(1f, room - beside);
            // Shrinks in proportion, floored and not below the least size: sheet 13, room 120 and
            // width 150 give floor(10.4) = 10.
            float titleFit = titleWide <= titleRoom + 0.5f
                ? titleSheet
                : Mathf.Max(least, Mathf.Floor(titleSheet * titleRoom / Mathf.Max(1f, titleWide)));
            ApplyHeaderFont(frInfoTitle, titleFit, titleSheet);

            if (hint)
            {
                // The hint is never drawn larger than the title's fitted size.
                float hintCap = Mathf.Min(hintSheet, titleFit);
                // The hint is checked against the whole room at its capped size, and shrinks in
                // proportion from its sheet size only if it still overruns.
                float hintFit = hintWide * (hintCap / hintSheet) <= room + 0.5f
                    ? hintCap
                    : Mathf.Max(least, Mathf.Floor(hintSheet * room / Mathf.Max(1f, hintWide)));
                ApplyHeaderFont(frInfoHint, hintFit, hintSheet);
            }
            // InfoTitlesRoom is passed as a delegate, so its text is built only when FitWord calls
            // it.
            if (paged) FitWord(frInfoPage, room, least, InfoTitlesRoom);
        }

        private string InfoTitlesRoom()
        {
            var header = frInfoTitles.parent;
            float box = frInfoTitles.layout.width;
            // The controls' width is the header's content width less the titles box's laid-out
            // width.
            float controls = header.contentRect.width - box;
            return string.Format("the plant list's header is {0:0.#} pt wide, its controls take {1:0.#} pt, and the words' box left, {2:0.#} pt ", header.layout.width, controls, box)
                + string.Format("(PLANT_TITLE_LEAST in layouts.py), pads {0:0.#} pt of it", box - frInfoTitles.contentRect.width);
        }

        private static string Capital(string text)
        {
            // Null or empty text comes back unchanged; only the first character is raised, and the
            // rest is kept as is.
            if (string.IsNullOrEmpty(text)) return text;
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private void RenderInfoRows()
        {
            int perPage = InfoRowsPerPage;
            // frInfoRowsShown records the page length used for this render.
            frInfoRowsShown = perPage;
            if (Frame5)
            {
                SetTitlesPicking(frRows.Count > 0);
                frInfo.EnableInClassList("fr5-hex-folded", perPage == 0);
                PlaceBarArrow5(fr5HexArrow, perPage > 0);
            }

            bool speciesRows = current?.SelectThenAct?.PlantRowsAreSpecies == true;
            // A page length of zero means the list is folded: no row cells show, and only a
            // summary or a count link stays.
            if (perPage == 0)
            {
                if (Frame5)
                {
                    ApplyFrame5HexSummary(false);
                    Show(frInfoPage, false);
                }
                else
                {
                    int count = frRows.Count;
                    // Species keeps one form; plants take the singular only for a count of one, so
                    // 1 gives "Show 1 plant".
                    string noun = speciesRows ? "species" : count == 1 ? "plant" : "plants";
                    frInfoPage.text = count > 0 ? string.Format("Show {0} {1}", count, noun) : "";
                    Show(frInfoPage, count > 0);
                }
                if (Frame5) frInfoTitles.EnableInClassList("fr5-info-paged", false);
                Show(frInfoPrevious, false);
                Show(frInfoNext, false);
                FitInfoHeader();
                // Keys are cleared along with the cells, so a hold on a folded list finds no row.
                foreach (var cells in frInfoRowCells)
                {
                    Show(cells.Item1, false);
                    cells.Item1.userData = null;
                }
                return;
            }

            // A new page length keeps the picked row (or the first row shown) on screen.
            if (perPage != frInfoPerPage)
            {
                // The picked row decides the new page: index 7 with a new length of 3 gives page
                // 2, showing rows 6 to 8.
                int first = frRows.FindIndex(r => r.Selected);
                // With nothing picked, the old page's first row is used: page 2 at the old length
                // 4 gives index 8. Max(1, …) covers a first render where the old length is zero.
                if (first < 0) first = frInfoPage0 * Mathf.Max(1, frInfoPerPage);
                frInfoPage0 = first / perPage;
                frInfoPerPage = perPage;
            }

            // Ceiling division with at least one page, even for an empty list: 10 rows at 4 per
            // page give 3 pages.
            int pageCount = Mathf.Max(1, (frRows.Count + perPage - 1) / perPage);
            // Clamping keeps a shrunken list from leaving the page past its end.
            frInfoPage0 = Mathf.Clamp(frInfoPage0, 0, pageCount - 1);
            int start = frInfoPage0 * perPage;
            string rowsNoun = speciesRows ? "Species" : "Plants";
            int end = Mathf.Min(frRows.Count, start + perPage);
            // A page holding one row shows "n of total"; otherwise a range: start 8 and end 10 of
            // 10 give "9–10 of 10".
            string range = end == start + 1
                ? string.Format("{0} of {1}", end, frRows.Count)
                : string.Format("{0}–{1} of {2}", start + 1, end, frRows.Count);
            // Outside Frame5 the range carries the noun, as in "Plants 1–4 of 9"; Frame5 keeps the
            // bare range and leaves the label hidden here.
            frInfoPage.text = pageCount <= 1 ? "" : Frame5 ? range : rowsNoun + " " + range;
            Show(frInfoPage, pageCount > 1 && !Frame5);
            if (Frame5) ApplyFrame5HexSummary(true);

            float rowHeight = Frame5Layout.PlantRowHeight(tabletActive, null);
            if (Frame5) frInfoTitles.EnableInClassList("fr5-info-paged", pageCount > 1);
            Show(frInfoPrevious, pageCount > 1);
            Show(frInfoNext, pageCount > 1);
            frInfoPrevious.SetEnabled(frInfoPage0 > 0);
            frInfoNext.SetEnabled(frInfoPage0 < pageCount - 1);
            FitInfoHeader();

            // Every cell is visited: those past the page length or the list end are hidden, and
            // their key is cleared.
            for (int i = 0; i < frInfoRowCells.Count; i++)
            {
                var (cell, nameLabel, middleLabel, seedsLabel) = frInfoRowCells[i];
                var row = i < perPage && start + i < frRows.Count ? frRows[start + i] : null;
                Show(cell, row != null);
                cell.userData = row?.Key;
                // Frame5 fixes each row's height and turns off shrinking, so rows keep their size
                // when the popup is short.
                if (Frame5 && Differs(cell.style.height, rowHeight))
                {
                    cell.style.height = rowHeight;
                    cell.style.flexShrink = 0f;
                }
                if (row == null) continue;

                // Each label is written only on a change of text, so a refresh with the same rows
                // causes no relayout.
                if (nameLabel.text != row.Name) nameLabel.text = row.Name;
                string middle = Frame5 ? SizeWords(row.Middle) : row.Middle;
                if (middleLabel.text != middle) middleLabel.text = middle;
                string seeds = Frame5 ? SeedWords(row.SeedsShort) : row.SeedsShort;
                if (seedsLabel.text != seeds) seedsLabel.text = seeds;
                cell.EnableInClassList("fr-picked", row.Selected);
                cell.EnableInClassList("fr-row-animal", row.Animal);
                SetRibbonMark(cell.Q<RibbonGlyph>("fr-row-ribbon"), row.RibbonColor);
            }
        }

        /// <summary>
        /// Set only on the stacked-page path of OpenPouchPage; the Frame5 path leaves it as it was.
        /// </summary>
        public string PouchPageSlot { get; private set; }

        // Return from the pouch to the seed bank at the offset it was left at, set again once the list has laid out.
        private void ReturnToSeedBank(Vector2 place)
        {
            OpenSeedBank();
            sbScroll.scrollOffset = place;
            sbScroll.schedule.Execute(() => sbScroll.scrollOffset = place);
        }

        // A button that leaves the seed bank for a pouch closes the seed bank first, keeping its offset for the way back.
        private void OpenPouchPage(string slotId, bool fromSeedBank = false)
        {
            if (Frame5)
            {
                Action back = null;
                // Only a pouch opened from an open seed bank keeps the offset and gets a way back;
                // otherwise back stays null.
                if (fromSeedBank && SeedBankOpen)
                {
                    var place = sbScroll?.scrollOffset ?? Vector2.zero;
                    CloseDialog(sbDialog);
                    // The Frame5 way back restores the offset once, without the second, scheduled
                    // pass ReturnToSeedBank makes.
                    back = () => { OpenSeedBank(); sbScroll.scrollOffset = place; };
                }
                OpenPouchList(slotId, back, false);
                return;
            }
            // The offset is read before the dialog closes, while the scroll view still holds it.
            var bankPlace = sbScroll?.scrollOffset ?? Vector2.zero;
            if (fromSeedBank && SeedBankOpen) CloseDialog(sbDialog);
            // The back label reads "Seed Bank" when the pouch came from there, "Back" over other
            // pages, and otherwise names the field.
            var page = NewPage("pouch", "Seed pouch", fromSeedBank ? "Seed Bank" : (pages.Count > 0 ? "Back" : "Back to the field"), null);
            if (fromSeedBank) page.Return = () => ReturnToSeedBank(bankPlace);
            page.Root.AddToClassList("fr-page-paper");
            foreach (var icon in page.Back.Query<VectorIcon>().ToList()) icon.StrokeToken = "shade-37";
            var link = Btn(page.Header, "", () => OpenSeedBank(), "fr-page-link");
            link.name = "pouch-seed-bank";
            Text(link, "Seed Bank", "fr-page-link-label", "w6");
            // The seed bank link hides when the back button already leads there.
            page.Right = link; Show(link, !fromSeedBank);

            // A null slot falls back to the first pouch slot, or to null when the pouch is empty.
            PouchPageSlot = slotId ?? ViewModel().Pouch.FirstOrDefault()?.SlotId;
            var box = page.Column;
            var slots = Box(box, "fr-pouch-slots");
            slots.name = "pouch-slots";
            var bar = Box(box, "fr-pouch-bar");
            var total = Text(bar, "", "fr-pouch-total", "w6");
            var sort = Btn(bar, "", null, "fr-pouch-sort"); sort.name = "pouch-sort"; Text(sort, "Sort", "fr-pouch-sort-label", "w6");
            var sortValue = Text(sort, "", "fr-pouch-sort-value", "w6");
            var rows = Box(box, "fr-pouch-rows");
            // RenderPouch captures key, so the value it writes persists across refreshes. Sort
            // advances pouchSort, drops the key and refreshes the page.
            string key = null; sort.clicked += () => { pouchSort = (pouchSort + 1) % PouchSorts.Length; key = null; page.Refresh(); };
            page.Refresh = RenderPouch;
            OpenPage(page);

            // Rebuilds the page only when its key changes.
            void RenderPouch()
            {
                // Uses the cached view model when one is set and builds a fresh one otherwise.
                SiteViewModel m = current ?? ViewModel();
                bool bank = m.BankAvailable;

                // The key holds every input that changes what is drawn: carried entries are joined
                // with ';' and their fields with ':'. An identical string on the next call means
                // nothing visible would change.
                string next = $"{PouchPageSlot}|{m.PouchKey}|{pouchSort}|{bank}|" +
                    string.Join(";", m.Carried.Select(c => $"{c.Species}:{c.Name}:{c.Fresh}:{c.Dry}"));
                // Returning early here is the whole cache; everything below runs only after an
                // input changed.
                if (next == key) return;
                key = next;

                // pouchSort indexes PouchSorts directly, so it must stay within that array's
                // range.
                sortValue.text = PouchSorts[pouchSort];

                // Slot buttons are always rebuilt from scratch rather than updated in place.
                slots.Clear();
                foreach (var p in m.Pouch)
                {
                    // Copying the id into a loop-local gives each click handler its own slot
                    // rather than a shared loop variable.
                    string captured = p.SlotId;
                    var slot = Btn(slots, "", () =>
                    {
                        Feedback.Raise(Feedback.Kind.Selection);
                        PouchPageSlot = captured;
                        // Clearing the cached key makes the next Redraw rebuild regardless of what
                        // the new key would be.
                        key = null;
                        page.Refresh();
                    }, "fr-pouch-slot");
                    slot.name = $"pouch-slot-{p.Index}";
                    // Marks the current slot as selected and slots without a species as empty.
                    slot.EnableInClassList("fr-pouch-slot-selected", captured == PouchPageSlot);
                    slot.EnableInClassList("fr-pouch-slot-empty", p.Species == null);
                    MarkSeedOut(slot, p.Species, p.SlotSeeds);
                    // Only filled slots get a portrait, a name shrunk to fit and a compact seed
                    // count.
                    if (p.Species != null)
                    {
                        Box(slot, "fr-pouch-portrait").style.backgroundImage = PouchPicture(p.Species);
                        TextFit.Shrink(Text(slot, p.Name, "fr-pouch-slot-name", "w5"), FrameRadius);
                        Text(slot, SiteRules.CompactCount(p.SlotSeeds), "fr-pouch-slot-count", "w6", "tabular");
                    }
                    else
                    {
                        Text(slot, "Empty", "fr-pouch-slot-empty-label", "w6");
                    }
                }

                total.text = $"All seeds · {SiteRules.CompactCount(m.TotalCarried)}";

                rows.Clear();
                // The note appears when nothing is carried; the loop below then has no rows to
                // add.
                if (m.Carried.Count == 0) Text(rows, "No seeds.", "fr-pouch-note");
                // Null when no slot is selected or the selected slot is empty, so no row counts as
                // assigned.
                string slotSpecies = m.Pouch.FirstOrDefault(p => p.SlotId == PouchPageSlot)?.Species;
                // When one species sits in several slots, the first one in Pouch order supplies
                // the index.
                var slotOf = m.Pouch.Where(p => p.Species != null).GroupBy(p => p.Species)
                    .ToDictionary(g => g.Key, g => g.First().Index);
                // Sort 1 orders by name, sort 2 by total seeds descending then name. The default
                // puts the selected slot's species first, then species by slot index, then
                // unslotted ones, then name. Example: selected slot holds B, A is in slot 0, C in
                // slot 2, D in none: B, A, C, D.
                IEnumerable<CarriedView> ordered = pouchSort switch
                {
                    1 => m.Carried.OrderBy(c => c.Name, System.StringComparer.CurrentCulture),
                    2 => m.Carried.OrderByDescending(c => c.Fresh + c.Dry).ThenBy(c => c.Name, System.StringComparer.CurrentCulture),
                    _ => m.Carried.OrderBy(c => c.Species == slotSpecies ? 0 : 1)
                        .ThenBy(c => slotOf.TryGetValue(c.Species, out int s) ? s : int.MaxValue)
                        .ThenBy(c => c.Name, System.StringComparer.CurrentCulture),
                };
                foreach (var sp in ordered)
                {
                    // A row is assigned when its species is the one in the selected slot, which
                    // turns its button into Unassign.
                    bool assigned = slotSpecies == sp.Species;
                    var row = Box(rows, "fr-pouch-row");
                    row.name = $"pouch-row-{sp.Species}";
                    row.EnableInClassList("fr-pouch-row-selected", assigned);

                    // Portrait leads its species' row.
                    Box(row, "fr-pouch-row-portrait").style.backgroundImage = PouchPicture(sp.Species);

                    var words = Box(row, "fr-pouch-row-words");
                    var nameLine = Box(words, "fr-pouch-row-name-line");
                    Text(nameLine, sp.Name, "fr-pouch-row-name", "w5");
                    if (controller.Catalog?.Get(sp.Species)?.isInvasive == true) Text(nameLine, "Invasive", "fr-pouch-invasive", "w6");
                    int carried = sp.Fresh + sp.Dry;
                    // Slot indices are shown one-based, so Index 0 reads "Slot 1".
                    string sortSuffix = slotOf.TryGetValue(sp.Species, out int inSlot) ? $"Slot {inSlot + 1}" : "Not in the pouch";
                    // The count is formatted with the invariant culture, and exactly 1 reads
                    // "seed".
                    Text(words, $"{carried.ToString(CultureInfo.InvariantCulture)} {(carried == 1 ? "seed" : "seeds")} · {sortSuffix}", "fr-pouch-row-detail", "w5");
                    if (sp.Unnamed) Text(words, GameText.TutorialNameHint, "fr-pouch-row-detail", "w5");

                    // Species and slot are captured at build time, so a click acts on them even if
                    // the selection changes before it lands.
                    string chosen = sp.Species, pouchSlot = PouchPageSlot;
                    var assign = Btn(row, assigned ? "Unassign" : "Assign", () =>
                    {
                        Feedback.Raise(Feedback.Kind.ActionSent);
                        // Assigned rows clear the slot; the others put this species into it.
                        if (assigned) controller.ClearPouch(pouchSlot);
                        else controller.AssignPouch(pouchSlot, chosen);
                    }, "fr-pouch-assign", "w6");
                    assign.name = $"pouch-assign-{sp.Species}";
                    assign.EnableInClassList("fr-pouch-unassign", assigned);
                    // Needs both an available bank and a selected slot; bank is part of the key,
                    // so a change in it rebuilds and re-evaluates this.
                    assign.SetEnabled(bank && pouchSlot != null);
                    PlantInfoButton(row, chosen, sp.Name, "fr-plant-info");
                }

                // Runs after all rows and slots exist so that picking and fonts reach the newly
                // built elements in the column.
                SetPicking(page.Column);
                UiFonts.Apply(page.Column);
            }
        }

        // A stepper arm is a held control on each side of the count field.
        private void AddStepper(SbQuantity quantity)
        {
            var field = quantity.Field; var wrap = field.parent;
            var minus = Btn(null, "−", null, "sb-step", "sb-touch-only", "w6");
            var plus = Btn(null, "+", null, "sb-step", "sb-touch-only", "w6");
            // The minus arm goes before the field. The plus index is computed after that insert,
            // so plus lands right after the field.
            wrap.Insert(wrap.IndexOf(field), minus);
            wrap.Insert(wrap.IndexOf(field) + 1, plus);
            foreach (var (arm, sign) in new[] { (minus, -1), (plus, 1) })
            {
                // Each arm steps by its sign, -1 or +1, and passes on HoldSteps' first-step flag.
                HoldSteps(arm, 1.4f, first => StepQuantity(quantity, field, sign, first));
            }
        }

        private void FitSeedBankLayout()
        {
            if (sbBox == null) return;
            string shown = touchActive ? "touch" : "desktop";
            // The station row moves only when the touch or desktop state changes, not on every
            // call.
            if (shown == sbLayoutShown) return;
            sbLayoutShown = shown;
            // Touch places the station row above the scroll view; desktop places it inside the
            // scroll view, right after the hero.
            if (touchActive) sbBox.Insert(sbBox.IndexOf(sbScroll), sbStationRow);
            else sbScroll.Insert(sbScroll.IndexOf(sbHero) + 1, sbStationRow);
            ShowSeedBankTitle();
        }

        // Write on change only.
        private static void SbSet(Label label, string text)
        { if (label.text != text) label.text = text; }

        /// <summary>
        /// Groups with the invariant culture whatever the device locale: 12345 gives "12,345".
        /// </summary>
        private static string SbCount(int count) => count.ToString("#,##0", CultureInfo.InvariantCulture);

        // The wastebasket: lid, handle, bin and two slats.
        private static VectorIcon Trash(float size) => new(size,
            (p, s) =>
            {
                p.lineWidth = 2f * s;
                void S(params float[] pts) => VectorIcon.StrokeLine(p, s, pts);
                S(4f, 7f, 20f, 7f);
                S(9f, 7f, 9f, 4f, 15f, 4f, 15f, 7f);
                S(6f, 7f, 7f, 20f, 17f, 20f, SolderaApproachMeters, 7f);
                S(10f, 11f, 10f, 17f);
                S(14f, 11f, 14f, 17f);
            })
        { Stroke = new Color32(154, 42, 34, 255) };

        // ──────────────────────────── the touch stick ────────────────────────────

        public VisualElement StickView => stickView;

        // The stick's drawn ring centre in screen pixels; null while nothing is shown or it's hidden.
        public Vector2? StickDrawnRing()
        {
            // Null while the ring isn't built or the root is off any panel.
            if (stickRing == null || root?.panel == null) return null;
            // Walks up through every ancestor; any one hidden, not displayed or fully transparent
            // hides the ring.
            for (VisualElement e = stickRing; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden || e.resolvedStyle.opacity <= 0f)
                    return null;
            }
            var ring = stickRing.worldBound;
            // Rejects a ring that is tiny, unresolved (NaN) or wholly outside the root.
            if (!(ring.width > 1f) || !root.worldBound.Overlaps(ring)) return null;

            var panel = root.panel;
            var origin = RuntimePanelUtils.ScreenToPanel(panel, Vector2.zero);
            // Mapping two screen points 100 px apart gives the panel scale: if (100,100) maps to
            // (50,50) from origin (0,0), a panel x of 25 is screen x 50.
            var scale = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(100f, 100f)) - origin;
            if (Mathf.Abs(scale.x) < 0.001f || Mathf.Abs(scale.y) < 0.001f) return null;
            // Dividing by CaptureScale undoes the multiply that UpdateTouchStick's Local applies.
            var screen = new Vector2((ring.center.x - origin.x) * 100f / scale.x, (ring.center.y - origin.y) * 100f / scale.y) / ActionToast.CaptureScale;
            // Flips y so the result counts from the screen's bottom, as Screen.height does.
            return new Vector2(screen.x, Screen.height - screen.y);
        }

        private void UpdateTouchStick()
        {
            var stick = controller?.Stick;
            var panel = root?.panel;
            // Local flips the y from the screen's bottom, scales by CaptureScale and maps into
            // jobBarLayer's local space.
            Vector2 Local(Vector2 window) =>
                jobBarLayer.WorldToLocal(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, Screen.height - window.y) * ActionToast.CaptureScale));

            Vector2? ring = null;
            var knob = Vector2.zero;
            bool live = false;
            // A held stick wins, then a pending touch, then the rest spot; only the rest spot is
            // drawn as not live.
            if (stick != null && stick.Shown && panel != null)
            {
                if (stick.Held)
                {
                    ring = stick.Ring;
                    knob = stick.Knob;
                    live = true;
                }
                else if (stick.Pending is Vector2 pending)
                {
                    ring = pending;
                    knob = pending;
                    live = true;
                }
                else if (stick.Rest is Vector2 rest)
                {
                    ring = rest;
                    knob = rest;
                }
            }

            // With nothing to show, the view is hidden but kept, so it is built only once.
            if (ring is not Vector2 centre)
            {
                if (stickView != null) stickView.style.display = DisplayStyle.None;
                return;
            }
            if (stickView == null)
            {
                // The view is built lazily and only once jobBarLayer exists; without it nothing is
                // drawn.
                if (jobBarLayer == null) return;
                BuildStickView();
            }

            var at = Local(centre);
            // The radius comes from mapping a point RingPixels to the right, so it follows the
            // panel scale.
            float radius = Mathf.Abs(Local(centre + new Vector2(stick.RingPixels, 0f)).x - at.x);
            float knobRadius = radius * 0.42f;
            var knobAt = Local(knob);
            stickView.style.display = DisplayStyle.Flex;
            Place(stickRing, at, radius);
            // The outline sits 2 units out from the ring's edge.
            Place(stickRingOutline, at, radius + 2f);
            Place(stickKnob, knobAt, knobRadius);
            stickRing.style.opacity = stickRingOutline.style.opacity = live ? 0.9f : 0.55f;
            stickKnob.style.opacity = live ? 0.95f : 0.6f;
        }

        private void BuildStickView()
        {
            stickView = new VisualElement { name = "touch-stick", pickingMode = PickingMode.Ignore };
            stickView.style.position = Position.Absolute;
            stickView.style.left = stickView.style.top = stickView.style.right = stickView.style.bottom = 0f;
            stickRing = Circle("touch-stick-ring", new Color(0.05f, 0.08f, 0.06f, 0.28f), new Color(1f, 1f, 1f, 0.75f), 3f);
            stickRingOutline = Circle("touch-stick-ring-outline", Color.clear, new Color(0.05f, 0.08f, 0.06f, 0.5f), 1.5f);
            stickKnob = Circle("touch-stick-knob", new Color(1f, 1f, 1f, 0.7f), new Color(0.05f, 0.08f, 0.06f, 0.55f), 2f);
            // Later children draw on top, so the knob covers the ring and the ring covers the
            // outline.
            stickView.Add(stickRingOutline);
            stickView.Add(stickRing);
            stickView.Add(stickKnob);
            // Inserting at index 0 puts the stick behind jobBarLayer's other children.
            jobBarLayer.Insert(0, stickView);
        }

        private static VisualElement Circle(string name, Color fill, Color edge, float edgeWidth)
        {
            var circle = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            circle.style.position = Position.Absolute;
            circle.style.backgroundColor = fill;
            circle.style.borderTopColor = circle.style.borderBottomColor = circle.style.borderLeftColor = circle.style.borderRightColor = edge;
            circle.style.borderTopWidth = circle.style.borderBottomWidth = circle.style.borderLeftWidth = circle.style.borderRightWidth = edgeWidth;
            return circle;
        }

        private static void Place(VisualElement circle, Vector2 centre, float radius)
        {
            circle.style.left = centre.x - radius;
            circle.style.top = centre.y - radius;
            circle.style.width = circle.style.height = 2f * radius;
            // Corner radii of half the side turn the square box into a circle.
            circle.style.borderTopLeftRadius = circle.style.borderTopRightRadius =
                circle.style.borderBottomLeftRadius = circle.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// Null except on touch, where it gives the tool line's text, or null if the tool line is
        /// missing.
        /// </summary>
        public string ToolLineShown => touchActive ? frToolLine?.Text : null;
    }
}
