/*
 * Lays out the Frame 5 touch HUD: it takes a plan of named screen rectangles, applies it to the
 * top strip, brush, compass, slots and verb buttons, and registers the elements that floating
 * panels must keep clear of. ArrangeFrame5 runs first and stores that plan in fr5Places.
 * PlaceTopRow5, PlaceFrame5PlantBands and the obstacle lambdas read it afterwards, whenever the
 * fold or a panel moves. Standing bars are registered once as Surfaces, and the Surfaces engine
 * then decides whether each one shows, through its Wanted predicate. The decorations sheet is
 * built hidden and opens only when decor mode is on and its shown flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Torlavex.Play;
using Torlavex.CameraControl;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Full re-layout for the given safe-area insets: every piece is placed from one rest plan
        /// plus a separate verb plan, and the touch panels are arranged last, once every element
        /// above has its new style.
        /// </summary>
        void ArrangeFrame5(InterfaceLayout.Insets safe)
        {
            // Set before RefreshSkillsEntries so that the refresh reads the new value.
            skCellRoom = true;
            RefreshSkillsEntries();
            Show(frRail, false);
            Show(frActions, false);
            Show(frTools, false);
            // A simulated size, when InterfaceLayout.Simulated is set, takes precedence over the
            // root's laid-out size; otherwise root must exist and already have a layout.
            float width = InterfaceLayout.Simulated?.Width ?? root!.layout.width;
            float height = InterfaceLayout.Simulated?.Height ?? root!.layout.height;
            // The phone or tablet size tier is used only by ArrangeFrame5Verbs below.
            Frame5Layout.Sizes tier = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;

            // The rest column carries the same extras the touch stack does.
            Dictionary<string, Rect> plan = Frame5Layout.Rest(width, height, safe, phCorner,
                tabletActive, null, null, null, null, fr5DogsShown, fr5MapShown);
            // Remembered where they are, so a surface moved off a chip's box
            // can be returned to it.
            fr5RestPlaces = plan;
            // A copy, so that the extras AddFrame5Extras adds go into fr5Places and never into the
            // remembered rest plan.
            fr5Places = new(plan);

            // Extras are added only while the dogs or the map are shown; otherwise fr5Places holds
            // exactly the rest plan.
            if (fr5DogsShown || fr5MapShown)
                AddFrame5Extras(fr5Places);
            var places = fr5Places;
            // Kept for later passes that run outside this arrangement, so they reuse the same
            // insets.
            fr5Safe = safe;

            // The top bar is the exchange menu, and roll/reticle/center fold
            // up to it: all of them start rearranging how the touch keeps
            // the places it shares, and they are reached from the one place.
            if (places.TryGetValue("strip", out var strip))
            {
                // The cap's top is -strip.y and its height reaches 7 past the strip's bottom,
                // measured from the cap's origin; for example, a strip at y 24 with height 40
                // gives top -24 and height 71.
                Place(fr5Strip!, strip);
                fr5StripCap!.style.top = -strip.y;
                fr5StripCap.style.height = strip.y + strip.height + 7f;
                ArrangeFrame5Edges(width, height, strip.y + strip.height + 7f);
            }
            else
            {
                // Nothing sits under the bar, so its fold joins the edge.
                ArrangeFrame5Edges(width, height, safe.Top + 7f);
            }
            // From here on the plan must contain "Brush" and "slot 1": both are read with the
            // indexer, which throws KeyNotFoundException if the rest plan leaves either out.
            PlaceFrame5Pill(places);
            ((RoundButton)frBrush!).Resize(places["Brush"].width);
            // The button is resized to the square's width before its box is placed, so its drawing
            // matches the box it is given.
            Place(frBrush!, places["Brush"]);
            PlaceFrame5Brush();
            PlaceFrame5Assign();

            // Verb positions come from their own plan, not from the rest dictionary, so they are
            // never among the keys of fr5Places.
            ArrangeFrame5Verbs(Frame5Layout.Verbs(width, height, safe, phCorner, tabletActive),
                tier, width, height);
            PlaceFrame5Tracker();

            // The compass is the stick on a touch field: it takes its place.
            if (places.TryGetValue("compass", out var dial))
            {
                // A null display keyword hands the compass's visibility back to its stylesheet
                // instead of forcing Flex.
                frCompass!.style.display = StyleKeyword.Null;
                Place(frCompass, dial);
            }
            else
            {
                frCompass!.style.display = DisplayStyle.None;
            }
            // Cleared on both branches, so that only the left and top set by Place position the
            // compass; a stale bottom or right offset would otherwise pull it out of its box.
            frCompass!.style.bottom = StyleKeyword.Auto;
            frCompass.style.right = StyleKeyword.Auto;

            // The slots start above Uproot's column rather than at a fixed
            // pitch's end: the row's reserved width is three squares, and so
            // a state of the strip whose squares are hidden would leave the
            // panel starting past the strip it shares the corner with. Its
            // right end is left open, so the page shows every slot a colony
            // can own and the ninth sits a square over: a free-standing icon.
            var slot1 = places["slot 1"];
            // Only the left edge comes from the plan; PlaceFrame5Slots then lays out the row
            // itself.
            frBottom!.style.left = slot1.x;
            PlaceFrame5Slots();
            // With right and bottom set to auto and the side padding zeroed, the panel's extent is
            // set by its slots alone, starting at slot 1's x.
            frBottom!.style.right = StyleKeyword.Auto;
            frBottom.style.bottom = StyleKeyword.Auto;
            frBottom.style.paddingRight = frBottom.style.paddingBottom = frBottom.style.paddingLeft = 0;

            ArrangeTouchPanels(true);
        }

        /// <summary>
        /// Writes the rectangle's position and size into the inline style; the rectangle is in the
        /// coordinates of the element's positioning parent.
        /// </summary>
        static void Place(VisualElement element, Rect box)
        {
            element.style.left = box.x;
            element.style.top = box.y;
            element.style.width = box.width;
            element.style.height = box.height;
        }

        // Every standing bar, once here, rather than again in each of the
        // places a second place used to be written down; a bar that must not
        // sit where it did, for one page, is the only thing left of it.
        void RegisterFrame5Surfaces()
        {
            // Only the strip is wanted whenever TouchHidden.TopBar is false; the other bars
            // registered here depend on mode and panel state.
            RegisterFrame5Bar("frame5-strip", fr5Strip!, () => !TouchHidden.TopBar);
            // The brush folds behind a bar that has opened over its chip; its
            // last place is kept, so it comes back where it was.
            fr5BrushSurface = RegisterFrame5Bar("frame5-brush", frBrush!,
                () => Frame5BrushWanted && !fr5BrushUnderChip);
            // Assign is a tool, not a place to stand.
            fr5AssignSurface = RegisterFrame5Bar("frame5-assign", fr5Assign!,
                () => !phoneRoot!.ClassListContains("decor-mode") && !PouchListOnScreen
                      && !GraphicsPanelShown);
            // Applied once, after all three bars are registered, so the first visibility pass sees
            // the whole set.
            Surfaces.Apply();
        }

        /// <summary>
        /// Builds a standing Bar surface attached to an edge on the Frame layer, registers it, and
        /// returns it so callers can keep a handle for later refreshes (brush, assign, decor
        /// sheet). A null wanted predicate is passed on as is.
        /// </summary>
        Surface RegisterFrame5Bar(string id, VisualElement element,
            Func<bool>? wanted = null, SurfaceScope scope = SurfaceScope.Site,
            VisualElement? word = null)
        {
            // SetShown shows or hides the optional word label together with the element, so the
            // two can never disagree.
            var surface = new Surface
            {
                Id = id, Kind = SurfaceKind.Bar, Scope = scope,
                Attach = SurfaceAttach.Edge, Layer = SurfaceLayer.Frame,
                Standing = true, Element = element, Owner = this, Wanted = wanted,
                SetShown = shown => { Show(element, shown); if (word != null) Show(word, shown); }
            };
            Surfaces.Register(surface);
            return surface;
        }

        /// <summary>
        /// Whether the brush's chip has a place: addHexesOpen sets the rule for
        /// the view overlay only, so the place outlasts the chip being unrested,
        /// a page being open, the pouch list or a side tool showing. On the
        /// tablet the brush is not Frame 5 (its view runs under the marks);
        /// its chip has gone with the marks, and the brush moved off the
        /// stock bar on purpose, so no surface may resurrect it into the
        /// corner square it has left.
        /// </summary>
        bool Frame5BrushWanted =>
            addHexesOpen && !Frame5BrushAside
            && !PouchListOnScreen
            && !GraphicsPanelShown
            && !HexDetailHidesBrush;
        /// <summary>
        /// True only while the map is not flat and phoneRoot carries the decor-mode class; with
        /// phoneRoot null it is always false.
        /// </summary>
        bool Frame5BrushAside =>
            !FieldHooks.FlatMap() && phoneRoot != null
            && phoneRoot.ClassListContains("decor-mode");

        // Its chip is folded in while the detail reads the field's corner:
        // wait for the page to be left, not for it to be folded away, rather
        // than add rules to the hand's page.
        static bool HexDetailHidesBrush => FieldHooks.HexDetailOpen?.Invoke() ?? false;

        /// <summary>
        /// Asks again whether the brush belongs in its corner square now: on
        /// the phone it gives way from the moment the Colony pages and the
        /// pouch list open, and returns when they close. Applying the surface
        /// places or folds it; the place a square holds still is the decor
        /// corner square, which nothing here gives a place to.
        /// </summary>
        void RefreshFrame5Brush()
        {
            // Does nothing before Frame 5 is active or before the brush surface exists, which
            // happens in RegisterFrame5Surfaces.
            if (!Frame5 || fr5BrushSurface == null) return;
            // Assign is refreshed on every call, even when the brush state turns out to be
            // unchanged below.
            RefreshFrame5Assign();
            // The inverse of Frame5BrushWanted, with the brush-under-chip flag added, so a chip
            // opening over the brush also counts as aside.
            bool aside = !addHexesOpen || Frame5BrushAside || fr5BrushUnderChip
                         || PouchListOnScreen || GraphicsPanelShown
                         || HexDetailHidesBrush;
            // Only a change of state goes on, so SetShown runs once per transition and not on
            // every refresh.
            if (aside == fr5BrushAside) return;
            fr5BrushAside = aside;
            // The refresh always re-applies: between sites there is no Site
            // surface to apply, and a last state from the last site would do.
            fr5BrushSurface.SetShown?.Invoke(Surfaces.Shows(fr5BrushSurface));
        }

        /// <summary>
        /// Hides the tool column and the rail again, in case something else has shown them since
        /// ArrangeFrame5 hid them.
        /// </summary>
        void RefreshFrame5()
        {
            Show(frTools, false);
            Show(frRail, false);
        }

        /// <summary>
        /// Hung on the fold's geometry; see TouchHidden.RefreshTopBarFold for
        /// why it has to run then rather than after the Engine.Tick call.
        /// </summary>
        void PlaceTopRow5()
        {
            // Returns until ArrangeFrame5 has produced a plan at least once.
            if (fr5Places == null) return;
            // The pill sits on level ground only when the bar is hidden too;
            // the attach computes the rest itself.
            PlaceFrame5PillSite();
            HideTopBar5();
            // Both the strip and its words rectangle must be in the plan; with either one missing,
            // nothing below is moved.
            if (!fr5Places.TryGetValue("strip", out var strip)) return;
            if (!fr5Places.TryGetValue("strip words", out var rect)) return;
            // Hidden while a page is open or no Site surface is active; otherwise the null keyword
            // lets the stylesheet decide.
            var visibility = (PageOpen || !Surfaces.Active(SurfaceScope.Site))
                ? new StyleEnum<Visibility>(Visibility.Hidden)
                : new StyleEnum<Visibility>(StyleKeyword.Null);
            // wordsEnd runs left to right along the strip: it starts at the words rectangle's x
            // and grows past each element placed there.
            float wordsEnd = rect.x;
            // The resource numbers and uroot move out of the bottom-right
            // corner into this strip, aligned right, their icons on the
            // square grid; the compost arrow (an uproot variant) sits on the
            // pitch to the field's edge, as it does at the corner.
            // The calendar countdown sits just left of the exchange menu above.
            if (frCalendar != null && !frCalendar.ClassListContains("hidden") && SiteMode)
            {
                PlaceInStrip(frCalendar, wordsEnd, strip, visibility);
                // The calendar's current width plus an 8-pixel gap; a NaN width (not laid out yet)
                // leaves wordsEnd unchanged for this pass.
                if (!float.IsNaN(frCalendar.layout.width)) wordsEnd += frCalendar.layout.width + 8f;
            }
            // Without a resource block placed, the right limit stays at the end of the words
            // rectangle.
            float right = rect.xMax;
            if (frResources != null && !frResources.ClassListContains("hidden") && SiteMode
                && frResourceParts?.Bin != null && fr5Places.TryGetValue("compost arrow", out var arrow))
            {
                var bin = frResourceParts.Bin;
                if (bin is RoundButton binRound) binRound.Resize(arrow.width);
                // Sets the block's left edge so that the bin inside it lands on the arrow's x.
                // With the arrow at 300 and the bin 40 px into the block, the block starts at 260,
                // and that value becomes the right limit for the pack detail.
                right = arrow.x - (bin.worldBound.xMin - frResources.worldBound.xMin);
                if (!float.IsNaN(right))
                    PlaceInStrip(frResources, right, strip, visibility);
            }
            // The status band is styled only when a pack detail exists.
            if (packDetail == null) return;

            StyleStatusBand(true);

            const float gap = 4f;
            // Read before visibility is touched: the element takes a position and width only if it
            // was already displayed, and its visibility is updated either way.
            bool packWasShown = packDetail.style.display == DisplayStyle.Flex;
            if (packDetail.style.visibility != visibility)
                packDetail.style.visibility = visibility;
            if (!packWasShown) return;

            PlaceInStrip(packDetail, wordsEnd, strip, visibility);
            // The detail fills the space between the words and the resource block, less a 4-pixel
            // gap. With right at 260 and wordsEnd at 120, the width is 136; it is never negative.
            float width = Mathf.Max(0f, right - gap - wordsEnd);
            if (Differs(packDetail.style.width, width))
                packDetail.style.width = width;
        }

        // 9.5pt, the size the squares' letters are written in: the room the
        // squares were built for, and the mark a bar reduced below it names.
        static void FitWord(Label word, float width, float least,
            Func<string> room)
        {
            // Does nothing when the width is not yet known, is zero or below, or the label has no
            // text.
            if (float.IsNaN(width) || width <= 0f
                || string.IsNullOrEmpty(word.text)) return;
            float current = word.resolvedStyle.fontSize;
            // The size as it was written, so FitSheet's pass backward can
            // lay the bar out again once a second room is back.
            float nominal = SheetSize(word);
            // Measured at the sheet size rather than the current one, so a label already shrunk by
            // an earlier pass is judged against its full natural width.
            float natural = WideAtSheet(word);
            // Half a pixel under the room: the size is a position (comparing
            // the wide to the room exactly, as whole pixels, has one letter of
            // a long sentence at the least size, and a sentence made whole to
            // fit has the last letter touch the side of every square).
            float size = natural <= width
                ? nominal
                : Mathf.Floor(nominal * width / natural * 2f) / 2f;
            // Worked example: a nominal size of 9.5, natural width 120 and room 100 give floor(9.5
            // × 100 / 120 × 2) / 2, which is 7.5. With least at 8 this branch clamps the size to
            // 8, and the warning reports 120 × 8 / 9.5, about 101.1 pt needed.
            if (size < least)
            {
                // Settled once a fold asks every pass, so said once, not
                // sixty times a second: the sentence and the room in it.
                if (fitWordWarned.TryGetValue(word, out _) == false)
                {
                    // fitWordWarned is keyed by the label, so each label logs this at most once,
                    // however many passes reach it.
                    fitWordWarned.Add(word, null);
                    Debug.LogWarning($"Frame5: \"{word.text}\" needs "
                        + $"{natural * least / nominal:0.#} pt at the "
                        + $"least size, {least} pt, and has "
                        + $"{width:0.#} pt: {room()}. It stays at "
                        + $"{least} pt; this label does not say so again.");
                }
                size = least;
            }
            // The inline size is written only when it moves by more than 0.01, which avoids style
            // writes, and the relayout they cause, on repeated passes.
            if (Mathf.Abs(size - current) > 0.01f)
                word.style.fontSize = size;
        }

        // The size a sentence keeps: read from its own style when a column
        // already set one, and kept where the first pass recorded it when
        // this one has replaced it (the least size, which later reads would
        // otherwise remember as the way the words are made).
        static float SheetSize(Label word)
        {
            // The size is recorded in the label's userData the first time it is read, before
            // FitWord has written a size of its own. After that, the
            // recorded float always wins, even once FitWord has lowered the inline size.
            float current = word.resolvedStyle.fontSize;
            if (word.userData is not float)
                word.userData = current;
            return word.userData is float recorded ? recorded : current;
        }

        // What the sentence takes at its sheet size, from the bar's own text
        // rather than measured by a painter the bar does not yet have.
        static float WideAtSheet(Label word)
        {
            if (string.IsNullOrEmpty(word.text)) return 0f;
            // Measures at the current resolved size and scales to the sheet size: 90 px measured
            // at 7.5 pt reads as 90 × 9.5 / 7.5, which is 114 at a sheet size of 9.5.
            return word.MeasureTextSize(word.text, 0f, VisualElement.MeasureMode.Undefined,
                       0f, VisualElement.MeasureMode.Undefined).x * SheetSize(word)
                   / word.resolvedStyle.fontSize;
        }

        static void PlaceInStrip(VisualElement element, float left, Rect strip,
            StyleEnum<Visibility> visibility)
        {
            // Converts the strip's world coordinates into the parent's space by subtracting the
            // parent's world origin; with no parent, Rect.zero leaves them unchanged.
            var box = element.parent?.worldBound ?? Rect.zero;
            // A NaN width means the parent has not been laid out yet, so nothing is written this
            // pass.
            if (float.IsNaN(box.width)) return;
            var style = element.style;
            // Every write is guarded by Differs, so only values it reports as changed are
            // assigned.
            if (Differs(style.left, left - box.xMin)) style.left = left - box.xMin;
            if (Differs(style.top, strip.y - box.yMin)) style.top = strip.y - box.yMin;
            if (Differs(style.height, strip.height)) style.height = strip.height;
            if (style.visibility != visibility) style.visibility = visibility;
        }

        /// <summary>
        /// Frame 5's width rule reaches the bands over the plant sheet: its
        /// fixed count at this element's own width, under the header rather
        /// than level with it.
        /// </summary>
        void PlaceFrame5PlantBands()
        {
            // Only runs once a plan with a "Menu" entry exists.
            if (fr5Places == null || !fr5Places.ContainsKey("Menu")) return;
            foreach (var entry in touchStack.Entries)
            {
                // Only the info and animal panels are adjusted, and only when the stack has given
                // them a positive height.
                if ((entry.Element != frInfo && entry.Element != frAnimal)
                    || entry.Placed.height <= 0f) continue;
                // The panel's placed top converted to its parent's space, which is the coordinate
                // PlantHead and the band measure expect.
                float attach = entry.Placed.yMin - (entry.Element.parent?.worldBound.yMin ?? 0f);
                var head = Frame5Layout.PlantHead(fr5Places, attach, tabletActive);
                // A negative band reading becomes zero, so the header is never pulled upward by
                // its top margin.
                float inset = Mathf.Max(0f, head.Band(attach));
                // The left button's own size before it had one was nothing,
                // so the wide answered smaller than the band laid.
                float control = head.Control;
                float wide = head.ControlWidth;
                float reach = head.ControlReach;
                var header = entry.Element.Q(null, "fr-info-header");
                if (header is not null)
                {
                    // A side left as 0 is unset (FieldPlaces), so the margin
                    // always restates one, whatever the last reading was.
                    if (Differs(header.style.marginTop, inset))
                        header.style.marginTop = inset;
                    float squareInset = head.Inset;
                    if (Differs(header.style.marginRight, squareInset))
                        header.style.marginRight = squareInset;
                    // The animal panel takes only the two margins; header height and button sizes
                    // are set for the info panel alone.
                    if (entry.Element != frAnimal)
                    {
                        if (Differs(header.style.height, control))
                        {
                            header.style.height = control;
                            header.style.minHeight = control;
                        }
                        // The word and its measure move with the squares:
                        // they were written for the size the header was
                        // first meant to be, and a band past that size
                        // buried both under it.
                        float glyph = SizeRules.GlyphOf(wide);
                        header.Query<Button>(null, "fr-info-button").ForEach(button =>
                        {
                            // The arrows lift above the plant sheet the way
                            // Frame 5's views buttons do: wide and tall over
                            // one band, and raised by the rise. The rest of
                            // the header's squares sit in front of the
                            // band; stacked here they would leave next's
                            // strip of the band without a finger.
                            float rise = button.ClassListContains("fr-info-page-arrow") ? reach : 0f;
                            // Returning here skips only this button, and only when its width,
                            // height and top margin already match.
                            if (!Differs(button.style.width, wide)
                                && !Differs(button.style.height, control + rise)
                                && !Differs(button.style.marginTop, -rise)) return;
                            // With control 44 and reach 12, an arrow is 56 tall, with a top margin
                            // of -12 and top padding of 12. It rises 12 above the header while its
                            // content stays level with the 44-high squares; for the other buttons,
                            // rise is 0 and all three values collapse to the plain square.
                            button.style.width = wide;
                            button.style.height = control + rise;
                            button.style.marginTop = -rise;
                            button.style.paddingTop = rise;
                            button.style.marginLeft = button.style.marginRight = 0f;
                            var mark = button.Q<VectorIcon>();
                            if (mark != null) mark.style.width = mark.style.height = glyph;
                        });
                    }
                }
            }
        }


        VisualElement PassingList(VisualElement parent, params string[] classes)
        {
            // Passes answers true only for a point inside the compost bin, and only while the bin
            // is enabled in the hierarchy and OverlayStack has a box for it.
            var list = new PassingBox { Passes = point =>
            {
                var bin = frResourceParts?.Bin;
                return bin != null && bin.enabledInHierarchy
                       && OverlayStack.BoxOf(bin) != null
                       && bin.ContainsPoint(bin.WorldToLocal(point));
            }};
            // Classes are added before the list joins the parent, so it enters the tree already
            // styled.
            foreach (var cls in classes) list.AddToClassList(cls);
            parent.Add(list);
            return list;
        }

        /// <summary>
        /// Registers each screen element that panels must avoid. Each one takes a lambda that is
        /// evaluated when the stack asks, so it always returns the element's box at that moment, or
        /// null when there is none.
        /// </summary>
        void AddFrame5Obstacles()
        {
            // Elements along the top register with Grow.Down; those from Assign on, which sit
            // lower on the screen, register with Grow.Up.
            touchStack.AddObstacle("strip", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(fr5Strip!));
            // The bar and the chip under it make one fused pair: the bar
            // stops at the chip's top, and the pair stops above the grid.
            touchStack.AddObstacle("pill", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(fr5Pill!));
            touchStack.AddObstacle("stock strip", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(fr5Stock!));
            touchStack.AddObstacle("stock handle", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(fr5StockHandle!));
            touchStack.AddObstacle("tracker", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(fr5Tracker!));
            touchStack.AddObstacle("Assign", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(fr5Assign!));
            // Above the marks' column, or of it: the tablet's touch menu
            // reaches the left end from no seventh verb.
            if (fr5TurnLeft != null)
            {
                touchStack.AddObstacle("Turn left", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(fr5TurnLeft));
                touchStack.AddObstacle("Turn right", OverlayStack.Grow.Up,
                    // Out of the chip's way under either chip state;
                    // parked in the compass's old place while the chip's
                    // toolbar is open, so the chip's repeat can take a
                    // turn without a choice fold.
                    () => fr5TurnRightUnderChip ? Frame5TurnRightPlace
                          : OverlayStack.BoxOf(fr5TurnRight!) ?? (fr5TurnRightOutOfChip ? Frame5TurnRightPlace : null));
            }
            // The brush reports Frame5BrushBox rather than its element's own box, so its recorded
            // place can still count while it is folded away.
            touchStack.AddObstacle("Brush", OverlayStack.Grow.Up, () => Frame5BrushBox);
            touchStack.AddObstacle("compass", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frCompass!));
            touchStack.AddObstacle("Decorate", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frDecor!));
            // Counts only while the decor sheet is open; a closed sheet returns null.
            touchStack.AddObstacle("decor sheet", OverlayStack.Grow.Up,
                () => !Frame5DecorSheetOpen ? null : OverlayStack.BoxOf(fr5DecorSheet!));
            touchStack.AddObstacle("raze question", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frRaze!));
            // The tool line's prompt answers the pointer: its words are what
            // it is on about, so where they are is kept clear of it too.
            touchStack.AddObstacle("tool line", OverlayStack.Grow.Up,
                () => OverlayStack.BoxOf(frToolLine!));
            // One obstacle per verb, named by its label.
            foreach (var (verb, _, label) in FrameVerbs)
            {
                touchStack.AddObstacle(label, OverlayStack.Grow.Up, () => Frame5VerbBox(verb, label));
            }
            // A second pass adds each verb's gear under the label plus " gear", so the two sets
            // never share a name.
            foreach (var (verb, _, label) in FrameVerbs)
            {
                touchStack.AddObstacle(label + " gear", OverlayStack.Grow.Up,
                    () => Frame5GearBox(verb, label));
            }
        }

        // ---- Frame 5's Plant and decor options -----------------------

        // Mode D, the new decorations: planting, uprooting and the decoration
        // tools all share the bottom bar; the decorations let that bar fold
        // into the Plant sheet above it.
        bool Frame5DecorD => Frame5 && !FieldHooks.FlatMap();

        /// <summary>
        /// Reads the stored flag, which may differ from what Frame5DecorD would compute now.
        /// </summary>
        public bool DecorOptionDForTest => fr5DecorD;

        /// <summary>
        /// Decor counts as on only when option D is set and phoneRoot carries the decor-mode class.
        /// </summary>
        bool Frame5DecorOn => fr5DecorD && phoneRoot != null && phoneRoot.ClassListContains("decor-mode");

        /// <summary>
        /// Lights count as open only in decor mode, with the colour strip built and lit.
        /// </summary>
        public bool Frame5DecorLightsOpenForTest => Frame5DecorOn && decorColourStrip != null && decorColourStripLit;

        public bool Frame5DecorSheetOpen => Frame5DecorOn && fr5DecorSheetShown;

        public string? Frame5DecorLitTabForTest => fr5DecorLitTab;

        // The folded bar's kind ("decor" or "rooms"), or null when no sheet
        // bar shows, for a test to read the grammar routing by.
        public string? Frame5DecorBarStateForTest =>
            !Frame5DecorOn || fr5DecorSheetShown ? null : fr5DecorBarState?.Split('|')[0];

        // The swatch strip's colours in play, as at RoomIcon's one override:
        // on the tablet's eight-square corner square the decorations colour
        // every tile and show it, where the phone's shared corner square
        // keeps its three.
        bool Frame5DecorColours => fr5DecorD && touchActive;

        /// <summary>
        /// The name a sheet label keeps: a colour variant shares one word
        /// ("Brick slab", not "Brick slab (Brick)"), and a lantern lost its
        /// "stone" (FillDecorSheet's and DecorSheetTiles' one rule).
        /// </summary>
        internal static string Frame5DecorTileName(string name)
        {
            // Ordinal search, so culture settings never change the match.
            int marker = name.IndexOf(" (", StringComparison.Ordinal);
            // The cut is made only when " (" appears after the first character: "Brick slab
            // (Brick)" becomes "Brick slab", while a name starting with " (" is kept whole.
            if (marker > 0) name = name[..marker];
            // A case-sensitive replacement anywhere in the name: "Small stone lantern" becomes
            // "Small lantern".
            return name.Replace(" stone lantern", " lantern");
        }

        void EnterFrame5Decor()
        {
            // When TakeHeld returns true for the decorations, the call ends here, with no feedback
            // and no mode change.
            if (TakeHeld(fr5Decorations)) return;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            controller!.SetDecorMode(true);
            // The controller may refuse the switch; in that case no decor held state is set and
            // the sheet flag is left untouched.
            if (!controller.DecorMode) return;
            controller.HoldNoDecor();
            // Decor mode always opens with the sheet folded into its bar, and dirty asks for a
            // refresh.
            fr5DecorSheetShown = false;
            dirty = true;
        }

        /// <summary>
        /// Only asks the controller to leave decor mode; the sheet's shown flag is left as it is.
        /// </summary>
        void LeaveFrame5Decor()
        {
            Feedback.Raise(Feedback.Kind.ToolChanged);
            controller!.SetDecorMode(false);
        }

        /// <summary>
        /// The Plant sheet: the decorations' staff, read-out, catalogue and
        /// Uproot, dropped onto their tab. It floats over the field, behind
        /// the field pages.
        /// </summary>
        void BuildFrame5DecorSheet()
        {
            // An absolutely positioned child of phoneRoot, so it floats over the field rather than
            // taking part in its flow; phoneRoot must already exist.
            fr5DecorSheet = new VisualElement { name = "frame-decor-sheet" };
            fr5DecorSheet.AddToClassList("fr5-decor-sheet");
            fr5DecorSheet.AddToClassList("fr5-decor");
            fr5DecorSheet.style.position = Position.Absolute;
            // PlaceBehind is used only when the page layer is a sibling under the same root.
            phoneRoot!.Add(fr5DecorSheet);
            // The field pages open over every bar, this one included.
            if (frPageLayer?.parent == phoneRoot) fr5DecorSheet.PlaceBehind(frPageLayer);

            // The head holds the seeds return, the title and the fold control, in that order from
            // left to right.
            var head = Box(fr5DecorSheet, "fr5-decor-sheet-head");
            fr5DecorSheetSeeds = Frame5SeedsButton(head, "frame-decor-sheet-seeds");
            Text(head, "Decorations", "fr5-decor-sheet-title", "w7");
            fr5DecorSheetClose = CloseX(head, "frame-decor-sheet-close", () => ShowFrame5DecorSheet(false), "fr5-decor-sheet-x");
            // Down the sheet, not left: a <, however it is drawn, left people
            // to read it as a page turn (SmallButton's own arrow is a <).
            fr5DecorSheetClose.SetIcon(RoomIcon(VectorIcon.ChevronsDown(14f)),
                CloseXGlyph(fr5DecorSheetClose));
            fr5DecorSheetClose.tooltip = "Fold into the bar";

            fr5DecorSheetTabs = Box(fr5DecorSheet, "fr5-decor-sheet-tabs");
            fr5DecorSheetTabs.name = "decor-tabs";

            // Horizontal pages with both scrollers hidden and clamped touch scrolling, so a swipe
            // stops at either end instead of overshooting.
            fr5DecorPages = new ScrollView(ScrollViewMode.Horizontal)
            {
                name = "frame-decor-pages",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped
            };
            fr5DecorPages.AddToClassList("fr5-decor-pages");
            fr5DecorPages.contentContainer.AddToClassList("fr5-decor-pages-row");
            fr5DecorSheet.Add(fr5DecorPages);
            // Any scroll position change, including one made from code, updates which tab is
            // marked.
            fr5DecorPages.horizontalScroller.valueChanged += _ => MarkFrame5DecorTab();
            // The pages are refitted whenever the view's geometry changes, for example when the
            // sheet opens or the screen resizes.
            fr5DecorPages.RegisterCallback<GeometryChangedEvent>(_ => FitFrame5DecorPages());

            // Hidden directly first; from then on the registered surface decides, wanting it only
            // while decor is on and the sheet is marked shown.
            Show(fr5DecorSheet, false);
            // So the sheet's open state is the engine's fact, driving geometry,
            // prompts, the word, the tooltip's extent and the back chain.
            fr5DecorSheetSurface = RegisterFrame5Bar("frame5-decor-sheet", fr5DecorSheet,
                () => Frame5DecorOn && fr5DecorSheetShown);
            // Filled last, after the tabs and pages containers it populates exist.
            FillFrame5DecorSheet();
        }

        /// <summary>The sheet head's Plant return: the seeds cup at the
        /// folded bar's spot, leaving the decorations for planting.</summary>
        Button Frame5SeedsButton(VisualElement parent, string name)
        {
            // The text is empty because the label is added below as a separate Text child next to
            // the mark.
            var button = Btn(parent, "", () => LeaveFrame5Decor(), "fr5-decor-seeds");
            button.name = name;
            button.tooltip = "Back to planting";
            // Ignores picking, so taps on the mark reach the button beneath it.
            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("fr5-decor-seeds-mark");
            // The triangle is built with the direction (-1, 0).
            mark.Add(Frame5Shape.Triangle(new Vector2(-1f, 0f)));
            button.Add(mark);
            Text(button, "Seeds", "fr5-decor-seeds-word", "w6");
            return button;
        }

    }
}
