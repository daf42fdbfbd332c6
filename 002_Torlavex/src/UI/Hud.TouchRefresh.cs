/*
 * Lays out and refreshes the touch HUD for the site view. ArrangeFrame places the corner buttons,
 * rail, tools panel and action band from the safe-area insets, either as a right-hand column
 * (rail) or as a bottom band, and PlaceTools later pins the tools panel above the measured band.
 * RefreshPhone runs per view model: it toggles the site surfaces, refreshes resources, toasts and
 * popups, then the action cells, pouch slots, raze question and tool line. A pending raze is
 * cleared by WatchArmedRaze on a press elsewhere or by TickRazeArmed once it gets too old. Fields
 * such as frSlotsKey, fr5RazeArmedFor and the seen sequences carry state between these passes.
 */
using System;
using System.Globalization;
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
        private void ArrangeFrame(bool rail, InterfaceLayout.Insets safe)
        {
            // Frame5 layouts are arranged wholly by ArrangeFrame5, so nothing below applies to
            // them.
            if (Frame5) { ArrangeFrame5(safe); return; }
            root.EnableInClassList("fr-column", rail);
            // skCellRoom is set before RefreshSkillsEntries so the skill entries are rebuilt with
            // the new mode's value.
            skCellRoom = !rail;
            RefreshSkillsEntries();
            if (rail)
            {
                frMenu.RemoveFromClassList("fr-corner");
                // The menu is added to the rail before the verb cells, so it heads the column and
                // the cells follow in FrameVerbs order; Add moves each element out of its previous
                // parent.
                frRail.Add(frMenu);
                foreach (var (verb, _, _) in FrameVerbs) frRail.Add(frCells[verb].Root);
            }
            else
            {
                frMenu.AddToClassList("fr-corner");
                // Inserting at the rail's index puts the menu just before the rail in phoneRoot,
                // and the cells then move back into the action band.
                phoneRoot.Insert(phoneRoot.IndexOf(frRail), frMenu);
                foreach (var (verb, _, _) in FrameVerbs) frActions.Add(frCells[verb].Root);
            }
            Show(frRail, rail); Show(frActions, !rail);
            // Corner buttons share one inset and one button height.
            frGlobeLeft = CornerInset(safe.Left, safe.Top);
            frGlobe.style.left = frGlobeLeft; frGlobe.style.top = safe.Top;
            frGlobe.style.width = 64; frGlobe.style.height = 44;
            // The globe's second edge flag is set only when there is no top inset.
            SetEdges(frGlobe, true, safe.Top <= 0, false, false);
            float menuRight = CornerInset(safe.Right, safe.Top);
            // In the column the menu's position and width are cleared to Null so it flows inside
            // the rail; in band mode it is pinned 64 wide at the top-right corner inset.
            frMenu.style.right = rail ? StyleKeyword.Null : menuRight; frMenu.style.top = rail ? StyleKeyword.Null : safe.Top;
            frMenu.style.width = rail ? StyleKeyword.Null : 64; frMenu.style.height = 44;
            // In the column its corners are the panel's own top corners.
            SetEdges(frMenu, false, !rail && safe.Top <= 0, !rail, false);
            // In the column all four radii are cleared; in band mode the top-left corner rounds
            // only under a top inset and the bottom-left always does.
            if (rail) frMenu.style.borderTopLeftRadius = frMenu.style.borderTopRightRadius =
                frMenu.style.borderBottomRightRadius = frMenu.style.borderBottomLeftRadius = StyleKeyword.Null;
            else Round(frMenu, safe.Top > 0, false, false, true);
            // The rail sits at the right edge; the right inset it absorbs is padding, not a shift of the caps.
            frRail.style.top = safe.Top; frRail.style.right = 0;
            // The width adds the right inset, and the matching padding keeps the caps at
            // FingerCapWidth; a phone column with a 30 right inset is 102 wide with 30 padding.
            frRail.style.width = FingerCapWidth(tabletActive, true) + safe.Right;
            frRail.style.paddingRight = safe.Right;
            // The rail already sits at top = safe.Top, so the inset is subtracted to avoid
            // counting it twice in the padding.
            frRail.style.paddingTop = CornerInset(safe.Top, safe.Right, 1.5f) - safe.Top;
            frRail.style.paddingBottom = 0;
            // Auto bottom lets the rail's height follow its content.
            frRail.style.bottom = StyleKeyword.Auto;
            // At the panel's own top edge the top corners square off under a notch.
            SetEdges(frRail, false, safe.Top <= 0, true, false);
            // Only the left corners round: top-left when there is a top inset, bottom-left always.
            Round(frRail, safe.Top > 0, false, false, true);
            // Two panels, never one: tools own their own fixed band, actions fill their own reading-safe
            // band. Their geometries are independent; only their reachable edges align in rail mode.
            float toolsWidth = ToolsWidth;
            // The tools panel hugs the left edge in the column and the right edge in band mode,
            // and takes that side's inset into its width and padding. With a right inset of 20 on
            // a phone in band mode it is 84 wide with 20 right padding.
            float toolEdgeInset = rail ? safe.Left : safe.Right;
            frTools.style.width = toolsWidth + toolEdgeInset;
            frTools.style.left = rail ? (StyleLength)0 : StyleKeyword.Auto;
            frTools.style.right = rail ? StyleKeyword.Auto : (StyleLength)0;
            frTools.style.paddingLeft = rail ? safe.Left : 0;
            frTools.style.paddingRight = rail ? 0 : safe.Right;
            // In a landscape column the bottom inset is left out.
            float gestureBand = rail && phLandscape ? 0 : safe.Bottom;
            frTools.style.paddingBottom = rail ? CornerInset(gestureBand, safe.Left, 1.5f) : 0;
            // The tools panel's own reachable edges are its outer/top edges; light the fillet.
            SetEdges(frTools, rail, false, !rail, rail);
            // Top-left rounds in band mode and top-right in the column.
            Round(frTools, !rail, rail, false, false);
            // In the column the action band starts just past the tools panel, for example 44 + 64
            // = 108 on a phone with a 44 left inset; in band mode it spans the full width.
            frBottom.style.left = rail ? safe.Left + toolsWidth : 0;
            frBottom.style.right = rail ? StyleKeyword.Auto : (StyleLength)0;
            // Horizontal padding applies only in band mode, where the band's corners meet the side
            // insets and the bottom band.
            frBottom.style.paddingRight = rail ? 0 : CornerInset(safe.Right, gestureBand, 1.5f);
            frBottom.style.paddingLeft = rail ? 0 : CornerInset(safe.Left, gestureBand, 1.5f);
            frBottom.style.paddingBottom = gestureBand;
            // Visible panel-band corner regions. Consecutive preserved shared edges meet exactly;
            // column panels therefore keep only their outer edge softened.
            SetEdges(frBottom, !rail, false, !rail, true);
            frSlotsKey = null;   // the seed pouch fits its band to the buttons now; re-fit at the new width
            // Runs last, after every panel's geometry for the new mode is set.
            ArrangeTouchPanels(rail);
        }
        private float ToolsWidth => tabletActive ? 72 : 64;

        /// <summary>Sets the tools panel's bottom to the action band's height, or to zero in the column.</summary>
        private void PlaceTools()
        {
            // Zero in the column, and also before the first layout pass, when the measured height
            // is still NaN.
            float h = FrameColumn || float.IsNaN(frBottom.layout.height) ? 0 : frBottom.layout.height;
            // A write happens when bottom holds a keyword instead of a length, or when it differs
            // from the height by more than half a pixel, so sub-pixel changes don't trigger
            // another layout.
            if (frTools.style.bottom.keyword != StyleKeyword.Undefined || Mathf.Abs(frTools.style.bottom.value.value - h) > 0.5f)
                frTools.style.bottom = h;   // only on change — no layout loop
        }

        /// <summary>Finger-capable visible cap width; hit targets extend independently outside the seams.</summary>
        public static float FingerCapWidth(bool tablet, bool column) { return tablet ? 80 : column ? 72 : 90; }
        /// <summary>Uniform finger-capable cap height.</summary>
        public static float FingerCapHeight(bool tablet) { return tablet ? 84 : 68; }
        /// <summary>
        /// Each flag picks the radius or zero, so every call sets all four corners and leaves none
        /// from an earlier mode.
        /// </summary>
        private static void Round(VisualElement element, bool topLeft, bool topRight, bool bottomRight, bool bottomLeft, float radius = FrameRadius)
        {
            element.style.borderTopLeftRadius = topLeft ? radius : 0;
            element.style.borderTopRightRadius = topRight ? radius : 0;
            element.style.borderBottomRightRadius = bottomRight ? radius : 0;
            element.style.borderBottomLeftRadius = bottomLeft ? radius : 0;
        }

        /// <summary>Pads the phone seed bank to the safe insets (the dialog layer at the bottom) and fits it.</summary>
        private void FitPhoneSeedBank()
        {
            // All padding is zero while touch is off. On a tablet each side keeps at least 42, so
            // a content inset of 10 becomes 42.
            bool phTouch = touchActive;
            sbBox.style.paddingTop = phTouch ? phSafe.Top : 0;
            sbBox.style.paddingBottom = phTouch ? DialogLayerBottom : 0;
            float beside = tabletActive ? 42f : 0;
            sbBox.style.paddingLeft = phTouch ? Mathf.Max(phContent.Left, beside) : 0;
            sbBox.style.paddingRight = phTouch ? Mathf.Max(phContent.Right, beside) : 0;
            // Fits only after the padding is set, so the fit sees the final content box.
            FitSeedBank();
        }

        private void RefreshPhone(SiteViewModel view)
        {
            // Site mode decides on its own, except that Frame5 also needs the site surface to be
            // active.
            bool onSite = SiteMode && (!Frame5 || Surfaces.Active(SurfaceScope.Site));
            // The rail follows FrameColumn rather than onSite.
            Show(frGlobe, onSite); Show(frBottom, onSite); Show(frTools, onSite); Show(frRail, FrameColumn); Show(frCompass, onSite);
            if (Frame5) RefreshFrame5();
            // These refreshes run before the off-site exit, so resources, toasts, pages, jobs,
            // popups and panels stay current off site too.
            RefreshTouchResources(view);
            RefreshToast(view); RefreshPages(); BindJobs();
            var select = view.SelectThenAct;
            RefreshTouchPopups(select); RefreshTouchPanels(view);
            // Off site the raze question and its overlay are hidden, the tool line is cleared, and
            // no cell is refreshed.
            if (!onSite) { Show(frRaze, false); if (fr5RazeYes != null) Show(fr5RazeYes, false);
                frToolLine.Text = null; return; }
            // Cells are placed by the arrangement pass; only visibility and enabled state refresh here.
            RefreshBrushCell(select);
            // While a path is being drawn, Fence reads Done and Dump reads Undo.
            bool fencing = select?.PathActive ?? false;
            foreach (var (verb, _, _) in FrameVerbs)
            {
                var cell = frCells[verb];
                // Slot < 0 skips the per-slot Plant entries, which RefreshSlots matches by index.
                var match = select?.Verbs.FirstOrDefault(v => v.Verb == verb && v.Slot < 0);
                string name = fencing && verb == Torlavex.Play.Verb.Fence ? "Done" : fencing && verb == Torlavex.Play.Verb.Delete ? "Undo" : null;
                // While fencing, Undo is enabled only once the path has a corner. Every other cell
                // passes null, so its verb's own Enabled decides.
                RefreshActionCell(cell, match, verb, name, fencing && verb == Torlavex.Play.Verb.Delete ? select.PathCorners > 0 : null);
            }
            if (Frame5) RefreshFrame5Verbs(select);
            RefreshSlots(view, select);
            if (Frame5) RefreshPouchList(view);
            // The text is written only when it differs, like the other labels in this refresh.
            var allCount = SiteRules.CompactCount(view.TotalCarried); if (frAllSeedsCount.text != allCount) frAllSeedsCount.text = allCount;
            RefreshRazeQuestion(view);
            RefreshToolLine(view, select);
        }

        /// <summary>The touch resource row as text; null while touch is off or the row is hidden.</summary>
        public IReadOnlyList<string> TouchResourceTexts =>
            touchActive && frResources != null && !frResources.ClassListContains("hidden")
            ? frResourceParts.Items.Select((part, i) => ResourceKinds[i].Letter + " " + part.Value.text + (part.Resource.ClassListContains("resource-full") ? " full" : "")).ToList()
            : null;
        public VisualElement TouchResourcesForTest => frResources;

        /// <summary>The frame's player-materials row.</summary>
        private void BuildTouchResources()
        {
            // The row starts hidden, and RefreshTouchResources shows it when materials qualify.
            frResources = Box(phoneRoot, "fr-resources", "hidden"); frResources.name = "frame-resources";
            frResourceParts = BuildResourceRow(frResources, "frame", "fr-resource", "fr-resource-icon", "fr-resource-value", false);
        }

        private void RefreshTouchResources(SiteViewModel view)
        {
            var materials = view.Stewardship?.Materials;
            // With null materials the pattern fails, so the row hides and its values are left
            // untouched.
            Show(frResources, TouchResourcesWanted(materials));
            if (Frame5) RefreshFrame5Stock(materials);
            if (materials == null) return;
            RefreshResourceRow(frResourceParts, materials);
        }

        /// <summary>
        /// Site mode with an economy and a non-null WoodTenths is required.
        /// </summary>
        private bool TouchResourcesWanted(MaterialsView materials) =>
            SiteMode && materials is { Economy: true, WoodTenths: { } };

        // ---------- Shared action cells ----------

        private void RefreshBrushCell(SelectView select)
        {
            // Defaults to open when there is no selection.
            addHexesOpen = select?.AddHexesOpen ?? true;
            if (!Frame5) Show(frBrush, addHexesOpen);
            bool selecting = select?.BrushSelect == true;
            bool on = selecting || select?.ActiveBrush != null;
            // A null index becomes 0, and larger ones clamp to the last BrushHexes entry. Size 0
            // leaves the Frame5 size text empty.
            int size = Mathf.Clamp(select?.BrushSizeIndex ?? 0, 0, HexSelection.BrushHexes.Length - 1);
            // The separate size control is closed; the same action cell states the active size in its hexagon.
            if (fr5BrushSize != null) { var text = on && size > 0 ? HexSelection.BrushHexes[size].ToString(CultureInfo.InvariantCulture) : ""; if (fr5BrushSize.text != text) fr5BrushSize.text = text; }
            // The icon follows only brush selection, not an active brush.
            frBrushIcon.Set(selecting);
            // A RoundButton shows the selection state itself. Otherwise segments 0 through size
            // light while a brush is on, so size 2 lights three segments.
            if (frBrush is RoundButton rb) rb.SetOn(selecting);
            else
            {
                frBrush.EnableInClassList("fr-brush-on", selecting);
                for (int i = 0; i < frBrushSegments.Count; i++) frBrushSegments[i].EnableInClassList("fr-segment-on", on && i <= size);
            }
        }

        private void RefreshActionCell(FrameCell cell, VerbView verb, Verb id, string name = null, bool? applies = null)
        {
            // An explicit applies wins, then the verb's Enabled, and a missing verb counts as
            // enabled.
            bool enabled = applies ?? verb?.Enabled ?? true;
            cell.Root.EnableInClassList("fr-dim", !enabled);
            cell.Root.EnableInClassList("fr-on", verb?.Active == true);
            // The icon changes only when one is given, so the previous icon stays otherwise.
            if (verb?.Icon != null) cell.Icon.Icon = verb.Icon;
            cell.Icon.Gray = !enabled;
            // A verb missing from LoopVerbs yields the default tuple with null jobs, so the cell
            // reads as unlit with counts 0.
            var jobs = LoopVerbs.FirstOrDefault(v => v.verb == id).jobs;
            var (lit, mine, total) = jobs != null ? Streak("frame:" + id, h => jobs.Contains(h.Verb)) : (false, 0, 0);
            cell.Root.EnableInClassList("fr-lit", lit);
            if (cell.Stop != null) Show(cell.Stop, lit);
            ShowCancelBand(cell.Cancel, lit);   // hit zone only — its tint is the progress arc's
            Show(cell.Progress, lit);
            // The override name wins, then "mine/total" while a job runs (for example "3/10"), and
            // otherwise the cell's own text.
            var text = name ?? (lit ? $"{SiteRules.CompactCount(mine)}/{SiteRules.CompactCount(total)}" : cell.Text);
            if (cell.Label.text != text) cell.Label.text = text;
            // Steady effect words with the name, while the panel is open (a running job shows
            // its own name/progress instead).
            if (cell.Effect != null)
            {
                // The effect words show only with no override name, no running job, an enabled
                // verb and button, and an open effect panel.
                RenderEffectLine(cell.Effect, verb, name == null && !lit && enabled && cell.Button.enabledInHierarchy && EffectOpen(cell.Root, cell.Button));
                cell.Root.EnableInClassList("fr-act-effect", cell.Effect.Words != null);
            }
            cell.Label.EnableInClassList("fr-label-lit", lit);
            if (lit)
            {
                // lit implies jobs is non-null, so jobs[0] is safe here. 3 of 12 done gives 0.25,
                // and a zero total gives 0 instead of dividing.
                if (cell.Progress is DiscProgress disc) disc.Set(total > 0 ? (float)mine / total : 0, JobColour(jobs[0]));
                else { cell.Progress.style.width = Length.Percent(total > 0 ? 100f * mine / total : 0); cell.Progress.style.backgroundColor = JobColour(jobs[0]); }   // overlay veil
            }
        }

        private void RefreshSlots(SiteViewModel view, SelectView select)
        {
            // Slots are built and the used one brought forward before filling. The loop stops at
            // the shorter of the cells and the pouch.
            BuildSlots(view);
            BringUsedSlotForward(frPouchRows, view);
            for (int i = 0; i < frSlotCells.Count && i < view.Pouch.Count; i++)
            {
                var slot = view.Pouch[i];
                var cell = frSlotCells[i];
                var countText = SiteRules.CompactCount(slot.Seeds);
                // A slot with no species shows an empty name even if Name is set.
                var nameText = slot.Species != null ? slot.Name ?? "" : "";
                // Refit runs only when the name actually changes.
                if (cell.Name.text != nameText) { cell.Name.text = nameText; TextFit.Refit(cell.Name); }
                if (cell.Count.text != countText) cell.Count.text = countText;
                MarkSeedOut(cell.Root, slot.Species, slot.Seeds);
                // A slot is armed when its own Plant entry (Slot == i) is active.
                bool armed = select?.Verbs.FirstOrDefault(v => v.Verb == Torlavex.Play.Verb.Plant && v.Slot == i)?.Active == true;
                cell.Root.EnableInClassList("fr-slot-armed", armed); Show(cell.Ring, armed);
                // Streaks are keyed per herb, so a slot without a species is never lit.
                var (lit, mine, total) = slot.Species is string herb ? PlantStreak("frame-plant:" + herb, herb, slot.Seeds) : (false, 0, 0);
                cell.Root.EnableInClassList("fr-lit", lit);
                if (cell.Stop != null) Show(cell.Stop, lit);
                ShowCancelBand(cell.Cancel, lit);
                // A running planting job hides the name.
                if (cell.Cancel != null && cell.Name != null) cell.Name.style.visibility = lit ? Visibility.Hidden : StyleKeyword.Null;
                Show(cell.Progress, lit);
                // 5 of 20 planted gives a width of 25%, and a zero total gives 0.
                if (lit) cell.Progress.style.width = Length.Percent(total > 0 ? 100f * mine / total : 0);
            }
        }

        /// <summary>The question lives where the Raze buttons live, in the middle of the action panel.</summary>
        private void RefreshRazeQuestion(SiteViewModel view)
        {
            var confirm = view.RazeConfirmation;
            // Frame5 answers on the Raze cell itself, so the panel question below is not used
            // there.
            if (Frame5) { RefreshArmedRaze(confirm); return; }   // the same cell states OK or All directly
            Show(frRaze, confirm != null);
            if (confirm == null) return;
            ShowRazeLines(confirm);
            frRazeOk.SetEnabled(confirm.CanApply);
            // The All choice exists only in the full question.
            Show(frRazeAll, !controller.RazeAsksSimply);
            // The TreeFirst flag decides which of the two choices is placed first.
            RazeChoiceFirst(frRazeAll, frRazeOk, controller.PendingRaze?.TreeFirst == true, "fr-raze-first");
        }

        /// <summary>The title and the reason line; the simple question only says why it can't apply.</summary>
        private void ShowRazeLines(RazeConfirmationView confirm)
        {
            bool simple = controller.RazeAsksSimply;
            if (frRazeTitle.text != confirm.Title) frRazeTitle.text = confirm.Title;
            // The simple question shows RazedText only when the raze cannot apply. The full one
            // shows Line, plus ". " and GainText when present, such as "Line. Gain".
            var razedText = simple ? (confirm.CanApply ? null : confirm.RazedText)
                : confirm.GainText == null ? confirm.Line : confirm.Line + ". " + confirm.GainText;
            // Null maps to an empty label, and the label is hidden.
            if (frRazeRazed.text != (razedText ?? "")) frRazeRazed.text = razedText ?? "";
            Show(frRazeRazed, razedText != null);
            Show(frRazeInfo, !simple);
        }

        /// <summary>While a raze is armed, the Raze button carries the answer over it — Yes, Raze or
        /// Everything — and the second button offers the other one.</summary>
        private void RefreshArmedRaze(RazeConfirmationView confirm)
        {
            bool armed = confirm != null;
            // "Everything" is the armed answer only when the pending raze is TreeFirst.
            bool all = armed && controller.PendingRaze?.TreeFirst == true;
            Show(fr5RazeYes, armed);
            if (armed) { // the overlay covers the round button's disc
                var iris = (RoundButton)frCells[Torlavex.Play.Verb.Raze].Button;
                // The offset centres the disc inside the touch area: Touch 88 and Diameter 64 give
                // 12, with a radius of 32 making it a circle.
                float off = (iris.Touch - iris.Diameter) / 2;
                // Geometry is rewritten only when the width or left offset differs.
                if (fr5RazeYes.style.width.value.value != iris.Diameter || fr5RazeYes.style.left.value.value != off)
                { fr5RazeYes.style.top = fr5RazeYes.style.left = off; fr5RazeYes.style.height = fr5RazeYes.style.width = iris.Diameter;
                  fr5RazeYes.style.borderTopLeftRadius = fr5RazeYes.style.borderTopRightRadius =
                  fr5RazeYes.style.borderBottomLeftRadius = fr5RazeYes.style.borderBottomRightRadius = new StyleLength(iris.Diameter / 2); }
                // Dimmed when the plain answer is shown and it cannot apply.
                fr5RazeYes.EnableInClassList("fr5-raze-yes-off", !all && !confirm.CanApply);
                fr5RazeYes.EnableInClassList("fr5-raze-yes-all", all);
            }
            // The labels swap so the overlay carries the armed answer and the second button offers
            // the other. This runs even when nothing is armed.
            var yesLabel = all ? RazeEverythingLabel : RazeYesLabel;
            if (fr5RazeYes.text != yesLabel) fr5RazeYes.text = yesLabel;
            var allLabel = all ? RazeYesLabel : RazeEverythingLabel;
            if (fr5RazeAll.text != allLabel) fr5RazeAll.text = allLabel;
            // When nothing is armed, all is false, so confirm is never read. When Everything is
            // armed, the other choice is enabled only if the raze can apply.
            fr5RazeAll.SetEnabled(!all || confirm.CanApply);
            string reason = !armed ? null : controller.RazeAsksSimply ? (confirm.CanApply ? null : confirm.RazedText) : confirm.Line;
            bool info = armed && !controller.RazeAsksSimply;
            if (frRazeRazed.text != (reason ?? "")) frRazeRazed.text = reason ?? "";
            Show(frRazeRazed, reason != null);
            Show(fr5RazeAll, info);
            // The panel shows when there is a reason line or the full choice to offer.
            Show(frRaze, reason != null | info);
        }

        /// <summary>Cancels a pending raze on a touch frame; false when there is nothing to cancel.</summary>
        private bool CancelArmedRaze()
        {
            // Returns false, and does nothing, off touch, outside Frame5 or with nothing pending.
            if (!touchActive || !Frame5 || controller?.PendingRaze == null) return false;
            controller.CancelRazeConfirmation();
            return true;
        }

        /// <summary>One observer on the root: a press outside the Raze button and its companion cancels the
        /// pending raze; presses inside a verb gear don't count as being on those buttons.</summary>
        private void WatchArmedRaze()
        {
            // TrickleDown makes the root see the press before the target's own handlers do.
            root.RegisterCallback<PointerDownEvent>(e =>
            {
                if (controller?.PendingRaze == null || !frCells.TryGetValue(Torlavex.Play.Verb.Raze, out var cell)) return;
                // The walk goes from the pressed element up to the root. Reaching a verb gear
                // stops the walk and cancels, even inside the Raze button, while reaching the Raze
                // button or its companion keeps the raze.
                for (var v = e.target as VisualElement; v != null; v = v.parent)
                {
                    if (v.ClassListContains("verb-gear")) break;
                    if (v == cell.Button || v == fr5RazeAll) return;
                }
                CancelArmedRaze();
            }, TrickleDown.TrickleDown);
        }

        /// <summary>No input handler can see a request that expired while nobody touched it: drop the one older
        /// than RazeArmedSeconds at every frame the refresh runs in, so the next Raze touch starts fresh.</summary>
        private void TickRazeArmed()
        {
            // Outside Frame5 the tracked request is null. A new request restarts the clock on
            // unscaled time, which does not follow Time.timeScale.
            var req = Frame5 ? controller.PendingRaze : null;
            if (req != fr5RazeArmedFor) { fr5RazeArmedFor = req; fr5RazeArmedAt = Time.unscaledTime; }
            // Cancels once the request has been pending for RazeArmedSeconds or more.
            if (req != null && Time.unscaledTime - fr5RazeArmedAt >= RazeArmedSeconds) controller.CancelRazeConfirmation();
        }

        // ---------- Shared surfaces ----------

        private void RefreshToast(SiteViewModel view)
        {
            // A toast shows only when the sequence has advanced, the text is present and site mode
            // is on. The seen value still advances, so notices raised off site are dropped rather
            // than shown later.
            if (view.JobSummarySequence > phSummarySeen && view.JobSummary != null && SiteMode) Toast.ShowInfo(view.JobSummary);
            phSummarySeen = view.JobSummarySequence;
            // Notices follow the same sequence rule as the job summary.
            if (view.NoticeSequence > phNoticeSeen && view.Notice != null && SiteMode) Toast.ShowInfo(view.Notice);
            phNoticeSeen = view.NoticeSequence;
        }

        private void RestoreDeveloperPanels()
        {
            // The panel is reinserted at its saved index, clamped to the home's current child
            // count so the index stays in range, and then toggled closed.
            if (devPanelHome != null && devPanel.parent != devPanelHome) { devPanelHome.Insert(Mathf.Clamp(devPanelHomeIndex, 0, devPanelHome.childCount), devPanel); ToggleDevPanel(false); }
            if (diagnosticsHome != null && diagnostics.parent != diagnosticsHome) diagnosticsHome.Insert(Mathf.Clamp(diagnosticsHomeIndex, 0, diagnosticsHome.childCount), diagnostics);
            // Debug messages are hidden whether or not any panel moved.
            ShowDebugMessages(false);
        }
    }
}
