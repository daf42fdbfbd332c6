/*
 * Lays out the HUD overlays through one of two OverlayStacks, a touch stack and a desktop stack,
 * each built lazily the first time placement needs it and never rebuilt. Each stack first
 * registers obstacles, the fixed controls whose boxes the overlays keep clear of, and then entries
 * that each carry an order, a priority and a delegate giving the column to stack in. PlaceStacks
 * runs each layout pass: it activates only the stack for the current input mode, sets its area,
 * places it, and then runs follow-up passes that read the placed results. On touch screens
 * PlaceTopRow then fills the top row from left to right, with each step returning the left edge
 * where the next one starts.
 */
namespace Torlavex.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.UIElements;
    using Torlavex.Play;

    public sealed partial class Hud
    {
        /// <summary>
        /// Writes the aside's text, font size and display only when they differ from the current
        /// style, so a tick with no change assigns little apart from the padding.
        /// </summary>
        private void TickSkillsAside()
        {
            // The side copy of the skills tutorial: shown while told, with the skills panel closed and the coach not hidden.
            if (skillsAsideBox == null) return;
            // A running aside drops back to None once no tutorial is current or SiteMode is off,
            // before show is computed, so it hides on this same tick.
            if (SkillsAsideActive && (TutorialNow == null || ! SiteMode))
            {
                skillsAside = SkillsAsideState.None;
                Debug.Log("Skills: the side tutorial stops: the tutorial is not shown any more.");
            }
            bool show = skillsAside == SkillsAsideState.Told && ! SkillsOpen && ! coachHidden;
            if (show)
            {
                var text = GameText.SkillsAsideLevelUp(skillsAsideLevel, touchActive);
                // The text depends on both the level and touchActive, so switching between touch
                // and desktop rewrites it.
                if (skillsAsideText.text != text) skillsAsideText.text = text;
                // Smaller text and padding on a phone.
                float fs = touchActive ? 13f : 15f;
                // Compared with Approximately against the current inline size, which avoids a
                // style write on every tick.
                if (! Mathf.Approximately(skillsAsideText.style.fontSize.value.value, fs))
                    skillsAsideText.style.fontSize = fs;
                skillsAsideBox.style.paddingTop = skillsAsideBox.style.paddingBottom = touchActive ? 8 : 12;
            }
            var shown = show ? DisplayStyle.Flex : DisplayStyle.None;
            // BringToFront runs only on the change from hidden to shown, so the box is raised once
            // per showing; an element brought forward later still draws above it.
            if (skillsAsideBox.style.display != shown)
            {
                skillsAsideBox.style.display = shown;
                if (show) skillsAsideBox.BringToFront(); // drawn above the other overlays
            }
        }
        /// <summary>
        /// Either stack can be null until its Ensure method has run in that mode.
        /// </summary>
        public OverlayStack StackForTest => touchActive ? touchStack : desktopStack;
        public OverlayStack.Entry AddTouchOverlay(string name, VisualElement element,
            OverlayStack.Grow grow, int order, int priority, Func<OverlayStack.Span> span,
            Action<bool> collapse = null, bool required = false, float obstacleGap = 0f)
        {
            // If phoneRoot is not built yet, nothing is created and touchStack stays null, so
            // callers need the phone root in place before adding.
            EnsureTouchStack(); // a caller may add before the stack was ever placed
            return touchStack.Add(name, element, grow, order, priority, span, collapse, required, 4f, obstacleGap);
        }
        private void EnsureTouchStack()
        {
            // Builds the stack once; Frame5 is read only here, so the set of entries chosen at
            // build time stays fixed afterwards.
            if (touchStack != null || phoneRoot == null) return;
            touchStack = new OverlayStack("touch", root);
            // The boxes the overlays keep clear of, each with the edge it grows from.
            touchStack.AddObstacle("Globe", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(frGlobe));
            touchStack.AddObstacle("capture panel", OverlayStack.Grow.Down, CapturePanelBox);
            touchStack.AddObstacle("Menu", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(frMenu));
            touchStack.AddObstacle("action column", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(frRail));
            touchStack.AddObstacle("bottom rows", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frBottom));
            touchStack.AddObstacle("tools column", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frTools));
            touchStack.AddObstacle("Graphics panel", OverlayStack.Grow.Up, () => OverlayStack.BoxOf(frGraphics));
            // TopRowBox yields null outside SiteMode or under Frame5, which drops the top row as
            // an obstacle in those cases.
            touchStack.AddObstacle("top row", OverlayStack.Grow.Down, TopRowBox);
            if (Frame5) AddFrame5Obstacles();

            // On Frame5 the notices keep a small gap from the obstacles.
            float frame5 = Frame5 ? 2f : 0f;
            touchStack.Add("clip", clipChip, OverlayStack.Grow.Down, 5, 95, NoticeColumn, null, false, 4f, frame5);
            touchStack.Add("following", followChip, OverlayStack.Grow.Down, 7, 70, NoticeColumn, null, false, 4f, frame5);
            // Uses the existing frCoach or builds the phone coach. The collapse argument is a
            // do-nothing lambda rather than null, required follows Frame5, and under Frame5 the
            // priority is 55 instead of 90.
            touchCoach = touchStack.Add("coach", frCoach ?? BuildPhoneCoachForStack(), OverlayStack.Grow.Down, 10, Frame5 ? 55 : 90, CoachColumn,
                _ => { }, Frame5, 4f, frame5);
            // Over yields FrameUnderOpenChip only while CoachHeldOpen is set, and null at all
            // other times.
            if (Frame5) touchCoach.Over = () => CoachHeldOpen ? FrameUnderOpenChip : null;
            touchStack.Add("new mission", frMissionNew, OverlayStack.Grow.Down, SbStorageDefault, 70, SafeChipColumn, null, false, 4f, frame5);
            touchStack.Add("mission chip", frMission, OverlayStack.Grow.Down, 30, 30, ChipColumn, null, false, 4f, frame5);
            if (Frame5)
            {
                // Under Frame5 the plant display and the animal box take adjacent orders 62 and 63
                // and share the same span, under and attached delegates; only the plant display
                // gets the tallest delegate.
                touchStack.Add("Plant display", frInfo, OverlayStack.Grow.Down, 62, 80, Frame5PlantSpan, null, true, 4f, 2f,
                    Frame5PlantTallest, Frame5PlantUnder, Frame5PlantAttached);
                touchStack.Add("animal box", frAnimal, OverlayStack.Grow.Down, 63, 80, Frame5PlantSpan, null, true, 4f, 2f,
                    null, Frame5PlantUnder, Frame5PlantAttached);
            }
            if (Frame5)
            {
                // Under Frame5 the toast grows down from the top at order 65; otherwise it is
                // added further on, growing up from the bottom.
                var toast = touchStack.Add("toast", Toast.Element, OverlayStack.Grow.Down, 65, 75, Frame5ToastColumn, null, false, 4f, 6f);
                // While this returns true the stack leaves the toast to PlaceFrame5ToastOver.
                toast.OwnerPlaces = () => Frame5ToastOver() != null; // its owner places it while Frame5ToastOver has a box
            }
            if (Frame5 && failureNotice != null)
            {
                // Both branches cap the failure notice at 460 before adding it; only its growth
                // edge and column differ.
                failureNotice.style.maxWidth = 460f;
                touchStack.Add("failure notice", failureNotice, OverlayStack.Grow.Down, 67, 65,
                    () => Frame5ToastColumnFor(failureNotice), null, false, 4f, 6f);
            }
            if (Frame5)
                Toast.Element.RegisterCallback<GeometryChangedEvent>(_ => PlaceFrame5ToastOver());
            var notice = touchStack.Add("update notice", updateNotice, OverlayStack.Grow.Down, MessagePage, 60, NoticeColumn, null, false, 4f, frame5);
            if (Frame5) notice.Aside = NoticeBesideList;
            if (graphicsMapPanel != null)
            {
                // The entry is kept in graphicsMapTouchEntry, and its tallest delegate is bound to
                // touchStack together with the top it is given.
                graphicsMapTouchEntry = touchStack.Add("graphics map", Uncapped(graphicsMapPanel), OverlayStack.Grow.Down, 52, 85, NoticeColumn, null, true, 4f, frame5, top => GraphicsMapTallest(touchStack, top));
            }
            touchStack.Add("growth frozen", Uncapped(growthFrozenBadge), OverlayStack.Grow.Down, 55, SbStorageDefault, NoticeColumn, null, false, 4f, frame5);
            touchStack.Add("slow notice", slowNotice, OverlayStack.Grow.Down, 60, 40, NoticeColumn, null, false, 4f, frame5);
            // Under Frame5 the aside sits in the toast column, with order 66, priority 74 and a
            // gap of 6; otherwise it sits in the notice column with order 58, priority 45 and the
            // frame5 gap, which is 0 there.
            skillsAsideTouch = touchStack.Add("skills aside", skillsAsideBox, OverlayStack.Grow.Down, Frame5 ? 66 : 58, Frame5 ? 74 : 45,
                () => Frame5 ? Frame5ToastColumnFor(skillsAsideBox) : NoticeColumn(), null, false, 4f, Frame5 ? 6f : frame5);
            if (! Frame5)
            {
                touchStack.Add("Plant display", frInfo, OverlayStack.Grow.Down, 70, 80, InfoColumn, null, true, 4f, 0f);
                touchStack.Add("animal box", frAnimal, OverlayStack.Grow.Down, 71, 80, InfoColumn, null, true, 4f, 0f);
            }
            // The raze question, tool line and compass exist only when Frame5 is off; all of them
            // grow up from the bottom.
            if (! Frame5) touchStack.Add("raze question", frRaze, OverlayStack.Grow.Up, 10, 95, RazeColumn, null, true, 4f, 0f);
            if (! Frame5) touchStack.Add("tool line", frToolLine, OverlayStack.Grow.Up, SbStorageDefault, 85, ToolLineColumn, null, false, 4f, 8f);
            touchStack.Add("project history", Uncapped(sbProjectNotice), OverlayStack.Grow.Up, 25, MessagePage, () => Centered(FieldColumn()), null, false, 4f, 8f);
            if (! Frame5) touchStack.Add("toast", Toast.Element, OverlayStack.Grow.Up, 30, 60, () => Centered(FieldColumn()), null, false, 4f, 8f);
            if (! Frame5 && failureNotice != null)
            {
                failureNotice.style.maxWidth = 460f;
                touchStack.Add("failure notice", failureNotice, OverlayStack.Grow.Up, 32, 55, () => Centered(FieldColumn()), null, false, 4f, 8f);
            }
            // touchRest is kept so that code elsewhere can reach the rest entry.
            touchRest = touchStack.Add("rest", restChip, OverlayStack.Grow.Up, 35, 30, RestColumn, null, false, 4f, 8f);
            // While the rest button is seated its owner places it.
            touchRest.OwnerPlaces = () => RestSeated;
            if (! Frame5) touchStack.Add("compass", frCompass, OverlayStack.Grow.Up, 40, 10, CompassColumn, null, false, 4f, 8f);
            touchStack.Add("frame rate", frFps, OverlayStack.Grow.Up, MessagePage, 5, FpsColumn, null, false, 4f, 8f);
        }
        private VisualElement BuildPhoneCoachForStack()
        {
            // This relies on BuildPhoneCoach assigning frCoach, because that field is what gets
            // returned.
            BuildPhoneCoach();
            return frCoach;
        }
        private void EnsureDesktopStack()
        {
            // Builds nothing until hud exists, and returns early once the desktop stack is already
            // built.
            if (desktopStack != null || hud == null) return;
            desktopStack = new OverlayStack("desktop", root);
            desktopStack.AddObstacle("context column", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(contextColumn));
            desktopStack.AddObstacle("inspector column", OverlayStack.Grow.Down, () => OverlayStack.BoxOf(inspectorColumn));
            desktopStack.AddObstacle("Dev panel", OverlayStack.Grow.Down, FloatingDevPanelBox);
            // Top entries use DesktopBand with a width of 200, while the notices below use
            // DesktopNoticeBand with widths of 160 or 296.
            desktopStack.Add("clip", clipChip, OverlayStack.Grow.Down, 3, 95, () => DesktopBand(200), null, false, 4f, 0f);
            desktopStack.Add("following", followChip, OverlayStack.Grow.Down, 4, 70, () => DesktopBand(200), null, false, 4f, 0f);
            desktopStack.Add("growth frozen", Uncapped(growthFrozenBadge), OverlayStack.Grow.Down, 6, SbStorageDefault, () => DesktopBand(200), null, false, 4f, 0f);
            if (graphicsMapPanel != null)
            {
                graphicsMapDesktopEntry = desktopStack.Add("graphics map", Uncapped(graphicsMapPanel), OverlayStack.Grow.Down, 7, 85, () => DesktopBandEnd(340), null, true, 4f, 0f, top => GraphicsMapTallest(desktopStack, top));
            }
            // The status entry gets a do-nothing collapse rather than null, the same form the
            // touch coach uses.
            desktopStack.Add("status", packDetail, OverlayStack.Grow.Down, 10, MessagePage, () => DesktopNoticeBand(160), _ => { }, false, 4f, 0f);
            desktopStack.Add("update notice", updateNotice, OverlayStack.Grow.Down, SbStorageDefault, 60, () => DesktopNoticeBand(296), null, false, 4f, 0f);
            desktopStack.Add("slow notice", slowNotice, OverlayStack.Grow.Down, 30, 40, () => DesktopNoticeBand(296), null, false, 4f, 0f);
            skillsAsideDesktop = desktopStack.Add("skills aside", skillsAsideBox, OverlayStack.Grow.Down, 25, 45, () => DesktopNoticeBand(296), null, false, 4f, 0f);
            // The bottom cards stand on the tray and take its scale.
            StandOnTray(desktopStack.Add("project history", Uncapped(sbProjectNotice), OverlayStack.Grow.Up, 5, MessagePage, () => DesktopBottomBand(sbProjectNotice, ProjectNoticeWidth, 160, 0), null, false, 4f, 0f));
            Toast.Element.style.maxWidth = 460f;
            StandOnTray(desktopStack.Add("toast", Toast.Element, OverlayStack.Grow.Up, 10, 60, DesktopToastBand, null, false, 4f, 0f));
            if (failureNotice != null)
            {
                failureNotice.style.maxWidth = 460f;
                StandOnTray(desktopStack.Add("failure notice", failureNotice, OverlayStack.Grow.Up, 12, 55, DesktopFailureNoticeBand, null, false, 4f, 0f));
            }
            // The rest button sits above the history, the toast and the failure card, whichever are drawn.
            StandOnTray(desktopStack.Add("rest", restChip, OverlayStack.Grow.Up, 15, 30, () => DesktopBottomBand(restChip, 200, GraphicsMapListLeastDesktop, (OverlayStack.BoxOf(sbProjectNotice)?.height + 4 ?? 0) + (OverlayStack.BoxOf(Toast.Element)?.height + 4 ?? 0) + (OverlayStack.BoxOf(failureNotice)?.height + 4 ?? 0)), null, false, 4f, 0f))
                .OwnerPlaces = () => RestSeated;
        }
        /// Sizes a desktop entry with the tray and scales it by its menu scale.
        private OverlayStack.Entry StandOnTray(OverlayStack.Entry entry)
        {
            // Every tray entry inherits sizing from the tray with the same Vector2 (0.5, 1).
            InheritSizing(entry.Element, "tray", new Vector2(0.5f, 1f));
            // Scale is a delegate, so the menu scale is read again on every placement.
            entry.Scale = () => MenuScale(entry.Element);
            // Returns the same entry, so calls such as the rest button's can chain on it.
            return entry;
        }
        /// <summary>
        /// Clears the element's width cap, so its column decides its width.
        /// </summary>
        private static VisualElement Uncapped(VisualElement element)
        {
            // Clearing the inline value hands control back to any style sheet max-width. The same
            // element is returned so the call can sit inline in Add.
            element.style.maxWidth = StyleKeyword.Null;
            return element;
        }
        private void PlaceStacks()
        {
            // The bands come first because the graphics map list and the surfaces are fitted to
            // where the stacks put things.
            PlaceBands();
            FitGraphicsMapList(); // after the bands
            PlaceSurfaces();
        }
        private void PlaceBands()
        {
            // Only one stack is active at a time: each branch switches the other stack off when it
            // exists.
            if (touchActive)
            {
                EnsureTouchStack();
                // touchStack is still null when phoneRoot was not ready, and then nothing in this
                // branch is placed.
                if (touchStack == null) return;
                touchStack.Area = TouchSafe;
                touchStack.Covered = PageOpen;
                touchStack.Active = true;
                if (desktopStack != null) desktopStack.Active = false;
                // The rest row gap is set before Place so that the stack uses it in this pass.
                SetRestRowGap();
                touchStack.Place();
                if (Frame5) // after the stack places
                {
                    FitCoachHeld();
                    FitCoachOneLine();
                    CoverFrame5Verbs();
                    PlaceFrame5PlantBands();
                    PlaceFrame5ToastOver();
                    MarkFrame5Accordion();
                }
                // PlaceTopRow reads the entries' Placed boxes, so it has to run after
                // touchStack.Place.
                PlaceTopRow();
                PlaceSeatedRest();
                return;
            }
            EnsureDesktopStack();
            if (desktopStack == null) return;
            if (touchStack != null) touchStack.Active = false;
            // Moving to desktop calls LeaveTopRow before the desktop stack becomes active.
            LeaveTopRow();
            desktopStack.Active = true;
            // The band between the top bar and the dock row.
            var topbar = hud.Q(null, "topbar");
            // A bar that has been laid out with height sets the top 10 below its bottom; otherwise
            // the top is 12. For example, a topbar yMax of 50 gives a top of 60.
            float top = topbar != null && topbar.worldBound.height > 0 ? topbar.worldBound.yMax + 10 : 12;
            // A laid-out dock row sets the bottom 10 above it, for example 700 gives 690;
            // otherwise the bottom is 12 above the root's bottom edge.
            float bottom = dockRow != null && dockRow.worldBound.height > 0 ? dockRow.worldBound.yMin - 10 : root.layout.height - 12;
            // Above the debug strip while it is shown.
            if (OverlayStack.BoxOf(debugStrip) is Rect strip) bottom = Mathf.Min(bottom, strip.yMin - 10);
            // Max keeps the area at least 1 high: with a top of 60 and a bottom of 40, the area
            // spans 60 to 61.
            desktopStack.Area = Rect.MinMaxRect(0, top, root.layout.width, Mathf.Max(top + 1, bottom));
            desktopStack.Place();
            PlaceSeatedRest();
        }
        private Rect? TopRowBox()
        {
            // Returns no box outside SiteMode or under Frame5, so the obstacle has nothing to
            // avoid.
            if (!SiteMode || Frame5) return null;
            var safe = TouchSafe;
            // With the frame column the row ends where the status band does.
            float right = FrameColumn ? StatusBandRight : safe.xMax;
            // The row is 44 high from the safe top, and Max stops a right edge left of xMin from
            // giving a negative width.
            return Rect.MinMaxRect(safe.xMin, safe.yMin, Mathf.Max(safe.xMin, right), safe.yMin + 44f);
        }
        /// <summary>
        /// Right edge of the status band: left of the info column when Frame owns the column,
        /// else left of Menu, else the safe area's right edge.
        /// </summary>
        private float StatusBandRight
        {
            get
            {
                var safe = TouchSafe;
                // With the frame column, the band ends 8 left of InfoLeft; without it, it ends at
                // Menu's left edge, or at the safe area's edge when Menu has no box.
                if (FrameColumn)
                    return InfoLeft - 8f;
                var menuBox = OverlayStack.BoxOf(frMenu);
                return menuBox?.xMin ?? safe.xMax;
            }
        }
        private void PlaceTopRow()
        {
            if (Frame5)
            {
                PlaceTopRow5();
                return;
            }
            var safe = TouchSafe;
            // With an empty safe area nothing in the row is placed.
            if (safe.width <= 0) return;
            // The restart button counts as shown only when it exists, lacks the hidden class and
            // SiteMode is on.
            bool restartShown = frCoachRestart != null && ! frCoachRestart.ClassListContains("hidden") && SiteMode;
            var chipRect = OverlayStack.BoxOf(frGlobe);
            float chipTop = safe.yMin + 44f; // the rung under the globe's row
            // Collects the placed boxes of active, displaced stack entries; chipUnder reports
            // whether a given box overlaps any of them, and several Round calls clear a corner
            // flag when it does.
            var chipObstacles = touchStack?.Entries
                .Where(e => e.InStack && e.Moved)
                .Select(e => e.Placed)
                .ToList() ?? new List<Rect>();
            Func<Rect?, bool> chipUnder = box => box is Rect b && chipObstacles.Any(o => o.Overlaps(b));
            if (frCoachRestart != null)
            {
                var restart = frCoachRestart.style;
                // The restart button is fixed at 64 by 44, placed 64 right of frGlobeLeft at
                // phSafe.Top, and each style value is written only when Differs reports a change.
                if (Differs(restart.left, frGlobeLeft + 64)) restart.left = frGlobeLeft + 64;
                if (Differs(restart.top, phSafe.Top)) restart.top = phSafe.Top;
                if (Differs(restart.width, 64)) restart.width = 64;
                if (Differs(restart.height, 44f)) restart.height = 44f;
                Round(frCoachRestart, false, phSafe.Top > 0, !chipUnder(OverlayStack.BoxOf(frCoachRestart)), false, FrameRadius);
            }
            RoundGlobe(restartShown, chipUnder(chipRect));
            if (SiteMode && !FrameColumn && frMenu != null)
            {
                bool menuUnder = chipUnder(OverlayStack.BoxOf(frMenu));
                Round(frMenu, phSafe.Top > 0, false, false, !menuUnder, FrameRadius);
            }
            // The row starts after the globe, plus 64 when restart shows: a globe xMax of 80 gives
            // 144. Without a globe box it starts at safe.xMin + 72.
            float left = chipRect is Rect g ? g.xMax + (restartShown ? 64 : 0) : safe.xMin + 72;
            // Outside SiteMode the band stops 8 short of Menu's left edge, or 8 short of the safe
            // edge when Menu has no box.
            float statusRight = SiteMode ? StatusBandRight : (OverlayStack.BoxOf(frMenu)?.xMin ?? safe.xMax) - 8;
            // Resources and the calendar share the row before packDetail; hidden under an open page.
            StyleEnum<Visibility> visibility = PageOpen ? (StyleEnum<Visibility>)Visibility.Hidden : StyleKeyword.Null;
            // Only an inline display of Flex counts as open, and the resources and calendar use
            // this to decide whether they can share the row.
            var updatesOpen = packDetail != null && packDetail.style.display == DisplayStyle.Flex;
            left = PlaceTouchResources(left, statusRight, chipTop, updatesOpen, visibility, chipUnder);
            left = PlaceTouchCalendar(left, statusRight, updatesOpen, visibility, chipUnder);
            if (packDetail == null) return;
            StyleStatusBand(true);
            if (packDetail.style.visibility != visibility) packDetail.style.visibility = visibility;
            bool knownsGap = !SiteMode || !FrameColumn;
            // Top-row positions are computed in world space and converted to parent-relative left
            // and top. A NaN width means the parent has no layout yet, so placement stops there.
            var packNumericParent = packDetail.parent?.worldBound ?? Rect.zero;
            if (float.IsNaN(packNumericParent.width)) return;
            var pstyle = packDetail.style;
            if (Differs(pstyle.left, left - packNumericParent.xMin)) pstyle.left = left - packNumericParent.xMin;
            if (Differs(pstyle.top, safe.yMin - packNumericParent.yMin)) pstyle.top = safe.yMin - packNumericParent.yMin;
            // Auto right and bottom, together with a zero translate, leave left and top as the
            // only offsets.
            if (pstyle.right.keyword != StyleKeyword.Auto) pstyle.right = StyleKeyword.Auto;
            if (pstyle.bottom.keyword != StyleKeyword.Auto) pstyle.bottom = StyleKeyword.Auto;
            if (pstyle.translate.value.x.value != 0 || pstyle.translate.value.y.value != 0) pstyle.translate = new Translate(0, 0);
            if (Differs(pstyle.height, 44f)) pstyle.height = 44f;
            // The room from left to statusRight is clamped at 0, so a row already past the band's
            // edge yields a width of 0 rather than a negative one.
            float maxw = Mathf.Max(0f, statusRight - left);
            // A fixed width to the band's right edge, or with the frame column a cap only.
            if (knownsGap)
            {
                if (Differs(pstyle.width, maxw)) pstyle.width = maxw;
                if (pstyle.maxWidth.keyword != StyleKeyword.Null) pstyle.maxWidth = StyleKeyword.Null;
            }
            else
            {
                if (pstyle.width.keyword != StyleKeyword.Auto) pstyle.width = StyleKeyword.Auto;
                if (Differs(pstyle.maxWidth, maxw)) pstyle.maxWidth = maxw;
            }
            // The flags for the status band's corners depend on SiteMode, FrameColumn and
            // phSafe.Top.
            bool bandCard = FrameColumn || !SiteMode;
            Round(packDetail, !SiteMode, bandCard && (phSafe.Top > 0 || !SiteMode), bandCard, !SiteMode, FrameRadius);
        }
        /// <summary>
        /// The resource chips in the top row before packDetail. Hidden under an open page, or while
        /// the status band shows and cannot share the row with them.
        /// Returns the left edge packDetail should start at.
        /// </summary>
        private float PlaceTouchResources(float left, float right, float chipTop, bool bandShows, StyleEnum<Visibility> underPage, Func<Rect?, bool> chipUnder)
        {
            // When the chips are absent, hidden or outside SiteMode, left comes back unchanged, so
            // the calendar starts where the chips would have.
            if (frResources == null || frResources.ClassListContains("hidden") || !SiteMode) return left;
            var parent = frResources.parent?.worldBound ?? Rect.zero;
            if (float.IsNaN(parent.width)) return left; // out of the tree
            var style = frResources.style;
            if (Differs(style.left, left - parent.xMin)) style.left = left - parent.xMin;
            if (Differs(style.top, TouchSafe.yMin - parent.yMin)) style.top = TouchSafe.yMin - parent.yMin;
            if (Differs(style.height, 44f)) style.height = 44f;
            // Capped at the band's room.
            if (Differs(style.maxWidth, Mathf.Max(0f, right - left))) style.maxWidth = Mathf.Max(0f, right - left);
            // layout.width is the size from the last layout pass, so a change in the chips' width
            // reaches this check on the following call.
            float chipWidth = frResources.layout.width;
            // The band shares the row when the room left of right after the chips is at least
            // BandBesideResources and, if the band shows, BandFitsTwoLines accepts that room. For
            // example, right 600, left 100 and a chip width of 200 leave a room of 300 for both
            // checks.
            bool shareBand = !float.IsNaN(chipWidth) && right - (left + chipWidth) >= BandBesideResources
                && (!bandShows || BandFitsTwoLines(right - (left + chipWidth)));
            // An open page hides the chips; so does a showing band that cannot share the row.
            bool hidden = underPage.value == Visibility.Hidden || (bandShows && !shareBand); // hidden under a covering page
            StyleEnum<Visibility> visibility = hidden ? (StyleEnum<Visibility>)Visibility.Hidden : StyleKeyword.Null;
            if (frResources.style.visibility != visibility) frResources.style.visibility = visibility;
            // resourcesClearRow and chipUnder decide which corner flags are set for the chips.
            bool resourcesClearRow = !bandShows || !shareBand;
            Round(frResources, false, resourcesClearRow && phSafe.Top > 0,
                resourcesClearRow && !chipUnder(OverlayStack.BoxOf(frResources)), false, FrameRadius);
            // left advances past the chips only when they are visible and their width is known;
            // hidden chips give their room to the calendar and packDetail.
            return !hidden && !float.IsNaN(chipWidth) ? left + chipWidth : left;
        }
    }
}
