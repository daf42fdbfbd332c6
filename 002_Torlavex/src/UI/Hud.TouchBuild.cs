/*
 * Builds and lays out the touch frame that replaces the desktop HUD on touch devices, and places
 * the before/after photo wipe. BuildTouch creates the whole frame once. ApplyLayout calls it when
 * the device changes, sets the touch, tablet and size flags and classes, and clears frArrangement.
 * FitTouch then compares a key made from orientation, safe area, corner radius and mode against
 * frArrangement, and rebuilds the arrangement only when that key changes; tools, panels and pages
 * are placed on every call. PlaceThenNow sizes the wipe frame and hands its new width to
 * SetThenNowSplit, which positions the divider, handle and labels.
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
        /// <summary>Fits the 16:9 then/now frame inside the dialog box (inset on desktop) and
        /// re-applies the before/after divider at its current split.</summary>
        private void PlaceThenNow(ThenNowView view)
        {
            // Falls back to an empty rect when the view has no dialog or box, so the check below
            // returns early.
            var box = view.Dialog?.Box?.layout ?? Rect.zero;
            // The negated test also rejects NaN sizes, so nothing is placed before the box has
            // been laid out.
            if (!(box.width > 0f && box.height > 0f)) return;
            float edge = touchActive ? 0f : 24f;
            // Max(1) keeps the sizes positive and the ratio below finite when the box is narrower
            // or shorter than twice the inset.
            float w = Mathf.Max(1f, box.width - 2f * edge);
            float h = Mathf.Max(1f, box.height - 2f * edge);
            const float aspect = 16f / 9f;
            // Fits 16:9 inside the box. Example: a 1000×500 desktop box gives 952×452; 952/452 ≈
            // 2.11 is wider than 1.78, so w becomes 452·16/9 ≈ 803.6, left ≈ 98.2 and top 24.
            if (w / h > aspect) w = h * aspect; else h = w / aspect;
            var f = view.Frame.style;
            f.width = w; f.height = h;
            f.left = (box.width - w) / 2f;
            f.top = (box.height - h) / 2f;
            // The THEN image is sized to the whole frame, not to the split width.
            view.ThenImage.style.width = w;
            view.ThenImage.style.height = h;
            // Keep the Close X (top-right) clear of the NOW label.
            if (view.Close != null) view.NowLabel.style.right = view.Close.Touch + 16f;
            // Passes the new width because resolvedStyle still holds the previous layout's value
            // until the next layout pass.
            SetThenNowSplit(view, view.Split, w);
        }

        /// <summary>Set the then/now wipe: <paramref name="split"/> 0 = all NOW, 1 = all THEN,
        /// 0..1 the divider position.</summary>
        private static void SetThenNowSplit(ThenNowView view, float split, float? frameWidth = null)
        {
            // The clamped split is stored on the view so that PlaceThenNow can re-apply it after a
            // resize.
            view.Split = Mathf.Clamp01(split);
            float frame = frameWidth ?? view.Frame.resolvedStyle.width;
            // resolvedStyle width is NaN or zero before the first layout, and the negated test
            // catches both.
            if (!(frame > 0f)) return;                                  // not laid out yet
            // Example: split 0.25 on an 800-wide frame gives x = 200, the divider at left 199 and
            // the handle at left 178.
            float x = view.Split * frame;
            view.ThenClip.style.width = x;                              // clip shows the THEN part
            view.Divider.style.left = x - 1f;
            view.Handle.style.left = x - 22f;
            bool now = view.Now != null;                                // no NOW photo = no divider
            // The divider and handle hide once the split reaches 0.999 (all THEN) and whenever
            // there is no NOW photo.
            Show(view.Divider, now && view.Split < 0.999f);
            Show(view.Handle, now && view.Split < 0.999f);
            // The THEN label fades in as the divider leaves the left edge; the NOW label fades
            // out as it nears the right edge, and stays hidden without a NOW photo.
            view.ThenLabel.style.opacity = Mathf.Clamp01((view.Split - 0.08f) / 0.1f);
            // NOW opacity ramps from 1 at split 0.82 to 0 at 0.92; at split 0.87 it is 0.5.
            view.NowLabel.style.opacity = now ? Mathf.Clamp01((0.92f - view.Split) / 0.1f) : 0f;
        }

        /// <summary>
        /// phLandscape is set by FitTouch when the arrangement is rebuilt, so this follows the last
        /// arrangement rather than the current size.
        /// </summary>
        public bool FrameFlushBottom => touchActive && SiteMode && phLandscape;

        public bool PhoneLayout => touchActive && !tabletActive;

        public bool TabletLayout => touchActive && tabletActive;

        public bool TabletSizes => touchActive && tabletSizes;

        /// <summary>
        /// Matches the column choice that FitTouch passes to ArrangeFrame, gated on touch.
        /// </summary>
        public bool FrameColumn => touchActive && SiteMode && (phLandscape || tabletActive);

        public bool RazeQuestionShown
        {
            get
            {
                if (!touchActive) return false;
                // Earlier frames treat the question as shown while the popup is visible. Frame 5
                // checks fr5RazeYes instead, and is false while that button is null.
                if (!Frame5) return frRaze != null && !frRaze.ClassListContains("hidden");
                return fr5RazeYes != null && !fr5RazeYes.ClassListContains("hidden");
            }
        }

        public bool ToastShown => touchActive && Toast != null && Toast.Visible;

        public bool SeedBankShown => SeedBankOpen;

        public VisualElement InterfaceRoot => root;

        /// <summary>The touch frame's menu button bounds, or null while it is not shown.</summary>
        public Rect? TouchMenuBounds
        {
            get
            {
                // Null whenever the frame is off, the button is detached from a panel or not
                // displayed, or the phone root is missing or hidden.
                if (!touchActive || frMenu?.panel == null || frMenu.resolvedStyle.display == DisplayStyle.None
                    || phoneRoot == null || phoneRoot.ClassListContains("hidden"))
                    return null;
                // worldBound is in panel coordinates.
                return frMenu.worldBound;
            }
        }

        /// <summary>
        /// Called once, from ApplyLayout, while phoneRoot is still null. The frame starts hidden
        /// and ApplyLayout shows it only in touch layout. Picking is set over the whole frame near
        /// the end, and the overrides after that call must stay after it.
        /// </summary>
        private void BuildTouch()
        {
            // Frame 5 adds two further sheets on top of the phone and round sheets.
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Phone"));
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Round"));
            if (Frame5) root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Frame5"));
            if (Frame5) root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Glass"));
            phoneRoot = Box(null, "phone", "hidden");
            // Inserted right after the desktop HUD, so it is drawn above the HUD and below the
            // later siblings.
            root.Insert(root.IndexOf(hud) + 1, phoneRoot);
            frCompass = Box(phoneRoot, "fr-compass");
            phCompass = new CompassDial();
            phCompass.AddToClassList("fr-compass-dial");
            frCompass.Add(phCompass);
            Text(frCompass, "North", "fr-compass-label", "w6");
            BuildRazeQuestion();
            BuildToolLine();
            frGlobe = Btn(phoneRoot, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                BrandClicked?.Invoke();
            }, "fr-cell", "fr-corner", "fr-globe");
            frGlobe.name = "frame-globe";
            frGlobe.Add(FrameIcon(VectorIcon.Globe(20f)));
            Text(frGlobe, "Globe", "fr-label", "w5");
            BuildTouchCalendar();
            frMenu = Btn(phoneRoot, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                OpenMenuPage();
            }, "fr-cell", "fr-corner", "fr-menu");
            frMenu.name = "frame-menu";
            frMenu.Add(FrameIcon(VectorIcon.Menu(20f)));
            Text(frMenu, "Menu", "fr-label", "w5");
            BuildTouchResources();
            frRail = Box(phoneRoot, "fr-rail", "hidden");
            frBottom = Box(phoneRoot, "fr-bottom");
            frActions = Box(frBottom, "fr-row", "fr-actions");
            // One cell per FrameVerbs entry, keyed by verb; a repeated verb would replace the
            // earlier cell in frCells.
            foreach (var (verb, icon, label) in FrameVerbs)
                frCells[verb] = BuildFrameCell(frActions, verb, icon, label);
            frPouch = Box(frBottom, "fr-row", "fr-pouch");
            frSlots = Box(frPouch, "fr-slots");
            BuildTouchDecor();
            frTools = Box(phoneRoot, "fr-tools");
            // A tap toggles the Add hexes brush, unless a hold on it already acted.
            frBrush = Btn(frTools, "", () =>
            {
                if (TakeHeld(frBrush)) return;
                Feedback.Raise(Feedback.Kind.ToolChanged);
                controller.ToggleAddHexes();
            }, "fr-cell", "fr-brush");
            frBrush.name = "frame-brush";
            frBrushIcon = new BrushHexIcon(22f);
            frBrushIcon.AddToClassList("fr-brush-icon");
            frBrush.Add(frBrushIcon);
            frBrushLabel = Text(frBrush, "Add hexes", "fr-label", "fr-brush-label", "w5");
            var segments = Box(frBrush, "fr-segments");
            // One segment for each brush size in HexSelection.BrushHexes.
            for (int i = 0; i < HexSelection.BrushHexes.Length; i++) frBrushSegments.Add(Box(segments, "fr-segment"));
            // The Seed Bank.
            frBank = Btn(frTools, "", () => { Feedback.Raise(Feedback.Kind.ToolChanged); OpenSeedBank(); },
                "fr-cell", "fr-paper", "fr-bank");
            frBank.name = "frame-bank";
            var bankIcon = VectorIcon.House(20f);
            bankIcon.StrokeToken = "shade-38";
            frBank.Add(bankIcon);
            TextFit.Shrink(Text(frBank, "Seed Bank", "fr-label", "fr-paper-label", "fr-bank-label", "w5"), FrameRadius);
            // Seed inventory: every gathered seed, opened at the first pouch slot.
            frAllSeeds = Btn(frTools, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                // The view model is read at tap time, so the first current slot is used; with an
                // empty pouch a null slot id is passed.
                OpenSeedInventory(ViewModel().Pouch.FirstOrDefault()?.SlotId);
            }, "fr-cell", "fr-paper", "fr-all-seeds");
            frAllSeeds.name = "frame-all-seeds";
            var allWords = Box(frAllSeeds, "fr-all-words");
            Text(allWords, "All seeds", "fr-label", "fr-paper-label", "w5");
            frAllSeedsCount = Text(allWords, "0", "fr-all-count", "w6", "tabular");
            BuildSkillsCell(frTools);
            // Frame 5 adds its disc controls and finger-press and armed-raze watchers.
            if (Frame5) BuildFrame5Discs();
            if (Frame5) WatchFingerPresses();
            if (Frame5) WatchArmedRaze();
            BuildTouchPopups();
            BuildTouchPanels();
            BuildTouchPages();
            // Runs after every element is built, so the explicit picking modes below override what
            // it set.
            SetPicking(phoneRoot);
            // The compass is decorative.
            frCompass.pickingMode = PickingMode.Ignore;
            // The hold backdrop, the page layer, the pages and the strips take the touch.
            frHoldBackdrop.pickingMode = PickingMode.Position;
            frPageLayer.pickingMode = PickingMode.Position;
            foreach (var page in new[] { frMissionNew, frGraphics, frCapture, frResources })
                page.pickingMode = PickingMode.Position;
            // The chained assignment gives both the strip and its cap positional picking.
            if (Frame5) fr5Strip.pickingMode = fr5StripCap.pickingMode = PickingMode.Position;
            if (fr5PouchStrip != null) fr5PouchStrip.pickingMode = PickingMode.Position;
            // Applied last so the fonts reach every element built above.
            UiFonts.Apply(phoneRoot);
        }

        /// <summary>Dresses a bare toggle as the phone's Settings switch: a knob placed inside
        /// its checkmark.</summary>
        public static Toggle AsSwitch(Toggle toggle)
        {
            toggle.AddToClassList("ph-switch");
            var checkmark = toggle.Q(null, Toggle.checkmarkUssClassName);
            if (checkmark != null)
            {
                // The knob ignores picking so taps pass to the toggle itself.
                var knob = new VisualElement { name = "switch-knob", pickingMode = PickingMode.Ignore };
                knob.AddToClassList("ph-switch-knob");
                checkmark.Add(knob);
            }
            return toggle;
        }

        private static VectorIcon FrameIcon(VectorIcon icon)
        {
            // Frame 5 strokes icons with its disc ink token, and earlier frames with the text
            // token.
            icon.StrokeToken = Frame5 ? "disc-ink" : "text";
            return icon;
        }
        /// <summary>
        /// Element names come from the lowercased label; a label "Raze" gives frame-raze-cell,
        /// frame-raze and frame-raze-stop.
        /// </summary>
        /// <summary>Whether a pouch slot sits in the back row of a two-row pouch.</summary>
        bool SlotBehind(int index) => frPouchRows != null && frPouchRows.Behind(index);
        public PouchRows PouchRowsForTest => frPouchRows;

        /// <summary>Brings the back row of a two-row pouch to the front.</summary>
        void SwapPouchRows()
        {
            if (frPouchRows == null) return;
            Feedback.Raise(Feedback.Kind.Selection);
            frPouchRows.Swap();
            dirty = true;
        }

        private FrameCell BuildFrameCell(VisualElement parent, Torlavex.Play.Verb verb, string icon, string label)
        {
            // A cell's press runs its verb as a grid button's does, at tier -1.
            void InvokeVerb(Torlavex.Play.Verb pressed) => VerbClicked(pressed, -1);
            // Frame 5 builds its own disc cell; earlier frames keep the drawn cell.
            if (Frame5)
                return BuildFrame5Cell(verb, icon, label, () => InvokeVerb(verb), () => CancelPlantings(null));
            var cell = new FrameCell { Text = label };
            cell.Root = Box(parent, "fr-act");
            cell.Root.name = $"frame-{label.ToLowerInvariant()}-cell";
            cell.Button = Btn(cell.Root, "", () => InvokeVerb(verb), "fr-cell", "fr-act-button");
            cell.Button.name = $"frame-{label.ToLowerInvariant()}";
            cell.Icon = NewActionIcon(icon);
            cell.Icon.AddToClassList("fr-act-icon");
            cell.Button.Add(cell.Icon);
            cell.Label = Text(cell.Button, label, "fr-label", "w5");
            // Only verbs listed in EffectVerbs get an effect line.
            if (Array.IndexOf(EffectVerbs, verb) >= 0)
                cell.Effect = BuildEffectLine(cell.Button, verb, 10f);
            if (verb == Torlavex.Play.Verb.Collect || verb == Torlavex.Play.Verb.Raze) AddFilterGear(cell.Button, verb, false);
            // The progress bar and stop button start hidden; they are shown elsewhere while a job
            // runs.
            cell.Progress = Box(cell.Root, "fr-progress", "hidden");
            // The stop passes a null species to CancelPlantings, whereas the Frame 5 slot band
            // passes its slot's species.
            cell.Stop = StopButton(cell.Root, () => CancelPlantings(null));
            cell.Stop.name = $"frame-{label.ToLowerInvariant()}-stop";
            return cell;
        }

        /// <summary>A hidden stop button carrying the close mark.</summary>
        private Button StopButton(VisualElement parent, Action stop)
        {
            // Starts hidden and carries the on-parent class, so it sits over the cell it belongs
            // to.
            var button = Btn(parent, "", stop, "fr-stop", "on-parent", "hidden");
            Box(button, "fr-stop-mark").Add(FrameIcon(VectorIcon.Close(12f)));   // the same × as every dialog corner
            return button;
        }

        /// <summary>The raze question. Frame 5: a note with a single raze-everything button
        /// (razing yes first when the pending raze puts trees first). Earlier frames: title and
        /// body lines over Cancel, Yes and Everything choices, plus an info button.</summary>
        private void BuildRazeQuestion()
        {
            if (Frame5)
            {
                frRaze = Box(phoneRoot, "fr-popup", "fr5-raze-note", "hidden");
                frRaze.name = "frame-raze-note";
                fr5RazeAll = Btn(frRaze, RazeEverythingLabel, () =>
                {
                    Feedback.Raise(Feedback.Kind.Destructive);
                    // A null pending raze counts as not tree-first; a tree-first raze confirms the
                    // yes step instead of razing everything.
                    if (controller.PendingRaze?.TreeFirst ?? false) { controller.ConfirmRazeYes(); return; }
                    controller.ConfirmRazeJob(clearAll: true);
                }, "fr5-raze-all", "w6");
                fr5RazeAll.name = "frame-raze-all";
                // frRazeRazed is built in both branches, so code that sets the raze text works on
                // either frame.
                frRazeRazed = Text(frRaze, "", "fr5-raze-words", "w5");
                frRazeRazed.name = "raze-note";
                return;
            }
            frRaze = Box(phoneRoot, "fr-popup", "fr-raze", "hidden");
            frRaze.name = "frame-raze";
            frRazeLines = Box(frRaze, "fr-raze-lines");
            frRazeTitle = Text(frRazeLines, "", "fr-raze-title", "w6");
            frRazeRazed = Text(frRazeLines, "", "fr-raze-razed", "w5");
            var choices = Box(frRaze, "fr-raze-choices");
            // Cancel raises no feedback, unlike Yes and Everything.
            Btn(choices, RazeCancelLabel, () => controller.CancelRazeConfirmation(), "fr-raze-choice", "w6").name = "raze-cancel";
            frRazeOk = Btn(choices, RazeYesLabel, () => { Feedback.Raise(Feedback.Kind.Destructive); controller.ConfirmRazeYes(); }, "fr-raze-choice", "fr-raze-ok", "w6");
            frRazeOk.name = "raze-ok";
            frRazeAll = Btn(choices, RazeEverythingLabel, () => { Feedback.Raise(Feedback.Kind.Destructive); controller.ConfirmRazeJob(clearAll: true); }, "fr-raze-choice", "fr-raze-all", "w6");
            frRazeAll.name = "raze-all";
            frRazeInfo = RazeInfoButton(frRaze, "text", 16, "fr-raze-info");
            choices.PlaceInFront(frRazeInfo);                             // hit-testing favours the later sibling
        }

        /// <summary>
        /// Rebuilds the pouch slots from the view model and skips the rebuild when neither the slot
        /// ids, the species nor the unnamed flags have changed.
        /// </summary>
        private void BuildSlots(SiteViewModel view)
        {
            // Rebuild only when the slots change: re-running every tick destroyed the slot being touched.
            var key = string.Join(";", view.Pouch.Select(s => $"{s.SlotId}:{s.Species}:{s.Unnamed}"));
            // The count check also forces a rebuild when the cell list no longer matches the
            // pouch, even when the key is equal.
            if (key == frSlotsKey && frSlotCells.Count == view.Pouch.Count) return;
            frSlotsKey = key;
            frSlots.Clear();
            // Removes the old buttons' hold actions before the list is cleared, so holdActions
            // keeps no entries for discarded buttons.
            foreach (var oldSeedSlot in frSlotCells) holdActions.Remove(oldSeedSlot.Button);
            frSlotCells.Clear();
            // Frame 5 with six to ten slots: two pouch rows. Otherwise rows of five.
            bool rows = Frame5 && view.Pouch.Count > 5 && view.Pouch.Count <= 10;
            if (rows)
            {
                // The rows object is created once and reused, and its two rows are emptied for
                // each rebuild.
                frPouchRows ??= new PouchRows(frSlots, "fr-pouch-rows", "fr-slot-row", "fr-slot-veil");
                frPouchRows.Row(0).Clear();
                frPouchRows.Row(1).Clear();
                frSlots.Add(frPouchRows.Root);
            }
            else frPouchRows?.Reset();
            VisualElement rowBox = null;
            foreach (var specimen in view.Pouch)
            {
                // Copies into locals so each button's handlers act on their own slot rather than
                // on the loop variable.
                int index = specimen.Index;
                var cell = new FrameSlot();
                // Two-row placement uses the slot's own index. Rows of five start a new row box at
                // the 0th, 5th and 10th cells built.
                if (rows) rowBox = frPouchRows.Row(PouchRows.RowOf(index));
                else if (frSlotCells.Count % 5 == 0) rowBox = Box(frSlots, "fr-slot-row");
                cell.Root = Box(rowBox, "fr-slot");
                cell.Button = Btn(cell.Root, "", () =>
                {
                    if (TakeHeld(cell.Button)) return;   // a hold on this slot already acted
                    if (SlotBehind(index)) { SwapPouchRows(); return; }   // a back row's slot brings its row to the front
                    Feedback.Raise(Feedback.Kind.ToolChanged);
                    PouchCardClicked(index);
                }, "fr-cell", "fr-paper", "fr-slot-button");
                cell.Button.name = $"frame-slot-{index}";
                // Holds act only on front-row slots; a back-row slot swaps the rows on tap
                // instead.
                OnHoldWhen(cell.Button, () => !SlotBehind(index) && PouchSlotHeld(index));
                cell.Portrait = Box(cell.Button, "fr-slot-portrait");
                // The portrait keeps its species in userData; empty slots store null.
                cell.Portrait.userData = specimen.Species;
                if (specimen.Species != null) cell.Portrait.style.backgroundImage = SlotPicture(specimen.Species);
                // An empty slot shows only the Empty text, and a filled slot shows its count and
                // name instead.
                cell.Empty = Text(cell.Button, "Empty", "fr-slot-empty", "w5"); Show(cell.Empty, specimen.Species == null);
                cell.Count = Text(cell.Button, "", "fr-slot-count", "w6", "tabular"); Show(cell.Count, specimen.Species != null);
                cell.Name = TextFit.Shrink(Text(cell.Button, specimen.Species != null ? (specimen.Name ?? "") : "", "fr-slot-name", "w5"), FrameRadius); Show(cell.Name, specimen.Species != null);
                // The plant job's overlay: a progress bar, a ring, and a control that cancels planting.
                cell.Progress = Box(cell.Root, "fr-progress", "fr-progress-plant", "hidden");
                cell.Ring = Box(cell.Root, "fr-slot-ring", "hidden");
                string species = specimen.Species;
                if (Frame5)
                    cell.Cancel = AddCancelBand(cell.Root, cell.Progress, $"frame-slot-{index}-cancel", () => CancelPlantings(species));
                else
                {
                    cell.Stop = StopButton(cell.Root, () => { Feedback.Raise(Feedback.Kind.Destructive); controller.CancelJobs(JobVerb.Plant); });
                    cell.Stop.name = $"frame-slot-{index}-stop";
                }
                // The veil is added only in two-row layout and ignores picking, so taps reach the
                // slot beneath.
                if (rows) Box(cell.Root, "fr-slot-veil").pickingMode = PickingMode.Ignore;
                frSlotCells.Add(cell);
            }
            // The slots are rebuilt after BuildTouch's picking pass, so they need their own.
            SetPicking(frSlots);
            UiFonts.Apply(frSlots);
            if (!Frame5) return;
            // Frame 5: fit the cancel bands, then place the slots.
            FitSlotBands();
            PlaceFrame5Slots();
        }

        /// <summary>One relayout for the current device: touch frame or desktop HUD, phone or
        /// tablet classes, and the size classes that ride them.</summary>
        private void ApplyLayout()
        {
            // touch is read first and touchActive is updated only later, so CloseAllPages and
            // BuildTouch run under the old flag.
            bool touch = InterfaceLayout.Touch;
            Surfaces.LayoutChanged(this);
            if (!touch) CloseAllPages();
            // The frame is built on the first layout even on desktop, and then stays hidden.
            if (phoneRoot == null) BuildTouch();
            touchActive = touch;
            tabletActive = InterfaceLayout.Tablet;
            SizeCloseXs();
            Show(hud, !touch);
            Show(phoneRoot, touch);
            // The job queue stays hidden while the touch frame is shown.
            PlaceJobQueue(touch);
            // Hidden after PlaceJobQueue, so the queue stays hidden whatever that call showed.
            if (touch && jobQueue != null) Show(jobQueue, false);
            root.EnableInClassList("phone-layout", touch);
            root.EnableInClassList("fr5", touch && Frame5);
            root.EnableInClassList("tablet-layout", touch && tabletActive);
            root.EnableInClassList("ph-phone", touch && !tabletActive);
            root.EnableInClassList("ph-android", touch && InterfaceLayout.Android);
            // Tells the controller about the layout as well as the root classes.
            controller.TouchLayout = touch;
            root.EnableInClassList("touch-only", FieldHooks.TouchOnly);
            // InterfaceWidth falls back to the screen width before the root has been laid out.
            ApplySizes(touch, InterfaceWidth);
            RebuildPhotoLayerForLayout();   // after ApplySizes
            if (!touch)
            {
                // Drop the phone classes so the desktop layout comes back.
                root.RemoveFromClassList("ph-landscape");
                root.RemoveFromClassList("ph-short");
                root.RemoveFromClassList("fr-column");
                root.RemoveFromClassList("fr-tablet");
                RestoreDeveloperPanels();
                HideEdgeFills();
                // Clearing with StyleKeyword.Null returns the paddings to the style sheets.
                dialogLayer.style.paddingTop = dialogLayer.style.paddingBottom =
                    dialogLayer.style.paddingLeft = dialogLayer.style.paddingRight = StyleKeyword.Null;
                PadDialogHolders();         // no safe area → no dialog holder padding
                CloseColourPage();
                CloseDecorWallHeightStrip();
                // Zero insets, so later users of phSafe and phContent see no safe area on desktop.
                phSafe = phContent = default;
                if (sbBox != null) FitPhoneSeedBank();
            }
            // A null never equals a built key, so the next FitTouch always rebuilds the
            // arrangement.
            frArrangement = null;
            dirty = true;
        }

        /// <summary>Chooses tablet or phone size classes for the touch frame at the given width.</summary>
        private void ApplySizes(bool touch, float width)
        {
            // Desktop always gets false. On touch the device kind and width choose the size class.
            tabletSizes = touch && InterfaceLayout.TabletSizesFor(tabletActive ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone, width);
            root.EnableInClassList("tablet-sizes", touch && tabletSizes);
            root.EnableInClassList("phone-sizes", touch && !tabletSizes);
            // Keeps dropdown menus in step with the size classes set above.
            DropdownMenus.Sync(root);
        }

        /// <summary>The root's laid-out width, or the screen width in interface units before layout.</summary>
        private float InterfaceWidth
        {
            get
            {
                if (root.layout.width > 0f) return root.layout.width;
                // Example: a 1170-pixel screen at scale 3 gives 390; Max(0.01) keeps a zero scale
                // from dividing by zero.
                return Screen.width / Mathf.Max(0.01f, InterfaceLayout.Scale());
            }
        }
        /// <summary>Frame-arrangement rebuild counter for tests.</summary>
        public int ArrangementsForTest { get; private set; }

        /// <summary>
        /// Called while the touch frame is active. Costly placement happens only when the
        /// arrangement key changes, and cheap placement happens every time.
        /// </summary>
        private void FitTouch()
        {

            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(Panel.scale);
            float corner = InterfaceLayout.CornerRadius(Panel.scale);
            var hudBox = root.layout;
            float hudWidth = hudBox.width, hudHeight = hudBox.height;
            // Counts as portrait until the root has a non-zero size.
            bool landscape = hudWidth > 0 && hudHeight > 0 && hudWidth > hudHeight;
            // A simulated profile is part of the arrangement: switching it rebuilds the frame.
            string simKey = InterfaceLayout.Simulated is { } sim ? $"|{sim.Width}x{sim.Height}" : "";
            bool tabletsNow = InterfaceLayout.TabletSizesFor(tabletActive ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone, hudWidth);
            // Any change in orientation, short-phone state, size class, site mode, safe insets,
            // corner radius or the graphics and capture pages changes the key. Frame 5 also keys
            // on the exact size, tutorial presence, phone-root height, orientation and simulated
            // profile, so on Frame 5 any resize rebuilds.
            var arrangement = $"{landscape}|{Mathf.Min(hudWidth, hudHeight) < ShortPhoneBelow}|{tabletsNow}|{SiteMode}|{safe}|{corner}|{frGraphicsOn}|{frCaptureOn}"
                + (Frame5 ? $"|{hudWidth}|{hudHeight}|{tutorial != null}|{phoneRoot.layout.height}|{Screen.orientation}{simKey}" : "");
            if (arrangement != frArrangement)
            {
                frArrangement = arrangement;
                ++ArrangementsForTest;
                fr5AccordionDue = false;   // this rebuild lays out the rows afresh
                phSafe = safe;
                phCorner = corner;
                phContent = ContentInsets(safe);
                phLandscape = landscape;
                root.EnableInClassList("ph-landscape", landscape && !tabletActive);
                // Short only once laid out and only on phones. Example: a 390-wide portrait phone
                // is short when 390 is below ShortPhoneBelow.
                root.EnableInClassList("ph-short", !tabletActive && hudWidth > 0 && Mathf.Min(hudWidth, hudHeight) < ShortPhoneBelow);
                root.EnableInClassList("fr-tablet", tabletActive);
                // Re-pick the size classes with this pass's width.
                if (hudWidth > 0 && tabletsNow != tabletSizes) ApplySizes(true, hudWidth);
                // Column layout in site mode when landscape or on a tablet, the same rule as
                // FrameColumn.
                ArrangeFrame(SiteMode && (landscape || tabletActive), safe);
                // Dialogs keep clear of the safe area and the frame.
                dialogLayer.style.paddingLeft = phContent.Left;
                dialogLayer.style.paddingRight = phContent.Right;
                dialogLayer.style.paddingTop = safe.Top;
                // The side paddings use the content insets, while the top uses the raw safe inset.
                dialogLayer.style.paddingBottom = DialogLayerBottom;
                PadDialogHolders();
                PlaceMobileReport();
                if (sbBox != null) FitPhoneSeedBank();
                dirty = true;
            }
            else if (fr5AccordionDue)
            {
                // A pending tracker placement runs once the arrangement has settled.
                fr5AccordionDue = false;
                if (Frame5) PlaceFrame5Tracker();
            }
            // The compass follows the hooked rotation when there is one, else the camera.
            if (FieldHooks.CompassRotation() is { } rotation) phCompass.SetCamera(rotation);
            else if (bootstrap.CameraController != null) phCompass.SetCamera(bootstrap.CameraController.transform.rotation);
            // These are placed every frame, not only on a dirty one.
            PlaceTools();
            PlaceTouchPanels();
            FitPages();
            TickThreeFingerTap();      // the mobile debug report's trigger (every frame)
            // While the debug panel is visible, it is kept 8 units inside the safe edges and
            // pinned to the bottom. Its height is capped at half the safe height but never below
            // 120: a height of 844 with insets 47 and 34 gives 381.5.
            if (debugMessagesPanel != null && !debugMessagesPanel.ClassListContains("hidden"))
            {
                debugMessagesPanel.style.left = phSafe.Left + 8f;
                debugMessagesPanel.style.right = phSafe.Right + 8f;
                debugMessagesPanel.style.bottom = phSafe.Bottom + 8f;
                debugMessagesPanel.style.top = StyleKeyword.Auto;
                debugMessagesPanel.style.maxHeight = Mathf.Max(120f, (root.layout.height - phSafe.Top - phSafe.Bottom) * 0.5f);
            }
        }
    }
}
