/*
 * Builds and drives pieces of the game's on-screen interface as one part of the Hud component:
 * small layout and painting helpers, a sort order and a staleness check for the seed bank,
 * coroutines that blend photo-mode layers, and nested element types for goal rows, the seed bar,
 * the coach's faces and words, soft show and hide, step dots and the gesture-lesson canvas. The
 * nested types own their child elements and change them only through their Set or Update methods,
 * each of which writes styles and class toggles and, for painted elements, calls MarkDirtyRepaint
 * so the next Draw sees the stored state. The coroutines share photoLayer, photoVeil and
 * photoBlend with the rest of Hud and check them again after every yield, because other code may
 * swap the layer while a fade runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        void SetDockPaddingTop(StyleLength value)
        {
            dockRow.style.paddingTop = value;
        }

        /// <summary>
        /// Rounds down to a half step. For example, font 20, space 11 and longest 30 give 20 × 10 /
        /// 30 = 6.667, doubled 13.33, floored 13, halved 6.5.
        /// </summary>
        static float LeadingForSpace(float space, float font, float longest)
        {
            return Mathf.Floor(font * (space - 1f) / longest * 2f) / 2f;
        }

        /// <summary>
        /// Orders rows by SortName of the species name, and only rows whose names compare equal
        /// fall back to the species id, so the order is stable for duplicate names.
        /// </summary>
        static int CompareBankRows(SbBankRow a, SbBankRow b)
        {
            int name = SbCompare(SortName(a.Species.name), SortName(b.Species.name));
            return name != 0 ? name : SbCompare(a.Species.id, b.Species.id);
        }

        /// <summary>
        /// A result for token belongs to the current request only if the token is still
        /// sbStartRequest, the session has not been replaced, a given generation still matches the
        /// live session's, and the bank is still open; a null generation skips the generation test.
        /// </summary>
        bool SbCurrent(int token, WorldSession session, long? generation)
        {
            return token == sbStartRequest && session == controller.Session
                && (generation is not long gen || controller.Session?.Generation == gen)
                && SeedBankOpen;
        }

        /// <summary>
        /// Visibility here means only the absence of the "hidden" class, not display or opacity
        /// styles.
        /// </summary>
        internal static bool IsVisible(VisualElement element) => !element.ClassListContains("hidden");

        // One column of a help sheet: its heading, then a key and its words per row.
        static void AddSheetColumn(VisualElement columns, string heading, (string, string)[] rows)
        {
            var column = Box(columns, new[] { "sheet-column" });
            Text(column, heading, new[] { "help-section-title", "w7" });
            foreach (var (key, words) in rows)
            {
                var row = Box(column, new[] { "sheet-row" });
                Text(row, key, new[] { "sheet-key", "mono" });
                Text(row, words, new[] { "sheet-text" });
            }
        }

        // A sheet with no fixed point is placed against its control (below it) or its group.
        static void QueueSheet(List<(VisualElement, VisualElement, SheetSide)> sheets, VisualElement sheet, SheetAnchor anchor)
        {
            // A sheet with a fixed point needs no anchoring, so it is never queued.
            if (anchor.Point.HasValue) return;
            sheets.Add((sheet, anchor.Placed == SheetSide.Below ? anchor.Control : anchor.Group, anchor.Placed));
        }

        // A painted rule: a stroked line between two points, scaled by s.
        static void Bar(Painter2D p, float x1, float y1, float x2, float y2, float s)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x1 * s, y1 * s));
            p.LineTo(new Vector2(x2 * s, y2 * s));
            p.Stroke();
        }

        /// <summary>
        /// xy holds flat x,y pairs, so its length must be even and at least 2; the first pair
        /// starts the path and each later pair adds a segment.
        /// </summary>
        static void Stroked(Painter2D p, float[] xy, float s)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(xy[0] * s, xy[1] * s));
            for (int i = 2; i < xy.Length; i += 2) p.LineTo(new Vector2(xy[i] * s, xy[i + 1] * s));
            p.Stroke();
        }

        // A fade to paper straight into the same place and a fade back out of it:
        // the layer already holds the part being opened, hidden in the background, the
        // veil holds the current part at full paper, and the veil drains away until only
        // the new part is left; whatever else finished in passing the layer never showed.
        IEnumerator Teach()
        {
            var layer = photoLayer;
            var veil = photoVeil;
            // First raises the veil from 0 to TeachPaperFade over 0.12 s, covering whatever is
            // currently shown.
            yield return Fade(veil, 0f, TeachPaperFade, 0.12f);
            // Photo mode may have ended during that fade; then the blend is dropped without
            // touching the layer.
            if (!PhotoMode.Active)
            {
                photoBlend = null;
                yield break;
            }
            // Pinned where they show from here on, with its closing fade going on under it.
            FinishLeave();
            if (photoLayer != layer || layer == null)
            {
                photoBlend = null;
                yield break;
            }
            // Every part off but the veil, which drains away over the layer.
            veil.style.display = DisplayStyle.Flex;
            layer.style.display = DisplayStyle.Flex;
            foreach (VisualElement part in layer.Children())
                if (part != veil) part.style.display = DisplayStyle.None;
            // Drains the veil back to 0 over 0.3 s.
            yield return Fade(veil, TeachPaperFade, 0f, 0.3f);
            photoBlend = null;
            // If photo mode came back or a new layer took over during the drain, that newer state
            // owns the layer and it is left as it is.
            if (PhotoMode.Active || photoLayer != layer) yield break;
            layer.style.display = DisplayStyle.None;
            ShowPhotoParts();
        }

        // A part that leaves for good: it fades out where it stands, is then hidden,
        // and the timelapse's faded state is restored.
        IEnumerator LeavePart(VisualElement part)
        {
            // Uses real time rather than scaled game time, so the fade runs at the same speed
            // whatever the time scale.
            float start = Time.realtimeSinceStartup;
            while (true)
            {
                // Linear over 0.3 s: 0.15 s in gives t 0.5 and opacity 0.5; the loop exits only
                // after drawing the final 0 opacity frame.
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / 0.3f);
                part.style.opacity = Mathf.Lerp(1f, 0f, t);
                if (t >= 1f) break;
                yield return null;
            }
            // Hiding only after the opacity reaches 0 keeps the element in the layout for the
            // whole fade.
            part.style.display = DisplayStyle.None;
            RestoreTimelapseFaded();
        }

        sealed class MessageListView
        {
            public string Channel;
            public string Empty;
            public ScrollView List;
            public Button Older;
            public Func<bool> Open;
            public MessageLog.Entry LastEntry;
            public Label LastText;
            public float Scroll;
            public bool Opened;
            /// <summary>
            /// These start at -1, a value no real start, count or index takes, so the first
            /// comparison against a live value always differs.
            /// </summary>
            public int Start = -1;
            public int Rendered = -1;
            public int RenderedStart = -1;
            public int RenderedEnd = -1;
            public int RenderedResets = -1;
            public int OlderSeen = -1;
            /// <summary>
            /// Starts true, so a list that has never been scrolled begins by following its newest
            /// entries.
            /// </summary>
            public bool Follow = true;
        }

        sealed class GoalRow
        {
            public readonly TutorialGuide.YardGoal Goal;
            public readonly VisualElement Element;
            public readonly Label Words;
            public readonly Label Count;
            public string ZoneId;

            /// <summary>
            /// Builds the row's children in a fixed order: tick, words, count. With prefix "coach"
            /// and a goal whose ToString gives "Water", the element is named "coach-row-water".
            /// </summary>
            public GoalRow(TutorialGuide.YardGoal goal, VisualElement element, string prefix)
            {
                Goal = goal;
                Element = element;
                element.name = prefix + "-row-" + goal.ToString().ToLowerInvariant();
                var tick = new VisualElement();
                tick.AddToClassList("goal-check");
                var mark = new Label("✓");
                mark.AddToClassList("goal-check-tick");
                mark.AddToClassList("w8");
                tick.Add(mark);
                element.Add(tick);
                Words = new Label();
                Words.AddToClassList("goal-row-text");
                Words.AddToClassList("w7");
                element.Add(Words);
                Count = new Label();
                Count.AddToClassList("goal-row-count");
                Count.AddToClassList("w8");
                element.Add(Count);
            }

            // A Soldera instruction line, the same two-part line the yard goal is: the words
            // for the stage and the n/x beside them.
            public void SetSoldera(int count, int hexes, int stage)
            {
                Words.text = GameText.SolderaGoalRow(hexes, stage);
                Count.text = GameText.SolderaGoalCount(count, hexes);
                // Met when count reaches hexes, so 3 of 3 is met and 2 of 3 is not; this setter
                // leaves goal-row-marked as it was.
                Element.EnableInClassList("goal-row-met", count >= hexes);
            }

            // One orchard ask, told like a yard goal: the crop to cover and how many hexes
            // to give it.
            public void SetOrchard(string label, int count, int need, bool marked)
            {
                Words.text = label;
                Count.text = GameText.OrchardGoalCount(count, need);
                Element.EnableInClassList("goal-row-met", count >= need);
                Element.EnableInClassList("goal-row-marked", marked);
            }

            public void Set(TutorialGuide.YardCount yard, bool marked)
            {
                Words.text = GameText.TutorialGoalRow(Goal, yard);
                Count.text = GameText.TutorialGoalCount(Goal, yard);
                // Whether the goal is met is decided by the yard count itself, not by comparing
                // the two numbers shown.
                Element.EnableInClassList("goal-row-met", yard.Met(Goal));
                Element.EnableInClassList("goal-row-marked", marked);
            }
        }

        sealed class SeedBar : VisualElement
        {
            readonly VisualElement fill;
            readonly Label caption;

            /// <summary>
            /// Starts at -1 so the first Set with any fraction from 0 upward is far enough away to
            /// write the width.
            /// </summary>
            public float Fraction { get; private set; } = -1f;
            public string Caption => caption.text;

            public SeedBar(string name)
            {
                this.name = name;
                AddToClassList("coach-seeds");
                AddToClassList("hidden");
                pickingMode = PickingMode.Ignore;
                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("coach-seeds-track");
                Add(track);
                fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("coach-seeds-fill");
                track.Add(fill);
                caption = new Label { pickingMode = PickingMode.Ignore };
                caption.AddToClassList("coach-seeds-text");
                Add(caption);
            }

            public void Set(float fraction, string text)
            {
                // Changes under 0.002 skip the style write: 0.500 then 0.501 keeps the old width.
                // Fraction keeps the unclamped value while the width is clamped to 0 to 100
                // percent.
                if (Mathf.Abs(fraction - Fraction) >= 0.002f)
                {
                    Fraction = fraction;
                    fill.style.width = new StyleLength(Length.Percent(100f * Mathf.Clamp01(fraction)));
                }
                // The done class is tested on every call, so it clears again when a later fraction
                // drops below 1.
                fill.EnableInClassList("coach-seeds-done", fraction >= 1f);
                if (caption.text != text) caption.text = text;
            }
        }

        // The words aside the aunty. A text element's preferred width is its text in one
        // line, so this element measures nothing itself and only remembers the width the
        // layout last offered it.
        internal sealed class CoachWordsWidth : TextElement
        {
            public float Width { get; private set; }

            /// <summary>
            /// Zero margins, padding, borders and minimum size mean the width the layout offers is
            /// the whole width the words can use, with nothing subtracted.
            /// </summary>
            public CoachWordsWidth()
            {
                pickingMode = PickingMode.Ignore;
                focusable = false;
                style.minWidth = 0;
                style.minHeight = 0;
                style.flexShrink = 0;
                style.marginLeft = style.marginRight = style.marginTop = style.marginBottom = 0;
                style.paddingLeft = style.paddingRight = style.paddingTop = style.paddingBottom = 0;
                style.borderLeftWidth = style.borderRightWidth = style.borderTopWidth = style.borderBottomWidth = 0;
            }

            protected override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode)
            {
                // Undefined or zero offers keep the last real width; returning zero size means
                // this element never pushes the layout wider.
                if (widthMode != MeasureMode.Undefined && desiredWidth > 0f) Width = desiredWidth;
                return Vector2.zero;
            }
        }

        sealed class CoachFace
        {
            // The picture shown over the faces when they are switched off at launch.
            const string HiddenPicture = "UI/Tutorials/aunty-hidden";
            public readonly VisualElement First;
            public readonly VisualElement Second;
            public readonly VisualElement HiddenNote;

            public CoachFace(VisualElement parent)
            {
                First = Box(parent, new[] { "coach-face" });
                Second = Box(parent, new[] { "coach-face", "coach-face-second" });
                First.pickingMode = Second.pickingMode = PickingMode.Ignore;
                // Without the -noAuntyFace launch argument HiddenNote stays null and only the two
                // faces exist.
                if (!LaunchArguments.Has("-noAuntyFace")) return;
                First.AddToClassList("coach-face-off");
                Second.AddToClassList("coach-face-off");
                HiddenNote = Box(parent, new[] { "coach-face", "hidden" });
                HiddenNote.pickingMode = PickingMode.Ignore;
                var note = Resources.Load<Texture2D>(HiddenPicture);
                // If the picture cannot be loaded the note keeps no background image but is still
                // created and shown later.
                if (note != null) HiddenNote.style.backgroundImage = note;
            }

            // The beat's own pictures in the two places; a missing one takes the other's.
            public void SetPictures(Texture2D first, Texture2D second)
            {
                // With one picture null both places show the other; with both null both places are
                // cleared.
                First.style.backgroundImage = new StyleBackground(first != null ? first : second);
                Second.style.backgroundImage = new StyleBackground(second != null ? second : first);
                // The note is only unhidden once pictures are set, so it appears together with the
                // first beat.
                if (HiddenNote != null) Show(HiddenNote, true);
            }

            public void ShowSecond(bool on) => Second.EnableInClassList("coach-face-shown", on);
        }

        // A show and a hide that soften in and out instead of snapping. A repeat with the
        // same wish does nothing, and a show arriving while its hide is running always wins.
        sealed class SoftShow
        {
            const long ArriveDelayMs = 50;
            const long LeaveMs = 350;
            readonly VisualElement element;
            IVisualElementScheduledItem pending;
            bool arriving;

            public SoftShow(VisualElement element)
            {
                this.element = element;
            }

            public bool Wanted { get; private set; }

            // Started hiding and not yet hidden.
            public bool Leaving => !Wanted && !element.ClassListContains("hidden");

            // The fade-in waits until the caller is ready, so the element settles at its
            // final size before it shows.
            public void Set(bool show, bool ready = true)
            {
                // Only a change of wish restarts the transition: any scheduled step is paused, the
                // element is put back in its faded class, and a show unhides it at once while a
                // hide is scheduled 350 ms later, after the fade.
                if (show != Wanted)
                {
                    Wanted = show;
                    pending?.Pause();
                    element.AddToClassList("coach-soft-out");
                    arriving = show;
                    if (show) Show(element, true);
                    else
                        pending = element.schedule.Execute(() => Show(element, false)).StartingIn(LeaveMs);
                }
                // A show made with ready false keeps arriving true, so a later Set(true, true)
                // with the same wish still runs the fade-in even though the change block is
                // skipped.
                if (!Wanted || !arriving || !ready) return;
                arriving = false;
                // The 50 ms wait lets the unhidden element lay out once in its faded state before
                // the fade class is removed.
                pending = element.schedule.Execute(() => element.RemoveFromClassList("coach-soft-out"))
                    .StartingIn(ArriveDelayMs);
            }
        }

        // The drawn progress line: filled dots up to the current one, hollow circles ahead.
        sealed class GestureProgressDots : VisualElement
        {
            int current;
            /// <summary>
            /// Five dots are drawn until Set gives a real count.
            /// </summary>
            int total = 5;

            public GestureProgressDots()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            public void Set(int index, int count)
            {
                current = index;
                total = count;
                MarkDirtyRepaint();
            }

            void Draw(MeshGenerationContext ctx)
            {
                if (total <= 0) return;
                var p = ctx.painter2D;
                float width = contentRect.width;
                float height = contentRect.height;
                const float step = 14f;
                // Centres the row: with 5 dots, 14 apart, in a 100-wide box the first sits at (100
                // − 56) / 2 = 22, and the dots fall at 22, 36, 50, 64 and 78.
                float startX = (width - (total - 1) * step) * 0.5f;
                float y = height * 0.5f;
                for (int i = 0; i < total; i++)
                {
                    float x = startX + i * step;
                    float r = i == current ? 4.2f : 3f;
                    p.BeginPath();
                    p.Arc(new Vector2(x, y), r, Angle.Degrees(0f), Angle.Degrees(360f));
                    // Dots before the current one are half-bright fills and the current one is a
                    // brighter, larger fill; a current of -1 leaves every dot hollow, and a
                    // current past the end fills them all.
                    if (i <= current)
                    {
                        p.fillColor = i == current
                            ? new Color(1f, 1f, 1f, 0.98f)
                            : new Color(1f, 1f, 1f, 0.52f);
                        p.Fill();
                    }
                    else
                    {
                        p.strokeColor = new Color(1f, 1f, 1f, TeachPaperFade);
                        p.lineWidth = 1.4f;
                        p.Stroke();
                    }
                }
            }
        }

        // The thing the drawn fingers teach on: the touched objects' outlines in magenta,
        // and a finger drawn where the finger does.
        sealed partial class GestureOverlayCanvas : VisualElement
        {
            GestureLessonStep step;
            float alpha;
            float clearAbovePill;
            bool tablet;
            float screenW;
            float screenH;
            float trackX;
            Rect slider;
            Rect pillBox;
            Rect outlineLeft;
            Rect outlineRight;
            Rect inputArea;
            Vector2? touchMark;
            const float InputAreaAlpha = 0.22f;

            // How much the arrows appear beyond the pill's height: a bigger touch surface
            // gets arrows about a quarter bigger.
            public static float Scale(bool tablet) => tablet ? 1.24f : 1f;

            public GestureOverlayCanvas()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Only stores the lesson state; all drawing waits for the repaint this requests.
            /// </summary>
            public void UpdateVisual(GestureLessonStep currentStep, float fadeAlpha, bool isTablet,
                float width, float height, Rect sliderPill, float sliderTrackX, Rect pill,
                float silhouetteClearHeight)
            {
                step = currentStep;
                alpha = fadeAlpha;
                tablet = isTablet;
                screenW = width;
                screenH = height;
                slider = sliderPill;
                trackX = sliderTrackX;
                pillBox = pill;
                clearAbovePill = silhouetteClearHeight;
                MarkDirtyRepaint();
            }

            public void Outline(Rect left, Rect right)
            {
                outlineLeft = left;
                outlineRight = right;
                MarkDirtyRepaint();
            }

            public void InputArea(Rect area)
            {
                // Skips the repaint when the area has not changed.
                if (area == inputArea) return;
                inputArea = area;
                MarkDirtyRepaint();
            }

            // Where the last tap landed, drawn as a yellow button; null draws nothing.
            public void TouchMark(Vector2? at)
            {
                touchMark = at;
                MarkDirtyRepaint();
            }

            // White, fading on the one clock everything else here keeps.
            Color White(float a) => new Color(1f, 1f, 1f, a * alpha);

            // The painted words, in the mark the board's words have always showed: a dark
            // halo under a light stroke, read on a bright mark or off it.
            Color Halo(float a = 1f) => new Color(16f / 255f, 12f / 255f, 8f / 255f, a * alpha);
            Color Cream(float a = 1f) => new Color(250f / 255f, 238f / 255f, 208f / 255f, a * alpha);
            Color Gold(float a = 1f) => new Color(240f / 255f, 182f / 255f, 64f / 255f, a * alpha);

            void Draw(MeshGenerationContext ctx)
            {
                // Nothing is drawn while the fade is nearly transparent or before a real screen
                // size has arrived.
                if (alpha <= 0.005f || screenW <= 1f || screenH <= 1f) return;
                var p = ctx.painter2D;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                float unit = Scale(tablet);
                // The edge gestures teach with two things beyond the outlines and the pill
                // they are about: a white tile over the input area, and a slider in the
                // pill's place.
                if (step == GestureLessonStep.LeftEdge || step == GestureLessonStep.RightEdge)
                {
                    // The default zero rectangle has no area, so no tile is drawn until a real
                    // input area is set.
                    if (inputArea.width > 0f && inputArea.height > 0f)
                    {
                        p.fillColor = White(InputAreaAlpha);
                        p.BeginPath();
                        p.MoveTo(inputArea.min);
                        p.LineTo(new Vector2(inputArea.xMax, inputArea.yMin));
                        p.LineTo(inputArea.max);
                        p.LineTo(new Vector2(inputArea.xMin, inputArea.yMax));
                        p.ClosePath();
                        p.Fill();
                    }
                }
                // THE SHAPE: every object the gesture is about, in a magenta outline. Crisp
                // strokes, no glow.
                foreach (var outlined in new[] { outlineLeft, outlineRight })
                {
                    // Zero-width rectangles, including the default, mean nothing to outline; the
                    // outline is a fixed 1-pixel full-opacity magenta.
                    if (outlined.width <= 0f) continue;
                    p.strokeColor = new Color(1f, 0f, 0.8f);
                    p.lineWidth = 1f;
                    p.BeginPath();
                    p.MoveTo(outlined.min);
                    p.LineTo(new Vector2(outlined.xMax, outlined.yMin));
                    p.LineTo(outlined.max);
                    p.LineTo(new Vector2(outlined.xMin, outlined.yMax));
                    p.ClosePath();
                    p.Stroke();
                }
                // The edge-swipe lessons teach on a fixed slider-shaped object above the pill,
                // not on the pill.
                if (step == GestureLessonStep.LeftEdge || step == GestureLessonStep.RightEdge)
                    DrawSlider(p, slider, step == GestureLessonStep.RightEdge, unit);
                // THE FINGER on top: the touch point, while there is one.
                if (touchMark is Vector2 mark)
                {
                    p.fillColor = new Color(1f, 0.85f, 0.2f, TeachPaperFade);
                    p.BeginPath();
                    p.Arc(mark, 15f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                    p.strokeColor = new Color(0.1f, 0.08f, 0.05f, 0.9f);
                    p.lineWidth = 2f;
                    p.BeginPath();
                    p.Arc(mark, 15f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Stroke();
                }
                // Edge lessons stop after the slider and touch mark; they never get the hand and
                // arrows.
                if (step == GestureLessonStep.LeftEdge || step == GestureLessonStep.RightEdge)
                    return;
                // The hand and its arrows, drawn above the pill when the window has the
                // height to show them; otherwise the typed line alone teaches the gesture.
                if (clearAbovePill < CaptureCellPhone * unit) return;
                // Shrinks the hand to fit the room above the pill, never below 0.58 and never
                // above 1. On a phone (unit 1) 81 pixels of room gives 0.75 and 200 gives 1; on a
                // tablet 108 pixels gives 108 / 133.92 ≈ 0.81.
                float instructionScale = Mathf.Clamp(clearAbovePill / (108f * unit), 0.58f, 1f);
                float s = unit * instructionScale;
                float cx = pillBox.width > 10f ? pillBox.center.x : screenW * 0.5f;
                // With a real pill the hand sits 56 × s above its top, 42 pixels when s is 0.75;
                // without one it sits at the screen's horizontal centre, 40 percent of the way
                // down.
                float cy = pillBox.width > 10f ? pillBox.yMin - 56f * s : screenH * 0.40f;
                var at = new Vector2(cx, cy);
                // Steps other than Drag, Pinch and Twist draw no hand.
                switch (step)
                {
                    case GestureLessonStep.Drag: DrawDrag(p, at, s); break;
                    case GestureLessonStep.Pinch: DrawPinch(p, at, s); break;
                    case GestureLessonStep.Twist: DrawTwist(p, at, s); break;
                }
            }

            // SWEEP: four arrows out from the middle and a one-finger hand on it.
            void DrawDrag(Painter2D p, Vector2 c, float s)
            {
                // Each arrow runs from 16 × s to 42 × s out from the centre along one of the four
                // axes, so the centre stays clear for the hand.
                float offset = 42f * s;
                float width = 9.5f * s;
                float gap = 16f * s;
                foreach (var dir in new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right })
                    DrawArrow(p, c + dir * gap, c + dir * offset, BloomWidenSeconds * s, width);
                DrawOneFingerHand(p, c, s);
            }

            // PINCH: two fingertips on a diagonal meeting at the middle, with arrows along it.
            void DrawPinch(Painter2D p, Vector2 c, float s)
            {
                // along is a fixed diagonal and across is its perpendicular; the fingertips sit 21
                // × s either side of a centre shifted by (4, 4) × s.
                var along = new Vector2(0.76f, -0.65f).normalized;
                var across = new Vector2(along.y, -along.x);
                float pinch = 21f * s;
                Vector2 archCenter = c + new Vector2(4f * s, 4f * s);
                Vector2 a = archCenter - along * pinch;
                Vector2 b = archCenter + along * pinch;
                // Both arrows start from one point 17 × s off the diagonal and run 33 × s each way
                // along it, parallel to the fingers.
                Vector2 reverseArrow = archCenter + across * (17f * s);
                DrawArrow(p, reverseArrow, reverseArrow + along * (33f * s), 3.1f * s, 8.8f * s);
                DrawArrow(p, reverseArrow, reverseArrow - along * (33f * s), 3.1f * s, 8.8f * s);
                DrawTwoFingerHand(p, a, b, s);
            }

            // TWIST: an arc arrow on each side, with a thumb and an index finger on the circle.
            void DrawTwist(Painter2D p, Vector2 c, float s)
            {
                Vector2 center = c + new Vector2(2f * s, 4f * s);
                float radius = 44f * s;
                // Two arcs on opposite sides of a 44 × s circle, one over −130 to −38 and one over
                // 118 to 200, share the same stroke and head sizes.
                DrawArcArrow(p, center, radius, -130f, -38f, 3.4f * s, 9.5f * s, true);
                DrawArcArrow(p, center, radius, 118f, 200f, 3.4f * s, 9.5f * s, true);
                // These angles are in radians, as Mathf.Cos and Mathf.Sin take them; both fingers
                // sit 17.5 × s from the shifted centre, inside the arrow circle.
                float thumbAngle = -0.7330383f;
                float indexAngle = 2.4085543f;
                float reach = 17.5f * s;
                Vector2 thumb = center + new Vector2(Mathf.Cos(thumbAngle), Mathf.Sin(thumbAngle)) * reach;
                Vector2 index = center + new Vector2(Mathf.Cos(indexAngle), Mathf.Sin(indexAngle)) * reach;
                DrawTwoFingerHand(p, index, thumb, s);
            }
        }
    }
}
