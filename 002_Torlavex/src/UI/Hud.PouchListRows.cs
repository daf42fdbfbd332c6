/*
 * Builds and refreshes the touch layout's seed pouch list, turns pages into rooms or menus, quiets
 * finger input around a three-finger tap that closes the top tool, and places the assign tab,
 * brush and ten-slot strip controls, with accessors for test captures. RefreshPouchList rebuilds
 * rows only when a key built from target, pouch, sort, bank availability, tablet mode and listed
 * species changes, and otherwise updates seed counts in place. TickThreeFingerTap and the
 * trickle-down handlers share fingersQuietUntil: presses are recorded as they land and released
 * when three fingers go down. PlaceFrame5TenSlots rewrites fr5Places before the brush and assign
 * placers read it, so they must run after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Runs on every refresh: the Assign/Done word and the slot target classes update even
        /// while the list is hidden, and everything after the early return needs the list open.
        /// </summary>
        void RefreshPouchList(SiteViewModel view)
        {
            var live = PouchListShown;
            var assign = live ? "Done" : "Assign";
            if (fr5AssignWord.text != assign) fr5AssignWord.text = assign;
            // Bounded by both counts, so a pouch longer than the cell list never indexes past
            // frSlotCells.
            for (var i = 0; i < view.Pouch.Count && i < frSlotCells.Count; i++)
            {
                // A cell is marked only while the list is open and its SlotId equals
                // PouchListTarget; the ring is shown for the target here but not hidden for the
                // others.
                var wanted = live && view.Pouch[i].SlotId == PouchListTarget;
                frSlotCells[i].Root.EnableInClassList("fr5-slot-target", wanted);
                if (wanted) Show(frSlotCells[i].Ring, true);
            }
            if (!live) return;
            var available = view.BankAvailable;
            var target = view.Pouch.FirstOrDefault(p => p.SlotId == PouchListTarget);
            // A fr5ListTestMost of 0 suppresses the target species so no row is marked; with no
            // matching slot, target is null and so is the species.
            var targetSpecies = fr5ListTestMost == 0 ? null : target?.Species;
            // Maps each species to the Index of the first slot holding it; grouping keeps a
            // species held in two slots from making ToDictionary throw, e.g. oak in Index 2 and 5
            // gives oak→2.
            var slotOf = view.Pouch.Where(p => p.Species != null)
                .GroupBy(p => p.Species).ToDictionary(g => g.Key, g => g.First().Index);
            var shown = fr5ListTestHide == null ? view.Carried : view.Carried.Where(c => !fr5ListTestHide.Contains(c.Species)).ToList();
            // A negative fr5ListTestMost keeps every shown species; 0 or more keeps at most that
            // many, e.g. 3 keeps the first three.
            var listed = fr5ListTestMost >= 0 ? shown.Take(fr5ListTestMost).ToList() : shown;
            // Species are sorted ordinally, so reordering Carried alone never forces a rebuild.
            // Seed counts are left out because they are updated below without one. Example:
            // "s1|s1:oak,s2:|0|True|False|oak:Oak:False".
            var key = $"{PouchListTarget}|{string.Join(",", view.Pouch.Select(p => p.SlotId + ":" + p.Species))}" +
                      $"|{fr5ListSortIndex}|{available}|{tabletActive}|" +
                      string.Join(";", listed.OrderBy(c => c.Species, StringComparer.Ordinal)
                          .Select(c => $"{c.Species}:{c.Name}:{c.Unnamed}"));
            if (key != fr5ListKey)
            {
                fr5ListKey = key;
                RebuildPouchListRows(listed, slotOf, targetSpecies, available);
            }
            // The fits run every time, not only after a rebuild, because widths can change without
            // the key changing.
            FitFrame5List();
            FitPouchListHeader();
            var changedWords = false;
            foreach (var species in listed)
            {
                // Species whose seeds label was not built are skipped.
                if (!fr5ListCounts.TryGetValue(species.Species, out var seeds)) continue;
                var text = PouchListSeeds(species);
                if (seeds.text == text) continue;
                seeds.text = text;
                changedWords = true;
            }
            // Width is refitted only when some count's words actually changed.
            if (changedWords) FitPouchListWidth();
        }

        /// <summary>True while Sort's words do not fit the pouch-list header.</summary>
        public bool PouchListHeaderCut { get; private set; }

        /// <summary>True when the header could be measured at all.</summary>
        public bool PouchListHeaderMeasured { get; private set; }

        /// <summary>
        /// Cuts when the Sort chip's chrome (chip width minus value width) plus the full word's
        /// measured width plus the empty hint and an 8 pt gap exceeds the header width less half a
        /// point. Example: width 300, chrome 40, hint 50+8, words 200 gives 298, no cut; words 210
        /// gives 308, cut. A null header leaves both flags as they were.
        /// </summary>
        void FitPouchListHeader()
        {
            if (fr5ListHeader == null) return;
            // Hidden either by the "hidden" class or by a resolved display of None.
            bool Shown(VisualElement element) => !element.ClassListContains("hidden")
                && element.resolvedStyle.display != DisplayStyle.None;
            var width = fr5ListHeader.contentRect.width;
            // Sort is not on show, so there is nothing there to cover.
            if (!Shown(fr5ListSort))
            {
                SetPouchListSort(fr5ListSortLong, cut: false);
                return;
            }
            // Before layout these widths can read NaN, and `!(width > 0f)` also catches a zero or
            // NaN header width.
            var hint = Shown(fr5ListEmpty) ? fr5ListEmpty.layout.width + 8f : 0f;
            var chrome = fr5ListSort.layout.width - fr5ListSortValue.layout.width;
            // Unmeasured is no reason to switch the word off: keep the full
            // word and report the header as not measured.
            if (fr5ListHeader.panel == null || !(width > 0f) || float.IsNaN(hint) || float.IsNaN(chrome))
            {
                SetPouchListSort(fr5ListSortLong, cut: false);
                PouchListHeaderMeasured = false;
                return;
            }
            PouchListHeaderMeasured = true;
            // The long word is always written; the result only sets the cut flag and may log.
            SetPouchListSort(fr5ListSortLong, chrome + MeasureWords(fr5ListSortValue, fr5ListSortLong) + hint > width - 0.5f);
        }

        /// <summary>
        /// The warning is logged only when the flag goes from not cut to cut, so repeated refreshes
        /// do not repeat it; the flag then follows cut either way.
        /// </summary>
        void SetPouchListSort(string sort, bool cut)
        {
            if (fr5ListSortValue.text != sort) fr5ListSortValue.text = sort;
            if (cut && !PouchListHeaderCut)
                Debug.LogWarning($"Pouch list: Sort's words \"{sort}\" do not fit beside Clear in " +
                    $"{fr5ListHeader.contentRect.width:0} pt; the chips reach past the header's edge.");
            PouchListHeaderCut = cut;
        }

        static string PouchListSeeds(CarriedView species)
        {
            // Fresh and dry seeds are counted together; only exactly 1 reads "seed", so 0 reads "0
            // seeds".
            var count = species.Fresh + species.Dry;
            return SiteRules.CompactCount(count) + " " + (count == 1 ? "seed" : "seeds");
        }

        static string PouchListSection(CarriedView species)
        {
            // Ground cover wins over form; any form other than tree or palm, including null, falls
            // into Shrubs and herbs.
            if (species.GroundCover) return "Ground cover";
            return species.Form is "tree" or "palm" ? "Trees" : "Shrubs and herbs";
        }

        /// <summary>
        /// Builds one row, adds it to fr5ListTiles and records its seeds label in fr5ListCounts so
        /// later refreshes can update the count without a rebuild.
        /// </summary>
        void AddPouchListRow(VisualElement grid, CarriedView species, Dictionary<string, int> slotOf,
            string targetSpecies, bool available, float width)
        {
            var id = species.Species;
            // Declared before the click handler so the handler can pass its own row to TakeHeld.
            Button row = null;
            row = Btn(grid, "", () =>
            {
                if (TakeHeld(row)) return;
                // Nothing is sent with no target slot, or when the tapped species already fills
                // the target.
                if (PouchListTarget == null || id == targetSpecies) return;
                Feedback.Raise(Feedback.Kind.ActionSent);
                controller.AssignPouch(PouchListTarget, id);
            }, "fr5-row");
            row.name = "pouch-tile-" + id;
            row.style.width = width;
            row.EnableInClassList("fr5-row-target", id == targetSpecies);
            MarkSeedOut(row, id, species.Seeds);
            // Disabled unless the bank is available and a target slot is set.
            row.SetEnabled(available && PouchListTarget != null);
            OnHold(row, () => OpenPlantInfo(id));
            if (id == targetSpecies) Box(row, "fr5-row-ring");

            var portrait = Box(Box(row, "fr5-row-portrait"), "fr5-row-picture");
            portrait.style.backgroundImage = PouchPicture(id);
            var words = Box(row, "fr5-row-words");
            TextFit.Shrink(Text(words, species.Name, "fr5-row-name", "w7"), FrameRadius);
            // Keyed by species id; a second row for the same id would replace the first label.
            fr5ListCounts[id] = Text(words, PouchListSeeds(species), "fr5-row-seeds", "w6", "tabular");

            // Right: the slot it holds now, as a check mark when it is the
            // slot on offer and as its number when it already holds another.
            var mark = Box(row, "fr5-row-mark");
            if (id == targetSpecies)
            {
                var check = VectorIcon.Check(16f);
                check.StrokeToken = "text";
                mark.AddToClassList("fr5-row-check");
                mark.Add(check);
            }
            else if (slotOf.TryGetValue(id, out var slot))
            {
                mark.AddToClassList("fr5-row-slot");
                // Index is zero-based and shown one-based, so Index 0 reads "1", in invariant
                // digits.
                Text(mark, (slot + 1).ToString(CultureInfo.InvariantCulture), "fr5-row-slot-number", "w7", "tabular");
            }
            fr5ListTiles.Add(row);
        }

        /// <summary>
        /// Touches only the children present when called, so it runs after the rows are added.
        /// </summary>
        void FinishPouchListRows()
        {
            foreach (var child in fr5ListRows.Children()) SetPicking(child);
            UiFonts.Apply(fr5ListRows);
        }

        /// <summary>The sort in use, or null before the list is built.</summary>
        public string PouchListSort => fr5ListSortValue == null ? null : fr5ListSortLong;

    /// <summary>The seed pouch as the player sees it, for the capture
    /// harness and the interaction receipts.</summary>
    public List<PouchSlotView> PouchForTest => (current ?? ViewModel()).Pouch;

        /// <summary>How many species this player carries.</summary>
        public int CarriedCountForTest => (current ?? ViewModel()).Carried.Count;

        /// <summary>Seeds catalog species until the player carries
        /// <paramref name="species"/> of them.</summary>
        public void CarryForTest(int species) => CarryForCapture(species);

        /// <summary>Submits debug seeds for the catalog's species, in order, until
        /// the player carries <paramref name="species"/> different ones.</summary>
        void CarryForCapture(int species)
        {
            // Starts from the species already carried and counts each submission itself, since the
            // view read here is not read again. Example: carrying a, wanting 3, catalog [a, b, c,
            // d] submits b and c (5 seeds each) and stops.
            var held = new HashSet<string>((current ?? ViewModel()).Carried.Select(c => c.Species));
            foreach (var entry in controller.Catalog.Species)
            {
                if (held.Count >= species) break;
                // A species already held is skipped without a submission or a second count.
                if (!held.Add(entry.id)) continue;
                (fr5CaptureCarried ??= new HashSet<string>()).Add(entry.id);
                controller.Submit(new JObject
                {
                    ["type"] = "debug.seed", ["species"] = entry.id, ["amount"] = 5
                });
            }
            // Marks the HUD for a refresh so the new seeds are picked up.
            dirty = true;
        }

        static bool Frame5Room => Frame5 && InterfaceLayout.Touch;
        /// <summary>
        /// A menu gets a card in MenuCardColumns, so an open menu does not count as a room here.
        /// </summary>
        bool RoomOpen => PageOpen && pages[^1].Card == null;

        /// <summary>
        /// Goes by the classes MakeRoom adds, so the dev page never counts and the three-finger tap
        /// leaves it open.
        /// </summary>
        static bool IsRoom(TouchPage page) => page.Root.ClassListContains("fr5-room")
            || page.Root.ClassListContains("fr5-menu");

        // Becomes a room or a full-screen menu at the moment it opens; the
        // dev page stays as it is.
        void MakeRoom(TouchPage page)
        {
            if (page.Name == "dev") return;
            var menu = page.Name == "menu";
            page.Root.AddToClassList(menu ? "fr5-menu" : "fr5-room");
            if (!menu) AddRoomFrame(page.Root);
            // The old back is detached before it is replaced; the new one is not attached here,
            // ArrangeRoom places it in the header or on the root.
            page.Back.RemoveFromHierarchy();
            page.Back = menu
                ? CloseX(null, "page-back", () => ClosePage(page), "fr5-page-back")
                : BackDisc("page-back", () => ClosePage(page), "Back");
        }

        // Icons on a room or a menu take the room's ink.
        static VectorIcon RoomIcon(VectorIcon icon)
        {
            // Changes the icon in place and returns it so the call can wrap a constructor.
            icon.StrokeToken = "disc-ink";
            return icon;
        }

        // A menu's two columns and its testers footer.
        (VisualElement left, VisualElement right, VisualElement testers) MenuCardColumns(TouchPage page)
        {
            // Moving header and body into the card sets Card, which later makes ArrangeRoom put
            // Back in the header and RoomOpen false.
            page.Card = Box(page.Root, "fr5-menu-card");
            page.Card.Add(page.Header);
            page.Card.Add(page.Body);
            // A tap on the field behind the card closes it.
            page.Root.RegisterCallback<ClickEvent>(e =>
            {
                // The event target is the root only when the tap lands on it directly, outside
                // every child.
                if (e.target != page.Root) return; // a tap inside the card, not over the field
                Feedback.Raise(Feedback.Kind.Selection);
                ClosePage(page);
            });
            var columns = Box(page.Column, "fr5-menu-columns");
            // The testers footer reaches both columns.
            var testers = Box(page.Column, "fr5-menu-testers");
            testers.name = "menu-testers";
            Text(testers, "For testers", "fr5-menu-eyebrow", "w6");
            return (Box(columns, "fr5-menu-column"), Box(columns, "fr5-menu-column"),
                Box(testers, "fr5-menu-testers-row"));
        }

        /// <summary>
        /// Rebuilds the header in the order title, right control, spacer, then Back when there is a
        /// card, so it runs after MakeRoom and any MenuCardColumns call. Example: on a tablet with
        /// no card and a left content inset of 20, the left padding is 42; with 50 it stays 50.
        /// </summary>
        void ArrangeRoom(TouchPage page)
        {
            var header = page.Header;
            header.Clear();
            header.Add(page.Title);
            if (page.Right != null) header.Add(page.Right);
            header.Add(page.Spacer);
            // Play pages are not shifted by the safe insets, so on a tablet a
            // room without a card keeps its content clear of them itself.
            var padLeft = tabletActive && page.Card == null ? 42f : 0f;
            page.Root.style.paddingLeft = Mathf.Max(phContent.Left, padLeft);
            page.Root.style.paddingRight = Mathf.Max(phContent.Right, padLeft);
            page.Root.style.paddingBottom = phSafe.Bottom;
            page.Header.style.paddingTop = page.Card == null ? phSafe.Top : 0;
            // Without a card the header is 44 tall plus the top safe inset, which is also its top
            // padding.
            if (page.Card == null) page.Header.style.height = RoomHeader + phSafe.Top;
            // Icons stroked in text colour take the room's ink.
            var icons = page.Root.Query<VectorIcon>().ToList().Where(i => i.StrokeToken == "text").ToList();
            foreach (var icon in icons)
            {
                icon.StrokeToken = "disc-ink";
                // Asks for a repaint so the new ink is drawn.
                icon.MarkDirtyRepaint();
            }
            if (page.Card != null)
            {
                // Inside the card, in the header.
                header.Add(page.Back);
                page.Column.style.paddingBottom = 0;
            }
            else
            {
                // Without a card Back sits on the root and PlaceBack positions it, which takes a
                // RoundButton.
                page.Root.Add(page.Back);
                PlaceBack((RoundButton)page.Back);
            }
        }

        void BuildSkillsRoomBack()
        {
            // Any earlier disc is detached first, so rebuilding never leaves two.
            skRoomBack?.RemoveFromHierarchy();
            var back = BackDisc("skills-back", () => CloseDialog(skDialog), "Back to the field",
                SkillsBackDisc);
            back.style.position = Position.Absolute;
            skBox.Add(back);
            skRoomBack = back;
        }

        void PlaceSkillsRoomBack()
        {
            // Does nothing until BuildSkillsRoomBack has run.
            if (skRoomBack == null) return;
            PlaceBack(skRoomBack);
            // Above the body.
            skRoomBack.BringToFront();
        }

        // While the fingers are quiet, presses and releases answer nothing.
        // Each press remembers the element it landed on, so that
        // CancelFingerPresses can release what it captured.
        void WatchFingerPresses()
        {
            // Trickle-down lets the root see every press before its target; presses are quiet
            // through the frame stored in fingersQuietUntil.
            root.RegisterCallback<PointerDownEvent>(e =>
            {
                if (Time.frameCount <= fingersQuietUntil) { e.StopImmediatePropagation(); return; }
                // Keyed by pointer id, so a new press with the same id replaces the old element.
                if (e.target is VisualElement element) fingerPresses[e.pointerId] = element;
            }, TrickleDown.TrickleDown);
            // The echoed mouse press and the releases are quieted the same way.
            root.RegisterCallback<MouseDownEvent>(KeepFingersQuiet, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerUpEvent>(KeepFingersQuiet, TrickleDown.TrickleDown);
            root.RegisterCallback<MouseUpEvent>(KeepFingersQuiet, TrickleDown.TrickleDown);
        }

        void KeepFingersQuiet(EventBase e)
        {
            // Shared by the mouse press and both releases, with the same frame test as the pointer
            // press.
            if (Time.frameCount <= fingersQuietUntil) e.StopImmediatePropagation();
        }

        // Releases every pointer and mouse capture held by a pressed element
        // or its ancestors, then forgets the presses.
        void CancelFingerPresses()
        {
            foreach (var pick in fingerPresses)
            {
                // Walks up to the root, since the capture may be held by an ancestor of the
                // pressed element.
                for (var target = pick.Value; target != null; target = target.parent)
                {
                    if (target.HasPointerCapture(pick.Key)) target.ReleasePointer(pick.Key);
                    // A mouse capture is given up too.
                    if (MouseCaptureController.HasMouseCapture(target)) MouseCaptureController.ReleaseMouse(target);
                }
            }
            // Cleared even for presses that held no capture.
            fingerPresses.Clear();
        }

        // ===== The three-finger tap (Frame 5 only) =====
        // Three fingers down and all lifted within half a second close the
        // topmost room, dialog or pouch list.
        void TickThreeFingerTap()
        {
            // Counts the pressed touches every tick; with no touchscreen nothing is tracked.
            if (!Frame5 || Touchscreen.current is not { } screen) return;
            var down = 0;
            foreach (var finger in screen.touches)
                if (finger.press.isPressed) down++;
            // Reacts only on the tick three or more are first down, so holding them does not
            // restart the timer.
            if (down >= 3 && !threeFingersDown)
            {
                threeFingersDown = true;
                threeFingersAt = Time.unscaledTime;
                // While three are down nothing under a finger is answered at all.
                fingersQuietUntil = int.MaxValue;
                CancelFingerPresses();
            }
            if (down == 0 && threeFingersDown)
            {
                threeFingersDown = false;
                // The quiet lasts through the next frame so the lifts' own releases are swallowed.
                fingersQuietUntil = Time.frameCount + 1;
                // Timed from the first tick with three down, e.g. down at 10.0 and all lifted at
                // 10.4 closes; lifted at 10.6 does nothing.
                if (Time.unscaledTime - threeFingersAt <= ThreeFingerSeconds) CloseRoomOrList();
            }
        }

        // The open dialog if there is one, then the topmost page if it is a
        // room, then the pouch list.
        void CloseRoomOrList()
        {
            // Only the skills and sb dialogs are closed; any other top dialog ends the call
            // without feedback.
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[^1];
                if (dialog != skDialog && dialog != sbDialog) return;  // another dialog on top: its own X alone
                CloseDialog(dialog);
            }
            else if (pages.Count > 0)
            {
                var page = pages[^1];
                // A top page that is not a room or menu is left open and gets no feedback.
                if (!IsRoom(page)) return;
                ClosePage(page);
                // Return runs after the page has closed.
                page.Return?.Invoke();
            }
            else if (PouchListShown) TogglePouchList();
            else return;
            // Feedback is raised only when something was closed.
            Feedback.Raise(Feedback.Kind.Selection);
        }

        /// <summary>The pouch list's X, when it is visible, or null.</summary>
        public VisualElement Frame5PouchCloseForTest
            => fr5ListClose != null && InterfaceOverflow.IsVisible(fr5ListClose) ? fr5ListClose : null;

        /// <summary>The close marks drawn and true once the X is drawn; before that,
        /// how many marks fit its box and false.</summary>
        public (int marks, bool sighted) Frame5CloseMarksForTest => fr5ListCloseShape == null
            ? (0, false)
            : (fr5ListCloseShape.Drawn
                ? (fr5ListCloseShape.Marks, true)
                : (Frame5Shape.CloseMarksFit(fr5ListCloseShape.contentRect), false));

        /// <summary>The pouch strip.</summary>
        public VisualElement Frame5PouchStripForTest => fr5PouchStrip;

        /// <summary>Closes the pouch list.</summary>
        public void ClosePouchListForTest() => ClosePouchList(true);

        /// <summary>A bottom control's word, by verb id. For the wording check.</summary>
        public string Frame5VerbWordForTest(string id)
        {
            // Matches the id against each label in lower case; the first verb with a cell wins,
            // and null comes back when none matches.
            foreach (var (verb, _, label) in FrameVerbs)
                if (label.ToLowerInvariant() == id && frCells.TryGetValue(verb, out var cell))
                    return cell.Label?.text;
            return null;
        }

        /// <summary>The field's elements the touch sizes hide, with their names.</summary>
        public IEnumerable<(string id, VisualElement element)> Frame5HiddenForTest()
        {
            // Pairs come in a fixed order, and an element may be null where it was never built.
            if (TouchHidden.TopBar)
            {
                yield return ("strip", fr5Strip);
                yield return ("month", frCalendar);
                yield return ("status band", packDetail);
            }
            if (TouchHidden.TopBar || TouchHidden.Compost)
            {
                yield return ("resource row", frResources);
                yield return ("compost arrow", frResourceParts?.Bin);
            }
            if (TouchHidden.Compass)
                yield return ("compass", frCompass);
            if (TouchHidden.VerbInfo)
            {
                foreach (var (verb, _, label) in FrameVerbs)
                {
                    if (!frCells.TryGetValue(verb, out var cell)) continue;
                    yield return (label + " word", cell.Label);
                    if (cell.Effect != null) yield return (label + " effect", cell.Effect.Root);
                }
            }
        }

        // ===== Frame 5's assign tab =====
        // Built once: a plate holding the tab's shape and the Assign word.
        void BuildFrame5AssignTab()
        {
            // Builds the plate, shape and word that PlaceFrame5Assign and RefreshPouchList use, so
            // it runs before them; plate and word ignore picking so taps reach fr5Assign.
            fr5Assign.AddToClassList("fr5-assign-tab");
            fr5AssignPlate = new VisualElement { name = "frame-assign-tab", pickingMode = PickingMode.Ignore };
            fr5AssignPlate.AddToClassList("fr5-assign-plate");
            fr5AssignShape = Frame5Shape.AssignTab(false, false);
            fr5AssignPlate.Add(fr5AssignShape);
            fr5Assign.Add(fr5AssignPlate);
            fr5AssignWord = new Label("Assign") { pickingMode = PickingMode.Ignore };
            fr5AssignWord.AddToClassList("fr5-assign-word");
            fr5AssignWord.AddToClassList("w6");
            UiFonts.Apply(fr5AssignWord);
            fr5AssignPlate.Add(fr5AssignWord);
        }

        // The joined tab: reaches past Assign over the strip's right end. Its
        // plate sits at the Assign column inside that joined rect.
        void PlaceFrame5Assign()
        {
            // Needs both the joined and the column rects; with either missing, nothing is placed,
            // including the decorations and photo.
            if (fr5Places == null || fr5Assign == null
                || !fr5Places.TryGetValue("Assign touch", out var joined)
                || !fr5Places.TryGetValue("Assign", out var col)) return;
            // Without decorations the tab ends at the column's right edge.
            if (!fr5DecorationsWanted) joined.xMax = col.xMax;
            fr5AssignShape.OverRight = fr5DecorationsWanted;
            Place(fr5Assign, joined);
            var s = fr5AssignPlate.style;
            // The plate is offset inside the joined rect, e.g. column x 500 and joined x 460 gives
            // left 40.
            s.left = col.x - joined.x;
            s.top = col.y - joined.y;
            s.width = col.width;
            s.height = col.height;
            PlaceFrame5Decorations();
            PlaceFrame5Photo();
        }

        void RefreshFrame5Assign()
        {
            // Calls SetShown only when the on-screen state flips, tracked in fr5AssignListWas.
            if (fr5AssignSurface == null) return;
            var list = PouchListOnScreen || GraphicsPanelShown;
            if (list == fr5AssignListWas) return;
            fr5AssignListWas = list;
            fr5AssignSurface.SetShown?.Invoke(Surfaces.Shows(fr5AssignSurface));
        }

        // Re-places the strip's right-hand controls for the ten-slot strip, or
        // back to their resting places below it.
        void PlaceFrame5TenSlots(bool ten)
        {
            // Labels missing from the source keep their previous rect; the placers after the copy
            // read fr5Places, so the copy comes first.
            if (fr5RestPlaces == null || fr5Places == null) return;
            // The strip's right plate.
            var plateRects = new[] { "Brush", "Assign", "Assign touch", "Decorations", "Decorations touch",
                "pouch strip" };
            var tenRects = ten ? Frame5Layout.TenSlots(fr5RestPlaces, tabletActive) : null;
            var sourceRects = tenRects ?? fr5RestPlaces;
            foreach (var label in plateRects)
                if (sourceRects.TryGetValue(label, out var raised)) fr5Places[label] = raised;
            // Swap has a rect only at cap ten.
            foreach (var label in new[] { "Swap", "Swap touch" })
                if (tenRects != null && tenRects.TryGetValue(label, out var swap)) fr5Places[label] = swap;
                else fr5Places.Remove(label);
            PlaceFrame5Brush();
            PlaceFrame5Assign(); // also places the decorations and the photo
            PlaceFrame5PouchSwap(ten);
        }

        // The brush disc at its registered place, marked as a corner when it
        // sits left of the safe area.
        void PlaceFrame5Brush()
        {
            if (frBrush == null || fr5Places == null
                || !fr5Places.TryGetValue("Brush", out var brush)) return;
            Place(frBrush, brush);
            // Marked as a corner only when more than half a point left of the safe left inset,
            // e.g. inset 44 and x 40 is a corner, x 43.8 is not.
            frBrush.EnableInClassList(CornerClass, brush.x < fr5Safe.Left - 0.5f);
        }

        // Hides the top bar's calendar and status band, and the resource row,
        // where the touch sizes hide them.
        void HideTopBar5()
        {
            // Only ever hides, writing only when the value differs; nothing here makes these
            // elements visible again.
            var hidden = new StyleEnum<Visibility>(Visibility.Hidden);
            if (TouchHidden.TopBar)
            {
                foreach (var hide in new VisualElement[] { frCalendar, packDetail })
                    if (hide != null && hide.style.visibility != hidden)
                        hide.style.visibility = hidden;
            }
            // The resource row too.
            if (TouchHidden.TopBar || TouchHidden.Compost)
            {
                if (frResources != null && frResources.style.visibility != hidden)
                    frResources.style.visibility = hidden;
            }
        }

        // Frame 5's tracker gate.
        bool Frame5Tracks => Frame5;

        // True while a Frame 5 action shows its tool line.
        bool Frame5BlockBusy => Frame5 && frToolLine?.Text != null;

        // The mission post's show state, one definition for its clock loop
        // and its outage check so they never disagree.
        bool Frame5MissionShowsOpen => tutorial == null
            ? fr5MissionOpen && !GestureIntroFoldsPanels && !Frame5BlockBusy && !MenuHasBox
            : !CoachFolded;
        /// <summary>
        /// Open only while fr5HexOpen is set and no Frame 5 action shows its tool line.
        /// </summary>
        bool Frame5HexShowsOpen => fr5HexOpen && !Frame5BlockBusy;
        // The new mission covers the tracker, over the bar or the pile.
        bool fr5NewMissionOverTracker => fr5NewMissionOverBar || fr5NewMissionOverPile;
    }
}
