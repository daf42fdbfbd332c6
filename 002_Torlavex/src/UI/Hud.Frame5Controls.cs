/*
 * Builds, shows and places the frame-5 touch controls, and glides the ground so a newly selected
 * hex is not covered. Build methods create the discs, blocks and marks and register each with a
 * surface through RegisterFrame5Bar, along with a predicate that reports whether it is wanted.
 * Refresh methods set those wanted flags, then show each element by whether its surface shows.
 * Place methods size and position elements from the named rectangles in fr5Places and
 * fr5VerbPlaces. Box queries prefer the box OverlayStack reports for the drawn element and fall
 * back to the layout rectangle.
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
        // Test-only: each shown verb disc's place, size and bloom state.
        public string Frame5DiscsTraceForTest() =>
            string.Join("; ", FrameVerbs
                .Where(v => frCells.ContainsKey(v.Item1))
                .Select(v => (label: v.Item3, disc: frCells[v.Item1].Root))
                .Where(d => !(d.disc.resolvedStyle.display == DisplayStyle.None &&
                              d.disc.style.display.keyword == StyleKeyword.Undefined &&
                              d.disc.style.display.value == DisplayStyle.None))
                .Select(d =>
                {
                    (string label, VisualElement disc) = d;
                    IResolvedStyle style = disc.resolvedStyle;
                    // Only the classes among these three that the disc currently carries are
                    // listed, space-separated; the list is empty when it has none.
                    string classes = string.Join(" ", new[] { ToolBloomClass, ToolBloomStartClass, "fr5-pile-glide" }.Where(disc.ClassListContains));
                    return $"{label} ({disc.worldBound.center.x:0}, {disc.worldBound.center.y:0}) {disc.worldBound.width:0} of {disc.layout.width:0} pt, " +
                           $"opacity {style.opacity:0.00}, scale {style.scale.value.x:0.00}, display {style.display} [{classes}]";
                }));

        // Verbs under the chip always answer from the layout; the rest from
        // where they are drawn, falling back to the layout when out of the chip.
        Rect? Frame5VerbBox(Verb verb, string label)
        {
            if (fr5VerbsUnderChip.Contains(verb)) return Frame5VerbPlace(verb, label);
            Rect? box = OverlayStack.BoxOf(frCells[verb].Root);
            if (box.HasValue) return box;
            // With no drawn box, only a verb that is out of the chip falls back to its layout
            // place; any other verb gives null.
            return fr5VerbsOutOfChip.Contains(verb) ? Frame5VerbPlace(verb, label) : null;
        }

        public VisualElement FenceLineMarkForTest => fr5LineMark;

        /// <summary>
        /// Prefers a verb gear over a line mark, and gives null when the button holds neither.
        /// </summary>
        static VisualElement RimPartOf(FrameCell cell) =>
            cell.Button.Q(className: "verb-gear") ?? cell.Button.Q(className: LineMarkClass);

        void AddFenceLineMark(RoundButton disc)
        {
            var mark = new RoundPick
            {
                name = "fence-line-mark",
                tooltip = "Fence line: start a fence at the selected hex (or hold “Fence”)"
            };
            foreach (string cls in new[] { LineMarkClass, "pickable", "on-parent" })
                mark.AddToClassList(cls);
            VisualElement plate = Box(mark, new[] { "fr5-gear-plate" });
            // The plate and glyph ignore picking, so a touch on them lands on the mark itself.
            plate.pickingMode = PickingMode.Ignore;
            VectorIcon glyph = VectorIcon.LineMark(12f);
            glyph.StrokeToken = "disc-ink";
            glyph.pickingMode = PickingMode.Ignore;
            glyph.AddToClassList("glass-swap");
            mark.Add(glyph);
            Sandstone.Rim(mark, "fence-line", new VisualElement[] { plate, glyph });
            GlassGlyph.AttachCentred(mark, "line-mark", 72f, null);
            // Both the pointer-down and click handlers capture this one local and pass it by ref,
            // so a press recorded on down is visible to the later click.
            bool pressed = false;
            mark.RegisterCallback<PointerDownEvent>(e => FenceLineMarkDown(e, ref pressed), TrickleDown.TrickleDown);
            // Stopping pointer-up here, in the trickle-down phase, keeps it from reaching the disc
            // under the mark.
            mark.RegisterCallback<PointerUpEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
            mark.RegisterCallback<ClickEvent>(e => FenceLineMarkClick(e, ref pressed), TrickleDown.TrickleDown);
            disc.Add(mark);
            fr5LineMark = mark;
            // The mark is built hidden; it shows only when something later shows it.
            Show(mark, false);
        }

        Rect? Frame5GearBox(Verb verb, string label)
        {
            if (!frCells.TryGetValue(verb, out FrameCell cell)) return null;
            if (!fr5Gears.TryGetValue(verb, out VisualElement gear))
                fr5Gears[verb] = gear = RimPartOf(cell);
            if (gear == null) return null;
            if (fr5VerbsUnderChip.Contains(verb)) return Frame5GearPlace(verb, label);
            Rect? box = OverlayStack.BoxOf(gear);
            if (box.HasValue) return box;
            // Falls back to the layout only for an out-of-chip verb whose gear is not hidden.
            return !fr5VerbsOutOfChip.Contains(verb) || gear.ClassListContains("hidden") ? null : Frame5GearPlace(verb, label);
        }

        /// <summary>
        /// Unlike Frame5GearBox, this queries the rim part afresh on each call instead of using the
        /// fr5Gears cache.
        /// </summary>
        bool GearShows5(Verb verb) =>
            frCells.TryGetValue(verb, out FrameCell cell) &&
            RimPartOf(cell) is VisualElement gear && !gear.ClassListContains("hidden");

        Rect? Frame5GearPlace(Verb verb, string label)
        {
            if (fr5VerbPlaces == null) return null;
            string part = Frame5Layout.RimPart(label);
            // Reads the "<part> touch" rectangle, so a label with no rim part, a missing rectangle
            // or a detached cell gives null.
            if (part == null || !fr5VerbPlaces.TryGetValue(part + " touch", out Rect place) ||
                !frCells.TryGetValue(verb, out FrameCell cell) || cell.Root.parent == null)
                return null;
            // The place is shifted by the label's pile shift in the parent's local space, then
            // converted to world space.
            return cell.Root.parent.LocalToWorld(Shifted(place, Frame5PileShift(label)));
        }

        // The plank backs the words of every shown verb, from 9pt above the
        // Collect-word row to 2pt below it, 7pt wider on each side.
        void PlaceFrame5Plank()
        {
            if (fr5VerbPlaces == null || fr5VerbPlank == null) return;
            if (TouchHidden.VerbInfo || !fr5VerbPlaces.ContainsKey("Collect word"))
            {
                Show(fr5VerbPlank, false);
                return;
            }
            // Starting at the extremes means that, if no shown verb has a word place, left stays
            // above right and the plank hides.
            float left = float.MaxValue;
            float right = float.MinValue;
            void Span(string name)
            {
                if (!fr5VerbPlaces.TryGetValue(name + " word", out Rect word)) return;
                left = Mathf.Min(left, word.xMin);
                right = Mathf.Max(right, word.xMax);
            }
            foreach (var (verb, _, label) in FrameVerbs)
                if (Surfaces.Shows(fr5VerbSurfaces[verb])) Span(label);
            if (fr5FollowSurface != null && Surfaces.Shows(fr5FollowSurface)) Span("Raze");
            if (fr5ShooSurface != null && Surfaces.Shows(fr5ShooSurface)) Span("Fertilize");
            Show(fr5VerbPlank, left < right);
            if (left >= right) return;
            Rect collect = fr5VerbPlaces["Collect word"];
            // For example, with words spanning x 40 to 200 and the Collect word at y 300 to 314,
            // the plank covers x 33 to 207 and y 291 to 316.
            Place(fr5VerbPlank, Rect.MinMaxRect(left - PlankPast, collect.y - PlankOverDisc, right + PlankPast, collect.yMax + PlankUnderWords));
        }

        float Frame5VerbFoot
        {
            get
            {
                // Without a selection place or a menu box there is no reference point, so the foot
                // is 0.
                if (fr5VerbPlaces == null || fr5MenuBox == null || !fr5VerbPlaces.TryGetValue("selection", out Rect selection))
                    return 0f;
                float foot = float.NegativeInfinity;
                if (!TouchHidden.VerbInfo && fr5VerbPlaces.TryGetValue("Collect word", out Rect collect))
                    foot = collect.yMax + 2f;
                else
                    foreach (string name in Frame5Layout.VerbNames)
                        if (fr5VerbPlaces.TryGetValue(name, out Rect place))
                            foot = Mathf.Max(foot, place.yMax);
                // The foot is measured from the selection place's bottom, then moved to the menu
                // box. For example, a menu bottom of 800, a selection bottom of 600 and a Collect
                // bottom of 500 give 800 − 600 + 502 = 702.
                return float.IsNegativeInfinity(foot) ? 0f : fr5MenuBox.worldBound.yMax - selection.yMax + foot;
            }
        }

        /// <summary>
        /// True while frame 5 has exactly one selected hex that EaseFrame5Selection has not yet
        /// eased.
        /// </summary>
        public bool Frame5EasePendingForTest =>
            Frame5 && controller?.Selection is { Count: 1 } sel &&
            sel.First() != fr5EasedHex;

        public float Frame5VerbFootForTest => Frame5VerbFoot;

        static bool Frame5Selected(SelectView select) =>
            select != null && select.Hexes + select.Goats + select.Cows + select.FencePosts > 0;

        /// <summary>
        /// The filter menu always counts; a hold menu counts only when it is anchored to the menu
        /// box group.
        /// </summary>
        bool MenuHasBox => Frame5 && (FilterMenuOpen || HoldMenuShown) && (FilterMenuOpen || holdAnchor?.Group == fr5MenuBox);
        bool BlockWaits => MenuHasBox;

        /// <summary>Frame 5's disc for an animal action in place of the block's text button:
        /// the verb's icon and word on a round disc in the phone root, running the verb.</summary>
        Button MakeFollowButton(Button old, Verb verb, string icon, string label)
        {
            Frame5Layout.Sizes s = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            var disc = new RoundButton(old?.name ?? "frame-" + icon, s.Button, () =>
            {
                Feedback.Raise(Feedback.Kind.ActionSent);
                controller.RunVerb(verb);
            });
            disc.AddToClassList("fr5-animal-action");
            disc.SetIcon(NewActionIcon(icon), CloseXTouchDesktop);
            disc.Word = label;
            disc.style.position = Position.Absolute;
            old?.RemoveFromHierarchy();
            phoneRoot.Add(disc);
            return disc;
        }

        void BuildFrame5Block()
        {
            // Every block glyph is plain white, except those on way-x discs.
            foreach (VisualElement c in new VisualElement[] { frInfo, frAnimal })
                c.Query<VectorIcon>().ForEach(icon =>
                {
                    // An icon inside a way-x disc keeps its token stroke.
                    if (icon.GetFirstAncestorOfType<RoundButton>()?.ClassListContains(WayXClass) ?? false) return;
                    icon.StrokeToken = null;
                    icon.Stroke = Color.white;
                });
            frAnimalFollow = MakeFollowButton(frAnimalFollow, Verb.Follow, "follow", "Follow");
            frAnimalShoo = MakeFollowButton(frAnimalShoo, Verb.Shoo, "shoo", "Shoo");
            // Each block shows through its own surface on the site.
            fr5FollowSurface = RegisterFrame5Bar("frame5-follow", frAnimalFollow, () => fr5FollowWanted);
            fr5ShooSurface = RegisterFrame5Bar("frame5-shoo", frAnimalShoo, () => fr5ShooWanted);
            fr5InfoSurface = RegisterFrame5Bar("frame5-block", frInfo, () => fr5InfoWanted);
            fr5AnimalSurface = RegisterFrame5Bar("frame5-animal-name", frAnimal, () => fr5AnimalWanted);

            BuildFrame5PouchList();
        }

        void RefreshFrame5Block(bool hexes, bool animal, SelectView select)
        {
            // A missing tutorial, or a HexInfoUnlocked of null, still lets the info block show;
            // only an explicit false blocks it.
            fr5InfoWanted = hexes && !BlockWaits && tutorial?.HexInfoUnlocked != false;
            fr5AnimalWanted = animal && !BlockWaits;
            ShowPlantList(frInfo, fr5InfoSurface);
            ShowPlantList(frAnimal, fr5AnimalSurface);
            // Follow's bar waits on the animal block's own case:
            // a goat selection gets the block AND its Follow/Shoo pair.
            fr5FollowWanted = animal;
            // A selection with no Shoo verb gives null here, which is not true, so Shoo stays
            // unwanted.
            fr5ShooWanted = animal && select.Verbs.FirstOrDefault(v => v.Verb == Verb.Shoo)?.Enabled == true;
            // Each button follows its surface's decision, not the wanted flag directly.
            Show(frAnimalFollow, Surfaces.Shows(fr5FollowSurface));
            Show(frAnimalShoo, Surfaces.Shows(fr5ShooSurface));
            // The plank is placed last because it reads which follow and shoo surfaces now show.
            PlaceFrame5Plank();
            ((RoundButton)frAnimalFollow).SetOn(animal && select.Verbs.FirstOrDefault(v => v.Verb == Verb.Follow)?.Active == true);
        }

        // The block unfolds from a 0.8 vertical scale and 0.2 alpha over
        // 0.14s of real time, decelerating.
        void ShowPlantList(VisualElement list, Surface surface)
        {
            bool wasHidden = Surfaces.Shows(surface);
            // An unfold plays only when the surface shows and the list is still hidden, so a list
            // already on screen does not replay it.
            bool reveal = wasHidden && list.ClassListContains("hidden");
            Show(list, wasHidden);
            if (reveal) UnfoldList(list);
        }

        void UnfoldList(VisualElement list)
        {
            const float dur = 0.14f;
            float start = Time.unscaledTime;
            list.style.scale = new StyleScale(new Scale(new Vector2(1f, 0.8f)));
            list.style.opacity = 0.2f;
            // The handle is declared before it is assigned so that the callback can pause itself
            // when done.
            IVisualElementScheduledItem step = null;
            step = list.schedule.Execute(() =>
            {
                float u = Mathf.Clamp01((Time.unscaledTime - start) / dur);
                if (u >= 1f)
                {
                    // Clearing to StyleKeyword.Null drops the inline values, so the stylesheet's
                    // scale and opacity apply again.
                    list.style.scale = StyleKeyword.Null;
                    list.style.opacity = StyleKeyword.Null;
                    step.Pause();
                    return;
                }
                // This is a cubic ease-out. Halfway through, at u = 0.5, d is 0.875, which gives a
                // vertical scale of 0.975 and an opacity of 0.9.
                float d = 1f - (1f - u) * (1f - u) * (1f - u);
                list.style.scale = new StyleScale(new Scale(new Vector2(1f, Mathf.Lerp(0.8f, 1f, d))));
                list.style.opacity = Mathf.Lerp(0.2f, 1f, d);
            }).Every(0);
        }

        // A countable middle ("7b", "6w") reads "Size 7b"; anything else,
        // such as "Unknown", shows as it is.
        public static string SizeWords(string middle) =>
            string.IsNullOrEmpty(middle) || !char.IsDigit(middle[0]) ? middle ?? "" : $"Size {middle}";

        /// <summary>"now / cap" -> "now of cap seeds" (a lone number is the
        /// whole stock).</summary>
        public static string SeedWords(string seeds)
        {
            if (string.IsNullOrEmpty(seeds) || seeds == "—") return "";
            string[] p = seeds.Split('/');
            // For example, "3/10" gives "3 of 10 seeds", "1" gives "1 seed" and "4" gives "4
            // seeds". A string with more than one slash falls to the last branch as it stands.
            return p.Length == 2 ? $"{p[0]} of {p[1]} seeds" : (seeds == "1" ? "1 seed" : $"{seeds} seeds");
        }

        // The touch fence-line mark: a primary press is recorded on down, and the click that
        // follows it starts a fence line (with feedback when one started); both are stopped so
        // the fence disc underneath never fires.
        void FenceLineMarkDown(PointerDownEvent e, ref bool pressed)
        {
            e.StopPropagation();
            pressed = e.button == 0 || e.pointerType == PointerType.touch;
        }

        void FenceLineMarkClick(ClickEvent e, ref bool pressed)
        {
            e.StopPropagation();
            if (!pressed) return;
            pressed = false;
            if (StartFenceLineByTouch()) Feedback.Raise(Feedback.Kind.ToolChanged);
        }

        // A window point (measured from the bottom) in the panel's points.
        static Vector2 PanelPoint(Vector2 window, IPanel panel)
            => RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, Screen.height - window.y) * ActionToast.CaptureScale);

        void EaseFrame5Selection()
        {
            IReadOnlyCollection<string> sel = controller.Selection;
            // Any selection that is not a single hex clears the memory, so reselecting the same
            // hex later eases again.
            if (sel.Count != 1) { fr5EasedHex = null; return; }
            string hex = sel.First();
            if (hex == fr5EasedHex) return;
            IPanel panel = root.panel;
            if (panel == null) return;
            // Glide the ground so the new hex clears the pouch list, or else
            // the block column.
            if (!controller.Site.CellsByIndex.TryGetValue(hex, out var cell) ||
                WindowPoint(cell.x, cell.z, 0f) is not Vector2 point)
            { fr5EasedHex = hex; return; }
            Vector2 pg = PanelPoint(point, panel);
            Rect menuBox = fr5MenuBox.worldBound;
            Vector2 phoneAt = phoneRoot.worldBound.position;
            float leftEdge = Mathf.Min(menuBox.xMin, phoneAt.x + fr5PlantColumn.x);
            int rows = Mathf.Min(current?.SelectThenAct?.PlantRows?.Count ?? 0, InfoRowsPerPage);
            var phF = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            float listTop = phoneAt.y + Frame5PlantRowsTop(Frame5PlantTop) + rows * phF.PlantRow;
            // Gives window pixels per panel point. If 100 window pixels span 50 panel points, each
            // point of overlap needs a glide of 2 pixels.
            float pxPerPix = 100f / Mathf.Max(0.01f, PanelPoint(point + Vector2.right * 100f, panel).x - pg.x);
            bool eased = true;
            bool clearedList = false;
            if (PouchListOnScreen)
            {
                Rect listShown = Frame5ListShownBox;
                // The on-screen box is widened rightward to the full list box's right edge.
                Rect listOnScreen = Rect.MinMaxRect(listShown.xMin, listShown.yMin, Mathf.Max(listShown.xMax, Frame5ListBox.xMax), listShown.yMax);
                if (pg.x - PhotoWordsProbeSize < listOnScreen.xMax &&
                    pg.y + PhotoWordsProbeSize > listOnScreen.yMin &&
                    pg.y - PhotoWordsProbeSize < listOnScreen.yMax)
                {
                    // Pushes the hex right until it clears the list by the probe size. For
                    // example, with a list edge of 200, a probe of 20 and a hex at 180, it moves
                    // 40 points times pxPerPix.
                    eased = controller.GlideGround(point, point + Vector2.right * ((listOnScreen.xMax + PhotoWordsProbeSize - pg.x) * pxPerPix));
                    clearedList = true;
                }
            }
            // The column check runs only if the list was not cleared. It pushes the hex left past
            // the column edge when the hex sits near the band above listTop or below the menu box.
            if (!clearedList && pg.x + PhotoWordsProbeSize > leftEdge &&
                (pg.y - PhotoWordsProbeSize < listTop || pg.y + PhotoWordsProbeSize > menuBox.yMax))
                eased = controller.GlideGround(point, point + Vector2.left * ((pg.x + PhotoWordsProbeSize - leftEdge) * pxPerPix));
            // When GlideGround reports false, the hex stays un-eased and the next call tries
            // again.
            if (eased) fr5EasedHex = hex;
        }

        void OpenFrame5BrushMenu(List<(string title, string subtitle, Action action, bool primary)> choices)
        {
            // Falls back to 320 wide before the menu box has a laid-out width.
            float width = fr5MenuBox.worldBound.width > 0 ? fr5MenuBox.worldBound.width : 320f;
            OpenHoldMenu(new SheetAnchor
            {
                Group = Frame5BrushMenuGroup(width), Control = frBrush,
                Side = SheetSide.Above, GridWidth = width
            }, choices.ToArray());
        }

        VisualElement Frame5BrushMenuGroup(float width)
        {
            VisualElement group = frBrush;
            // The menu's left edge is the brush's left edge, clamped inside the touch-safe inset
            // of the root.
            float x = Mathf.Max(frBrush.worldBound.xMin, root.worldBound.xMin + TouchSafe.xMin);
            // If the assign disc is drawn above the brush and overlaps the menu's horizontal span,
            // the menu anchors on the assign disc instead, so it opens above both.
            if (OverlayStack.BoxOf(fr5Assign) is Rect assign &&
                assign.yMin < frBrush.worldBound.yMin - 0.5f && assign.xMin < x + width && assign.xMax > x)
                group = fr5Assign;
            return group;
        }

        void PlaceFrame5Slots()
        {
            if (fr5Places == null) return;
            Frame5Layout.Sizes p = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            bool stacked = PouchStacked;
            // A stacked pouch rises by the back offset and sizes its rows
            // to one five-slot body.
            frBottom.style.top = fr5Places["slot 1"].y - (stacked ? Frame5Layout.BackUp(tabletActive) : 0f);
            if (stacked)
                frPouchRows.Size(5f * p.SlotPitch, p.SlotHeight, Frame5Layout.BackRight(tabletActive), Frame5Layout.BackUp(tabletActive));
            PlaceFrame5TenSlots(stacked);
            PlaceFrame5List();
            PlaceFrame5Turn();
        }

        void BuildFrame5Discs()
        {
            fr5Strip = Box(null, new[] { "fr5-strip" });
            fr5StripCap = Box(fr5Strip, new[] { "fr5-strip-cap" });
            // The cap never takes a touch.
            fr5StripCap.pickingMode = PickingMode.Ignore;
            // Inserting at index 0 puts the strip first among phoneRoot's children, so the
            // elements added after it draw over it.
            phoneRoot.Insert(0, fr5Strip);
            BuildFrame5Edges();
            Frame5Layout.Sizes p = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            frGlobe?.RemoveFromHierarchy();
            frBank?.RemoveFromHierarchy();
            BuildFrame5Pill();
            // The old brush is kept so it can be removed once the new one has taken its icon and
            // label.
            Button oldBrush = frBrush;
            var brush = new RoundButton("frame-brush", p.Button, () =>
            {
                // A click that TakeHeld claims does nothing further.
                if (TakeHeld(frBrush)) return;
                Feedback.Raise(Feedback.Kind.ToolChanged);
                controller.ToggleAddHexes();
            }, 44);
            brush.AddToClassList(HexPlusClass);
            frCompass.AddToClassList(CornerClass);
            // The compass needle and the hex-plus glyph both sit on cream.
            phCompass.OnCream = true;
            brush.style.position = Position.Absolute;
            frBrush = brush;
            frBrushIcon.OnCream = true;
            // The icon is detached before SetIcon adds it to the new disc.
            frBrushIcon.RemoveFromHierarchy();
            brush.SetIcon(frBrushIcon, 22f);
            brush.AddToClassList(GlassDiscClass);
            Sandstone.DressRinged(brush, "hex-plus-glyph", frBrushIcon);
            GlassGlyph.Attach(brush, "hex-plus", 26f, frBrushIcon);
            frBrushLabel.RemoveFromHierarchy();
            brush.Add(frBrushLabel);
            fr5BrushSize = Text(brush, "", "fr5-brush-size", "w7", "tabular");
            oldBrush.RemoveFromHierarchy();
            phoneRoot.Add(brush);
            fr5Assign = new RoundButton("frame-assign", p.Button, TogglePouchList, 44);
            BuildFrame5AssignTab();
            fr5Assign.style.position = Position.Absolute;
            phoneRoot.Add(fr5Assign);
            if (Frame5DecorD) BuildFrame5Decorations();
            BuildFrame5Photo();
            BuildFrame5Tracker();
            BuildFrame5Turn();
            RegisterFrame5Surfaces();
        }

        // The two turn discs sit behind the page layer when it shares
        // their parent.
        void BuildFrame5Turn()
        {
            float size = Frame5Layout.TurnDisc(InterfaceLayout.Tablet);
            fr5TurnLeft = CreateFrame5Turn("frame-turn-left", true, 1, size);
            fr5TurnRight = CreateFrame5Turn("frame-turn-right", false, -1, size);
            // Both turn discs pick by circle rather than by their bounding box.
            fr5TurnLeft.PickByCircle = fr5TurnRight.PickByCircle = true;
            frBrush.RemoveFromClassList(CornerClass);
            if (frPageLayer?.parent == phoneRoot)
            {
                fr5TurnLeft.PlaceBehind(frPageLayer);
                fr5TurnRight.PlaceBehind(frPageLayer);
            }
            // Only the right disc's surface is kept in a field; the left one is registered but not
            // stored.
            RegisterFrame5Bar("frame5-turn", fr5TurnLeft, Frame5TurnWanted, SurfaceScope.Field);
            fr5TurnRightSurface = RegisterFrame5Bar("frame5-turn-right", fr5TurnRight, Frame5TurnShowing, SurfaceScope.Field);
        }

        void PlaceFrame5Turn()
        {
            // Nothing is placed until the turn discs exist and the layout has a "Turn left" place.
            if (fr5TurnLeft == null || fr5Places == null || !fr5Places.ContainsKey("Turn left")) return;
            float size = Frame5Layout.TurnDisc(tabletActive);
            foreach (var (disc, place) in new[] { (fr5TurnLeft, "Turn left"), (fr5TurnRight, "Turn right") })
            {
                // Each disc is resized first, because tablet and phone use different sizes, then
                // placed in its named rectangle.
                disc.Resize(size);
                Place(disc, fr5Places[place]);
            }
        }
    }
}
