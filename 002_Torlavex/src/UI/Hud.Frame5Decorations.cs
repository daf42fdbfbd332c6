/*
 * Builds, refreshes and positions part of the touch HUD frame: the Decorations entry bar, the
 * leafy bands around the field and each room, the tile-detail tab and the weed disc. Each Build
 * method runs once, adds its element to phoneRoot and registers it through RegisterFrame5Bar with
 * a lambda that reads a "wanted" flag. Refresh methods recompute those flags from controller and
 * FieldHooks state, then ask Surfaces.Shows whether to display. Place methods read the shared
 * fr5Places rectangles, so they do nothing until those exist. Refreshing the detail tab also
 * refreshes the weed, guard and mulch discs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// <summary>
        /// Moves the "fr5-decor-tile-chosen" class from the previously chosen tile to the new one,
        /// and passing null clears the highlight. Ids with no entry in fr5DecorTileOf are still
        /// stored, so a tile added later will not show the highlight until this method is called
        /// again.
        /// </summary>
        private void MarkFrame5DecorChosen(DecorTileKey? id)
        {
            // Returning early for the same id avoids removing the class and adding it straight
            // back.
            if (Equals(id, fr5DecorChosenTile)) return;
            if (fr5DecorChosenTile is { } previous
                && fr5DecorTileOf.TryGetValue(previous, out var oldTile))
                oldTile.RemoveFromClassList("fr5-decor-tile-chosen");
            fr5DecorChosenTile = id;
            if (id is { } chosen
                && fr5DecorTileOf.TryGetValue(chosen, out var newTile))
                newTile.AddToClassList("fr5-decor-tile-chosen");
        }

        /// <summary>Counts are stock; empty tiles stay visible.</summary>
        private void MarkFrame5DecorCounts(JObject world)
        {
            // While the sheet is hidden no counts are written, so the next call after it opens has
            // to fill them.
            if (!fr5DecorSheetShown) return;
            foreach (var (key, count) in fr5DecorTileCounts)
            {
                // Tiles without a Species read the item's stock from the world JSON, and species
                // tiles count seeds instead.
                var have = key.Species == null
                    ? Torlavex.Play.Decor.Stock(world, key.Item)
                    : DecorSeedCount(key.Species);
                SetDecorCount(count, have.ToString());
                // With a count of 0 the tile gets "decor-tile-empty", and any positive count
                // removes the class again.
                if (fr5DecorTileOf.TryGetValue(key, out var tile))
                    tile.EnableInClassList("decor-tile-empty", have < 1);
            }
        }

        /// <summary>
        /// Leaving decor mode hides the decor sheet, and both directions clear fr5DecorBarState.
        /// </summary>
        private void Frame5DecorModeChanged(bool on)
        {
            if (!on)
            {
                fr5DecorSheetShown = false;
                if (fr5DecorSheet != null) Show(fr5DecorSheet, false);
            }
            fr5DecorBarState = null;
            // Entering decor mode folds the stock card without animation unless it is already
            // folded. Leaving resets fr5StockFolded to null and reapplies the fold.
            if (on) { if (!StockFolded) { fr5StockFolded = true; ApplyStockFold(animated: false); } }
            else { fr5StockFolded = null; ApplyStockFold(animated: false); }
        }

        /// <summary>
        /// Recomputes whether the Decorations bar should appear and notifies its surface only when
        /// that answer changes.
        /// </summary>
        private void RefreshFrame5Decorations()
        {
            if (fr5DecorationsSurface == null) return;
            // Wanted only when the flag is set, the site view is active, the decorate panel is
            // open but decor mode itself is off, and neither the pouch list nor the graphics panel
            // is on screen.
            var wanted = fr5DecorD && SiteMode
                && controller != null && controller.DecorateOpen && !controller.DecorMode
                && !PouchListOnScreen && !GraphicsPanelShown;
            // The early return keeps SetShown and the Assign re-placement from running on every
            // refresh.
            if (wanted == fr5DecorationsWanted) return;
            fr5DecorationsWanted = wanted;
            fr5DecorationsSurface.SetShown?.Invoke(Surfaces.Shows(fr5DecorationsSurface));
            PlaceFrame5Assign();
        }

        /// <summary>
        /// Steps back one level at a time. If the player is holding a decor outside editing, the
        /// first call only drops it, and the next call leaves decor mode.
        /// </summary>
        private void Frame5DecorBackLast()
        {
            if (!Frame5DecorOn) return;
            if (!controller.DecorEditing && !controller.DecorHoldsNothing)
                controller.HoldNoDecor();
            else controller.SetDecorMode(false);
            Feedback.Raise(Feedback.Kind.Selection);
        }

        /// <summary>
        /// The tab plate and label ignore picking, so taps fall through to the round button.
        /// </summary>
        private void BuildFrame5Decorations()
        {
            var sizes = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            fr5Decorations = new RoundButton("frame-decorations", sizes.Button, EnterFrame5Decor);
            fr5Decorations.AddToClassList("fr5-assign-tab");
            fr5Decorations.style.position = Position.Absolute;
            var tab = new VisualElement { name = "frame-decorations-tab", pickingMode = PickingMode.Ignore };
            tab.AddToClassList("fr5-assign-plate");
            tab.AddToClassList("fr5-decorations-plate");
            tab.Add(Frame5Shape.AssignTab(false, false));
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("fr5-decorations-row");
            var word = new Label("Decorations") { pickingMode = PickingMode.Ignore };
            word.AddToClassList("fr5-assign-word");
            word.AddToClassList("w6");
            UiFonts.Apply(word);
            row.Add(word);
            tab.Add(row);
            fr5Decorations.Add(tab);
            phoneRoot.Add(fr5Decorations);
            // Once Assign is already in phoneRoot, the bar is placed behind it in draw order so
            // Assign draws on top.
            if (fr5Assign?.parent == phoneRoot) fr5Decorations.PlaceBehind(fr5Assign);
            Show(fr5Decorations, false);
            // Visibility is decided by the surface from fr5DecorationsWanted in site scope, not by
            // the Show call above.
            fr5DecorationsSurface = RegisterFrame5Bar("frame5-decorations", fr5Decorations,
                () => fr5DecorationsWanted, SurfaceScope.Site);
        }

        private void PlaceFrame5Decorations()
        {
            // Both the touch rect and the tab slot are required. If either is missing the bar
            // keeps its last placement.
            if (fr5Decorations == null || fr5Places == null
                || !fr5Places.TryGetValue("Decorations touch", out var touch)
                || !fr5Places.TryGetValue("Decorations", out var tabSlot)) return;
            const float gap = 4f;
            var left = touch.x;
            // Despite its name, right holds a width measured from left.
            var right = touch.width;
            // Narrow the width so it stops short of any verb chip or the Swap touch sharing its row.
            if (fr5VerbPlaces != null)
                foreach (var verb in Frame5Layout.VerbNames)
                {
                    var part = Frame5Layout.RimPart(verb);
                    // Each verb chip is tested together with its rim part and that part's touch,
                    // each moved by the verb's pile shift. Only shapes that start right of the bar
                    // and overlap its height shrink it.
                    foreach (var name in part != null ? new[] { verb, part, part + " touch" } : new[] { verb })
                        if (fr5VerbPlaces.TryGetValue(name, out var chip)
                            && Shifted(chip, Frame5PileShift(verb)) is var shifted
                            && shifted.xMin > left && shifted.yMin < touch.yMax && shifted.yMax > touch.yMin)
                            right = Mathf.Min(right, Mathf.Floor(shifted.xMin - gap - left));
                }
            // For example, with touch x 20 and width 300, a Swap touch at xMin 250 on the same row
            // gives width min(300, floor(250 - 4 - 20)) = 226.
            if (fr5Places.TryGetValue("Swap touch", out var swapTouch)
                && swapTouch.xMin > left && swapTouch.yMin < touch.yMax && swapTouch.yMax > touch.yMin)
                right = Mathf.Min(right, Mathf.Floor(swapTouch.xMin - gap - left));
            Place(fr5Decorations, new Rect(left, touch.y, right, touch.height));
            var plate = fr5Decorations.Q("frame-decorations-tab");
            if (plate != null)
            {
                // The plate is offset inside the button by the gap between the two slots. Its
                // width shrinks by as much as the touch did, so a 280 slot with the touch cut from
                // 300 to 226 becomes 206.
                plate.style.left = tabSlot.x - touch.x;
                plate.style.top = tabSlot.y - touch.y;
                plate.style.width = tabSlot.width - (touch.width - right);
                plate.style.height = tabSlot.height;
            }
        }

        /// <summary>Test seam onto the frame's band.</summary>
        public FrameBand Frame5BandForTest => fr5Band;

        /// <summary>The field frame's outline sections; null unless touch and Frame 5 are on and the
        /// frame is on screen.</summary>
        public IReadOnlyList<FrameOutline.Section> FrameSections =>
            touchActive && Frame5 && fr5Band?.panel != null && phoneRoot != null && !phoneRoot.ClassListContains("hidden")
                ? fr5Band.Sections : null;

        /// <summary>The playfield's frame: one FrameBand plus a leaf at each corner.</summary>
        private void BuildFrame5Edges()
        {
            // The edges container ignores picking so the frame never blocks taps on the field.
            fr5Edges = Box(null, "fr5-edges");
            fr5Edges.pickingMode = PickingMode.Ignore;
            fr5Band = new FrameBand(lintel: false);
            fr5Edges.Add(fr5Band);
            foreach (var leaf in CornerLeaves)
                Box(fr5Edges, "fr5-edge", leaf).pickingMode = PickingMode.Ignore;
            // Inserting at index 1 draws the frame above phoneRoot's first child and beneath
            // everything added later.
            phoneRoot.Insert(1, fr5Edges);
        }

        /// <summary>One room's frame: the same band and corner leaves, scoped to that room's box.</summary>
        private void AddRoomFrame(VisualElement room)
        {
            // Room frames ignore picking. Inserting at index 0 draws the frame beneath the room's
            // own content.
            var frame = new VisualElement();
            frame.AddToClassList("fr5-room-frame");
            frame.pickingMode = PickingMode.Ignore;
            var band = new FrameBand(lintel: true);
            frame.Add(band);
            foreach (var leaf in CornerLeaves)
            {
                var slot = new VisualElement();
                slot.AddToClassList("fr5-edge");
                slot.AddToClassList(leaf);
                slot.pickingMode = PickingMode.Ignore;
                frame.Add(slot);
            }
            room.Insert(0, frame);
            // Recording the pair lets ArrangeFrame5Edges refit every room frame when the screen
            // changes.
            roomFrames.Add((frame, band));
            // The band fits itself to the room's measured size whenever that changes.
            frame.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Moves that keep the size skip the refit. Room bands always fit with a beam
                // bottom of 0.
                if (e.newRect.size == e.oldRect.size) return;
                band.Fit(e.newRect.width, e.newRect.height, Panel.scale, tabletActive, 0f);
                PlaceLeaves(frame, band, tabletActive);
            });
        }

        /// <summary>Sizes the field frame and fits its band, then refits every live room frame.</summary>
        private void ArrangeFrame5Edges(float width, float height, float beamBottom)
        {
            fr5Edges.style.width = width;
            fr5Edges.style.height = height;
            // Only the field band gets beamBottom, and room bands use 0.
            fr5Band.Fit(width, height, Panel.scale, tabletActive, beamBottom);
            PlaceLeaves(fr5Edges, fr5Band, tabletActive);
            // Live rooms only, and only once a room has a real size.
            roomFrames.RemoveAll(r => r.Item1.panel == null);
            foreach (var (frame, band) in roomFrames)
            {
                var size = frame.layout.size;
                // Before its first layout pass a room's size is NaN or zero, and its
                // GeometryChanged callback fits it later.
                if (float.IsNaN(size.x) || size.x <= 0 || size.y <= 0) continue;
                band.Fit(size.x, size.y, Panel.scale, tabletActive, 0f);
                PlaceLeaves(frame, band, tabletActive);
            }
        }

        /// <summary>Sizes each corner leaf from its rule and pins it to its corner of the band.</summary>
        private static void PlaceLeaves(VisualElement frame, FrameBand band, bool tablet)
        {
            // Leaf index 0 is pinned top-left, 1 top-right, 2 bottom-right and 3 bottom-left. The
            // rule value is both the leaf's square size and the input to LeafCorner.
            for (var i = 0; i < CornerLeaves.Length; i++)
            {
                var leaf = frame.Q(className: CornerLeaves[i]);
                // Frames missing a leaf simply skip that corner.
                if (leaf == null) continue;
                var rule = (tablet ? TabletLeaves : PhoneLeaves)[i];
                var pos = band.LeafCorner(rule);
                leaf.style.width = rule;
                leaf.style.height = rule;
                if (i == 0 || i == 3) leaf.style.left = pos.x;
                else leaf.style.right = pos.x;
                if (i == 0 || i == 1) leaf.style.top = pos.y;
                else leaf.style.bottom = pos.y;
            }
        }

        /// <summary>Test seams onto the hex-detail tab.</summary>
        public Button HexDetailTabForTest => fr5HexTab;
        public bool HexDetailTabShown => fr5HexTab != null && fr5HexTabShown;
        public string HexDetailTabWord => fr5HexTabWord?.text;

        /// <summary>
        /// Reports the tab's fixed 44 height only while it is shown, and 0 otherwise.
        /// </summary>
        private float Frame5HexTabHeight => fr5HexTabShown ? 44f : 0f;

        private void BuildFrame5HexDetailTab()
        {
            // Without the ShowHexDetail hook or the Info drawer the tab is never built, and the
            // refresh and place methods then return early.
            if (FieldHooks.ShowHexDetail == null || frInfo == null) return;
            fr5HexTab = new Button(() =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // Toggles the detail, and a missing HexDetailOpen hook counts as closed. Only
                // opening records the "tend" tool use.
                var open = FieldHooks.HexDetailOpen?.Invoke() != true;
                if (open) NoteToolUsed("tend");
                FieldHooks.ShowHexDetail?.Invoke(open);
                // Refreshing right away flips the word to Back, and dirty marks the HUD for
                // another pass.
                RefreshFrame5HexDetailTab();
                dirty = true;
            }) { name = "frame-hex-detail", text = "" };
            fr5HexTab.AddToClassList("fr5-hex-tab");
            var detailTabStyle = fr5HexTab.style;
            detailTabStyle.position = Position.Absolute;
            detailTabStyle.height = 44;
            detailTabStyle.flexDirection = FlexDirection.Column;
            detailTabStyle.alignItems = Align.Stretch;
            detailTabStyle.justifyContent = Justify.FlexStart;
            // Clearing the Button's default padding, margin, border and background leaves only the
            // hanging-tab shape visible.
            detailTabStyle.paddingLeft = detailTabStyle.paddingRight = detailTabStyle.paddingTop = detailTabStyle.paddingBottom = 0;
            detailTabStyle.marginLeft = detailTabStyle.marginRight = detailTabStyle.marginTop = detailTabStyle.marginBottom = 0;
            detailTabStyle.borderLeftWidth = detailTabStyle.borderRightWidth = detailTabStyle.borderTopWidth = detailTabStyle.borderBottomWidth = 0;
            detailTabStyle.backgroundColor = Color.clear;
            fr5HexTabPlate = new VisualElement { name = "frame-hex-detail-plate", pickingMode = PickingMode.Ignore };
            var detailPlateStyle = fr5HexTabPlate.style;
            // The 36 high plate sits at the top of the 44 high tab because content is packed to
            // flex start.
            detailPlateStyle.height = 36;
            detailPlateStyle.flexDirection = FlexDirection.Row;
            detailPlateStyle.alignItems = Align.Center;
            detailPlateStyle.paddingLeft = 16;
            detailPlateStyle.paddingRight = SolderaApproachMeters;
            detailPlateStyle.paddingTop = 0;
            detailPlateStyle.paddingBottom = 2;
            fr5HexTabPlate.Add(Frame5Shape.HangingTab());
            fr5HexTabIcon = new HexTabIcon();
            fr5HexTabPlate.Add(fr5HexTabIcon);
            fr5HexTabWord = new Label(FieldHooks.HexDetailName) { pickingMode = PickingMode.Ignore };
            fr5HexTabWord.AddToClassList("fr5-hex-tab-word");
            fr5HexTabWord.AddToClassList("w6");
            var detailWordStyle = fr5HexTabWord.style;
            detailWordStyle.fontSize = 15;
            detailWordStyle.marginLeft = 7;
            detailWordStyle.marginRight = detailWordStyle.marginTop = detailWordStyle.marginBottom = 0;
            detailWordStyle.paddingLeft = detailWordStyle.paddingRight = detailWordStyle.paddingTop = detailWordStyle.paddingBottom = 0;
            detailWordStyle.unityTextAlign = TextAnchor.MiddleCenter;
            detailWordStyle.color = UiPalette.Color("disc-fill");
            UiFonts.Apply(fr5HexTabWord);
            fr5HexTabPlate.Add(fr5HexTabWord);
            fr5HexTab.Add(fr5HexTabPlate);
            phoneRoot.Add(fr5HexTab);
            // The tab is re-placed whenever the Info drawer or the root changes geometry, since
            // its position derives from both.
            frInfo.RegisterCallback<GeometryChangedEvent>(_ => PlaceFrame5HexDetailTab());
            phoneRoot.RegisterCallback<GeometryChangedEvent>(_ => PlaceFrame5HexDetailTab());
            fr5HexTabSurface = RegisterFrame5Bar("frame5-hex-tab", fr5HexTab,
                () => fr5HexTabWanted, SurfaceScope.Field);
            Show(fr5HexTab, false);
        }

        private void PlaceFrame5HexDetailTab()
        {
            // Placement runs only while the tab is shown and after the Info drawer has a real
            // width.
            if (fr5HexTab == null || !fr5HexTabShown) return;
            var r = frInfo.layout;
            if (float.IsNaN(r.width) || r.width <= 0) return;
            // Hangs below the Info drawer, its right edge kept no further right than the inset.
            var right = phoneRoot.layout.width - r.xMax + 14f;
            if (fr5Places != null && fr5Places.TryGetValue("inset", out var inset))
                right = Mathf.Max(right, phoneRoot.layout.width - inset.xMax);
            fr5HexTab.style.top = r.yMax;
            fr5HexTab.style.right = right;
        }

        private void RefreshFrame5HexDetailTab()
        {
            // The discs are refreshed first because their wanted flags depend on the detail state.
            RefreshFrame5WeedDisc();
            RefreshFrame5GuardDisc();
            RefreshFrame5MulchDisc();
            if (fr5HexTab == null) return;
            var detailOpen = FieldHooks.HexDetailOpen?.Invoke() ?? false;
            // Wanted while the detail is open. Otherwise exactly one item must be selected and
            // offered (a missing hook counts as offered), decor, move and path must be off, the
            // plant display shown, and BlockWaits false.
            fr5HexTabWanted = detailOpen
                || (controller.Selection.Count == 1
                    && (FieldHooks.HexDetailOffered?.Invoke(controller.Selection.First()) ?? true)
                    && !controller.DecorMode && !controller.MoveHeld && !controller.PathActive
                    && PlantDisplayShown && !BlockWaits);
            var showDetail = Surfaces.Shows(fr5HexTabSurface);
            // Info rows are re-rendered only when visibility flips and the Info drawer is visible.
            if (showDetail != fr5HexTabShown)
            {
                fr5HexTabShown = showDetail;
                Show(fr5HexTab, showDetail);
                if (frInfo != null && !frInfo.ClassListContains("hidden")) RenderInfoRows();
            }
            PlaceFrame5HexDetailTab();
            // The word is rewritten only when the open state changes. An empty word also forces a
            // rewrite, so a name that was empty at build is filled later.
            if (detailOpen == fr5HexTabBack && fr5HexTabWord.text.Length > 0) return;
            fr5HexTabBack = detailOpen;
            fr5HexTabWord.text = detailOpen ? "Back" : FieldHooks.HexDetailName;
            fr5HexTabIcon.Back = detailOpen;
        }

        // --- Frame 5 weed round disc ---

        /// <summary>The open band between the stock card's bottom and the Assign slot's top, right of the
        /// Brush / Turn left stack and left of the plant column; null when the screen has no room for it.</summary>
        public Rect? Frame5OpenField
        {
            get
            {
                // Needs both the stock and Assign rects.
                if (fr5Places == null || !fr5Places.TryGetValue("stock", out var stock)
                    || !fr5Places.TryGetValue("Assign", out var assign)) return null;
                var left = 0f;
                // The left edge is the rightmost of Brush and Turn left, or 0 if neither is
                // placed.
                foreach (var decor in new[] { "Brush", "Turn left" })
                    if (fr5Places.TryGetValue(decor, out var r)) left = Mathf.Max(left, r.xMax);
                // The right edge is the plant column's left edge when it has width, and the root's
                // width otherwise.
                var right = fr5PlantColumn.width > 0 ? fr5PlantColumn.xMin : phoneRoot.layout.width;
                // For example, stock ending at y 120, Assign starting at y 300, Brush ending at x
                // 80 and the column at x 320 give the rect (80, 120) to (320, 300). Any inverted
                // span yields null.
                if (right <= left || assign.yMin <= stock.yMax) return null;
                return Rect.MinMaxRect(left, stock.yMax, right, assign.yMin);
            }
        }

        /// <summary>Test seams onto the weed disc and its hint.</summary>
        public RoundButton WeedDiscForTest => fr5WeedDisc;
        public bool WeedDiscShown => fr5WeedDisc != null && Surfaces.Shows(fr5WeedSurface);
        public bool WeedHintShown => fr5WeedHint != null && !fr5WeedHint.ClassListContains("hidden");

        private void BuildFrame5WeedDisc()
        {
            // Builds only once and only when the detail hook exists. The tap shows the hint and
            // asks the detail view to pulse its weeds.
            if (FieldHooks.ShowHexDetail == null || fr5WeedDisc != null) return;
            var sizes = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            fr5WeedDisc = new RoundButton("frame-weed", sizes.Button, () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                ShowFrame5WeedHint();
                HexDetailPulseWeeds?.Invoke();
            });
            fr5WeedDisc.AddToClassList("round-verb-ringed");
            fr5WeedDisc.AddToClassList("round-weed");
            fr5WeedDisc.AddToClassList(GlassDiscClass);
            // Taps are picked by the circle rather than the bounding box.
            fr5WeedDisc.PickByCircle = true;
            fr5WeedDisc.style.position = Position.Absolute;
            fr5WeedDisc.SetIcon(new WeedIcon(), CloseXTouchDesktop);
            phoneRoot.Add(fr5WeedDisc);
            fr5WeedHint = NewFrame5DiscHint("frame-weed-hint", "fr5-weed-hint",
                WeedHintText);
            // Shown state comes from fr5WeedWanted in field scope.
            fr5WeedSurface = RegisterFrame5Bar("frame5-weed", fr5WeedDisc,
                () => fr5WeedWanted, SurfaceScope.Field);
            Show(fr5WeedDisc, false);
            // The guard disc is built right after, so it exists only when the weed disc does.
            BuildFrame5GuardDisc();
        }

        /// <summary>
        /// Creates a hidden one-line hint on phoneRoot. The -50% vertical translate makes its top
        /// coordinate act as its vertical centre.
        /// </summary>
        private Label NewFrame5DiscHint(string name, string className, string text)
        {
            var hint = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
            hint.AddToClassList(className);
            hint.AddToClassList("w6");
            var hintStyle = hint.style;
            hintStyle.position = Position.Absolute;
            hintStyle.fontSize = 15;
            hintStyle.whiteSpace = WhiteSpace.NoWrap;
            hintStyle.paddingLeft = hintStyle.paddingRight = 12; hintStyle.paddingTop = hintStyle.paddingBottom = 6;
            hintStyle.marginLeft = hintStyle.marginRight = hintStyle.marginTop = hintStyle.marginBottom = 0;
            hintStyle.borderTopLeftRadius = hintStyle.borderTopRightRadius =
                hintStyle.borderBottomLeftRadius = hintStyle.borderBottomRightRadius = 14;
            hintStyle.unityTextAlign = TextAnchor.MiddleCenter;
            hintStyle.translate = new Translate(0, Length.Percent(-50));
            UiFonts.Apply(hint);
            phoneRoot.Add(hint);
            Show(hint, false);
            return hint;
        }

        private void PlaceFrame5ToolDisc(RoundButton disc, Label hint, Rect at)
        {
            // Centering on the larger of diameter and touch size keeps the touch area centred on
            // the rect.
            var d = Mathf.Max(disc.Diameter, disc.Touch);
            disc.style.left = at.center.x - d / 2f;
            disc.style.top = at.center.y - d / 2f;
            // The hint ends 8 left of the disc's drawn edge. With a root 400 wide, centre x 300
            // and diameter 56, right is 400 - 264 = 136.
            hint.style.right = phoneRoot.layout.width
                - (at.center.x - disc.Diameter / 2f - 8f);
            hint.style.top = at.center.y;
            hint.style.backgroundColor = UiPalette.Color("disc-ink");
            hint.style.color = UiPalette.Color("disc-fill");
        }

        private void RefreshFrame5WeedDisc()
        {
            if (fr5WeedDisc == null) return;
            // The disc sits on the Fence verb's place, and with no such place it stays hidden.
            var fence = Frame5VerbPlace(Verb.Fence, "Fence");
            // Wanted only while the detail is open, the tile is weedable, Fence is not under a
            // chip, and decor and move are off.
            fr5WeedWanted = fence != null
                && (FieldHooks.HexDetailOpen?.Invoke() ?? false)
                && (HexDetailWeedable?.Invoke() ?? false)
                && !fr5VerbsUnderChip.Contains(Verb.Fence) && !controller.DecorMode && !controller.MoveHeld;
            var showWeed = Surfaces.Shows(fr5WeedSurface);
            Show(fr5WeedDisc, showWeed);
            // A hidden disc takes its hint down with it. A shown one converts the Fence rect from
            // world to root space before placing.
            if (!showWeed) HideFrame5WeedHint();
            else PlaceFrame5ToolDisc(fr5WeedDisc, fr5WeedHint,
                phoneRoot.WorldToLocal(fence.Value));
        }

        private void ShowFrame5WeedHint()
        {
            if (fr5WeedHint == null) return;
            // The mulch hint is hidden first, so only one disc hint shows at a time.
            HideFrame5MulchHint();
            Show(fr5WeedHint, true);
            fr5WeedHint.BringToFront();
            // Pausing any pending hide stops an earlier tap from cutting the new hint short, and
            // the timer restarts at 3000 ms.
            fr5WeedHintHide?.Pause();
            fr5WeedHintHide = fr5WeedHint.schedule.Execute(HideFrame5WeedHint).StartingIn(WeedHintMilliseconds);
        }

        private void HideFrame5WeedHint()
        {
            // Returns when the hint is already hidden, so repeated calls do no work.
            if (fr5WeedHint == null || fr5WeedHint.ClassListContains("hidden")) return;
            fr5WeedHintHide?.Pause();
            Show(fr5WeedHint, false);
        }

        // --- Frame 5 guard round disc ---

        /// <summary>Test seams onto the guard disc.</summary>
        public RoundButton GuardDiscForTest => fr5GuardDisc;
        public bool GuardDiscShown => fr5GuardDisc != null && Surfaces.Shows(fr5GuardSurface);
    }
}
