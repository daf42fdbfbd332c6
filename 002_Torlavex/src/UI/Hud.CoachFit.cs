/*
 * Sizes the tutorial coach panel each pass and decides when to shorten it. FitCoachHeld measures
 * the room between the coach and the nearest open panel beneath it, caps the coach's max height,
 * and turns the slim class on or off with a point of slack either way. FitCoachOneLine folds the
 * tip onto one line once the info rows are out of room for a few frames, and ApplyCoachTip
 * rewrites the tip to match. The fit methods share the coach fields across frames and set dirty to
 * ask for another pass. The remaining methods fold the coach, jump tutorial steps, set the time of
 * day and expose layout probes for tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Held open only on Frame5 with touch active, when the player has not explicitly folded
        /// the coach (a null choice counts as not folded), the tutorial is not IsSoldera, and its step
        /// has reached the goal step.
        /// </summary>
        bool CoachHeldOpen => Frame5 && touchActive && coachFoldChoice == false && tutorial is { IsSoldera: false } && tutorial.Step >= tutorial.GoalStep;

        /// <summary>
        /// Slim needs the extra part hidden and the coach held open, and then either a column
        /// narrower than CoachLineHeldWidth or a held room already judged short.
        /// </summary>
        bool CoachSlim(float column) => !coachExtraShown && CoachHeldOpen && (column < CoachLineHeldWidth || coachHeldShort);

        void FitCoachHeld()
        {
            if (!Frame5 || frCoach == null || touchCoach == null || touchStack == null) return;
            // The room she may hold: from the top of her placed panel down to the
            // topmost open panel beneath her, less the stack's gap.
            var mount = touchCoach.Placed;
            coachHeldRoom = null;
            // Cleared first so that a closed coach or an unplaced mount leaves no stale room
            // behind; the held cap and the short state both read it below.
            if (CoachHeldOpen && mount.width > 0f)
            {
                var under = touchStack.TopUnder(FrameUnderOpenChip, mount);
                // For example, a panel top at 600 with a gap of 8 and a mount top of 200 gives
                // 392; a panel above the mount clamps to 0.
                if (under.HasValue) coachHeldRoom = Mathf.Max(0f, under.Value - touchCoach.ObstacleGap - mount.yMin);
            }
            var rows = frGoal as ScrollView;
            bool rowsShown = rows != null && InterfaceOverflow.IsVisible(rows);
            float full = CoachFixedHeight();
            float arcHeight = rowsShown ? ScrollContentHeight(rows) : 0f;
            // One goal row's height: a held coach keeps room for at least that
            // much of the goal list.
            float goalMin = rowsShown ? FirstGoalRowHeight(rows) : 0f;
            var lastStyle = frCoachLine.resolvedStyle;
            float lastHeight = lastStyle.display != DisplayStyle.None && frCoachLine.layout.height > 0f
                ? frCoachLine.layout.height + lastStyle.marginTop + lastStyle.marginBottom
                : 0f;
            // Keeps the last measured line height so MeasureCoachLine can use it when the line
            // cannot be measured.
            if (lastHeight > 0f) coachLineShown = lastHeight;

            // The hold's cap for the whole coach, never shorter than the parts
            // above the goal list.
            float? mountRoom = null;
            float? held = null;
            if (coachHeldRoom.HasValue)
            {
                float room = coachHeldRoom.Value;
                mountRoom = room;
                // When the extra part is hidden, the line's last height is taken off the parts.
                var extraAbove = coachExtraShown ? full : full - lastHeight;
                // When the room leaves less than half a goal row, the hold
                // reserves a whole one.
                var goalReserve = Mathf.Min(goalMin, arcHeight);
                // Unmeasured parts give plain room. Otherwise, with room 200, parts 150 and
                // reserve 40, the 50 left is at least half a row, so the cap is 200; with room 160
                // only 10 is left, so the cap rises to 190, above the room itself.
                held = float.IsNaN(full) ? room
                    : (room - extraAbove < goalReserve / 2f ? Mathf.Max(room, extraAbove + goalReserve) : Mathf.Max(room, extraAbove));
            }
            var maxHeight = frCoach.style.maxHeight;
            // Without a held room the authored ceiling is the cap.
            if (held.HasValue)
            {
                float target = held.Value;
                // A style that is still a keyword is always replaced; a set length is rewritten
                // only when it drifts more than a quarter point, so tiny differences leave the
                // layout alone.
                if (maxHeight.keyword != StyleKeyword.Undefined || Mathf.Abs(maxHeight.value.value - target) > 0.25f) frCoach.style.maxHeight = target;
            }
            else if (maxHeight.keyword != StyleKeyword.Null) frCoach.style.maxHeight = StyleKeyword.Null;
            // The line turns short when the held room cannot take her parts,
            // her line and the goal rows together; a point of slack either way
            // keeps it from turning back and forth.
            var next = coachHeldShort;
            if (mountRoom.HasValue && rowsShown
                && !float.IsNaN(full) && full > 0f && arcHeight > 0f)
            {
                // The line's height joins the need only while the slim class is on; a NaN
                // measurement leaves the short state as it was.
                float lines = frCoach.ClassListContains("fr-coach-slim") ? CoachLineHeight() : 0f;
                if (!float.IsNaN(lines))
                {
                    float need = full + lines + arcHeight;
                    coachHeldNeed = need;
                    // With a need of 300, a full line turns short below 299, and a short one turns
                    // back only at 301 or more.
                    next = coachHeldShort ? mountRoom.Value < need + 1f : mountRoom.Value < need - 1f;
                }
            }
            else if (!coachHeldRoom.HasValue) next = false;
            // Half of int.MinValue keeps the frame difference below positive and free of overflow,
            // so the next turn is never counted as a flicker.
            if (!CoachHeldOpen) coachHeldTurnFrame = int.MinValue / 2;
            if (next == coachHeldShort) return;
            // A turn within ten frames of the previous one counts as a flicker, which
            // CoachHeldFlickersForTest reports.
            if (CoachHeldOpen && Time.frameCount - coachHeldTurnFrame <= CoachHeldFlickerFrames) coachHeldFlickers++;
            if (CoachHeldOpen) coachHeldTurnFrame = Time.frameCount;
            coachHeldShort = next;
            frCoach.EnableInClassList("fr-coach-slim", CoachSlim(CoachInnerWidth));
        }

        public bool CoachOneLineForTest => coachOneLine;

        void ApplyCoachTip()
        {
            if (frCoachTip == null) return;
            // In one-line mode each line break becomes a middle dot, so a two-line tip reads as a
            // single run; the label is assigned only when its text changes.
            var text = coachOneLine ? coachTipText.Replace("\n", " · ") : coachTipText;
            if (frCoachTip.text != text) frCoachTip.text = text;
        }

        void FitCoachOneLine()
        {
            if (!Frame5 || frCoach == null) return;
            // The one-line state applies only under an open chip: coach folded, plant display
            // shown and Frame5 hex open.
            var underOpenChip = tutorial != null && CoachFolded && PlantDisplayShown && Frame5HexShowsOpen;
            // Only once the info rows have no room left, and only after that has
            // held for a few frames.
            var roomShort = underOpenChip && !coachOneLine && InfoRowsPerPage == 0;
            if (!roomShort) coachOneLineFrom = -1;
            else if (coachOneLineFrom < 0) coachOneLineFrom = Time.frameCount;
            // Settles on the third frame after the spell began; while waiting, dirty keeps the fit
            // running each frame.
            var settled = roomShort && !(Time.frameCount - coachOneLineFrom < CoachOneLineSettleFrames);
            if (roomShort && !settled) dirty = true;
            // And binds before or: once on, one line holds for as long as the chip stays open,
            // even though roomShort is then false.
            var shortHold = underOpenChip && coachOneLine || settled;
            if (shortHold == coachOneLine) return;
            coachOneLine = shortHold;
            frCoach.EnableInClassList("fr-coach-one-line", shortHold);
            ApplyCoachTip();
            dirty = true;
        }

        public int CoachHeldFlickersForTest => coachHeldFlickers;

        /// <summary>
        /// NaN as soon as a counted child is unmeasured, which FitCoachHeld reads as no usable
        /// parts height.
        /// </summary>
        float CoachFixedHeight()
        {
            var self = frCoach.resolvedStyle;
            float height = self.paddingTop + self.paddingBottom
                         + self.borderTopWidth + self.borderBottomWidth;
            foreach (var child in frCoach.Children())
            {
                var s = child.resolvedStyle;
                if (s.display == DisplayStyle.None || s.position == Position.Absolute) continue;
                if (float.IsNaN(child.layout.height)) return float.NaN;
                // The goal list counts only its margins; its height is the
                // room the hold works out.
                height += s.marginTop + s.marginBottom
                        + (ReferenceEquals(child, frGoal) ? 0f : child.layout.height);
            }
            return height;
        }

        // The layout-relevant height of a flat vertical container's content: children's
        // heights plus their vertical margins, with display-none and absolutely positioned
        // children left out (they sit over the content, never inside it). Unmeasured
        // children are left out too.
        public static float ScrollContentHeight(ScrollView view)
        {
            VisualElement content = view.contentContainer;
            var self = content.resolvedStyle;
            float height = self.paddingTop + self.paddingBottom
                         + self.borderTopWidth + self.borderBottomWidth;
            foreach (var child in content.Children())
            {
                var s = child.resolvedStyle;
                if (s.display == DisplayStyle.None || s.position == Position.Absolute) continue;
                if (float.IsNaN(child.layout.height)) continue;
                height += child.layout.height + s.marginTop + s.marginBottom;
            }
            return height;
        }

        // One row's worth of the goal list: the first shown row that has been measured.
        static float FirstGoalRowHeight(ScrollView rows)
        {
            var content = rows.contentContainer;
            foreach (var child in content.Children())
            {
                var s = child.resolvedStyle;
                if (s.display == DisplayStyle.None) continue;
                // Rows still unmeasured are passed over; 0 when no shown row has a height.
                if (!float.IsNaN(child.layout.height)) return child.layout.height + s.marginTop + s.marginBottom;
            }
            return 0f;
        }

        float CoachLineHeight() => MeasureCoachLine(frCoachLine, frCoachWordsWidth, frCoachWords, coachLineShown);

        // The line is measured at the width of the shared words row (the probe's measured
        // width when it has one), less the line's own margins, padding and borders. When
        // nothing can be measured yet, the height she last showed stands in.
        internal static float MeasureCoachLine(Label line, CoachWordsWidth probe, VisualElement words, float lastShown)
        {
            // A hidden or empty line takes no height.
            if (line.ClassListContains("hidden") || string.IsNullOrEmpty(line.text)) return 0f;
            var self = line.resolvedStyle;
            float height = self.marginTop + self.marginBottom + self.paddingTop + self.paddingBottom
                         + self.borderTopWidth + self.borderBottomWidth;
            // For example, a probe width of 300 less margins of 8 and 8 and padding of 4 and 4
            // leaves 276 for the text.
            float avail = (probe != null && probe.Width > 0f ? probe.Width : words.contentRect.width)
                        - self.marginLeft - self.marginRight - self.paddingLeft - self.paddingRight
                        - self.borderLeftWidth - self.borderRightWidth;
            if (avail > 0f)
            {
                var size = line.MeasureTextSize(line.text, avail,
                    VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined);
                // Text is wrapped at exactly the available width with unbounded height, and the
                // line's own vertical spacing is added.
                if (size.y > 0f) return size.y + height;
            }
            // NaN only when nothing has ever been measured, which stops FitCoachHeld from changing
            // the short state.
            return lastShown > 0f ? lastShown : float.NaN;
        }

        // Null while the coach line has nothing laid out yet.
        public (float height, float lastHeight)? CoachLineFitForTest()
        {
            if (!Frame5 || frCoach == null || frCoachLine == null || !InterfaceOverflow.IsVisible(frCoachLine) || frCoachLine.layout.height <= 0f) return null;
            var s = frCoachLine.resolvedStyle;
            // Pairs the measured fit with the height the line actually laid out, so a test can
            // compare the two.
            return (CoachLineHeight(), frCoachLine.layout.height + s.marginTop + s.marginBottom);
        }

        // The held fit's inputs: the room against the need, and the coach's height
        // against its parts and rows. Null unless the coach is held open.
        public string CoachHeldForTest()
        {
            if (!CoachHeldOpen || frCoach == null) return null;
            var rows = frGoal as ScrollView;
            return $"room {(coachHeldRoom.HasValue ? $"{coachHeldRoom.Value:0.#}" : "none")} pt, needs {coachHeldNeed:0.#}, " +
                   $"chip {frCoach.layout.height:0.#}, parts {CoachFixedHeight():0.#}, " +
                   $"rows {(rows == null ? 0f : ScrollContentHeight(rows)):0.#} in a view of " +
                   $"{(rows != null ? rows.contentViewport.layout.height : 0f):0.#}, her line " +
                   (frCoach.ClassListContains("fr-coach-slim") ? "goes" : "shows");
        }

        // The goal list's viewport height and the height of one goal row, while the
        // coach is held open and the list is shown; null otherwise.
        public (float viewport, float rowHeight)? GoalRowsViewForTest()
        {
            if (!CoachHeldOpen) return null;
            var rows = frGoal as ScrollView;
            if (rows == null || !InterfaceOverflow.IsVisible(rows)) return null;
            return (rows.contentViewport.layout.height, FirstGoalRowHeight(rows));
        }

        // Names the first word in a shown coach line that is wider than the line itself,
        // measured the way the line lays out its text; null when every word fits.
        public string CoachWordBreakForTest()
        {
            if (frCoach == null || frCoach.ClassListContains("hidden")) return null;
            var lines = new[] { frCoachStep, frCoachLine, frCoachTip };
            foreach (var line in lines)
            {
                if (line == null || line.ClassListContains("hidden")
                    || line.resolvedStyle.display == DisplayStyle.None
                    || string.IsNullOrEmpty(line.text)) continue;
                float width = line.contentRect.width;
                if (float.IsNaN(width) || width <= 0f) continue;
                // Words are split on spaces and line breaks and measured without a width limit;
                // half a point of slack absorbs rounding.
                foreach (var glyph in line.text.Split(new[] { ' ', '\n' },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    float needed = line.MeasureTextSize(glyph, 0f,
                        VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    if (needed > width + 0.5f)
                        return $"{line.name} \"{glyph}\" is {needed:F1} pt in a {width:F1} pt line";
                }
            }
            return null;
        }

        void ToggleCoachFold()
        {
            // On Frame 5 the fold waits while a block is busy.
            if (Frame5 && RefuseWhileBlockBusy()) return;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            // Storing the opposite of the current fold makes an explicit choice that overrides any
            // default.
            coachFoldChoice = !CoachFolded;
            // Unfolding on Frame5 closes the hex.
            if (Frame5 && !CoachFolded) fr5HexOpen = false;
            // The arrangement is cleared and dirty is set, so the next pass lays out the coach
            // again.
            frArrangement = null;
            dirty = true;
        }

        void JumpTutorial(int step)
        {
            if (tutorial == null) return;
            // The step is clamped to 1 through StepCount: 0 becomes 1, and 99 in a twelve-step
            // tutorial becomes 12.
            controller.DevAction(new JObject
            {
                ["type"] = "debug.tutorial.step",
                ["step"] = Mathf.Clamp(step, 1, tutorial.StepCount),
            });
        }

        // One time of day for the whole yard: the tutorial opens at the lighting's arrival
        // hour unless time is advancing or the settings say cycle, and going back a step
        // lets it open there again.
        void TutorialTimeOfDay()
        {
            var lighting = bootstrap.Lighting;
            if (lighting == null) return;
            // Handed over even when null, so the sky drops a tutorial that has ended.
            lighting.SkyTutorial = tutorial;
            if (tutorial != null)
            {
                // Moving back below the last step seen re-arms the arrival, so the next open shows
                // the arrival hour again.
                if (tutorial.Step < clockStepSeen) arrivalShown = false;
                clockStepSeen = tutorial.Step;
            }
            // The arrival hour is applied once per visit, and only while the puzzle is unwon, the
            // lighting is not advancing time and cycling is not the default.
            if (tutorial is { Won: false } && !arrivalShown && !lighting.advanceTime && !FieldHooks.CycleByDefault())
            {
                arrivalShown = true;
                lighting.hour = lighting.ArrivalHour;
                lighting.Apply();
            }
            var seasons = lighting.Seasons;
            if (seasons != null)
            {
                // Clear days hold in the backyard tutorial until its goal step; sun
                // showers run there until the puzzle is won.
                seasons.TutorialClearDay = tutorial is { IsBackyard: true } && tutorial.Step < tutorial.GoalStep;
                seasons.SunShowers = tutorial is { IsBackyard: true } && !tutorial.Won;
            }
        }
    }
}
