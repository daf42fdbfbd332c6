/*
 * Builds, lays out and shows the frame-5 verb rail of the touch HUD. BuildFrame5Cell makes one
 * cell per verb, and its first call also creates the shared verb row, menu box and done box.
 * ArrangeFrame5Verbs places every cell, gear, note and bar from a dictionary of named rectangles
 * and keeps those rectangles for the place helpers further down. RefreshFrame5Verbs and
 * CoverFrame5Verbs fill the fr5VerbsWanted and fr5VerbsUnderChip sets, which the surface
 * predicates registered in BuildFrame5Cell read, so each Show call reflects both sets. Cells must
 * be built before arranging or refreshing, because those methods index frCells and fr5VerbSurfaces
 * by verb.
 */
namespace Torlavex.UI
{
    using System.Collections.Generic;
    using System.Linq;

    using UnityEngine;
    using UnityEngine.UIElements;

    using Torlavex.Play;
    using Torlavex.Presentation;
    using static Torlavex.Play.Verb;

    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Builds one verb cell of the frame-5 rail: its disc, label, effect
        /// line, progress ring and cancel band. The shared verb row and the menu
        /// and done boxes are created along with the first cell.
        /// </summary>
        private FrameCell BuildFrame5Cell(Verb verb, string icon, string label,
            System.Action clicked, System.Action stop)
        {
            // One size set serves the whole call; the tablet sizes are used only while
            // InterfaceLayout.Tablet is true.
            Frame5Layout.Sizes s = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            // Only the first call enters here, because fr5VerbRow stays non-null afterwards, so
            // the shared row, plank and boxes exist exactly once however many cells are built.
            if (fr5VerbRow == null)
            {
                fr5VerbPlank = Box(phoneRoot, "fr5-verb-plank", "hidden");
                fr5VerbPlank.pickingMode = PickingMode.Ignore;
                fr5VerbRow = new PlantRow("frame-verb-row", s.Button, s.Pitch, maxLeaves: 3);
                phoneRoot.Add(fr5VerbRow);
                // The row starts hidden; RefreshFrame5Verbs later shows it or not through the
                // surface registered next, whose predicate reads fr5VerbRowWanted.
                Show(fr5VerbRow, false);
                fr5VerbRowSurface = RegisterFrame5Bar("frame5-verb-row", fr5VerbRow,
                    () => fr5VerbRowWanted);
                fr5MenuBox = Box(phoneRoot, "fr5-menu-box");
                fr5MenuBox.name = "frame5-menu-box";
                fr5MenuBox.pickingMode = PickingMode.Ignore;
                // The done box reuses the menu box's class and differs only by its element name,
                // which ArrangeFrame5Verbs does not rely on since it holds both boxes in fields.
                fr5DoneBox = Box(phoneRoot, "fr5-menu-box");
                fr5DoneBox.name = "frame5-done-box";
                fr5DoneBox.pickingMode = PickingMode.Ignore;
            }
            // The lowered label feeds every element name and class below, e.g. label "Raze" gives
            // "frame-raze-cell", "frame5-verb-raze" and "round-raze"; ToLowerInvariant keeps these
            // the same in every culture.
            string lowerLabel = label.ToLowerInvariant();
            FrameCell cell = new FrameCell { Text = label };
            cell.Root = Box(phoneRoot, "fr5-act", "hidden");
            cell.Root.name = "frame-" + lowerLabel + "-cell";
            // The dictionary indexer replaces any surface already stored for this verb, so
            // building the same verb twice leaves only the newer registration in the map.
            fr5VerbSurfaces[verb] = RegisterFrame5Bar("frame5-verb-" + lowerLabel, cell.Root,
                // A cell under the coach chip hides for the chip.
                () => fr5VerbsWanted.Contains(verb) && !fr5VerbsUnderChip.Contains(verb));
            RoundButton button = new RoundButton("frame-" + lowerLabel, s.Button, clicked);
            // Only the fence button is wired with PointWhilePressed.
            if (verb == Fence) PointWhilePressed(button, verb);
            button.AddToClassList("round-verb-ringed");
            button.AddToClassList("round-" + lowerLabel);
            cell.Root.Add(button);
            button.PickByCircle = true;
            // Ignore picking on the cell root means touches pass through the cell's empty area,
            // while its children, such as the button, can still be picked.
            cell.Root.pickingMode = PickingMode.Ignore;
            cell.Button = button;
            cell.Icon = NewActionIcon(icon);
            button.SetIcon(cell.Icon, CloseXTouchDesktop);
            Sandstone.Dress(button, cell.Icon);
            button.AddToClassList(GlassDiscClass);
            string glassGlyph = GlassGlyph.ForAction(icon);
            // ForAction returns null for icons without a glass glyph, and then nothing is
            // attached.
            if (glassGlyph != null) GlassGlyph.Attach(button, glassGlyph, 30f, stands: cell.Icon);
            // With TouchHidden.VerbInfo the label is a new Label that this method never adds to
            // the hierarchy; otherwise the button shows the word itself and the cell keeps a
            // reference to the button's word label.
            if (TouchHidden.VerbInfo) cell.Label = new UnityEngine.UIElements.Label(label);
            else { button.Word = label; cell.Label = button.WordLabel; }
            // Array.IndexOf returns -1 when the verb is absent, so only verbs listed in
            // EffectVerbs get an effect line.
            if (System.Array.IndexOf(EffectVerbs, verb) >= 0)
            {
                // When verb info is hidden, the effect line is built into a new element that is
                // never attached, so cell.Effect still exists for later code but does not draw
                // inside the cell.
                cell.Effect = BuildEffectLine(TouchHidden.VerbInfo ? new UnityEngine.UIElements.VisualElement() : cell.Root,
                    verb, 10f);
                TextFit.Shrink(cell.Effect.Plain, FrameRadius);
            }
            // Only the raze cell gets the confirmation label, and it is kept in the single field
            // fr5RazeYes, so building a second raze cell would overwrite that reference.
            if (verb == Raze)
            {
                fr5RazeYes = new Label(RazeYesLabel) { name = "frame-raze-yes", pickingMode = PickingMode.Ignore };
                fr5RazeYes.AddToClassList("fr5-raze-yes");
                fr5RazeYes.AddToClassList("w7");
                fr5RazeYes.AddToClassList("hidden");
                button.Add(fr5RazeYes);
            }
            // Collect and Raze get a round filter gear, which is then found through its
            // "verb-gear" class and restyled.
            if (verb == Collect || verb == Raze)
            {
                AddFilterGear(button, verb: verb, round: true);
                VisualElement verbGear = button.Q(null, "verb-gear");
                VisualElement plate = Box(null, "fr5-gear-plate");
                plate.pickingMode = PickingMode.Ignore;
                // Inserting at index 0 makes the plate the gear's first child, so UI Toolkit draws
                // it behind the gear icons.
                verbGear.Insert(0, plate);
                // The icon list is captured before Sandstone.Rim runs, so both loops touch exactly
                // the same original icons whatever Rim adds to the gear.
                List<VectorIcon> set = verbGear.Query<VectorIcon>().ToList();
                foreach (VectorIcon icon2 in set)
                {
                    icon2.StrokeToken = "disc-ink";
                    icon2.pickingMode = PickingMode.Ignore;
                    icon2.AddToClassList("glass-swap");
                }
                Sandstone.Rim(verbGear, "gear", plate);
                foreach (VectorIcon icon2 in set)
                    icon2.AddToClassList("sandstone-swap");
                GlassGlyph.AttachCentred(verbGear, "gear", 72f);
            }
            if (verb == Fence)
            {
                AddFenceLineMark(button);
            }
            // Each cell gets its own progress ring, hidden at first, and a cancel band bound to
            // the stop action for this verb.
            cell.Progress = new DiscProgress();
            cell.Progress.AddToClassList("fr5-progress");
            cell.Root.Add(cell.Progress);
            Show(cell.Progress, false);
            cell.Cancel = AddCancelBand(cell.Root, cell.Progress, "frame-" + lowerLabel + "-cancel", stop);
            return cell;
        }

