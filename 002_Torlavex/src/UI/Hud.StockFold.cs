/*
 * Lays out the frame pill (menu, person ring, portrait and words) and the left-edge stock strip
 * from a dictionary of measured boxes, then keeps both in step with game state. PlaceFrame5Pill
 * converts absolute boxes into parent-relative ones with Local and computes, once per arrangement,
 * the strip's open and folded widths and the slide distance of every part. ApplyStockFold reads
 * only those stored numbers to move, fade and clip the parts, and SettleStockFold finishes what
 * must wait until a fold is over. The fold flag is read lazily from DevicePrefs, cached in
 * fr5StockFolded and written back by SetStockFolded. The refresh methods write amounts, switch
 * marks and the ring level, and repaint the handle's arrow only when the running state changes.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.UI.TechTree;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The frame pill, the left-edge stock strip and the handle that folds it.
    /// </summary>
    public sealed partial class Hud
    {
        // Places the pill, the person ring and the stock strip in the boxes the
        // arrangement measured.
        private void PlaceFrame5Pill(Dictionary<string, Rect> places)
        {
            // Without the pill element or a "pill" box nothing is placed. Later lookups use the
            // indexer, so a missing "Menu", "Person" or "Person ring" box throws
            // KeyNotFoundException.
            if (fr5Pill == null || !places.TryGetValue("pill", out var pill)) return;
            Place(fr5Pill, pill);
            // Half the height rounds each end into a semicircle; a 44-pixel pill gets a radius of
            // 22.
            var edge = pill.height / 2f;
            fr5PillEdge.style.borderTopLeftRadius =
                fr5PillEdge.style.borderTopRightRadius =
                    fr5PillEdge.style.borderBottomRightRadius =
                        fr5PillEdge.style.borderBottomLeftRadius = edge;
            // The felt backing reaches past the pill and scales its slices
            // with the pill's height.
            var felt = fr5Pill.Q("frame-pill-felt");
            if (felt != null)
            {
                // The rise grows with the pill: a 44-pixel pill gets a rise of about 5 on every
                // side, so the felt spans about 54 pixels and its slice scale is 54 / 162.
                var rise = pill.height * 0.113636374f;
                felt.style.left = felt.style.top = -rise;
                felt.style.right = felt.style.bottom = -rise;
                // Auto size lets the four negative offsets alone decide the felt's box.
                felt.style.height = felt.style.width = StyleKeyword.Auto;
                felt.style.unitySliceScale =
                    (pill.height + 2f * rise) / 162f;
            }
            // The menu and person boxes are measured on the screen, and Local makes them relative
            // to the pill they sit in.
            Place(frMenu, Local(places["Menu"], pill));
            Place(frSkills, Local(places["Person"], pill));
            var pillDivider = frSkills.Q("frame-pill-divider");
            if (pillDivider != null)
            {
                pillDivider.style.top = pillDivider.style.bottom =
                    pill.height * 12f / 132f;
            }
            // The pill's ends are rounded by half its height.
            frMenu.style.borderTopLeftRadius = frMenu.style.borderBottomLeftRadius = edge;
            frSkills.style.borderTopRightRadius = frSkills.style.borderBottomRightRadius = edge;
            Place(frMenu.Q("frame-menu-icon"), Local(places["Menu icon"], places["Menu"]));
            var ring = places["Person ring"];
            // Width and height both take the ring box's width, so the ring is always square.
            fr5PersonRing.style.width = fr5PersonRing.style.height = ring.width;
            Place(fr5PersonRing, Local(ring, places["Person"]));
            var portrait = fr5PersonRing.Q("player-portrait");
            if (portrait != null)
            {
                // The inset keeps the portrait inside the ring. A 58-pixel ring gives an inset of
                // 8, a 42-pixel portrait and a radius of 21, which makes a circle.
                var inset = ring.width * 8f / 58f;
                portrait.style.top = portrait.style.left = inset;
                portrait.style.width = portrait.style.height = ring.width - 2f * inset;
                portrait.style.borderTopLeftRadius = portrait.style.borderTopRightRadius =
                    portrait.style.borderBottomLeftRadius = portrait.style.borderBottomRightRadius =
                        (ring.width - 2f * inset) / 2f;
            }
            Place(fr5PersonWords, Local(places["Person words"], places["Person"]));
            // Without a "stock" box the strip is left unplaced, its widths keep their old values
            // and no fold is applied.
            if (!places.TryGetValue("stock", out var card)) return;
            Place(fr5Stock, card);
            var iconPixels = Frame5Layout.StockIcon(InterfaceLayout.Tablet);
            // fr5StockItems and Frame5Layout.StockKinds are walked by the same index, so
            // StockKinds needs at least as many entries, each with a "stock <kind>" box.
            for (var k = 0; k < fr5StockItems.Count; k++)
            {
                var (row, number) = fr5StockItems[k];
                Place(row, Local(places["stock " + Frame5Layout.StockKinds[k]], card));
                var coin = row.Q("frame-stock-" + Frame5Layout.StockKinds[k] + "-icon");
                if (coin != null) coin.style.width = coin.style.height = iconPixels;
                // The amount label is one pixel shorter than the layout's amount height.
                number.style.height = Frame5Layout.StockAmount(InterfaceLayout.Tablet) - 1f;
            }
            // The extras and their divider are optional. Each shows only when the layout measured
            // a box for it.
            bool hasDogs = places.TryGetValue("stock dogs", out var dogsBox);
            bool hasMap = places.TryGetValue("stock map", out var mapBox);
            bool hasDivider = places.TryGetValue("stock divider", out var extraDivider);
            Show(fr5ExtrasDivider, hasDivider);
            Show(fr5Dogs, hasDogs);
            Show(fr5Map, hasMap);
            if (hasDivider) Place(fr5ExtrasDivider, Local(extraDivider, card));
            if (hasDogs)
            {
                // The touch box is the larger hit area that is placed in the card. The visible
                // item is placed relative to that touch box.
                var touch = places["stock dogs touch"];
                Place(fr5Dogs, Local(touch, card));
                Place(fr5DogsItem, Local(dogsBox, touch));
                var coin = fr5DogsItem.Q("frame-stock-dogs-icon");
                if (coin != null) coin.style.width = coin.style.height = iconPixels;
                fr5DogsCount.style.height = Frame5Layout.StockAmount(InterfaceLayout.Tablet) - 1f;
            }
            if (hasMap)
            {
                var touch = places["stock map touch"];
                Place(fr5Map, Local(touch, card));
                Place(fr5MapItem, Local(mapBox, touch));
                var coin = fr5MapItem.Q("frame-stock-map-icon");
                if (coin != null) coin.style.width = coin.style.height = iconPixels;
                var word = fr5MapItem.Q<Label>("frame-stock-map-word");
                if (word != null) word.style.height = Frame5Layout.StockAmount(InterfaceLayout.Tablet) - 1f;
            }
            // Shares places and card with the enclosing method. Each switch needs both a "<name>
            // touch" box and a "<name>" box.
            void Switch(Button touch, VisualElement pill, string name)
            {
                var touched = places[name + " touch"];
                Place(touch, Local(touched, card));
                // The switch pill's ends are rounded by half its height.
                var glassPill = places[name];
                Place(pill, Local(glassPill, touched));
                pill.style.borderTopLeftRadius = pill.style.borderBottomLeftRadius =
                    pill.style.borderTopRightRadius = pill.style.borderBottomRightRadius =
                        glassPill.height / 2f;
                // The felt reaches past the switch pill like the frame pill's.
                var felt = pill.Q("frame-switch-felt");
                if (felt != null)
                {
                    var rise = glassPill.height * 0.113636374f;
                    felt.style.left = felt.style.top = -rise;
                    felt.style.right = felt.style.bottom = -rise;
                    felt.style.unitySliceScale =
                        (glassPill.height + 2f * rise) / 162f;
                }
                // The glyph is centred in the switch pill.
                var glyph = pill.Q("frame-switch-glyph");
                if (glyph != null)
                {
                    // The glyph is a square whose side is a fraction of the pill's height. A pill
                    // of width W and height H places it at ((W − side) / 2, (H − side) / 2).
                    var side = glassPill.height * TeachPaperFade;
                    glyph.style.width = glyph.style.height = side;
                    glyph.style.left = (glassPill.width - side) / 2f;
                    glyph.style.top = (glassPill.height - side) / 2f;
                }
            }
            Switch(fr5WoodSwitch, fr5WoodPill, "wood switch");
            Switch(fr5CompostSwitch, fr5CompostPill, "compost switch");
            var handle = places["stock handle"];
            var handleTouch = places["stock handle touch"];
            Place(fr5StockHandle, handleTouch);
            Place(fr5StockHandleTab, Local(handle, handleTouch));
            // The tab's right corners round to 45% of its shorter side; a 20×60 tab gets a radius
            // of 9.
            var tab = Mathf.Min(handle.width, handle.height) * 0.45f;
            fr5StockHandleTab.style.borderTopRightRadius = fr5StockHandleTab.style.borderBottomRightRadius =
                tab;
            // The handle's mark is centred on the tab.
            var mark = Frame5Layout.StockHandleMark(InterfaceLayout.Tablet);
            // A 20×60 tab with a 12-pixel mark puts the mark at (4, 24).
            Place(fr5StockHandleTab.Q("frame-stock-handle-mark"),
                new Rect( (handle.width - mark) / 2f, (handle.height - mark) / 2f,
                    mark, mark));
            // Frame5Layout.StockFolded returns the boxes the strip's parts take when folded, keyed
            // like places.
            var folded = Frame5Layout.StockFolded(places);
            // A folded strip keeps the extras' width while any is placed, else
            // it ends with the pill.
            var right = hasDogs || hasMap ? folded["stock"].xMax : pill.xMax;
            fr5StockOpenWidth = card.width;
            // For a card at x 0, 300 wide, with pill.xMax 220 and no extras: the folded width is
            // 220 and fr5StockSlide is −80, so items shift 80 pixels left.
            fr5StockFoldedWidth = right - card.x;
            // The slides are computed once here against the folded places.
            fr5StockSlide = right - card.xMax;
            // An extra without a box gets a slide of zero, so it never moves.
            fr5DogsSlide = hasDogs ? folded["stock dogs touch"].x - places["stock dogs touch"].x : 0f;
            fr5MapSlide = hasMap ? folded["stock map touch"].x - places["stock map touch"].x : 0f;
            fr5HandleSlide = folded["stock handle touch"].x - handleTouch.x;
            // The tab sits inside the handle, which already moves by fr5HandleSlide. Only the
            // change in the tab's offset within the touch box is added here.
            fr5HandleTabSlide = folded["stock handle"].x -
                folded["stock handle touch"].x - (handle.x - handleTouch.x);
            // A fresh arrangement jumps to the current fold without animating.
            ApplyStockFold(false);
        }

        /// <summary>
        /// Shows or hides the dogs extra and re-arranges the frame.
        /// </summary>
        private void ApplyFrame5Dogs(bool shown)
        {
            // The flag is stored before the early return so a later arrangement still honours it.
            fr5DogsShown = shown;
            if (fr5Places == null || fr5RestPlaces == null || fr5Dogs == null) return;
            // Re-arranging refreshes places, which feeds AddFrame5Extras and then PlaceFrame5Pill.
            ArrangeFrame5(fr5Safe);
        }

        private void ApplyFrame5Map(bool shown)
        {
            fr5MapShown = shown;
            if (fr5Places == null || fr5RestPlaces == null || fr5Map == null) return;
            ArrangeFrame5(fr5Safe);
        }

        private void AddFrame5Extras(Dictionary<string, Rect> places)
        {
            // Adds the extras' boxes to places, measured against fr5RestPlaces. An existing name
            // is overwritten.
            if (fr5RestPlaces == null) return;
            foreach (var (name, box) in Frame5Layout.StockExtras(
                         fr5RestPlaces, tabletActive, fr5DogsShown, fr5MapShown))
                places[name] = box;
        }

        private bool StockFolded {
            get {
                // Reads DevicePrefs once and then serves the cached value. If reading throws, the
                // strip counts as open.
                if (fr5StockFolded.HasValue) return fr5StockFolded.Value;
                try { fr5StockFolded = DevicePrefs.GetInt("frame5-stock-folded", 0) != 0; }
                catch (Exception) { fr5StockFolded = false; }
                return fr5StockFolded.Value;
            }
        }

        private void SetStockFolded(bool folded)
        {
            // The cache changes before the save, so the new fold applies even when saving fails;
            // that failure is only logged.
            fr5StockFolded = folded;
            try { DevicePrefs.SetInt("frame5-stock-folded", folded ? 1 : 0); DevicePrefs.Save(); }
            catch (Exception e) { Debug.LogWarning("Touch: the stock strip's fold was not saved (" + e.Message + ")."); }
            ApplyStockFold(true);
        }

        // Moves the strip between its open and folded places, at once or over
        // the stylesheet's transition.
        private void ApplyStockFold(bool animated)
        {
            // A width of zero means PlaceFrame5Pill has not yet measured the strip, so there is
            // nothing to move.
            if (fr5Stock == null || fr5StockOpenWidth <= 0f) return;
            bool folded = StockFolded;
            // A folding strip clips its items while they slide; an open one
            // shows them at once.
            if (folded) fr5Stock.AddToClassList("fr5-stock-clip");
            // An animated fold keeps the items visible while they slide; SettleStockFold hides
            // them afterwards. Opening or jumping changes visibility right away.
            if (!folded || !animated) HideStocks(folded);
            fr5Stock.EnableInClassList("fr5-stock-folded", folded);
            // StyleKeyword.Null clears the inline duration so the stylesheet's transition applies.
            // A single zero duration makes the change instant.
            var dur = animated ? new StyleList<TimeValue>(StyleKeyword.Null) :
                new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0f) });
            foreach (var element in new VisualElement[] {
                         fr5Stock, fr5StockHandle, fr5StockHandleTab,
                         fr5WoodSwitch, fr5CompostSwitch, fr5Dogs, fr5Map, fr5ExtrasDivider })
                element.style.transitionDuration = dur;
            foreach (var (element, _) in fr5StockItems) element.style.transitionDuration = dur;
            fr5Stock.style.width = folded ? fr5StockFoldedWidth : fr5StockOpenWidth;
            var opacity = folded ? 0f : 1f;
            // The card stays opaque while any extra is shown, because the extras remain in view
            // when folded.
            fr5Stock.style.opacity = fr5DogsShown || fr5MapShown ? 1f : opacity;
            var slot = new Translate(folded ? fr5StockSlide : 0f, 0f);
            fr5ExtrasDivider.style.translate = slot;
            fr5ExtrasDivider.style.opacity = opacity;
            fr5Dogs.style.translate = new Translate(folded ? fr5DogsSlide : 0f, 0f);
            fr5Map.style.translate = new Translate(folded ? fr5MapSlide : 0f, 0f);
            foreach (var (element, _) in fr5StockItems)
            {
                element.style.translate = slot;
                element.style.opacity = opacity;
            }
            foreach (var element in new Button[] { fr5WoodSwitch, fr5CompostSwitch })
            {
                element.style.translate = slot;
                element.style.opacity = opacity;
                // Folded switches are transparent and must not catch clicks.
                element.pickingMode = folded ? PickingMode.Ignore : PickingMode.Position;
            }
            fr5StockHandle.style.translate = new Translate(
                folded ? fr5HandleSlide : 0f, 0f);
            fr5StockHandleTab.style.translate = new Translate(
                folded ? fr5HandleTabSlide : 0f, 0f);
            ShowStockHandle();
            // With no transition to wait for, the fold is settled at once.
            if (!animated) SettleStockFold();
        }

        // Once the fold is over, a folded strip hides its items and an open
        // one drops its clip class.
        private void SettleStockFold()
        {
            if (StockFolded) HideStocks(true);
            else fr5Stock.RemoveFromClassList("fr5-stock-clip");
        }

        // A hidden strip hides its items, divider and switches; the card and
        // the extras stay visible while an extra is shown.
        private void HideStocks(bool hidden)
        {
            var strip = hidden ? Visibility.Hidden : Visibility.Visible;
            // The card and the extras hide only when the strip is hidden and no extra is shown.
            // The items, divider and switches follow the strip alone.
            var stock = hidden && !fr5DogsShown && !fr5MapShown ? Visibility.Hidden : Visibility.Visible;
            // Each style is compared before it is written, so calls that change nothing leave the
            // styles untouched.
            if (fr5Stock.style.visibility != stock) fr5Stock.style.visibility = stock;
            if (fr5Dogs.style.visibility != stock) fr5Dogs.style.visibility = stock;
            if (fr5Map.style.visibility != stock) fr5Map.style.visibility = stock;
            if (fr5ExtrasDivider.style.visibility != strip) fr5ExtrasDivider.style.visibility = strip;
            foreach (var (element, _) in fr5StockItems)
                if (element.style.visibility != strip) element.style.visibility = strip;
            foreach (var element in new VisualElement[] { fr5WoodSwitch, fr5CompostSwitch })
                if (element.style.visibility != strip) element.style.visibility = strip;
        }

        private void PaintStockHandle()
        {
            if (fr5StockHandleTab == null) return;
            // In glass mode the tab and its joint have no fill.
            var handle = glassOn ? Color.clear : StockHandleColor(UiPalette.Current);
            fr5StockHandleTab.style.backgroundColor = handle;
            fr5StockHandleJoint.style.backgroundColor = handle;
        }

        // The handle takes the palette's card colour tinted brown, fully
        // opaque.
        private static Color StockHandleColor(string palette)
        {
            // The tint multiplies each channel of the palette's card colour; alpha is then forced
            // to 1 whatever the product gave.
            var c = UiPalette.ColorIn(palette, "card") * StripFrameBrown;
            c.a = 1f;
            return c;
        }

        public static Color StockHandleColorForTest(string palette) => StockHandleColor(palette);

        /// <summary>
        /// The handle's arrow points the way the strip will move: filled while
        /// a module runs, outlined otherwise.
        /// </summary>
        private void ShowStockHandle()
        {
            if (fr5StockHandle == null) return;
            var folded = StockFolded;
            // Exactly one of the four arrows shows: left when open, right when folded, filled
            // while a module runs.
            Show(fr5HandleLeft, !folded && fr5StockRunning);
            Show(fr5HandleLeftOutline, !folded && !fr5StockRunning);
            Show(fr5HandleRight, folded && fr5StockRunning);
            Show(fr5HandleRightOutline, folded && !fr5StockRunning);
            var tooltip = folded ? "Show wood, green waste and fertilizer" : "Hide wood, green waste and fertilizer";
            if (fr5StockHandle.tooltip != tooltip) fr5StockHandle.tooltip = tooltip;
        }

        /// <summary>
        /// A box at (110, 40) inside a parent at (100, 30) becomes (10, 10); width and height are
        /// unchanged.
        /// </summary>
        private static Rect Local(Rect box, Rect parent) =>
            new Rect(box.x - parent.x, box.y - parent.y, box.width, box.height);

        /// <summary>
        /// The person ring with the level, the free points and the tooltip.
        /// </summary>
        private void RefreshFrame5Person(bool shown, bool live, Torlavex.UI.TechTree.SkillProgress p,
            float fraction)
        {
            if (fr5PersonRing == null) return;
            frSkills.EnableInClassList("fr5-disc-off", !shown);
            // Hidden or missing progress clears both texts, which hides the points slot, and
            // resets the ring flag.
            if (!shown || p == null)
            {
                fr5PersonRingShown = false;
                fr5PersonLevel.text = fr5PersonCount.text = "";
                ShowPersonPoints();
                return;
            }
            // The third argument tells Set whether the ring was already showing before this call.
            fr5PersonRing.Set(p.Level, fraction, fr5PersonRingShown);
            fr5PersonRingShown = true;
            var level = $"Level {p.Level}";
            if (fr5PersonLevel.text != level) fr5PersonLevel.text = level;
            // The count stays empty unless live with free points; an empty count hides the points
            // slot.
            var count = live && p.PointsFree > 0 ? $"{p.PointsFree}" : "";
            if (fr5PersonCount.text != count) fr5PersonCount.text = count;
            ShowPersonPoints();
            var tip = live
                ? $"Your profile and skills: level {p.Level}, {SkillRules.Points(p.PointsFree)}"
                : "";
            if (frSkills.tooltip != tip) frSkills.tooltip = tip;
        }

        // The points slot shows only while there is a count in it.
        private void ShowPersonPoints()
        {
            var visibility = fr5PersonCount.text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
            if (fr5PersonPoints.style.visibility != visibility) fr5PersonPoints.style.visibility = visibility;
        }

        /// <summary>
        /// One stock value in whole units from its tenths; null when there is
        /// no value.
        /// </summary>
        public static string StockText(long? tenths) =>
            tenths is { } value ? (value / 10).ToString("#,##0", LandCulture) : null;

        /// <summary>
        /// The stock strip's amounts, their full marks, the module switches and
        /// the handle's running state.
        /// </summary>
        private void RefreshFrame5Stock(MaterialsView materials)
        {
            if (fr5Stock == null) return;
            RefreshLandDogs();
            RefreshLandMap();
            // A null view is treated as an empty one so the loop can still write every row.
            materials ??= new MaterialsView();
            for (var k = 0; k < fr5StockItems.Count; k++)
            {
                var (row, number) = fr5StockItems[k];
                var (held, limit) = ResourceOf(materials, k);
                // Tenths are truncated toward zero before grouping: 125 gives "12", 12345 gives
                // 1234 formatted in LandCulture, −15 gives "−1". Without the economy, or with no
                // value, a dash shows.
                var text = materials.Economy ? StockText(held) ?? "–" : "–";
                if (number.text != text) number.text = text;
                row.EnableInClassList("resource-full", MaterialsView.Full(held, limit, materials.Economy));
            }
            // The switches work only when the economy is on and the wood value is present.
            bool armed = materials.Economy && materials.WoodTenths.HasValue;
            bool chipperLocked = armed && materials.ChipperLocked;
            bool compostLocked = armed && materials.CompostLocked;
            RefreshFrame5Switch(fr5WoodMarks, armed, chipperLocked, materials.ChipperOn, ChipperTip(materials, armed));
            RefreshFrame5Switch(fr5CompostMarks, armed, compostLocked, materials.CompostOn, CompostTip(materials, armed));
            // The strip counts as running while any module is on and not locked.
            var running = armed
                && ((materials.ChipperOn && !chipperLocked) || (materials.CompostOn && !compostLocked));
            // The arrows are redrawn only when the running state flips.
            if (running != fr5StockRunning)
            {
                fr5StockRunning = running;
                ShowStockHandle();
            }
        }

        // One module switch of the strip: dimmed without the economy or while
        // locked, its marks showing the running and locked states.
        private static void RefreshFrame5Switch(SwitchMarks marks, bool economy, bool locked,
            bool running, string tip)
        {
            var button = marks.Button;
            // A switch dims without the economy or while locked. Its marks show running only when
            // the economy is on.
            button.EnableInClassList("fr5-disc-off", !economy || locked);
            marks.Set(economy && running, locked);
            if (button.tooltip != tip) button.tooltip = tip;
        }

        private void ToggleChipper()
        {
            // Toggling does nothing without a controller or when the current materials have the
            // economy off.
            if (controller == null || current?.Stewardship?.Materials is not { Economy: true } point) return;
            // A locked chipper can still be switched off but not on; trying to turn it on reports
            // a problem.
            if (point.ChipperLocked && !controller.ChipperOn)
            {
                controller.ReportProblem(GameText.Problem("chipper-locked"));
                return;
            }
            controller.SetChipper(!controller.ChipperOn);
            // Marks the overlay dirty after the chipper changes.
            dirty = true;
        }

        // Where the pill stands as the planet's menu alone: the menu's box at the top-right
        // corner inset, where the band pins the menu.
        private Vector2 PlanetMenuPlace(Rect menu)
            => new Vector2(root.layout.width - CornerInset(phSafe.Right, phSafe.Top) - menu.width, phSafe.Top);

        /// <summary>Places the pill for the site screen or back in the planet
        /// menu's place.</summary>
        private void PlaceFrame5PillSite()
        {
            if (fr5Pill == null || fr5Places == null
                || !fr5Places.TryGetValue("pill", out var pill)
                || !fr5Places.TryGetValue("Menu", out var menu)) return;
            // The person part shows only on the site screen while the site surface is active.
            bool land = SiteMode && Surfaces.Active(SurfaceScope.Site);
            if (frSkills.style.display != (land ? DisplayStyle.Flex : DisplayStyle.None))
                frSkills.style.display = land ? DisplayStyle.Flex : DisplayStyle.None;
            // Off the site the pill shrinks to the menu's width.
            float width = land ? pill.width : menu.width;
            if (Differs(fr5Pill.style.width, width)) fr5Pill.style.width = width;
            // On the site the menu's right corners are square where it meets the person part;
            // elsewhere the menu is the whole pill, so those corners round too.
            var edge = land ? 0f : pill.height / 2f;
            if (Differs(frMenu.style.borderTopRightRadius, edge))
                frMenu.style.borderTopRightRadius = frMenu.style.borderBottomRightRadius = edge;
            // Off the site the pill moves to PlanetMenuPlace's position for the menu box; on the
            // site it takes the measured pill origin.
            Vector2 origin = land ? pill.position : PlanetMenuPlace(menu);
            if (Differs(fr5Pill.style.left, origin.x)) fr5Pill.style.left = origin.x;
            if (Differs(fr5Pill.style.top, origin.y)) fr5Pill.style.top = origin.y;
        }
    }
}
