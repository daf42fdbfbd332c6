/*
 * Drives the tutorial's big instruction card: it fills the card for the current step (lesson,
 * tool, bonus or ordinary card), places it every frame, and animates it between full size and the
 * small coach bubble. While teachDialog is set, TeachTick runs each frame. It refreshes lesson
 * wording, re-places the card and turns keys into TeachNext or TeachSkip. Both of those end in
 * TeachShrink, which schedules TeachShrinkStep every frame until the dialog closes; TeachClosed
 * then resets the shared teach* state. TeachGrowStep plays the same pose in reverse. Two hold
 * flags feed one guide hold, and the info buttons reopen the card through OpenTeachAgain.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;


namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>Whole seeds a cell holds right now: its live plants' seeds summed over
        /// the residents and floored, pre-existing ones left out. One counting model, so
        /// the Seeds card and the seed-picking instruction agree about how much is there.</summary>
        public static int PlayerSeedsIn(JObject world, string hex)
        {
            // A null world or hex counts as no seeds rather than throwing.
            if (world == null || hex == null) return 0;
            // Every plant is evaluated at this one step time, so the sum describes a single
            // instant.
            long before = WorldAnchors.StepTime(world);
            double sum = 0;
            foreach (JObject resident in SiteRules.Residents(WorldCells.Hex(world, hex)))
            {
                // Only an explicit true flag skips a resident; a missing flag counts it.
                if ((bool?)resident["preExisting"] == true) continue;
                // An anchored plant has its seeds evaluated at that step time, with null seeds
                // counting 0. Otherwise the stored "seeds" value is used, and 0 if it is absent.
                sum += WorldAnchors.PlantAnchor.TryRead(resident, out WorldAnchors.PlantAnchor anchor)
                    ? (WorldAnchors.Evaluate(anchor, before).Seeds ?? 0)
                    : (double?)resident["seeds"] ?? 0;
            }
            // The small epsilon keeps float error from losing a whole seed: a sum that should be 3
            // but lands at 2.9999999 floors to 3, not 2.
            return (int)Math.Floor(sum + 1e-6);
        }

        /// <summary>
        /// Instance form that counts against the controller's current world.
        /// </summary>
        int PlayerSeedsIn(string hex) => PlayerSeedsIn(controller.World, hex);

        (string, string) LessonCard(string stepId)
        {
            // The sizes card depends only on its page, and page 1 also depends on touch input.
            // Every other step id gets the seeds card.
            if (stepId == "sizes")
                return ("Plant sizes",
                    teachPage == 0
                        ? "A seedling starts out at Size 1. Over time, a plant will grow to a max of Size 5, based on the quality of the soil, shade, and other factors. At Size 3, a plant will start making seeds that you can collect."
                        : GameText.SizesSecond(touchActive));
            // Both the seeds title and its pages are built from the live count in teachSeedHex, so
            // the wording follows collecting.
            int inSelected = PlayerSeedsIn(teachSeedHex);
            return (GameText.SeedsTitle(inSelected),
                teachPage == 0 ? GameText.SeedsFirst(inSelected, touchActive, LessonHexSelected)
                               : GameText.SeedsSecond(inSelected, touchActive));
        }

        /// <summary>Holds the seeds card's wording to its page. Only while a lesson drives
        /// the step.</summary>
        void TeachLessonTick()
        {
            // Skipped during the shrink so the text stays fixed while the card animates away.
            if (!TeachLesson || teachShrinking) return;
            if (teachStep == "seeds")
            {
                // The seeds card shows its second page exactly while LessonInfoShown is true. The
                // log fires only on an actual turn.
                int wanted = LessonInfoShown ? 1 : 0;
                if (wanted != teachPage)
                    Debug.Log($"Tutorial: the seeds card turns to page {wanted + 1}.");
                teachPage = wanted;
            }
            // Text is rebuilt every tick, but labels are assigned only when it differs, so
            // unchanged frames leave them alone.
            var (title, body) = LessonCard(teachStep);
            if (teachTitle.text != title) teachTitle.text = title;
            if (teachText.text != body) teachText.text = body;
            LessonHexView();
        }

        void FillTeach(string stepId)
        {
            // The page resets only for a new step. Refilling the same step, as TeachNext does for
            // the sizes card, keeps the page it just set.
            if (stepId != teachStep) teachPage = 0;
            teachStep = stepId;
            // Cleared so TeachGrows measures the new text rather than keeping the last card's
            // grown state.
            teachGrown = false;
            if (IsToolCard(stepId))
            {
                // The tool key is whatever follows the prefix in the step id.
                string key = stepId.Substring(ToolCardPrefix.Length);
                // Only the mend card gets a wood cost, read from "fence.mendWood" in the world's
                // values. Without a world or that key, null is passed.
                long? mendWood = key == "mend" && controller?.World != null
                    && GameplayConfig.WorldValues(controller.World) is { } values
                    && values.TryGetValue("fence.mendWood", out long wood)
                        ? wood : (long?)null;
                var card = GameText.ToolCard(key, touchActive, mendWood);
                teachTitle.text = card?.Item1 ?? "";
                teachText.text = card?.Item2 ?? "";
                Show(teachSizes, false);
                FillTeachShots(key);
                Show(teachLeaves, false);
                teachNext.text = "Got it";
                Show(teachSkip, false);
                toolCardPlace = null;
            }
            else if (teachStep == BonusCardId)
            {
                // Only this branch shows Skip, so the bonus card is the only one with a decline
                // path.
                var card = GameText.BonusLightsCard;
                teachTitle.text = card.Item1 ?? "";
                teachText.text = card.Item2 ?? "";
                Show(teachSizes, false);
                Show(teachShots, false);
                teachLeaves.Set(tutorial.StepCount, tutorial.Step, true);
                teachNext.text = "Show me";
                Show(teachSkip, true);
            }
            else
            {
                // With a lesson running, the text comes from LessonCard, the same source
                // TeachLessonTick rewrites from each frame.
                var card = TeachLesson ? LessonCard(stepId) : GameText.TeachCard(tutorial.Id, stepId, touchActive);
                teachTitle.text = card?.Item1 ?? "";
                teachText.text = card?.Item2 ?? "";
                // The size strip is shown only on the sizes card.
                Show(teachSizes, stepId == "sizes");
                Show(teachShots, false);
                teachLeaves.Set(tutorial.StepCount, tutorial.Step, false);
                teachNext.text = "Next";
                Show(teachSkip, false);
            }
        }

        void TeachClosed()
        {
            // Stops any shrink or grow still scheduled so it can't write styles after the close.
            teachTween?.Pause(); teachTween = null;
            if (teachCard != null)
            {   // Kill the shrink's leftover pose (a stopped schedule keeps its last frame).
                teachCard.style.translate = StyleKeyword.Null;
                teachCard.style.scale = StyleKeyword.Null;
                teachCard.style.opacity = StyleKeyword.Null;
            }
            if (teachWords != null) teachWords.style.opacity = StyleKeyword.Null;
            // Returns the bubble's fade to the stylesheet and schedules the transition hand-back.
            TeachSmallShown(null);
            dialogLayer.style.backgroundColor = StyleKeyword.Null;
            // Read before clearing, so the bonus, sizes and guide steps below run once per open
            // card.
            bool opened = teachOpened;
            teachOpened = false;   // first: the close below re-enters this
            // Closing the bonus card declines the bundle.
            if (opened && teachStep == BonusCardId) BonusCardClosed();
            // Closing the sizes card notes when it closed.
            if (opened && teachStep == "sizes") sizesClosedAt = Time.unscaledTime;
            // Per-card animation state is reset on every close, opened or not.
            teachDialog = null; teachShrinking = false; teachGrowing = false;
            teachLeader = null; teachPass.Clear(); teachLeadShown = 1f;
            teachPose = -1f;
            teachFace = null;
            // A close of a card that never opened, or the re-entered call, stops here and leaves
            // coach timing, tool-card notes and the guide hold untouched.
            if (!opened) return;
            coachStepAt = Time.unscaledTime;
            // The tool-card tracker is told whether the closed card was a tool card.
            toolCards.NoteCardClosed(Time.unscaledTime, IsToolCard(teachStep));
            HoldTeachGuide(false);   // the instruction's targeted taps pass again
        }

        /// <summary>Back button: the card on top is moved on as its button does - the
        /// bonus card's back declines the boon, any other card takes Next. True when there
        /// was a card for back to close.</summary>
        internal bool HandleTeachBack()
        {
            // Back is consumed only when the teach dialog is topmost and not shrinking. Otherwise
            // false is returned so another handler can take it.
            if (teachDialog == null || teachShrinking || dialogs.Count == 0
                || dialogs[dialogs.Count - 1] != teachDialog) return false;
            // The bonus card's back declines it, the same as its Skip.
            if (teachStep == BonusCardId) TeachSkip(); else TeachNext();
            // Also true while the card is growing, when TeachNext ignores the press.
            return true;
        }

        void TeachTick()
        {
            if (teachDialog == null) return;
            // Lesson wording is refreshed before placement so PlaceTeach measures the current
            // text.
            TeachLessonTick();
            // Not re-placed while shrinking, so the shrink pose works from a fixed box.
            if (!teachShrinking) PlaceTeach();
            // Keys act only when the card is the topmost dialog and not already leaving.
            if (teachShrinking || dialogs.Count == 0 || dialogs[dialogs.Count - 1] != teachDialog) return;
            // The return keeps the general check below from also taking Next on the same Escape.
            if (teachStep == BonusCardId && KeyInput.Pressed(Key.Escape)) { TeachSkip(); return; }
            // Enter / Space / Escape take the big card like a tap on its button.
            if (KeyInput.Pressed(Key.Enter) || KeyInput.Pressed(Key.NumpadEnter)
                || KeyInput.Pressed(Key.Space) || KeyInput.Pressed(Key.Escape)) TeachNext();
        }

        /// <summary>Aunty's big card: sits at the top, in the quiet band above the
        /// field's safe inset so it never overlaps the field's forward HUD. On touch the
        /// band is left and right of the minimap arrangement; if a stack grows into the
        /// card, the card settles beside them. Placed absolutely (explicit position and
        /// size) so Aunty's grow/shrink transform keeps its geometry.</summary>
        void PlaceTeach()
        {
            if (teachBox == null || teachCard == null || dialogLayer == null) return;
            Rect lr = dialogLayer.worldBound;
            // Falls back to the root's bounds while the dialog layer has no width yet.
            if (float.IsNaN(lr.width) || lr.width <= 0f) lr = root.worldBound;
            if (float.IsNaN(lr.width) || lr.width <= 0f) return; // until the panel lays out

            Rect area;
            if (touchActive)
            {
                Rect surface = SurfaceArea();
                // The touch band's sides come from TeachBandSides, then LessonAside may narrow
                // them.
                var (band0, band1) = TeachBandSides(lr);
                (band0, band1) = LessonAside(band0, band1, surface.yMin, surface.yMax);
                // Width is the paper width clamped to the band less an 8 px margin, never
                // negative.
                float width = Mathf.Max(0f, Mathf.Min(TeachPaperWidth(lr.width), band1 - band0 - 8f));
                float mid = (band0 + band1) / 2f;
                // A centred column spanning the surface's height, used to ask the touch stack
                // where it meets the card.
                Rect band = Rect.MinMaxRect(mid - width / 2f, surface.yMin, mid + width / 2f, surface.yMax);
                // With no stack, both edges are null and the card spans the whole surface height.
                var (yMetTop, yMetBottom) = touchStack == null
                    ? (((float?)null, (float?)null))
                    : touchStack.MetEdges(band, surface.center.y, 1.5f);
                float top = Mathf.Max(surface.yMin, yMetTop ?? surface.yMin);
                float bottom = Mathf.Min(surface.yMax, yMetBottom ?? surface.yMax);
                // Example: edges meeting at top 300 and bottom 340 give meet 320. Bottom becomes
                // 438, limited to the surface's bottom and raised to at least yMin plus
                // TeachLeastTouch. Top is bottom minus TeachLeastTouch.
                if (bottom - top < TeachLeastTouch)
                {   // a deep two-rung arrangement met the band's other edge: centre on the meet
                    float meet = (top + bottom) / 2f;
                    bottom = Mathf.Min(surface.yMax, Mathf.Max(meet + 118f, surface.yMin + TeachLeastTouch));
                    top = Mathf.Max(surface.yMin, bottom - TeachLeastTouch);
                }
                // A grown card takes the whole surface, inset 4 px top and bottom.
                if (TeachGrows(bottom - top)) { top = surface.yMin + TeachGrownMargin; bottom = surface.yMax - TeachGrownMargin; }
                // The area spans the full band sides; the narrower paper width is set on the card
                // further down.
                area = Rect.MinMaxRect(band0, top, band1, bottom);
                // Surfaces under 440 px tall get the short styling.
                teachCard.EnableInClassList("teach-short", surface.height < 440f);
            }
            else
            {
                // Re-queried whenever the top bar is missing or detached from a panel.
                if (desktopTopBar == null || desktopTopBar.panel == null)
                    desktopTopBar = hud?.Q(null, "topbar");
                float top = desktopTopBar != null && desktopTopBar.worldBound.height > 0f
                    ? desktopTopBar.worldBound.yMax : lr.yMin;
                // The card stops above the dock rather than running into it. Fails open to
                // the whole layer until the dock lays out.
                float bottom = dockRow != null && dockRow.worldBound.height > 0f
                    ? dockRow.worldBound.yMin : lr.yMax;
                // A band under 200 px falls back to the whole layer.
                if (bottom - top < 200f) { top = lr.yMin; bottom = lr.yMax; }
                // Once the card's text outgrows the band, it takes the whole surface.
                if (TeachGrows(bottom - top)) { Rect surface = SurfaceArea(); top = surface.yMin; bottom = surface.yMax; }
                var (left, right) = LessonAside(lr.xMin, lr.xMax, top, bottom);
                area = Rect.MinMaxRect(left, top, right, bottom);
            }
            // A tool card's area is replaced by PlaceToolCard's result, and its width is left
            // alone below.
            bool sticky = ToolCardOpen;   // a tool card is placed by its own rule
            if (sticky) area = PlaceToolCard(area, lr);

            // One frame after a placement, the box's world position minus the offset written to it
            // gives the containing origin. It is stored only when it moves more than 1.5 logical
            // pixels, so sub-pixel jitter doesn't shift the card. At scaledPixelsPerPoint 2 that
            // threshold is 0.75.
            Rect cur = teachBox.worldBound;
            if (teachPlacedFrame >= 0 && Time.frameCount > teachPlacedFrame
                && !float.IsNaN(cur.width) && cur.width > 0f)
            {   // a recognized change (panel/inset/style) re-levels the origin
                Vector2 drift = cur.position - teachPlaced;
                float oneLogicalPixel = 1f / Mathf.Max(0.01f, teachBox.panel?.scaledPixelsPerPoint ?? 1f);
                if (teachOrigin is not Vector2 stored
                    || Mathf.Abs(drift.x - stored.x) > 1.5f * oneLogicalPixel
                    || Mathf.Abs(drift.y - stored.y) > 1.5f * oneLogicalPixel)
                    teachOrigin = drift;
            }
            // Before any origin is measured, the layer's position is the basis. The move is the
            // area's offset from that basis, written as left/top.
            Vector2 basis = teachOrigin ?? lr.position, move = area.position - basis;

            var s = teachBox.style;
            s.position = Position.Absolute;  // keep Aunty's grow/shrink geometry
            // Styles are written on the first placement, or when the move shifts by more than half
            // a pixel or the size differs. Unchanged frames cause no relayout.
            if (teachPlacedFrame < 0 || Mathf.Abs(move.x - teachPlaced.x) > 0.5f
                || Mathf.Abs(move.y - teachPlaced.y) > 0.5f
                || s.width.value.value != area.width || s.height.value.value != area.height)
            {   // layout isn't event-driven; set the box only when it changes
                teachPlaced = move; teachPlacedFrame = Time.frameCount;
                s.left = move.x; s.top = move.y;
                s.width = area.width; s.height = area.height;
            }

            if (sticky) return;  // a tool card keeps its own width
            // Paper width: a comfortable read of its own, capped and inside the band.
            float paper = Mathf.Max(0f, Mathf.Min(TeachPaperWidth(lr.width), area.width - 8f));
            if (Mathf.Abs(teachCard.style.width.value.value - paper) > 0.5f)
                teachCard.style.width = paper;   // percent sizing fights the absolute box
        }

        /// <summary>Paper width for one of Aunty's cards: desktop = 40 % of the window
        /// width; touch = 64 %, capped at the widest the column area can be.</summary>
        float TeachPaperWidth(float layerWidth) => touchActive
            ? Mathf.Min(layerWidth * 0.64f, TeachWidestTouch)
            : layerWidth * 0.40f;

        /// <summary>True once the card's text needs the grown height: the card with its
        /// scrolled-away text is taller than the band. Sticks for the card's life, so the
        /// grow happens once.</summary>
        bool TeachGrows(float band)
        {
            // Latched: once true it stays true until FillTeach clears it.
            if (teachGrown) return true;
            if (teachBody == null) return false;
            // Card height plus the text scrolled out of view: a 500 card with 700 of content in a
            // 400 view wants 800, which beats a 600 band.
            float wants = teachCard.layout.height;
            float content = teachBody.contentContainer.layout.height;
            float view = teachBody.contentViewport.layout.height;
            // Unmeasured layout returns false without latching, so the check repeats next frame.
            if (float.IsNaN(wants) || float.IsNaN(content) || float.IsNaN(view) || wants <= 0f) return false;
            return teachGrown = wants + Mathf.Max(0f, content - view) > band + 0.5f;
        }

        /// <summary>Sets the small coach skins' own opacity and snaps their fades. Null
        /// returns the fade to the stylesheet and hands their transitions back shortly after.</summary>
        void TeachSmallShown(float? shown)
        {
            // Cancels a pending hand-back so it can't clear a transition just set.
            teachSmallEase?.Pause(); teachSmallEase = null;
            var fade = shown.HasValue ? new StyleFloat(shown.Value) : StyleKeyword.Null;
            // Both skins are set, whichever input is active.
            foreach (var small in new[] { coachCard, frCoach })
                if (small != null)
                {
                    small.style.opacity = fade;
                    // An explicit 0 s beats the class's own transition, so the fade snaps.
                    if (shown.HasValue) small.style.transitionDuration =
                        new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0f) });
                }
            // With a value set the snap stays in force; only the null path schedules the
            // transitions' return.
            if (shown.HasValue) return;
            // The delay runs on whichever skin exists, preferring the desktop one.
            VisualElement owner = coachCard ?? frCoach;
            if (owner != null) teachSmallEase = owner.schedule.Execute(TeachSmallEaseBack).StartingIn(TeachSmallEaseBackMs);
        }

        void TeachSmallEaseBack()
        {
            teachSmallEase = null;
            if (teachDialog != null) return;    // the next card opened before the hand-back
            // Clearing the explicit duration lets the stylesheet's transition fade later changes
            // again.
            if (coachCard != null) coachCard.style.transitionDuration = StyleKeyword.Null;
            if (frCoach != null) frCoach.style.transitionDuration = StyleKeyword.Null;
        }

        /// <summary>The small skin's opacity, composed up its stack: the skin's own
        /// opacity, multiplied by whoever wraps it. Zero with no skin. settled reads the
        /// wanted state rather than the moving values.</summary>
        float TeachSmallOpacity(bool settled)
        {
            // The touch skin is used on touch, the desktop one otherwise.
            VisualElement skin = touchActive ? frCoach : coachCard;
            if (skin == null || skin.panel == null || !Displayed(skin)) return 0f;
            var soft = touchActive ? frCoachSoft : coachSoft;
            // Settled gives 1 when the soft fade is wanted and 0 otherwise, ignoring a fade in
            // progress. Unsettled reads the resolved value.
            float opacity = settled ? soft?.Wanted == true ? 1f : 0f : skin.resolvedStyle.opacity;
            // Ancestors multiply in: a skin at 0.8 under a parent at 0.5 gives 0.4.
            for (VisualElement p = skin.parent; p != null; p = p.parent)
                opacity *= p.resolvedStyle.opacity;
            return opacity;
        }

        void TeachNext()
        {
            // Ignored mid-shrink or mid-grow, so one card is advanced at most once.
            if (teachDialog == null || teachShrinking || teachGrowing) return;
            // A tool's own card just closes.
            if (IsToolCard(teachStep))
            {
                // Tool cards close without the shrink; TeachClosed does the cleanup.
                CloseDialog(teachDialog);
                return;
            }
            // The sizes card's two pages turn here.
            if (teachStep == "sizes" && teachPage == 0)
            {
                // Refilling the same step keeps page 1, since FillTeach resets the page only for a
                // new step.
                teachPage = 1;
                FillTeach(teachStep);
                Debug.Log("Tutorial: Next on Aunty's sizes card turns to page 2.");
                return;
            }
            // The bonus card's "Show me" starts its lead.
            if (teachStep == BonusCardId) { BonusLead(); }
            else if (teachStep != null && tutorial != null)
            {
                // Read before MarkSaid below, so the log shows the state before this press.
                bool saidBefore = TutorialProgress.Said(tutorial.Id, TeachKey(teachStep));
                Debug.Log($"Tutorial: Next on Aunty's big card at {teachStep} (said before: {saidBefore}; opened by the (i): {teachAgain}).");
                // The select card, unless reopened, notes when the zoom was asked.
                if (teachStep == "select" && !teachAgain)
                {
                    // Records when the zoom was asked and clears StartZoomedForTest.
                    startZoomAsked = Time.unscaledTime;
                    StartZoomedForTest = null;
                }
                // Orchard seed-card acknowledgement.
                if (tutorial.IsOrchard) SendOrchardAckIfDue(teachStep, tutorial.Step);
                // A preview run's cards are not marked said.
                if (tutorial != orchardPreviewTutorial)
                    TutorialProgress.MarkSaid(tutorial.Id, TeachKey(teachStep));
            }
            // Every path but a tool card and the sizes page turn ends in the shrink.
            TeachShrink();
        }

        /// <summary>Declines what the bonus card offered, then shrinks the card away.</summary>
        void TeachSkip()
        {
            // Only the bonus card can be skipped, and only while it is settled.
            if (teachDialog == null || teachShrinking || teachGrowing || teachStep != BonusCardId) return;
            BonusSkipped();
            TeachShrink();
        }

        /// <summary>Plays Aunty's card away - shrinking and fading toward where the small
        /// coach sits; the card is closed when the motion completes.</summary>
        void TeachShrink()
        {
            // Set first so TeachTick stops placing the card and reading keys.
            teachShrinking = true;
            teachShrinkAt = Time.unscaledTime;
            // Captured once, so the whole shrink is computed from the card's rect at its start.
            teachFrom = teachCard.worldBound;
            // A centred origin makes scaling about the centre agree with the centre-to-centre
            // translation in TeachPose.
            teachCard.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0f);
            teachTween?.Pause();
            // Runs every frame, and once now so the first frame already shows the pose.
            teachTween = teachCard.schedule.Execute(TeachShrinkStep).Every(0);
            TeachShrinkStep();
        }

        /// <summary>Where Aunty sits now: the small card's slot (null when there is none).</summary>
        Rect? TeachTarget()
        {
            VisualElement skin = touchActive ? frCoach : coachCard;
            if (skin == null || skin.panel == null || !Displayed(skin)) return null;
            Rect target = skin.worldBound;
            // A NaN or near-zero slot gives null. TeachPose then skips the move and scale but
            // still fades.
            return !float.IsNaN(target.width) && target.width > 1f && target.height > 1f ? target : (Rect?)null;
        }

        void TeachShrinkStep()
        {
            // Stops the schedule once the card is gone or no longer shrinking.
            if (teachDialog == null || !teachShrinking) { teachTween?.Pause(); return; }
            // A non-negative teachPose holds a fixed pose. Otherwise progress runs over 0.6 s, so
            // 0.3 s gives 0.5.
            float raw = teachPose >= 0f ? teachPose : Mathf.Clamp01((Time.unscaledTime - teachShrinkAt) / TeachShrinkSeconds);
            // Only time-driven progress closes the card; a held pose never does.
            if (teachPose < 0f && raw >= 1f)
            {
                // Leaving the yard card unfolds the goal rows before the close.
                if (teachStep == "yard") OpenGoalRows();
                CloseDialog(teachDialog);
                return;  // teardown
            }
            // Smoothstep: raw 0.25 gives 0.15625.
            float t = raw * raw * (3f - 2f * raw);  // ease-InOut, same as the grow
            TeachPose(t, teachFrom);
        }

        void TeachGrowStep()
        {
            if (teachDialog == null || !teachGrowing) { teachTween?.Pause(); return; }
            // Re-measured every frame from layout, unlike the shrink's fixed start rect.
            Rect from = teachCard.parent.LocalToWorld(teachCard.layout);
            if (teachGrowAt < 0f)
            {   // Wait out the layout the grow decision provoked, then measure where the card is.
                // Waits until the card has been placed and measures at least 1 px each way.
                if (teachPlacedFrame < 0 || float.IsNaN(from.width) || from.width <= 1f || from.height <= 1f) return;
                // Then waits for a frame past that placement, or 0.5 s since the grow was asked,
                // whichever comes first.
                if (Time.frameCount <= teachPlacedFrame && Time.unscaledTime - teachGrowAsked < TeachGrowWaitSeconds) return;
                teachGrowAt = Time.unscaledTime;
            }
            float raw = Mathf.Clamp01((Time.unscaledTime - teachGrowAt) / 0.6f);
            if (raw < 1f)
            {
                // Progress reversed: raw 0.25 gives eased 0.75 and pose 0.84375, so the card
                // starts at the bubble and opens outward.
                float eased = 1f - raw; float t = eased * eased * (3f - 2f * eased);
                TeachPose(t, from);
                return;
            }
            // On completion every animated style is returned to the stylesheet.
            teachGrowing = false;
            teachTween?.Pause(); teachTween = null;
            teachCard.style.translate = StyleKeyword.Null;
            teachCard.style.scale = StyleKeyword.Null;
            teachCard.style.opacity = StyleKeyword.Null;
            teachWords.style.opacity = StyleKeyword.Null;
            teachPrint.style.opacity = StyleKeyword.Null;
            // The bubble is snapped hidden while the big card is open.
            TeachSmallShown(0f);
            teachLeadShown = 1f;
            PlaceTeachLeader();
            Debug.Log("Tutorial: Aunty's big card at " + teachStep + " is open and takes Next.");
        }

        /// <summary>Shrink pose t ∈ [0,1]: from the card's current spot/size to Aunty's eased down as t → 1.</summary>
        void TeachPose(float eased, Rect from)
        {
            // Move and scale happen only with a measurable target and source.
            if (TeachTarget() is Rect target && from.width > 1f && from.height > 1f)
            {
                // Moves part of the way between centres. Scale goes from 1 toward the size ratio:
                // 400 wide to a 100 target is 0.625 at half.
                Vector2 moved = (target.center - from.center) * eased;
                teachCard.style.translate = new Translate(moved.x, moved.y);
                teachCard.style.scale = new Scale(new Vector2(
                    Mathf.Lerp(1f, target.width / from.width, eased),
                    Mathf.Lerp(1f, target.height / from.height, eased)));
            }
            // Words fade over the first 0.45 of the pose, before the card itself.
            teachWords.style.opacity = 1f - Mathf.Clamp01(eased / TeachWordsFade);        // instructions give way first
            if (!teachStacked)
                teachPrint.style.opacity = 1f - Mathf.Clamp01(eased / TeachWordsFade);    // the print too, when it isn't the card itself
            // The card fades over the span after TeachPaperFade while the bubble rises over the
            // same span, so the two cross-fade.
            teachCard.style.opacity = 1f - Mathf.Clamp01((eased - TeachPaperFade) / 0.45f);
            TeachSmallShown(Mathf.Clamp01((eased - TeachPaperFade) / 0.45f));    // Aunty paper-fades into the bubble
            // The leader's visibility is the inverse of the pose.
            teachLeadShown = 1f - eased;                                         // and the leaves return as she's on her way
            PlaceTeachLeader();
        }

        /// <summary>The card just closed: unfold the player's dock and let the
        /// arrangement be chosen again.</summary>
        void OpenGoalRows()
        {
            // Only on touch, in a running tutorial that isn't Soldera's and isn't won.
            if (!touchActive || tutorial == null || tutorial.IsSoldera || tutorial.Won) return;
            coachFoldChoice = false;
            if (Frame5) fr5HexOpen = false;
            frArrangement = null;
            // Marked dirty so the arrangement is chosen again.
            dirty = true;
        }

        Button BuildCoachInfo(VisualElement nameRow)
        {
            // Starts hidden; RefreshTeachInfo shows it.
            var button = Btn(nameRow, "", OpenTeachAgain, "coach-info-button", "hidden");
            button.name = "coach-info";
            var glyph = VectorIcon.Info(20f);
            glyph.StrokeToken = null;
            glyph.Stroke = CoachPaper.Ink;
            // The glyph ignores picking so taps land on the button.
            glyph.pickingMode = PickingMode.Ignore;
            button.Add(glyph);
            button.tooltip = "Aunty's card for this step: read it again";
            return button;
        }

        Button BuildChipInfo(VisualElement steps)
        {
            // The click action is empty; the pointer handlers below do the opening.
            var button = Btn(steps, "", () => { }, "fr-coach-info", "hidden", "on-parent");
            button.name = "frame-coach-info";
            var glyph = VectorIcon.Info(21f);
            glyph.StrokeToken = null;
            glyph.Stroke = CoachPaper.Ink;
            glyph.pickingMode = PickingMode.Ignore;
            button.Add(glyph);
            // Armed on the press, opened on a release inside the button; the click
            // stops here so nothing beneath reads the same gesture.
            button.RegisterCallback<PointerDownEvent>(e =>
            {
                frCoachInfoPressed = true;
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            button.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation();
                if (!frCoachInfoPressed) return;
                frCoachInfoPressed = false;
                // A release outside the button cancels the gesture.
                if (!button.worldBound.Contains(e.position)) return;
                OpenTeachAgain();
                UiClicks.Pressed(button);
            }, TrickleDown.TrickleDown);
            button.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
            return button;
        }

        /// <summary>The info buttons' visibility: shown while a step card or the bonus
        /// lead is there to reopen.</summary>
        void RefreshTeachInfo()
        {
            // Shown while a step card exists or the bonus lead runs. The menu buttons get a class
            // so they sit beside the info button.
            bool shown = TeachStepId != null || BonusLeading;
            if (coachInfoButton != null) Show(coachInfoButton, shown);
            coachMenuButton?.EnableInClassList("coach-menu-beside-info", shown);
            if (frCoachInfo != null) Show(frCoachInfo, shown);
            frCoachMenu?.EnableInClassList("fr-coach-menu-beside-info", shown);
        }

        /// <summary>Holds the guide's targeted taps while either coach asks for it.</summary>
        void HoldTeachGuide(bool held)
        {
            // Unchanged requests send nothing.
            if (held == teachGuideHeld) return;
            teachGuideHeld = held;
            // The guide is held while either the card or the coach move asks for it.
            bootstrap?.HoldGuide(teachGuideHeld || coachMoveHeld);
        }

        void HoldCoachMoveGuide(bool held)
        {
            if (held == coachMoveHeld) return;
            coachMoveHeld = held;
            bootstrap?.HoldGuide(teachGuideHeld || coachMoveHeld);
        }

        void TeachTargets(List<VisualElement> targets)
        {
            if (tutorial == null || !tutorial.IsBackyard) return;  // Soldera speaks through its own composite
            switch (tutorial.StepId)
            {
                case "grow": { if (touchActive) TeachTurnTargets(targets); break; }
                // Targets are turned while seeds aren't ready yet.
                case "collect": { if (!coachSituation.SeedsReady) TeachTurnTargets(targets); break; }
                // On the won step, the bonus lead adds its item's chain element when one is found.
                case "won": { if (BonusLeading) { string id = BonusItem; if (id != null) { var item = TeachChain(id); if (item != null) targets.Add(item); } } break; }
            }
        }
    }
}