        /// <summary>
        /// Lay the verb rail out from the frame-5 places: the menu and done
        /// boxes, the raze note, the follow and shoo discs, the decor bar, the
        /// tool line and every verb cell with its gear, then order the cells so
        /// each one sits in front of the cells its gear may meet.
        /// </summary>
        private void ArrangeFrame5Verbs(Dictionary<string, Rect> verbs, Frame5Layout.Sizes s,
            float width, float height)
        {
            // Keeping the places lets Frame5VerbPlace and Frame5PileShift map verbs to screen
            // rectangles between arranges.
            fr5VerbPlaces = verbs;
            if (fr5TutorialPileKey != null)
            {
                // Re-lay the tutorial pile against the new places.
                fr5TutorialPileKey = null;
                // Both fields are cleared before re-placing so the pile is computed again from the
                // new places; the tutorial is passed only in site mode.
                fr5TutorialPlaces = null;
                PlaceFrame5TutorialPile(tutorial != null && SiteMode ? tutorial : null);
            }
            Place(fr5MenuBox, verbs["selection"]);
            Rect selection = verbs["selection"];
            Rect raze = verbs["Raze"];
            // The note's right edge uses whichever is further left, the raze disc or its rim part;
            // e.g. raze xMin 300 and rim xMin 280 give 280.
            float razeLeft = verbs.TryGetValue(Frame5Layout.RimPart("Raze"), out Rect razeRim)
                ? Mathf.Min(raze.xMin, razeRim.xMin) : raze.xMin;
            float razeNoteLeast = Frame5Layout.RazeNoteLeast(tabletActive);
            // The raze note is pinned by its right and bottom edges, so it grows
            // leftward and upward as its text wraps.
            frRaze.style.left = StyleKeyword.Auto;
            // Converting to a right offset puts the note's right edge 6 units left of razeLeft;
            // e.g. root width 400 and razeLeft 280 give right 126, so the edge sits at x 274.
            frRaze.style.right = phoneRoot.layout.width - (razeLeft - 6f);
            frRaze.style.top = StyleKeyword.Auto;
            frRaze.style.bottom = phoneRoot.layout.height - raze.yMax;
            frRaze.style.width = StyleKeyword.Auto;
            // The note may be no wider than the selection, nor wider than the gap between its
            // right edge and the left limit from RazeNoteLeft.
            frRaze.style.maxWidth = Mathf.Min(selection.width,
                razeLeft - 6f - Frame5Layout.RazeNoteLeft(raze, fr5Places, fr5Safe.Left, razeNoteLeast));
            if (fr5RazeAll != null)
                fr5RazeAll.style.height = razeNoteLeast - CloseXTouchDesktop;
            fr5PlantColumn = verbs["plant list"];
            fr5PlantBottom = Frame5Layout.PlantBottom(verbs, tabletActive);
            // The done box wraps the raze and fertilize pair.
            Rect razePlace = verbs["Raze"], fertPlace = verbs["Fertilize"];
            // The box is the union of both rectangles; e.g. raze (300,500,60,60) and fertilize
            // (300,430,60,60) give a box from (300,430) to (360,560).
            Place(fr5DoneBox, Rect.MinMaxRect(
                Mathf.Min(razePlace.xMin, fertPlace.xMin), Mathf.Min(razePlace.yMin, fertPlace.yMin),
                Mathf.Max(razePlace.xMax, fertPlace.xMax), Mathf.Max(razePlace.yMax, fertPlace.yMax)));
            // The follow and shoo discs take the raze and fertilize places.
            foreach ((RoundButton button, string place) in new (RoundButton, string)[] { ((RoundButton)frAnimalFollow, "Raze"), ((RoundButton)frAnimalShoo, "Fertilize") })
            {
                // Each disc is resized to its place's width before it is placed, so the disc fills
                // the place it takes.
                button.PickByCircle = true;
                button.Resize(verbs[place].width);
                Place(button, verbs[place]);
            }
            if (frDecor != null)
            {
                // The parent check makes the reparenting, styling and bar registration happen only
                // on the first arrange; its predicate shows the bar in decor mode unless the
                // decor-D sheet is showing.
                if (frDecor.parent != phoneRoot)
                {
                    frDecor.RemoveFromHierarchy();
                    phoneRoot.Add(frDecor);
                    frDecor.AddToClassList("fr5-decor");
                    frDecor.Query<VectorIcon>().ForEach(icon => icon.StrokeToken = "disc-ink");
                    RegisterFrame5Bar("frame5-decor", frDecor,
                        () => phoneRoot.ClassListContains("decor-mode") && !(fr5DecorD && fr5DecorSheetShown));
                }
                if (Frame5DecorD)
                {
                    // The decor-D bar and sheet are built only while fr5DecorD is still false; the
                    // screen height is stored before placing them.
                    if (!fr5DecorD)
                    {
                        BuildFrame5DecorBar();
                        BuildFrame5DecorSheet();
                    }
                    fr5ScreenHeight = height;
                    PlaceFrame5DecorD();
                }
                else
                {
                    // Without decor-D, the bar's bottom sits on "slot 1" and its right edge a
                    // margin before turn right; e.g. menu x 20, turn right x 380, margin 10 and
                    // bar width 300 give areaEdge 370 and left max(20, 70) = 70.
                    Rect menu = fr5Places["Menu"];
                    float menuLeft = menu.x;
                    Rect turnRight = fr5Places["Turn right"];
                    float areaEdge = turnRight.x - s.Margin;
                    float left = Mathf.Max(menuLeft, areaEdge - Frame5DecorBarWidth);
                    if (Play.FieldHooks.FlatMap())
                    {
                        // On a flat map the bar keeps clear of the brush.
                        float floor = left;
                        left = Mathf.Max(floor, fr5Places["Brush"].xMax + s.Margin);
                    }
                    // Pushing left past the compass shrinks the bar rather than moving it, because
                    // the width passed below is areaEdge minus left; e.g. compass xMax 100 gives
                    // left 110 and width 260.
                    if (fr5Places.TryGetValue("compass", out Rect heading))
                        left = Mathf.Max(left, heading.xMax + s.Margin);
                    PlaceUp(frDecor, left, fr5Places["slot 1"].yMax, areaEdge - left);
                }
            }
            Rect toolLine = verbs["tool line"];
            PlaceUp(frToolLine, toolLine.x, toolLine.yMax, toolLine.width);
            foreach ((Verb verb, _, string place) in FrameVerbs)
            {
                FrameCell cell = frCells[verb];
                Rect box = verbs[place];
                // Gears and word bands are children of the cell root, so their layout rectangles
                // are turned into offsets from the cell's box.
                Rect Local(Rect fs) => new Rect(fs.x - box.x, fs.y - box.y, fs.width, fs.height);
                // A tutorial pile rectangle overrides the cell's home place, but the button is
                // still sized from the home box width.
                Place(cell.Root, fr5TutorialPlaces != null && fr5TutorialPlaces.TryGetValue(place, out Rect pile) ? pile : box);
                ((RoundButton)cell.Button).Resize(box.width);
                FitVerbBand(cell, Local(box), verbs.TryGetValue(place + " word", out Rect ownWord) ? Local(ownWord) : (Rect?)null);
                string part = Frame5Layout.RimPart(place);
                // A gear is placed only when the place has a rim part, the layout gives a "<part>
                // touch" rectangle, and the cell has a rim element.
                if (part != null && verbs.TryGetValue(part + " touch", out Rect gear) && RimPartOf(cell) is VisualElement gearRoot)
                {
                        // The gear root takes the touch rectangle, while the plate and rim take
                        // the part rectangle relative to it, so the drawn disc and the touch area
                        // can differ in size.
                        Place(gearRoot, Local(gear));
                        Rect parent = verbs[part];
                        VisualElement plate = gearRoot.Q(null, "fr5-gear-plate");
                        if (plate != null)
                            Place(plate, new Rect(parent.x - gear.x, parent.y - gear.y, parent.width, parent.height));
                        SandstonePiece rim = gearRoot.Q<SandstonePiece>();
                        if (rim != null)
                            Place(rim, new Rect(parent.x - gear.x, parent.y - gear.y, parent.width, parent.height));
                        VectorIcon gearGlyph = gearRoot.Q<VectorIcon>();
                        // The glyph is sized to half the part width, and its style is written only
                        // when Differs reports a change.
                        if (gearGlyph != null && Differs(gearGlyph.style.width, parent.width / 2f))
                        {
                            gearGlyph.style.width = parent.width / 2f;
                            gearGlyph.style.height = parent.width / 2f;
                        }
                        if (gearRoot is RoundPick pick)
                        {
                            // MayMeet is rebuilt from scratch on every arrange, listing only the
                            // other cells whose places GearMayMeet allows this gear to reach.
                            pick.MayMeet.Clear();
                            foreach ((Verb otherVerb, _, string otherPlace) in FrameVerbs)
                                if (otherVerb != verb && Frame5Layout.GearMayMeet(place, otherPlace, gear.center, verbs[otherPlace]))
                                    pick.MayMeet.Add(frCells[otherVerb].Root);
                        }
                }
            }
            // Put each cell in front of the cells its gear may meet, pass after
            // pass until nothing moves, at most one pass per verb.
            for (int pass = 0; pass < FrameVerbs.Length; pass++)
            {
                bool moved = false;
                foreach ((Verb verb, _, _) in FrameVerbs)
                {
                    VisualElement root = frCells[verb].Root;
                    // Cells that are not in the hierarchy, or that have no round-pick gear, take
                    // no part in the ordering.
                    if (root.parent is not { } layer)
                        continue;
                    if (RimPartOf(frCells[verb]) is not RoundPick pick)
                        continue;
                    foreach (VisualElement other in pick.MayMeet)
                        if (other.parent == layer && layer.IndexOf(root) < layer.IndexOf(other))
                        {
                            root.PlaceInFront(other);
                            moved = true;
                        }
                }
                // A pass with no move ends the loop early; the pass cap also ends it when two
                // cells list each other and would otherwise keep swapping.
                if (!moved) break;
            }
            // These fits run only after every cell has been placed and ordered.
            FitSlotBands();
            PlaceFrame5Decorations();
            PlaceFrame5Photo();
        }

