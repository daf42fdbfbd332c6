/*
 * Builds and runs the folding Mission section of the touch HUD, the accordion it shares with the
 * coach, hex-info and animal sections, and the button tint that follows the brightness behind it.
 * Toggles and selection changes only set flags and call AccordionChanged5. The place and refresh
 * methods then size the tracker from fr5Places, a map of named rectangles ("mission box", "mission
 * arrow", "mission body"). RefreshFrame5Tracker first settles whether a new mission's pop-up takes
 * the section's place, and only then decides whether the tracker is wanted. On each call,
 * TickGlass switches root classes, feeds fresh probe readings into glassTone and writes the
 * stepped level through WriteGlassTone.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // A new mission's pop-up must not sit behind the Mission section. Whether it takes that
        // section's place is decided once per pop-up, against the Decorate bar and the plant list.
        void PlaceNewMissionOverTracker()
        {
            // With frame 5 off or no pop-up shown, all four verdicts are cleared, so the next
            // pop-up is decided afresh.
            if (!Frame5 || !NewMissionShown)
            {
                fr5NewMissionOverBar = fr5NewMissionBarDecided =
                    fr5NewMissionOverPile = fr5NewMissionPileDecided = false;
                return;
            }
            var decorBox = OverlayStack.BoxOf(frDecor);
            // Each verdict resets when its reference (the Decorate box, a plant list) is gone.
            // While that reference stays, its Decided flag keeps the first answer for the rest of
            // the pop-up.
            if (!decorBox.HasValue) fr5NewMissionOverBar = fr5NewMissionBarDecided = false;
            bool pileBesideScratch = PlantListOnScreen(frInfo) || PlantListOnScreen(frAnimal);
            if (!pileBesideScratch) fr5NewMissionOverPile = fr5NewMissionPileDecided = false;
            float height = frMissionNew.layout.height;
            // A pop-up not yet laid out (NaN or zero height) decides nothing; both Decided flags
            // stay false, so a later call decides.
            if (float.IsNaN(height) || height <= 0f) return;
            // A plant list beside the mission box: the pop-up plus the box must still fit above it.
            if (pileBesideScratch && !fr5NewMissionPileDecided && fr5Places != null
                && fr5Places.TryGetValue("mission box", out var plantTop))
            {
                fr5NewMissionPileDecided = true;
                float line = Frame5Layout.BoxLine(tabletActive);
                float bottom = plantTop.y + (fr5MissionOpen ? Frame5Layout.MissionOpenHeight(tabletActive) : line);
                fr5NewMissionOverPile = bottom + 2f + height + 4f + line > fr5PlantBottom;
            }
            if (!decorBox.HasValue) return;
            var card = decorBox.Value;
            // The bar verdict is not taken while a block asks something or a menu has a box. It
            // stays undecided and is taken on a later call once both have cleared.
            if (!fr5NewMissionBarDecided && !Frame5BlockBusy && !MenuHasBox)
            {
                var arresting = OverlayStack.BoxOf(fr5Tracker);
                if (arresting.HasValue)
                {
                    var stripe = SafeChipColumn();
                    fr5NewMissionBarDecided = true;
                    // The chip column must overlap the Decorate box horizontally, and the pop-up
                    // set 2 px under the tracker must reach past the box's top. Example: tracker
                    // bottom 300 and height 80 give 382, which is over a box whose top is 370.
                    fr5NewMissionOverBar = stripe.Left < card.xMax && stripe.Left + stripe.Width > card.xMin
                        && arresting.Value.yMax + 2f + height > card.yMin;
                }
            }
        }

        public bool Frame5TrackerShown => fr5Tracker != null && InterfaceOverflow.IsVisible(fr5Tracker);
        public bool Frame5MissionFoldedForTest => !Frame5MissionShowsOpen;
        public bool Frame5HexFoldedForTest => !Frame5HexShowsOpen;
        public VisualElement Frame5TrackerFoldForTest => fr5TrackerBar;
        /// <summary>A fold or unfold asked for and not yet laid out.</summary>
        public bool Frame5AccordionDueForTest => fr5AccordionDue;
        /// <summary>
        /// In the tutorial the coach bar stands in only while it lacks the "hidden" class;
        /// otherwise this is null.
        /// </summary>
        public VisualElement Frame5MissionBarForTest => tutorial != null
            ? (fr5CoachBar is { } coach && !coach.ClassListContains("hidden") ? coach : null)
            : fr5TrackerBar;
        /// <summary>
        /// With no bar, the tutorial falls back to the coach's fold.
        /// </summary>
        public VisualElement Frame5MissionToggleForTest => Frame5MissionBarForTest
            ?? (tutorial != null ? frCoachFold : null);
        public VisualElement Frame5HexBarForTest => frInfoTitles?.parent;
        // The trailing arrow of a bar holding its own title.
        public static VisualElement Frame5ArrowOfForTest(VisualElement bar) => bar?.Q(className: "fr5-bar-arrow");

        // An arrow points up unless the bar marks it down.
        public static bool Frame5ArrowUpForTest(VisualElement arrow)
            => arrow != null && !arrow.ClassListContains("fr5-bar-arrow-down");

        public (int done, int current, int total) Frame5TrackerStepsForTest => MissionStepsForTest(fr5TrackerSteps);

        void BuildFrame5Tracker()
        {
            // The tracker is a Button that starts hidden and ignores picking itself; its bar and
            // words box carry the "pickable" class.
            fr5Tracker = Btn(phoneRoot, "", () => PressFrame5Tracker(),
                "fr5-tracker", "hidden");
            fr5Tracker.name = "frame-tracker";
            fr5Tracker.AddToClassList(PickThrough);
            fr5Tracker.pickingMode = PickingMode.Ignore;
            fr5Tracker.AddToClassList(CornerClass);
            // fr5-box-bar is the shared title-bar rule; on-parent is its in-parent variant.
            fr5TrackerBar = TitleBar5(fr5Tracker, "frame-tracker-fold", "Mission", () => ToggleMissionBox());
            fr5TrackerBar.AddToClassList("on-parent");
            fr5TrackerBarTitle = fr5TrackerBar.Q<Label>(className: "fr5-box-title");
            fr5TrackerArrow = Frame5ArrowOfForTest(fr5TrackerBar);
            fr5TrackerStep = Text(fr5TrackerBar, "", "fr5-tracker-step", "w5", "tabular");
            fr5TrackerStep.pickingMode = PickingMode.Ignore;
            // PlaceBehind sets the step label's sibling order before the arrow.
            fr5TrackerStep.PlaceBehind(fr5TrackerArrow);   // left of the arrow, not on top of it
            fr5TrackerWords = Box(fr5Tracker, "fr5-tracker-words", "pickable");
            var goal = Box(fr5TrackerWords, "fr5-tracker-goal");
            fr5TrackerTitle = TextFit.Shrink(Text(goal, "", "fr5-tracker-title", "w7"), FrameRadius);
            var more = VectorIcon.ChevronSide(16, true);
            more.Stroke = Color.white;
            more.pickingMode = PickingMode.Ignore;
            more.AddToClassList("fr5-tracker-more");
            goal.Add(more);   // after the shrink so the title meets it at its resting size
            fr5TrackerSteps = Box(fr5TrackerWords, "mission-progress", "fr5-tracker-steps");
            fr5TrackerSteps.pickingMode = PickingMode.Ignore;   // visual only
            // Visibility goes through the registered surface, which reads fr5TrackerWanted;
            // RefreshFrame5Tracker sets that flag and then asks Surfaces whether to show.
            fr5TrackerSurface = RegisterFrame5Bar("frame5-tracker", fr5Tracker,
                () => fr5TrackerWanted, SurfaceScope.Site);
        }

        // A section's title bar: it answers its own press and keeps that press from the box beneath.
        VisualElement TitleBar5(VisualElement parent, string name, string title, Action pressed)
        {
            // The Button's own action is empty; the pointer handlers below decide when pressed
            // runs.
            var bar = new Button(() => { }) { name = name };
            AcceptShiftClick(bar);
            bar.AddToClassList("fr5-box-bar");
            bar.AddToClassList("pickable");
            // Inserting at index 0 puts the bar before the section's other content.
            parent.Insert(0, bar);
            Text(bar, title, "fr5-box-title", "w6").pickingMode = PickingMode.Ignore;
            BarArrow5(bar);
            bool down = false;
            // Registered for trickle-down, so the bar sees events before its children. down is set
            // only when the bar itself is the target; its title and arrow ignore picking.
            bar.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target != bar) return;
                down = true;
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            bar.RegisterCallback<PointerUpEvent>(e =>
            {
                // A release aimed at the bar, or any release after a bar press, is stopped.
                // pressed runs only if the press began on the bar and the release lands inside its
                // world bounds, so sliding off cancels.
                if (e.target != bar && !down) return;
                e.StopPropagation();
                if (!down) return;
                down = false;
                if (bar.worldBound.Contains(e.position)) pressed();
            }, TrickleDown.TrickleDown);
            bar.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target == bar) e.StopPropagation();
            }, TrickleDown.TrickleDown);
            return bar;
        }

        static VisualElement BarArrow5(VisualElement bar)
        {
            // The arrow's name is the bar's name plus "-arrow"; Frame5ArrowOfForTest finds it by
            // class instead.
            var arrow = new VisualElement { name = bar.name + "-arrow", pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("fr5-bar-arrow");
            var chevron = VectorIcon.Chevron(16, true);
            chevron.Stroke = Color.white;
            chevron.pickingMode = PickingMode.Ignore;
            arrow.Add(chevron);
            bar.Add(arrow);
            return arrow;
        }

        // The arrow turns down while its section is folded, and reaches from its slot to the box's edge.
        void PlaceBarArrow5(VisualElement arrow, bool open)
        {
            if (arrow == null) return;
            arrow.EnableInClassList("fr5-bar-arrow-down", !open);
            if (fr5Places == null || !fr5Places.TryGetValue("mission arrow", out var slot)
                || !fr5Places.TryGetValue("mission box", out var box)) return;
            // Example: slot 300–330 and box right edge 340 give width 40 and right padding 10. The
            // chevron stays in its slot while the arrow element runs to the box's edge.
            float width = box.xMax - slot.xMin;
            // Nothing is rewritten while the width already matches.
            if (!Differs(arrow.style.width, width)) return;
            arrow.style.width = width;
            arrow.style.minWidth = width;
            arrow.style.paddingRight = box.xMax - slot.xMax;
        }

        void PressFrame5Tracker()
        {
            // Pressing a folded tracker only unfolds it; pressing an open one opens the missions.
            if (!Frame5MissionShowsOpen) { ToggleMissionBox(); return; }
            Feedback.Raise(Feedback.Kind.ToolChanged);
            OpenMissions();
        }

        void ToggleMissionBox()
        {
            // In the tutorial the coach's fold serves as the Mission section.
            if (tutorial != null)
            {
                ToggleCoachFold();
                return;
            }
            if (RefuseWhileBlockBusy()) return;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            // A manual toggle drops the pending restore of the Mission state when the hex
            // selection clears.
            fr5MissionComesBack = false;
            fr5MissionOpen = !Frame5MissionShowsOpen;
            // Opening Mission folds the hex section, so at most one of the two is open.
            if (fr5MissionOpen) fr5HexOpen = false;
            AccordionChanged5();
        }

        void ToggleHexSection()
        {
            if (RefuseWhileBlockBusy()) return;
            fr5HexOpen = !Frame5HexShowsOpen;
            if (fr5HexOpen)
            {
                // In the tutorial, opening the hex section sets coachFoldChoice rather than
                // folding Mission, and the arrangement is dropped so it is rebuilt.
                if (tutorial != null) coachFoldChoice = true;
                else fr5MissionOpen = false;
            }
            if (tutorial != null) frArrangement = null;
            AccordionChanged5();
        }

        void FollowSelection5(bool hexes)
        {
            if (tutorial != null)
            {
                // -1 means no selection has opened the hex section.
                fr5OpenedFor = -1;
                fr5MissionComesBack = false;
                return;
            }
            if (hexes)
            {
                int version = controller.SelectionVersion;
                // The same selection version arriving again changes nothing, so folds the player
                // makes during one selection stand.
                if (version == fr5OpenedFor) return;
                // The Mission state is saved only on the first open of a run. Example: Mission
                // open, select v3 saves true; select v4 saves nothing; clearing the selection
                // reopens Mission.
                if (fr5OpenedFor < 0) { fr5MissionBefore = fr5MissionOpen; fr5MissionComesBack = true; }
                fr5OpenedFor = version;
                fr5HexOpen = true;
                fr5MissionOpen = false;
            }
            else
            {
                if (fr5OpenedFor < 0) return;
                fr5OpenedFor = -1;
                // The saved state returns only if no manual toggle cleared fr5MissionComesBack
                // meanwhile.
                if (fr5MissionComesBack) fr5MissionOpen = fr5MissionBefore;
                fr5MissionComesBack = false;
            }
            AccordionChanged5();
        }

        void AccordionChanged5()
        {
            // Only flags are set here; the accordion and layout are redone by whatever pass reads
            // them.
            fr5AccordionDue = true;
            dirty = true;
        }

        // Opening or folding a section is refused while a block asks something.
        bool RefuseWhileBlockBusy()
        {
            if (!Frame5BlockBusy)
                return false;
            Feedback.Raise(Feedback.Kind.Rejected);
            return true;
        }

        void RefreshFrame5Tracker(Torlavex.Presentation.MissionView mission)
        {
            // A block or a menu's box coming or going asks for a new arrangement.
            bool blockBusy = Frame5BlockBusy || MenuHasBox;
            // Only a change asks for a new arrangement, so a steady state does not rebuild on
            // every call.
            if (blockBusy != fr5BlockBusyWas)
            {
                fr5BlockBusyWas = blockBusy;
                frArrangement = null;
                dirty = true;
            }
            bool topWas = fr5NewMissionOverTracker;
            PlaceNewMissionOverTracker();
            // Comparing before and after the placement drops the arrangement only when the verdict
            // flips.
            if (fr5NewMissionOverTracker != topWas)
            {
                Debug.Log($"Frame5: a new mission's pop-up {(fr5NewMissionOverTracker ? "takes" : "leaves")} the Mission section's place (over the Decorate bar {fr5NewMissionOverBar}, over the pile {fr5NewMissionOverPile})");
                frArrangement = null;
                dirty = true;
            }
            // The tracker is wanted only in site mode, outside the tutorial, with a mission, with
            // no pop-up in its place and Decorate off.
            fr5TrackerWanted = Frame5Tracks && SiteMode && tutorial == null
                && mission != null && !fr5NewMissionOverTracker && !Frame5DecorOn;
            // Show runs before the early return, so an unwanted tracker is hidden too.
            Show(fr5Tracker, Surfaces.Shows(fr5TrackerSurface));
            if (!fr5TrackerWanted) return;
            bool open = Frame5MissionShowsOpen;
            string goal = mission.Goal ?? "";
            // The text is refit only when the goal text changes.
            if (fr5TrackerTitle.text != goal)
            {
                fr5TrackerTitle.text = goal;
                TextFit.Refit(fr5TrackerTitle);
            }
            fr5Tracker.EnableInClassList("fr5-box-folded", !open);
            // Example: folded with goal "Grow a forest" and mission 2 of 5, the bar reads the goal
            // and "2 of 5"; open, it reads "Mission" with no step.
            string barTitle = open || goal.Length == 0 ? "Mission" : goal;   // a folded bar names its goal
            if (fr5TrackerBarTitle.text != barTitle) fr5TrackerBarTitle.text = barTitle;
            string step = open ? "" : $"{mission.Number} of {mission.Count}";
            if (fr5TrackerStep.text != step) fr5TrackerStep.text = step;
            Show(fr5TrackerStep, !open);
            PlaceBarArrow5(fr5TrackerArrow, open);
            SetMissionSteps(fr5TrackerSteps, mission);
        }

        void PlaceFrame5Tracker()
        {
            // Without a "mission box" rectangle the tracker stays hidden.
            if (fr5Places == null || !fr5Places.TryGetValue("mission box", out var box))
            {
                Show(fr5Tracker, false);
                return;
            }
            Place(fr5Tracker, box);
            // The words box gets a right margin equal to the gap between the box's and the body's
            // right edges, or 0 with no body rectangle.
            float inset = fr5Places.TryGetValue("mission body", out var body) ? box.xMax - body.xMax : 0f;
            if (Differs(fr5TrackerWords.style.marginRight, inset))
                fr5TrackerWords.style.marginRight = inset;
            float line = Frame5Layout.BoxLine(tabletActive);
            bool open = Frame5MissionShowsOpen;
            // Open, the box takes the mission height; folded, it is one bar line tall.
            float height = open ? Frame5Layout.MissionOpenHeight(tabletActive) : line;
            fr5Tracker.style.height = height;
            fr5Tracker.style.minHeight = height;
            fr5Tracker.EnableInClassList("fr5-box-folded", !open);
            SetBarHeight5(fr5TrackerBar, line);
            PlaceBarArrow5(fr5TrackerArrow, open);
        }

        static void SetBarHeight5(VisualElement bar, float line)
        {
            if (bar == null || !Differs(bar.style.height, line)) return;
            bar.style.height = line;
            bar.style.minHeight = line;
        }

        // The sections on screen, top to bottom, join into one accordion stack.
        void MarkFrame5Accordion()
        {
            if (!Frame5) return;
            // The list is rebuilt on every call from sections OverlayStack has a box for, then
            // sorted top to bottom.
            fr5AccordionParts.Clear();
            AddAccordionPart(fr5Tracker);
            AddAccordionPart(frCoach);
            AddAccordionPart(frInfo);
            AddAccordionPart(frAnimal);
            fr5AccordionParts.Sort(ByTop);
            MarkAccordionPart(fr5Tracker);
            MarkAccordionPart(frCoach);
            MarkAccordionPart(frInfo);
            MarkAccordionPart(frAnimal);
        }

        void AddAccordionPart(VisualElement part)
        {
            if (OverlayStack.BoxOf(part).HasValue) fr5AccordionParts.Add(part);
        }

        void MarkAccordionPart(VisualElement part)
        {
            if (part == null) return;
            int index = fr5AccordionParts.IndexOf(part);
            // Index 0 is not joined and the last index is not above; a section off the list gets
            // -1 and loses all three classes. Example with three parts: top is above; middle is
            // joined and above; bottom is joined and last.
            bool joined = index > 0;
            bool above = index >= 0 && index < fr5AccordionParts.Count - 1;
            // The coach's paper draws its own edges, so it repaints when its place in the stack changes.
            if (part.ClassListContains("coach-paper")
                && (part.ClassListContains("fr5-acc-joined") != joined || part.ClassListContains("fr5-acc-above") != above))
                part.MarkDirtyRepaint();
            part.EnableInClassList("fr5-acc-joined", joined);
            part.EnableInClassList("fr5-acc-above", above);
            part.EnableInClassList("fr5-acc-last", index >= 0 && index == fr5AccordionParts.Count - 1);
        }

        public IReadOnlyList<VisualElement> Frame5AccordionPartsForTest => fr5AccordionParts;
        public VisualElement Frame5CoachForTest => frCoach;
        public VisualElement Frame5TrackerForTest => fr5Tracker;

        // The height the tracker's body needs for its tallest goal, and the height it has.
        public (float needed, float actual) Frame5TrackerFitForTest()
        {
            float tallest = 0f;
            // Each goal is measured at the title's current width with unbounded height, and the
            // tallest wins.
            float width = fr5TrackerTitle.layout.width;
            foreach (string goal in GameText.MissionGoals)
                tallest = Mathf.Max(tallest, fr5TrackerTitle.MeasureTextSize(goal, width,
                    VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined).y);
            var words = fr5TrackerWords.resolvedStyle;
            var steps = fr5TrackerSteps.resolvedStyle;
            float title = Mathf.Max(tallest, fr5TrackerTitle.resolvedStyle.height);
            // Needed is the body's vertical padding, plus the larger of the tallest goal and the
            // title's height, plus the steps with their margins; actual is the body's laid-out
            // height.
            return (words.paddingTop + words.paddingBottom + title + steps.marginTop + steps.height + steps.marginBottom,
                fr5TrackerWords.layout.height);
        }

        // The tallest goal's height at the title's width (narrowed to a given body width), and the title's height.
        public (float tallest, float actual) Frame5TrackerGoalHeightForTest(float bodyWidth = -1f)
        {
            float tallest = 0f;
            // The width shrinks by the gap between the current body width and the given one.
            // Example: title 200, body 240, bodyWidth 220 gives 180.
            float width = fr5TrackerTitle.layout.width - (bodyWidth > 0f ? fr5TrackerWords.layout.width - bodyWidth : 0f);
            foreach (string goal in GameText.MissionGoals)
                tallest = Mathf.Max(tallest, fr5TrackerTitle.MeasureTextSize(goal, width,
                    VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined).y);
            return (tallest, fr5TrackerTitle.layout.height);
        }

        public VisualElement Frame5TrackerBodyForTest => fr5TrackerWords;
        /// <summary>
        /// An inline font size (a keyword other than Null) is read as the goal having been shrunk.
        /// </summary>
        public bool Frame5TrackerGoalShrunkForTest => fr5TrackerTitle.style.fontSize.keyword != StyleKeyword.Null;

        public bool GlassShown => glassOn;
        public bool SeeThroughMenusShown => seeThroughMenusOn;
        public float GlassLevel => glassTone.Level;

        // A four-side inset ring over its box's own corners.
        static VisualElement AddGlassEdge(VisualElement box)
        {
            // Zero insets on all four sides stretch the ring over the whole box; inserting at 0
            // puts it before the box's other children.
            var edge = new VisualElement { name = box.name + "-edge" };
            edge.AddToClassList(GlassEdgeClass);
            edge.style.position = Position.Absolute;
            edge.style.left = edge.style.top = edge.style.right = edge.style.bottom = 0;
            edge.pickingMode = PickingMode.Ignore;
            box.Insert(0, edge);
            return edge;
        }

        void TickGlass()
        {
            // See-through menus and clear buttons switch separately, but both need touch, frame 5
            // and a root.
            bool wantMenus = GlassStyle.Menus && touchActive && Frame5 && root != null;
            if (wantMenus != seeThroughMenusOn)
            {
                seeThroughMenusOn = wantMenus;
                root?.EnableInClassList("see-through-menus", wantMenus);
                PaintFrame5DecorNamedTab();   // the named-bar colour gate reads this class
            }
            bool want = GlassStyle.Preference && touchActive && Frame5 && root != null;
            if (want != glassOn)
            {
                glassOn = want;
                root?.EnableInClassList("clear-buttons", want);
                // The probe is wanted unless the "-glassProbe" launch argument is "off".
                GlassProbe.Wanted = want && LaunchArguments.Value("-glassProbe") != "off";
                // The tone is reset and -1 marks that nothing has been read or applied, so the
                // first reading starts fresh.
                glassTone = default;
                glassReadAt = glassApplied = -1f;
                RefreshGlassPictures();
                PaintStockHandle();
                // Turning the glass off writes full white with clear, removing the inline ink.
                if (!want && root != null) WriteGlassTone(1f, clear: true);
                dirty = true;
            }
            if (!want) return;

            // A fresh reading feeds the tone once; the level steps toward it every frame.
            if (GlassProbe.Reading is float picture
                && !Mathf.Approximately(GlassProbe.ReadingTime, glassReadAt))
            {
                // In batch mode the tone restarts at each reading, so it follows the latest
                // reading alone.
                if (Application.isBatchMode) glassTone = default;
                // The time since the previous reading goes in; the first reading gets 0.
                glassTone.Read(picture, glassReadAt < 0f ? 0f : GlassProbe.ReadingTime - glassReadAt);
                glassReadAt = GlassProbe.ReadingTime;
                if (Application.isBatchMode && !Mathf.Approximately(GlassTone.Stepped(glassTone.Level), glassApplied))
                    Debug.Log($"Clear buttons: the view's brightness reads {picture:0.00}, white at {glassTone.Level:0.00}.");
            }
            glassTone.Step(Time.unscaledDeltaTime);
            float level = GlassTone.Stepped(glassTone.Level);
            // An unchanged level below full white is written again every half second.
            if (Mathf.Approximately(level, glassApplied) && (level >= 1f || Time.unscaledTime < glassSweepAt))
                return;
            // Full white clears the inline colours rather than writing white.
            WriteGlassTone(level, clear: level >= 1f);
            glassApplied = level;
            glassSweepAt = Time.unscaledTime + 0.5f;
        }

        void WriteGlassTone(float level, bool clear)
        {
            var white = GlassStyle.White(level);
            // Glyphs and frame shapes take the level; labels and borders take a colour.
            root.Query<GlassGlyph>().ForEach(glyph => glyph.Level = level);
            root.Query<Frame5Shape>().ForEach(shape => shape.GlassLevel = level);   // the frames' glyphs tint in the painter
            // A Null keyword removes the inline colour, so the stylesheet colour shows again.
            var ink = clear ? new StyleColor(StyleKeyword.Null) : new StyleColor(white);
            // A label under a fill (a full resource meter, a sold-out seed) keeps its own ink.
            foreach (var name in GlassInk)
                root.Query<Label>(className: name).ForEach(label =>
                {
                    // Ancestors are walked up to, not including, root.
                    for (var up = label.parent; up != null && up != root; up = up.parent)
                        if (up.ClassListContains("resource-full") || up.ClassListContains(SeedOutClass)) return;
                    label.style.color = ink;
                });
            foreach (var name in GlassEdges)
                root.Query<VisualElement>(className: name).ForEach(edge => Border(edge, ink));
            root.Query<VisualElement>(className: GlassDiscClass).ForEach(disc =>
            {
                // Only RoundButton discs get their ring's border set.
                if (disc is RoundButton round) Border(round.Ring, ink);
            });
        }

        static void Border(VisualElement element, StyleColor colour)
        {
            element.style.borderLeftColor = element.style.borderRightColor =
                element.style.borderTopColor = element.style.borderBottomColor = colour;
        }

        // The pouch's seed picture; under the glass the lifted picture stands where there is one.
        StyleBackground SlotPicture(string species)
        {
            var seed = PouchPicture(species);
            // The lifted picture is used only with the glass on and when Lifted returns a
            // Texture2D.
            return glassOn && GlassStyle.Lifted(seed) is Texture2D lifted ? new StyleBackground(lifted) : seed;
        }

        void RefreshGlassPictures()
        {
            if (root == null) return;
            root.Query<VisualElement>(className: "fr-slot-portrait").ForEach(portrait =>
            {
                // Only portraits whose userData is a species string are repainted; others keep
                // their picture.
                if (portrait.userData is string species)
                    portrait.style.backgroundImage = SlotPicture(species);
            });
        }
    }
}
