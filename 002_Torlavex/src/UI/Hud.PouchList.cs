/*
 * The touch layout's floating seed pouch list (frame 5): built once beside the pouch strip, opened
 * for one pouch slot (the target) and closed with a short slide, placed from the strip's resting
 * rects, and narrowed to the widest species name. RefreshPouchList (Hud.PouchListRows) fills it; the slide
 * frames are AdvanceListSlide and AdvancePouchList (Hud.SmallControls).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Presentation;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>The list's sorts, by fr5ListSortIndex: pouch slots first, then name, seeds or kind.</summary>
        static readonly string[] PouchListSorts = { "Slots first", "Name", "Seeds", "Kind" };

        /// <summary>How many sorts the list's Sort steps through.</summary>
        public int PouchListSortOrders => PouchListSorts.Length;

        /// <summary>The width the list's widest name needs, as last measured (NaN before).</summary>
        public float PouchListNamesWidthForTest => fr5ListNamesWidth;

        /// <summary>True while the list is open for a slot (also while it is rising).</summary>
        public bool PouchListShown => fr5ListOpen;

        /// <summary>True while any of the list shows: open, or sliding closed.</summary>
        public bool PouchListOnScreen => fr5ListOpen || fr5ListSliding;

        /// <summary>True once the list's last slide has ended.</summary>
        public bool PouchListSettled => !fr5ListSliding;

        /// <summary>The pouch slot the list assigns to, or null while closed.</summary>
        public string PouchListTarget { get; private set; }

        /// <summary>How long the last slide took, measured on its final frame.</summary>
        public float PouchListSlideSeconds { get; private set; }

        /// <summary>Frame 5 with six to ten slots keeps its pouch in two rows, the back one raised.</summary>
        bool PouchStacked => Frame5 && (current ?? ViewModel()).Pouch.Count is > 5 and <= 10;

        /// <summary>The disc that brings the back pouch row forward: at its place with ten slots,
        /// hidden otherwise.</summary>
        void PlaceFrame5PouchSwap(bool ten)
        {
            if (phoneRoot == null) return;
            if (!ten || fr5Places == null || !fr5Places.TryGetValue("Swap", out var place))
            {
                if (frPouchSwap != null) Show(frPouchSwap, false);
                return;
            }
            if (frPouchSwap == null)
            {
                frPouchSwap = new RoundButton("frame-pouch-swap", place.width, SwapPouchRows, 44f);
                frPouchSwap.AddToClassList("fr5-pouch-swap");
                var glyph = VectorIcon.Turn(place.width * 0.6f, true);
                glyph.StrokeToken = "disc-ink";
                frPouchSwap.SetIcon(glyph, place.width * 0.6f);
                frPouchSwap.style.position = Position.Absolute;
                phoneRoot.Add(frPouchSwap);
            }
            frPouchSwap.Resize(place.width);
            Place(frPouchSwap, place);
            Show(frPouchSwap, true);
        }

        /// <summary>The list as placed (narrowed to its names).</summary>
        Rect Frame5ListShownBox => fr5ListPlaced;

        /// <summary>The whole room the list may take beside the strip.</summary>
        Rect Frame5ListBox => fr5RestPlaces == null ? fr5ListPlaced
            : Frame5Layout.PouchListBox(fr5RestPlaces, tabletActive, PouchStacked);

        /// <summary>The placed list together with its close tab.</summary>
        Rect Frame5ListFullBox
        {
            get
            {
                var box = fr5ListPlaced;
                if (fr5ListClose == null || !InterfaceOverflow.IsVisible(fr5ListClose)) return box;
                var tab = fr5ListClose.layout;
                if (float.IsNaN(tab.width) || tab.width <= 0f) return box;
                return Rect.MinMaxRect(Mathf.Min(box.xMin, tab.xMin), Mathf.Min(box.yMin, tab.yMin),
                    Mathf.Max(box.xMax, tab.xMax), Mathf.Max(box.yMax, tab.yMax));
            }
        }

        // Built once, hidden: header (sort, clear, space), rows, scroll bar, and the notch and
        // close tab that hang off it.
        void BuildFrame5PouchList()
        {
            fr5List = new VisualElement { name = "frame-pouch-list" };
            fr5List.AddToClassList("fr5-list");
            fr5List.style.position = Position.Absolute;
            fr5ListHeader = Box(fr5List, "fr5-list-header");
            fr5ListSort = Btn(fr5ListHeader, "", CyclePouchListSort, "fr5-list-button");
            fr5ListSort.name = "pouch-list-sort";
            var sortChip = Box(fr5ListSort, "fr5-list-chip");
            fr5ListSortValue = Text(sortChip, "", "fr5-list-button-word", "w6");
            var sortIcon = VectorIcon.Chevron(12f, false);
            sortIcon.StrokeToken = "text";
            sortIcon.AddToClassList("fr5-list-sort-mark");
            sortChip.Add(sortIcon);
            // Clear empties the target packet.
            fr5ListEmpty = Btn(fr5ListHeader, "", ClearPouchListTarget, "fr5-list-button");
            fr5ListEmpty.name = "pouch-list-clear";
            Text(Box(fr5ListEmpty, "fr5-list-chip"), "Clear", "fr5-list-button-word", "w6");
            fr5ListHeaderSpace = Box(fr5ListHeader, "fr5-list-header-space");
            fr5ListRows = Scroll(fr5List, "fr5-list-rows");
            fr5ListRows.RegisterCallback<GeometryChangedEvent>(OnPouchListGeometryChanged);
            fr5ListBar = Box(fr5List, "fr5-list-bar");
            // Measures species names off screen, for the list's width.
            fr5ListNameProbe = Text(fr5List, "", "fr5-row-name", "w7");
            fr5ListNameProbe.style.position = Position.Absolute;
            fr5ListNameProbe.style.opacity = 0f;
            fr5ListNameProbe.pickingMode = PickingMode.Ignore;

            fr5ListNotch = Frame5Shape.HangingTab();
            fr5ListNotch.name = "frame-pouch-list-notch";
            fr5ListNotch.AddToClassList("fr5-list-notch");
            fr5ListNotch.style.position = Position.Absolute;
            fr5ListNotch.pickingMode = PickingMode.Ignore;
            fr5ListClose = Btn(null, "", () => { Feedback.Raise(Feedback.Kind.Selection); ClosePouchList(false); }, "fr5-list-close");
            fr5ListClose.name = "frame-pouch-list-close";
            fr5ListClose.style.position = Position.Absolute;
            fr5ListCloseShape = Frame5Shape.CloseTab();
            fr5ListClose.Add(fr5ListCloseShape);

            fr5ListSortIndex = 0;
            fr5ListSortLong = "Sort: " + PouchListSorts[fr5ListSortIndex];
            fr5ListSortValue.text = fr5ListSortLong;
            UiFonts.Apply(fr5List);
            phoneRoot.Add(fr5List);
            phoneRoot.Add(fr5ListNotch);
            phoneRoot.Add(fr5ListClose);
            Show(fr5List, false);
            Show(fr5ListNotch, false);
            Show(fr5ListClose, false);
            PassPouchListTaps(false);
            AdvancePouchList(0f);
        }

        void CyclePouchListSort()
        {
            Feedback.Raise(Feedback.Kind.Selection);
            fr5ListSortIndex = (fr5ListSortIndex + 1) % PouchListSorts.Length;
            fr5ListSortLong = "Sort: " + PouchListSorts[fr5ListSortIndex];
            fr5ListKey = null;
            dirty = true;
        }

        void ClearPouchListTarget()
        {
            if (PouchListTarget == null) return;
            Feedback.Raise(Feedback.Kind.ActionSent);
            controller.ClearPouch(PouchListTarget);
        }

        /// <summary>
        /// Opens the list for a slot (the first empty one, else the first, when none is given);
        /// back runs when the list is closed by its own X or toggle.
        /// </summary>
        void OpenPouchList(string slotId, Action back, bool scrollToTarget)
        {
            if (fr5List == null) return;
            var pouch = (current ?? ViewModel()).Pouch;
            PouchListTarget = slotId ?? pouch.FirstOrDefault(p => p.Species == null)?.SlotId ?? pouch.FirstOrDefault()?.SlotId;
            fr5ListReturn = back;
            fr5ListScrollToTarget = scrollToTarget;
            fr5ListKey = null;
            if (fr5ListOpen) { dirty = true; return; }
            fr5ListOpen = true;
            fr5ListOpens++;
            PlaceFrame5List();
            Show(fr5List, true);
            Show(fr5ListNotch, true);
            Show(fr5ListClose, true);
            PassPouchListTaps(true);
            StartListSlide(true);
            dirty = true;
        }

        /// <summary>
        /// Closes the list; retainClose closes it at once, without the slide, and drops its way
        /// back, as a reset or a panel taking its place wants; otherwise it slides away.
        /// </summary>
        void ClosePouchList(bool retainClose)
        {
            fr5ListReturn = null;
            if (!fr5ListOpen && !fr5ListSliding) { PouchListTarget = null; return; }
            var wasOpen = fr5ListOpen;
            fr5ListOpen = false;
            PouchListTarget = null;
            fr5ListKey = null;
            if (retainClose || !wasOpen)
            {
                fr5ListSliding = false;
                AdvancePouchList(0f);
                Show(fr5List, false);
                Show(fr5ListNotch, false);
                Show(fr5ListClose, false);
                PassPouchListTaps(false);
            }
            else StartListSlide(false);
            dirty = true;
        }

        /// <summary>Assign's tap: opens the list for the selected slot, or closes it and goes back.</summary>
        void TogglePouchList()
        {
            if (PouchListShown)
            {
                var back = fr5ListReturn;
                Feedback.Raise(Feedback.Kind.Selection);
                ClosePouchList(false);
                back?.Invoke();
                return;
            }
            Feedback.Raise(Feedback.Kind.ToolChanged);
            var pouch = (current ?? ViewModel()).Pouch;
            OpenPouchList(pouch.FirstOrDefault(p => p.Active)?.SlotId, null, true);
        }

        /// <summary>A pouch card tapped while the list is open retargets the list.</summary>
        void SetPouchListTarget(int index)
        {
            var pouch = (current ?? ViewModel()).Pouch;
            if (index < 0 || index >= pouch.Count) return;
            Feedback.Raise(Feedback.Kind.Selection);
            PouchListTarget = pouch[index].SlotId;
            fr5ListScrollToTarget = true;
            dirty = true;
        }

        void StartListSlide(bool open)
        {
            fr5ListSliding = true;
            StartCoroutine(ListSlide(open, Time.unscaledTime, fr5ListShownPart, open ? 1f : 0f));
        }

        IEnumerator ListSlide(bool open, float start, float from, float to)
        {
            while (!ListSlideOver(open))
            {
                AdvanceListSlide(open, start, from, to);
                yield return null;
            }
        }

        /// <summary>
        /// take false lets taps through the list's parts (their picking is kept in fr5ListPicks);
        /// take true gives each part back the picking it had.
        /// </summary>
        void PassPouchListTaps(bool take)
        {
            var parts = new VisualElement[] { fr5List, fr5ListNotch, fr5ListClose };
            if (!take)
            {
                foreach (var part in parts)
                    if (part != null)
                        foreach (var element in part.Query<VisualElement>().ToList())
                        {
                            if (!fr5ListPicks.ContainsKey(element)) fr5ListPicks[element] = element.pickingMode;
                            element.pickingMode = PickingMode.Ignore;
                        }
                return;
            }
            foreach (var (element, mode) in fr5ListPicks) element.pickingMode = mode;
            fr5ListPicks.Clear();
        }

        /// <summary>Places the list, its notch and its close tab in the room beside the strip.</summary>
        void PlaceFrame5List()
        {
            if (fr5List == null || fr5RestPlaces == null) return;
            fr5ListPlaced = Frame5Layout.FitPouchList(Frame5ListBox, Frame5Layout.ListPanelWidth(
                float.IsNaN(fr5ListNamesWidth) ? 155.16667f : fr5ListNamesWidth, tabletActive));
            Place(fr5List, fr5ListPlaced);
            var header = Frame5Layout.ListHeader(tabletActive);
            var tab = Frame5Layout.TabLine(tabletActive);
            Place(fr5ListClose, new Rect(fr5ListPlaced.x - tab, fr5ListPlaced.y, tab, header));
            if (fr5RestPlaces.TryGetValue("pouch strip", out var strip))
                Place(fr5ListNotch, new Rect(fr5ListPlaced.x, fr5ListPlaced.yMax, Mathf.Min(fr5ListPlaced.width, strip.width), Frame5Layout.StripPad));
            FitFrame5List();
        }

        /// <summary>Cuts the rows' window to whole rows, so no row shows in part.</summary>
        void FitFrame5List()
        {
            if (fr5List == null || fr5ListPlaced.height <= 0f) return;
            var header = Frame5Layout.ListHeader(tabletActive);
            var row = Frame5Layout.ListRow(tabletActive);
            var window = Frame5Layout.ListWindow(fr5ListPlaced.height, header, row);
            if (Mathf.Abs(window - fr5ListRowFit) < 0.01f) return;
            fr5ListRowFit = window;
            fr5ListHeader.style.height = header;
            fr5ListRows.style.height = window - header;
        }

        /// <summary>Measures the widest listed name and narrows the list to it.</summary>
        void FitPouchListWidth()
        {
            if (fr5ListNameProbe == null) return;
            var view = current ?? ViewModel();
            var namesKey = string.Join(";", view.Carried.Select(c => c.Name));
            if (namesKey == fr5ListNamesKey && !float.IsNaN(fr5ListNamesWidth)) return;
            var widest = float.NaN;
            foreach (var species in view.Carried)
            {
                var width = MeasureWords(fr5ListNameProbe, species.Name ?? "");
                if (!float.IsNaN(width) && !(width <= widest)) widest = width;
            }
            fr5ListNamesKey = namesKey;
            if (float.IsNaN(widest) && !float.IsNaN(fr5ListNamesWidth)) return;
            fr5ListNamesWidth = widest;
            PlaceFrame5List();
        }

        /// <summary>The width a label needs for words on one line, NaN before it has a panel.</summary>
        static float MeasureWords(Label label, string words)
            => label.panel == null ? float.NaN
                : label.MeasureTextSize(words, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;

        /// <summary>Rebuilds the rows in the chosen sort, with section titles when sorted by kind.</summary>
        void RebuildPouchListRows(List<CarriedView> listed, Dictionary<string, int> slotOf, string targetSpecies, bool available)
        {
            fr5ListTiles.Clear();
            fr5ListCounts.Clear();
            fr5ListRows.Clear();
            var bySpecies = listed.GroupBy(c => c.Species).ToDictionary(g => g.Key, g => g.First());
            IEnumerable<CarriedView> ordered = fr5ListSortIndex switch
            {
                ListSortByName => listed.OrderBy(c => c.Name, StringComparer.CurrentCulture),
                ListSortBySeeds => listed.OrderByDescending(c => c.Fresh + c.Dry).ThenBy(c => c.Name, StringComparer.CurrentCulture),
                ListSortByKind => listed.OrderBy(PouchListSection, StringComparer.Ordinal).ThenBy(c => c.Name, StringComparer.CurrentCulture),
                _ => listed.OrderBy(c => PouchSlot(slotOf, c)).ThenBy(c => c.Name, StringComparer.CurrentCulture),
            };
            fr5ListOrder = ordered.Select(c => c.Species).ToList();
            fr5ListOrderKey = string.Join(",", fr5ListOrder);
            var width = Frame5Layout.ListRowWidth(fr5ListPlaced.width);
            string section = null;
            if (listed.Count == 0) Text(fr5ListRows, "No seeds.", "fr5-list-none", "w6");
            foreach (var id in fr5ListOrder)
            {
                var species = CarriedOf(bySpecies, id);
                if (fr5ListSortIndex == ListSortByKind && PouchListSection(species) != section)
                {
                    section = PouchListSection(species);
                    Text(fr5ListRows, section, "fr5-list-section", "w6");
                }
                AddPouchListRow(fr5ListRows, species, slotOf, targetSpecies, available, width);
            }
            FinishPouchListRows();
            if (!fr5ListScrollToTarget || targetSpecies == null) return;
            fr5ListScrollToTarget = false;
            var target = fr5ListTiles.FirstOrDefault(t => IsPouchTile(t, targetSpecies));
            if (target != null) fr5ListRows.schedule.Execute(() => ScrollPouchListTo(target));
        }
    }
}