        /// <summary>
        /// The element is anchored by its bottom edge with top left auto, so it grows upward; e.g.
        /// root height 800 and bottom 700 give a style bottom of 100.
        /// </summary>
        private void PlaceUp(VisualElement element, float left, float bottom, float width)
        {
            element.style.left = left;
            element.style.top = StyleKeyword.Auto;
            element.style.bottom = phoneRoot.layout.height - bottom;
            element.style.width = width;
        }

        /// <summary>
        /// Decide which verb cells the rail wants for the current selection,
        /// show them, set their on state and the fence line mark, then refresh
        /// the verb row, the plank and the hex-detail tab.
        /// </summary>
        private void RefreshFrame5Verbs(SelectView select)
        {
            // The selection is eased before anything is read from it.
            EaseFrame5Selection();
            // No verbs while a lone animal is selected, a move is held or the
            // decor mode is on.
            bool locks = (select != null && select.Animal != null && select.Hexes == 0)
                || controller.MoveHeld || controller.DecorMode;
            // Every verb shows when nothing locks the rail and either a frame-5 selection exists
            // or a tutorial is still unwon.
            bool showAll = !locks && (Frame5Selected(select) || (tutorial != null && !tutorial.Won));
            bool pathDrag = select?.PathActive == true;
            foreach ((Verb verb, _, _) in FrameVerbs)
            {
                FrameCell cell = frCells[verb];
                // Only rail entries, those with Slot below zero, count; a verb that appears only
                // in a slot gives a null entry.
                VerbView entry = select?.Verbs.FirstOrDefault(v => v.Verb == verb && v.Slot < 0);
                // Beyond showAll, a cell stays wanted while lit or active, and Fence and Delete
                // stay wanted during a path drag.
                bool wanted = showAll || cell.Root.ClassListContains("fr-lit")
                    || (entry != null && entry.Active)
                    || (pathDrag && (verb == Fence || verb == Delete));
                // The hex-detail hook returning null counts as closed, because only a true result
                // hides the fence.
                if (verb == Fence && Play.FieldHooks.HexDetailOpen?.Invoke() is true)
                    wanted = false;
                // Updating the set before Show lets the surface predicate registered for the cell
                // see the new wish together with the chip cover.
                if (wanted) fr5VerbsWanted.Add(verb);
                else fr5VerbsWanted.Remove(verb);
                Show(cell.Root, Surfaces.Shows(fr5VerbSurfaces[verb]));
                // && binds tighter than ||, so the button is on when its entry is active, or for
                // Raze while a raze confirmation is pending.
                ((RoundButton)cell.Button).SetOn(entry != null && entry.Active || verb == Raze && current?.RazeConfirmation != null);
                if (verb == Fence && fr5LineMark != null)
                    Show(fr5LineMark, FenceEntry.LineMarkShows(
                        FenceLineMark.On,
                        pathDrag,
                        tutorial == null || tutorial.Unlocked(Fence),
                        controller.FenceAroundOpen));
            }
            // The row is reset to unwanted on every refresh, so both its surface predicate and
            // ShowLeaves read false here.
            fr5VerbRowWanted = false;
            Show(fr5VerbRow, Surfaces.Shows(fr5VerbRowSurface));
            fr5VerbRow.ShowLeaves(fr5VerbRowWanted);
            PlaceFrame5Plank();
            RefreshFrame5HexDetailTab();
        }

