/*
 * Partial Hud code that builds and drives the overlay's smaller controls: the absolutely placed
 * turn buttons, the floating pouch list's per-frame slide, graph series visibility, raze choices
 * and job cancelling, photo-mode captions, the character lab's drag, orbit and zoom, the
 * status-colour picker, render-size marks, seed bank sorting and hold-to-repeat. Most methods are
 * event handlers or coroutines that read and write shared Hud fields such as fr5ListOpen,
 * fr5ListSliding, clDragPointer, photoHideCount and sbHiddenSeries, so each handler's effect
 * depends on those fields being current. Coroutines and slide frames compare a snapshot (a
 * direction, a count or the caption text) before acting, so a newer request always wins over an
 * older one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;

namespace Torlavex.UI
{
    /// <summary>The play HUD.</summary>
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// <summary>The no-top 90° control beside the playfield under frame=5, placed
        /// absolutely in the phone root.</summary>
        private RoundButton CreateFrame5Turn(string name, bool clockwise, int steps, float size)
        {
            // The click raises the tool-changed feedback first, then passes steps straight to
            // CameraTurnThirds; clockwise only picks the glyph direction and the ring and glass
            // names, so steps alone decides the turn.
            var turn = new RoundButton(name, size, () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                controller.CameraTurnThirds(steps);
            }, 44f);
            turn.AddToClassList("fr5-turn");
            // The same corner ornament as a round survey action.
            turn.AddToClassList(CornerClass);
            // One glyph instance gets its stroke token before it is handed to SetIcon, DressRinged
            // and GlassGlyph, so all three draw with the disc ink.
            var glyph = VectorIcon.TurnMap(30f, clockwise);
            // The map-turn glyph in the HUD's disc ink.
            glyph.StrokeToken = "disc-ink";
            turn.SetIcon(glyph, 30f);
            turn.AddToClassList(GlassDiscClass);
            Sandstone.DressRinged(turn, clockwise ? "turn-left-glyph" : "turn-right-glyph", glyph);
            GlassGlyph.Attach(turn, clockwise ? "turn-left" : "turn-right", 30f, glyph);
            // The button is absolute and added straight to phoneRoot; nothing here sets its left
            // or top.
            turn.style.position = Position.Absolute;
            phoneRoot.Add(turn);
            return turn;
        }

        /// <summary>The turn shows while frame=5 wants it and no right turn sits under the chip.</summary>
        private bool Frame5TurnShowing()
            => Frame5TurnWanted() && !fr5TurnRightUnderChip;

        /// <summary>Sizes a control button to its column; a page arrow reaches up by `reach`
        /// and pads its glyph back down. Nothing is written when the sizes already hold.</summary>
        private static void SizeControlButton(Button button, float reach, float wide, float control, float glyph)
        {
            // Only page arrows lift. Example: reach 6 and control 40 give height 46, marginTop -6
            // and paddingTop 6, so the arrow grows upward while its glyph stays where a 40 px
            // button would put it.
            float lift = button.ClassListContains("fr-info-page-arrow") ? reach : 0f;
            // Only width, height and marginTop are compared; padding, side margins and icon size
            // are rewritten only when one of those three differs.
            if (!Differs(button.style.width, wide) && !Differs(button.style.height, control + lift)
                    && !Differs(button.style.marginTop, -lift))
                return;
            button.style.width = wide;
            button.style.height = control + lift;
            button.style.marginTop = -lift;
            button.style.paddingTop = lift;
            button.style.marginLeft = 0f;
            button.style.marginRight = 0f;
            var icon = button.Q<VectorIcon>();
            if (icon != null)
            {
                icon.style.width = glyph;
                icon.style.height = glyph;
            }
        }

        /// <summary>Places the floating list at a shown fraction: its opacity, and a 10 px rise
        /// of its header, rows and bar together.</summary>
        private void AdvancePouchList(float shown)
        {
            fr5ListShownPart = shown;
            // Shown 1 gives no offset; shown 0.5 gives a 5 px drop at half opacity; shown 0 gives
            // 10 px, fully transparent. The notch and close button only fade and never move.
            var offset = new Translate(0, (1f - shown) * 10f);
            fr5List.style.opacity = shown;
            fr5ListHeader.style.translate = offset;
            fr5ListRows.style.translate = offset;
            fr5ListBar.style.translate = offset;
            fr5ListNotch.style.opacity = shown;
            fr5ListClose.style.opacity = shown;
        }

        /// <summary>One frame of the floating list's slide, dropped once the list changes
        /// direction; a finished close hides the list and lets taps through.</summary>
        private void AdvanceListSlide(bool open, float start, float from, float to)
        {
            // A slide whose direction no longer matches fr5ListOpen is dropped without touching
            // fr5ListSliding, leaving the newer slide in charge.
            if (fr5ListOpen != open) return;
            // Clamping k to 0..1 makes a late frame land exactly on to.
            float k = Mathf.Clamp01((Time.unscaledTime - start) / ListSlideSeconds);
            // The rise eases out; the close eases in.
            float e = open ? 1f - (1f - k) * (1f - k) : k * k;
            AdvancePouchList(Mathf.Lerp(from, to, e));
            // Only the final frame clears the sliding flag, records the measured duration and, for
            // a close, hides the list pieces.
            if (k < 1f) return;
            fr5ListSliding = false;
            PouchListSlideSeconds = Time.unscaledTime - start;
            if (!open) { Show(fr5List, false); Show(fr5ListNotch, false); Show(fr5ListClose, false); PassPouchListTaps(false); }
        }

        /// <summary>A slide is over once the list turned the other way or stopped sliding.</summary>
        private bool ListSlideOver(bool open)
            => fr5ListOpen != open || !fr5ListSliding;

        // ----- pouch list -----

        private void OpenSeedBankFromPouch()
        {
            Feedback.Raise(Feedback.Kind.ToolChanged);
            ClosePouchList(false);
            OpenSeedBank();
        }

        /// <summary>
        /// A species missing from slotOf gets int.MaxValue, so as a sort key it falls after every
        /// placed slot.
        /// </summary>
        private static int PouchSlot(Dictionary<string, int> slotOf, CarriedView carried)
            => slotOf.TryGetValue(carried.Species, out var slot) ? slot : int.MaxValue;

        /// <summary>
        /// The id must be a key of bySpecies, or the indexer throws KeyNotFoundException.
        /// </summary>
        private static CarriedView CarriedOf(Dictionary<string, CarriedView> bySpecies, string id)
            => bySpecies[id];

        private void OnPouchListGeometryChanged(GeometryChangedEvent e)
            => FitPouchListWidth();

        private static bool IsPouchTile(Button tile, string species)
            => tile.name == "pouch-tile-" + species;

        private void ScrollPouchListTo(Button row)
        {
            // A row not yet attached to a panel is not scrolled to.
            if (row.panel != null)
                fr5ListRows.ScrollTo(row);
        }

        // ----- pages and history -----

        private void ReturnFromPage(TouchPage page)
        {
            ClosePage(page);
            // The page is closed before its Return callback runs; a null Return is skipped.
            page.Return?.Invoke();
        }

        private bool OnHistoryReply(JObject reply, string user)
        {
            CheckHistoryReply(reply, user);
            return true;
        }

        private bool IsSeriesShown(string other)
            => !sbHiddenSeries.Contains(other);

        /// <summary>Shows or hides one graph series: the last shown series stays, and no more
        /// than eight are shown at once.</summary>
        private void ToggleGraphSeries(List<string> ids, string id)
        {
            // A successful Remove means the series was hidden and is now shown; a failed one means
            // it was shown, and it is hidden only while another series stays shown. A series just
            // shown is hidden again if that makes more than eight: with eight shown, showing a
            // ninth gives nine, so it goes back. Graphs redraw in every case.
            if (!sbHiddenSeries.Remove(id) && ids.Count(IsSeriesShown) > 1)
                sbHiddenSeries.Add(id);
            else if (ids.Count(IsSeriesShown) > 8)
                sbHiddenSeries.Add(id);
            RefreshGraphs();
        }

        /// <summary>
        /// With percent set, whole must have a value; v 3 of whole 12 gives 25. Without percent, v
        /// returns unchanged and whole is not read.
        /// </summary>
        private static double AsPercent(double v, bool percent, double? whole)
            => percent ? v * 100d / whole.Value : v;

        private static bool IsSeries(HistoryCache.Series s, string id)
            => s.Id == id;

        // ----- raze and jobs -----

        private (Button, Label, Label) AddRazeChoice(VisualElement actions, string label, string shortcut, Action run, string name, string tip)
        {
            // Btn gets empty text; the visible caption and key hint are child labels, and the key
            // label starts empty.
            var button = Btn(actions, "", run, new[] { "verb-inline", "raze-choice" });
            var caption = Text(button, label, new[] { "verb-inline-label" });
            var key = Text(button, "", new[] { "verb-key-inline", "mono" });
            // razeKeys pairs the empty key label with its shortcut; this method never writes the
            // shortcut into the label.
            razeKeys.Add((key, shortcut));
            button.name = name;
            button.tooltip = tip;
            return (button, caption, key);
        }

        private void OnRazeCancel() => controller.CancelRazeConfirmation();

        private void OnRazeYes() => controller.ConfirmRazeYes();

        private void OnRazeJob() => controller.ConfirmRazeJob(true);

        private void CancelJobVerbs(JobVerb[] jobs)
        {
            foreach (var verb in jobs)
                controller.CancelJobs(verb);
        }

        private static bool InVerbSet(HashSet<JobVerb> set, JobHandle handle)
            => set.Contains(handle.Verb);

        /// <summary>
        /// The callback captures jobs, so every verb in the array is cancelled whenever StopOrArm
        /// runs it.
        /// </summary>
        private void StopOrArmJobs(Button button, Verb loopVerb, JobVerb[] jobs)
            => StopOrArm(button, loopVerb, -1, () => CancelJobVerbs(jobs));

        // ----- photo mode -----

        /// <summary>Puts the photo transitions back a little after they were hidden, unless
        /// they were hidden again meanwhile.</summary>
        private IEnumerator PutBackPhotoTransitionsLater(int count)
        {
            // Waits 0.35 s of real time, unaffected by time scale; any hide in between changes
            // photoHideCount, so this put-back is skipped.
            float until = Time.realtimeSinceStartup + 0.3f + 0.05f;
            while (Time.realtimeSinceStartup < until)
                yield return null;
            if (count == photoHideCount)
                PutBackPhotoTransitions();
        }

        /// <summary>Fades the photo words in, holds them, and fades them out while they still
        /// read the same text; large words are fitted after one frame of layout.</summary>
        private IEnumerator ShowPhotoWords(string text, float seconds, bool large)
        {
            if (large)
            {
                // Large words wait one frame for layout, and fitting is skipped if the caption
                // changed during that frame.
                yield return null;
                if (photoWords.text == text)
                    FitPhotoWords();
            }
            yield return Fade(photoWords, 0f, 1f, 0.12f);
            // Large words hold a fixed 1.6 s and ignore seconds; both holds use real time.
            float until = Time.realtimeSinceStartup + (large ? 1.6f : seconds);
            while (Time.realtimeSinceStartup < until)
                yield return null;
            // A caption replaced during the hold ends this coroutine without a fade, leaving the
            // newer caption visible.
            if (photoWords.text != text)
                yield break;
            yield return Fade(photoWords, 1f, 0f, 0.3f);
        }

        // ----- character lab -----

        private void OnLabPointerDown(VisualElement viewEl, PointerDownEvent e)
        {
            // Touch is always taken; a mouse press only for buttons 0, 1 and 2.
            if (e.pointerType != PointerType.touch && e.button != 0 && e.button != 1 && e.button != 2)
                return;
            clDragPointer = e.pointerId;
            clDragPos = e.position;
            // Shift, or button 1 or 2, makes the drag pan height instead of orbiting, fixed for
            // the whole drag.
            clDragPanHeight = e.shiftKey || e.button == 1 || e.button == 2;
            // Capture keeps move and up events coming to this view even when the pointer leaves
            // it.
            viewEl.CapturePointer(clDragPointer);
            e.StopPropagation();
        }

        private void OnLabPointerMove(VisualElement viewEl, PointerMoveEvent e)
        {
            ICharacterLab lab;
            // Moves from any pointer but the captured one, or with no lab host, are ignored.
            if (e.pointerId != clDragPointer || (lab = CharacterLabHost) == null)
                return;
            Vector2 delta = (Vector2)e.position - clDragPos;
            clDragPos = e.position;
            if (clDragPanHeight)
            {
                // Height panning marks the preset custom; orbiting leaves it.
                clActivePreset = "custom";
                lab.LabPanHeight(delta.y * 0.0028f);
            }
            else
            {
                // The world width can be NaN or zero before layout, so the resolved style width is
                // tried next.
                float width = viewEl.worldBound.width;
                if (float.IsNaN(width) || width <= 0f)
                    width = viewEl.resolvedStyle.width;
                // span never drops below 240. Example: width 480 and a 120 px move right give a
                // first orbit argument of -90; width 100 uses 240, so the same move gives -180.
                float span = !float.IsNaN(width) && width > 240f ? width : 240f;
                lab.LabOrbit(-delta.x / span * 360f, delta.y / span * 140f);
            }
            e.StopPropagation();
        }

        private void EndLabDrag(VisualElement viewEl, int pointerId)
        {
            if (pointerId != clDragPointer)
                return;
            // Capture is released only if still held; -1 then marks no drag.
            if (viewEl.HasPointerCapture(pointerId))
                viewEl.ReleasePointer(pointerId);
            clDragPointer = -1;
        }

        private void OnLabPointerUp(VisualElement viewEl, PointerUpEvent e)
        {
            if (e.pointerId != clDragPointer)
                return;
            EndLabDrag(viewEl, e.pointerId);
            e.StopPropagation();
        }

        private void OnLabPointerCancel(VisualElement viewEl, PointerCancelEvent e)
        {
            if (e.pointerId != clDragPointer)
                return;
            EndLabDrag(viewEl, e.pointerId);
            e.StopPropagation();
        }

        private void OnLabCaptureOut(PointerCaptureOutEvent e)
            => clDragPointer = -1;

        private void OnLabWheel(WheelEvent e)
        {
            var lab = CharacterLabHost;
            if (lab == null)
                return;
            clActivePreset = "custom";
            // Wheel zoom also marks the preset custom.
            lab.LabZoom(e.delta.y * 0.06f);
            e.StopPropagation();
        }

        // ----- status colors -----

        /// <summary>One row per plant status: its sample dot and word, then a swatch per
        /// palette color with the status's current color marked active.</summary>
        private static void BuildStatusColorRows(VisualElement rows)
        {
            // The rows are cleared and fully rebuilt on each call, which is how a swatch click or
            // shapes change shows its result.
            rows.Clear();
            foreach (var status in PlantStatusColors.Statuses)
            {
                string current = PlantStatusColors.HexOf(status);
                var head = Box(rows, new[] { "status-color-head" });
                var dot = new PlantStatusDot(status);
                dot.AddToClassList("status-dot-sample");
                head.Add(dot);
                Text(head, PlantStatusColors.Word(status), new[] { "status-color-word", "w7" });
                var swatches = Box(rows, new[] { "status-swatches" });
                foreach (var (choice, word) in PlantStatusColors.Palette)
                {
                    // The click stores the colour and rebuilds the same rows container, moving the
                    // active mark to this swatch.
                    VisualElement swatch = Btn(swatches, "", () =>
                    {
                        PlantStatusColors.Set(status, choice);
                        BuildStatusColorRows(rows);
                    }, new[] { "status-swatch" });
                    swatch.style.backgroundColor = PlantStatusColors.Hex(choice);
                    // The match ignores letter case, so a stored hex in different case still marks
                    // its swatch.
                    swatch.EnableInClassList("active", string.Equals(choice, current, StringComparison.OrdinalIgnoreCase));
                    swatch.tooltip = word;
                    swatch.name = "status-swatch-" + status + "-" + word;
                }
            }
            SetPicking(rows);
            UiFonts.Apply(rows);
        }

        private static void ToggleStatusShapes(Toggle shapes)
            => shapes.value = !shapes.value;

        private static void OnStatusShapesChanged(VisualElement rows, ChangeEvent<bool> change)
        {
            PlantStatusColors.Shapes = change.newValue;
            BuildStatusColorRows(rows);
        }

        private static void ResetStatusColors(VisualElement rows, Toggle shapes)
        {
            PlantStatusColors.Reset();
            // Setting without notify fires no change event, so the rows are rebuilt once, below.
            shapes.SetValueWithoutNotify(false);
            BuildStatusColorRows(rows);
        }

        // ----- render size -----

        private static void MarkRenderSizeButtons(List<Button> buttons)
        {
            // Buttons must line up index for index with RenderSize.Choices; a button is active
            // when its choice approximately equals the current fraction.
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].EnableInClassList("active",
                    Mathf.Approximately(FieldHooks.RenderSize.Choices[i], FieldHooks.RenderSize.Fraction));
        }

        private static void UnhookRenderSize(Action refresh)
            => FieldHooks.RenderSize.Changed -= refresh;

        private static void SetResizableMargin(Resizable panel, StyleLength v)
            => panel.Target.style.marginTop = v;

        // ----- round sheet -----

        private void AddSheetButton(PlantRow top, float d, string name, VectorIcon icon)
        {
            var button = top.AddButton(new RoundButton(name, d, CountRoundSheetClick, 44f));
            icon.StrokeToken = "disc-ink";
            button.SetIcon(icon, 24f);
        }

        private void CountRoundSheetClick()
            => RoundSheetClicksForTest++;

        // ----- seed bank -----

        private static bool ShownBesideHeading(VisualElement c, VisualElement heading)
            => c != heading && c.resolvedStyle.display != DisplayStyle.None;

        /// <summary>
        /// Measured with no width or height limit, then scaled: 120 px at scale 0.5 gives 60.
        /// </summary>
        private float MeasureSbTitle(string text, float scale)
            => sbTitle.MeasureTextSize(text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x * scale;

        /// <summary>
        /// A missing fresh entry, a missing legacyFresh object or a missing id in it each give 0;
        /// Stored is cast to int.
        /// </summary>
        private static SbBankRow BankRow(SpeciesCatalog.Entry s, Dictionary<string, int> fresh, JObject bank, long now)
            => new SbBankRow
            {
                Species = s,
                Fresh = fresh.GetValueOrDefault(s.id),
                Stored = (int)SeedBench.Stored(bank, s.id, now),
                LegacyFresh = ((int?)bank["legacyFresh"]?[s.id]).GetValueOrDefault(),
            };

        /// <summary>Pouch seeds first, then planted species, then the rest.</summary>
        private static int BankGroup(SbBankRow row, Dictionary<string, int> pouchOrder, HashSet<string> planted)
        {
            // A pouch species ranks 0 even when also planted.
            if (pouchOrder.ContainsKey(row.Species.id))
                return 0;
            return planted.Contains(row.Species.id) ? 1 : 2;
        }

        private static int CompareBankRows(SbBankRow a, SbBankRow b, string sort, Dictionary<string, int> pouchOrder, HashSet<string> planted)
        {
            switch (sort)
            {
                case "quantity":
                    // Most stored first; equal counts fall back to alphabetical.
                    return a.Stored != b.Stored ? b.Stored.CompareTo(a.Stored) : CompareBankRows(a, b);
                case "quantity-ascending":
                    return a.Stored != b.Stored ? a.Stored.CompareTo(b.Stored) : CompareBankRows(a, b);
                case "alphabetical":
                    return CompareBankRows(a, b);
                default:
                    int group = BankGroup(a, pouchOrder, planted).CompareTo(BankGroup(b, pouchOrder, planted));
                    if (group != 0)
                        return group;
                    // Only reached when both rows share a group, so group 0 means both ids are in
                    // pouchOrder; pouch rows keep pouch order, slot 2 before slot 5.
                    if (BankGroup(a, pouchOrder, planted) == 0 && pouchOrder[a.Species.id] != pouchOrder[b.Species.id])
                        return pouchOrder[a.Species.id].CompareTo(pouchOrder[b.Species.id]);
                    return CompareBankRows(a, b);
            }
        }

        private static bool IsDoneSpeciesJob(JObject job, long now)
            => (string)job["species"] != null && JobDone(job, now);

        // ----- hold to repeat -----

        /// <summary>A held button steps again every 110 ms after 400 ms; the step is told
        /// whether the hold has passed its faster threshold.</summary>
        private sealed partial class HoldRepeat
        {
            public IVisualElementScheduledItem repeat;
            public float started;
            public bool repeated;
            public Button button;
            public Action<bool> step;
            public float faster;

            internal void Stop()
            {
                repeat?.Pause();
            }

            internal void OnPointerDown(PointerDownEvent e)
            {
                started = Time.unscaledTime;
                repeated = false;
                // Pausing any earlier schedule first means a second press never leaves two timers
                // ticking.
                repeat?.Pause();
                // First tick at 400 ms, then every 110 ms; with faster 1.5, ticks after 1.5 s of
                // unscaled time pass true.
                repeat = button.schedule.Execute(Tick).StartingIn(400).Every(110);
            }

            internal void Tick()
            {
                // A button disabled mid-hold stops the repeat instead of stepping.
                if (!button.enabledInHierarchy)
                {
                    Stop();
                    return;
                }
                // repeated is set before the step, marking that at least one repeat ran since the
                // press.
                repeated = true;
                step(Time.unscaledTime - started > faster);
            }
        }
    }
}