        /// <summary>
        /// Track which verb cells, the turn-right bubble and the brush lie under
        /// the held-open touch coach, so they hide under it and come back once
        /// it moves away.
        /// </summary>
        private void CoverFrame5Verbs()
        {
            // With no coach held open, present and expanded, held is Rect.zero, and its zero width
            // means nothing below counts as covered.
            Rect held = CoachHeldOpen && touchCoach != null && !touchCoach.Collapsed ? touchCoach.Placed : Rect.zero;
            bool changed = false;
            foreach ((Verb verb, _, string place) in FrameVerbs)
            {
                // A verb is covered only while it is wanted and the coach meets its cell, or meets
                // its gear when the gear shows.
                bool overRail = held.width > 0 && fr5VerbsWanted.Contains(verb)
                    && ((Frame5VerbPlace(verb, place) is Rect at && OverlayStack.Meet(held, at))
                        || (GearShows5(verb) && Frame5GearPlace(verb, place) is Rect gear && OverlayStack.Meet(held, gear)));
                bool leftChip = !overRail && fr5VerbsUnderChip.Contains(verb);
                // HashSet Add and Remove return true only when membership changes, so changed
                // flags real changes only.
                changed |= overRail ? fr5VerbsUnderChip.Add(verb) : fr5VerbsUnderChip.Remove(verb);
                // A verb that has just left the chip while still showing is recorded as out of the
                // chip.
                if (leftChip && Surfaces.Shows(fr5VerbSurfaces[verb]))
                    fr5VerbsOutOfChip.Add(verb);
                else
                {
                    // Otherwise the verb is dropped from the out-of-chip set, except while the
                    // coach is up, the verb is uncovered and showing, and it has no overlay box
                    // yet; then its membership is kept.
                    if (!(held.width <= 0 || overRail) && Surfaces.Shows(fr5VerbSurfaces[verb]) && OverlayStack.BoxOf(frCells[verb].Root) == null)
                        continue;
                    fr5VerbsOutOfChip.Remove(verb);
                }
            }
            bool underTurn = held.width > 0 && Frame5TurnWanted()
                && Frame5TurnRightPlace is Rect turnAt && OverlayStack.Meet(held, turnAt);
            changed |= underTurn != fr5TurnRightUnderChip;
            bool wasUnderTurn = fr5TurnRightUnderChip;
            fr5TurnRightUnderChip = underTurn;
            // The bubble counts as out of the chip when it is uncovered and has just left, or was
            // already out while the coach is up and it has no overlay box, and its surface exists
            // and shows.
            fr5TurnRightOutOfChip = !underTurn && (wasUnderTurn
                || (fr5TurnRightOutOfChip && held.width > 0 && OverlayStack.BoxOf(fr5TurnRight) == null))
                && fr5TurnRightSurface != null && Surfaces.Shows(fr5TurnRightSurface);
            bool underBrush = held.width > 0 && Frame5BrushWanted
                && Frame5BrushPlace is Rect brushAt && OverlayStack.Meet(held, brushAt);
            bool brushChanged = underBrush != fr5BrushUnderChip;
            fr5BrushUnderChip = underBrush;
            // The brush is refreshed only when its cover changes, and the plank is re-placed only
            // when any cover changed.
            if (brushChanged) RefreshFrame5Brush();
            if (changed || brushChanged) PlaceFrame5Plank();
        }

        /// <summary>
        /// The brush disc's place in world coordinates, or null before the
        /// first placement.
        /// </summary>
        private Rect? Frame5BrushPlace
        {
            get
            {
                VisualElement holder = frBrush?.parent;
                // A null result means the brush has no parent yet or no "Brush" place is known.
                if (holder == null || fr5Places == null || !fr5Places.TryGetValue("Brush", out Rect box)) return null;
                return holder.LocalToWorld(box);
            }
        }

        /// <summary>
        /// While under the chip the computed place is used; otherwise the box comes from
        /// OverlayStack.BoxOf.
        /// </summary>
        private Rect? Frame5BrushBox => fr5BrushUnderChip ? Frame5BrushPlace : OverlayStack.BoxOf(frBrush);

        /// <summary>
        /// Whether the turn-right bubble is wanted: no room or capture panel
        /// open, and either the decor bar is built or the decor mode is off.
        /// </summary>
        private bool Frame5TurnWanted() =>
            !RoomOpen && !CapturePanelShown && (fr5DecorD || !phoneRoot.ClassListContains("decor-mode"));

        /// <summary>
        /// The turn-right bubble's place in world coordinates, or null before
        /// the first placement.
        /// </summary>
        private Rect? Frame5TurnRightPlace
        {
            get
            {
                VisualElement holder = fr5TurnRight?.parent;
                if (holder == null || fr5Places == null || !fr5Places.TryGetValue("Turn right", out Rect box)) return null;
                return holder.LocalToWorld(box);
            }
        }

        /// <summary>
        /// The verb cell's place in world coordinates, shifted by its tutorial
        /// pile offset, or null when it is not placed.
        /// </summary>
        private Rect? Frame5VerbPlace(Verb verb, string label)
        {
            // The places are null until ArrangeFrame5Verbs first runs.
            if (fr5VerbPlaces == null) return null;
            if (!fr5VerbPlaces.TryGetValue(label, out Rect box) || !frCells.TryGetValue(verb, out FrameCell cell) || !(cell.Root.parent is VisualElement holder))
                return null;
            // The home place is shifted by the pile offset before the holder maps it to world
            // coordinates.
            return holder.LocalToWorld(Shifted(box, Frame5PileShift(label)));
        }

        /// <summary>
        /// Only the position moves; e.g. (10,20,60,60) shifted by (5,-5) gives (15,15,60,60).
        /// </summary>
        private static Rect Shifted(Rect place, Vector2 by) => new Rect(place.position + by, place.size);

        // In a lesson the open verbs gather on the pile's path, in path order; outside one, or
        // before the verbs have places, every verb keeps its home place. The cells move only
        // when the open set changes.
        private void PlaceFrame5TutorialPile(Tutorial shown)
        {
            var order = shown == null || fr5VerbPlaces == null ? null
                : Frame5Layout.TutorialOrder(FrameVerbs.Where(v => shown.Unlocked(v.Verb)).Select(v => v.Place));
            var key = order == null ? null : string.Join(",", order);
            if (key == fr5TutorialPileKey) return;
            fr5TutorialPileKey = key;
            fr5TutorialPlaces = order == null ? null : Frame5Layout.TutorialPile(fr5VerbPlaces, order);
            if (fr5VerbPlaces == null) return;
            foreach (var (verb, _, place) in FrameVerbs)
                if (frCells.TryGetValue(verb, out var cell) && fr5VerbPlaces.TryGetValue(place, out Rect home))
                    Place(cell.Root, fr5TutorialPlaces != null && fr5TutorialPlaces.TryGetValue(place, out Rect pile) ? pile : home);
        }

        /// <summary>
        /// How far the tutorial pile moves a verb from its home place, or zero
        /// when no pile is laid out.
        /// </summary>
        private Vector2 Frame5PileShift(string label) =>
            fr5TutorialPlaces != null && fr5VerbPlaces != null
                && fr5TutorialPlaces.TryGetValue(label, out Rect tutorial)
                && fr5VerbPlaces.TryGetValue(label, out Rect home)
                ? tutorial.position - home.position
                : Vector2.zero;

        /// <summary>
        /// Each verb disc's place name, centre, layout width, drawn width,
        /// opacity and whether it shows, for tests.
        /// </summary>
        public List<(string Label, Vector2 Center, float HostWidth, float BandWidth, float Opacity, bool Shown)> Frame5DiscsForTest =>
            FrameVerbs.Where(v => frCells.ContainsKey(v.Verb)).Select(v =>
            {
                // A cell counts as shown only when its display is not None and it has a laid-out
                // width above zero, so cells not yet laid out read as hidden.
                VisualElement root = frCells[v.Verb].Root;
                return (v.Place, root.worldBound.center, root.layout.width, root.worldBound.width, root.resolvedStyle.opacity,
                    root.resolvedStyle.display != DisplayStyle.None && root.layout.width > 0);
            }).ToList();
    }
}
