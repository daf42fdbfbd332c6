/*
 * Keeps the developer bar on one line by ranking three layout levels against measured widths and
 * moving the build identity, features chip and extras between the bar and the More popover.
 * FitDeveloperBar stores each part's width only while that part is laid out on the bar, then picks
 * a level through DevBarNeed. SetDevBarLevel reparents the parts and sets dirty so a later fit can
 * remeasure them. Popovers open and close through ShowDevSurface, which keeps element visibility
 * and the Surfaces registry in step. UpdateDeveloperBar runs each update to refresh the frame
 * rate, altitude, connection status and debug-message count.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    #nullable enable
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Its getters use null-forgiving reads of hud, developerBar, devPanel and the bar sides,
        /// so it assumes those elements are already bound.
        /// </summary>
        public string DevSurfaceFitForTest
        {
            get
            {
                // Formats a rect to one decimal as "x,y w×h", so a rect at 0,0 sized 800 by 40
                // reads "0.0,0.0 800.0×40.0".
                string R(Rect m) => $"{m.x:0.0},{m.y:0.0} {m.width:0.0}×{m.height:0.0}";
                // Each child is named by its text if it is a text element, otherwise by its first
                // class, followed by its display, width, margins, grow and shrink.
                string Parts(VisualElement side) => string.Join(", ",
                    side.Children().Select(n => $"{(n is TextElement t ? t.text : n.GetClasses().FirstOrDefault())} {n.resolvedStyle.display} {n.layout.width:0.0}+{n.resolvedStyle.marginLeft:0.0}/{n.resolvedStyle.marginRight:0.0} grow {n.resolvedStyle.flexGrow:0} shrink {n.resolvedStyle.flexShrink:0}"));
                // Both lookups are read through ?., so a null result prints as an empty value
                // instead of failing.
                var bar = Resized("devbar");
                var panel = Resized("dev");
                var measuredRoom = DevPanelRoom();
                return $"frame {Time.frameCount}; hud content {R(hud!.contentRect)}; bar layout {R(developerBar!.layout)}, drawn {R(developerBar.worldBound)}, " +
                       $"width {developerBar.style.width.value.value:0.00}%, shown {bar?.Applied:0.000}× cap {bar?.Cap:0.000}×, need {DevBarCompactNeed():0.0}, " +
                       $"feedback {feedbackGroup!.layout.width:0.0}, sides {devBarLeft!.layout.width:0.0}/{devBarRight!.layout.width:0.0}, level {devBarLevel}, " +
                       $"stored Dev {devBarToggleWidth:0.0} … {devBarMoreWidth:0.0} notice {DevBarNoticeWidth:0.0}, margins {devBarLeft.resolvedStyle.marginRight:0.0}/{devBarRight.resolvedStyle.marginLeft:0.0}, " +
                       $"left [{Parts(devBarLeft)}], right [{Parts(devBarRight)}]; " +
                       $"panel shown {panel?.Applied:0.000}× cap {panel?.Cap:0.000}×, floor {DevPanelFloorNatural():0.0}, room {measuredRoom}, " +
                       $"top {devPanel!.style.top.value.value:0.0}, max {devPanel.style.maxHeight.value.value:0.0}, layout {R(devPanel.layout)}, drawn {R(devPanel.worldBound)}, " +
                       $"column {R(ContextColumn?.worldBound ?? default)}, dock {R(dockRow!.worldBound)}";
            }
        }
        /// <summary>
        /// Shows the scale from MenuScale next to the resolved style scale so the two can be
        /// compared, then the placed offsets, size caps, layout and drawn bounds.
        /// </summary>
        public string MenuFitForTest(VisualElement? menu)
        {
            string R(Rect r) => $"{r.x:0.0},{r.y:0.0} {r.width:0.0}×{r.height:0.0}";
            if (menu == null) return "none";
            return $"frame {Time.frameCount}; scale {MenuScale(menu):0.000}× (style {menu.resolvedStyle.scale.value.x:0.000}×), left {menu.style.left.value.value:0.0}, " +
                   $"top {menu.style.top.value.value:0.0}, max {menu.style.maxWidth.value.value:0.0}×{menu.style.maxHeight.value.value:0.0}, layout {R(menu.layout)}, drawn {R(menu.worldBound)}, " +
                   $"area {R(SurfaceArea())}, Dev panel {R(devPanel!.worldBound)}";
        }

        // Exposed for tests: the layout state and the live button.
        public bool DevBarCompact => devBarLevel == 2;
        public int  DevBarLevel => devBarLevel;
        /// <summary>
        /// Open means the More panel exists and lacks the "hidden" class.
        /// </summary>
        public bool  DevBarMoreOpen => devBarMorePanel is { } m && !m.ClassListContains("hidden");
        public Button? DevBarMoreButton => devBarMore;
        public VisualElement? DevBarFeedbackGroupForTest => feedbackGroup;

        // Test probe: caps the side room the fit ranks levels against.
        public float? DevBarSideCapForTest { get; set; }

        // Test probe: a label change that the dirty bit must carry to the next fit.
        public void SetDevBarLabelForTest(string text)
        {
            // Before the label is bound this does nothing; a null text restores
            // BuildInfo.Identity.
            if (buildIdentity == null) return;
            buildIdentity.text = text ?? BuildInfo.Identity;
            dirty = true;
        }

        /// <summary>
        /// Total width the compact row needs: bar padding and border, the feedback group with its
        /// margins, the two side gaps and twice the level-2 side need, since both sides get equal
        /// room. Returns 0 until the feedback group has a width.
        /// </summary>
        float DevBarCompactNeed()
        {
            float Outer(VisualElement e) =>
                e.layout.width + e.resolvedStyle.marginLeft + e.resolvedStyle.marginRight;
            if (developerBar == null || feedbackGroup == null || feedbackGroup.layout.width <= 0) return 0;
            var bar = developerBar.resolvedStyle;
            return bar.paddingLeft + bar.paddingRight + bar.borderLeftWidth
                 + bar.borderRightWidth + Outer(feedbackGroup)
                 + devBarLeft!.resolvedStyle.marginRight + devBarRight!.resolvedStyle.marginLeft
                 + 2 * DevBarNeed(2);
        }

        // What a full row needs at each level - one computation clamps both sides
        // and ranks the levels, so they can never disagree.
        public float DevBarNeed(int level) =>
            Mathf.Max(
                devBarToggleWidth + (level == 0 ? devBarLabelWidth : 0),
                (level <= 1 ? devBarExtrasWidth : 0)
                    + (level >= 1 ? devBarMoreWidth : 0)
                    + DevBarNoticeWidth);
        // 0 while the notice is hidden or not laid out: the bar must never keep room
        // for a glyph that is not there.
        float DevBarNoticeWidth => buildReady is { } b && !b.ClassListContains("hidden") && b.layout.width > 0
                                   ? b.layout.width + b.resolvedStyle.marginLeft + b.resolvedStyle.marginRight : 0;

        // The bar is a single line. It ranks three levels by real width:
        //  0: the build identity stays on the left and More is hidden.
        //  1: the build identity moves into the More panel.
        //  2: compact - the features chip and the extras move into the More panel too.
        void FitDeveloperBar()
        {
            float Outer(VisualElement m) =>
                m.layout.width + m.resolvedStyle.marginLeft + m.resolvedStyle.marginRight;
            float Need(int level) => DevBarNeed(level);
            // Without the bar or feedback group there is nothing to measure, and stored widths and
            // the level stay as they are.
            if (developerBar == null || feedbackGroup == null) return;
            // Read only when placed: a transient display:none layout is width 0.
            if (devToggle!.layout.width > 0) devBarToggleWidth = WholeWidth(devToggle);
            // The label is measured only at level 0, where it sits on the bar. At higher levels
            // the last stored width is kept so level 0 can still be ranked. The unclipped text
            // size is used so truncation cannot shrink the stored width.
            if (devBarLevel == 0 && buildIdentity!.layout.width > 0)
            {
                var e = buildIdentity.resolvedStyle;
                devBarLabelWidth = buildIdentity.MeasureTextSize(buildIdentity.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x
                                 + e.paddingLeft + e.paddingRight + e.marginLeft + e.marginRight;
            }
            // Extras are measured only at levels 0 and 1, where they sit on the bar; at level 2
            // the width stored earlier stands in.
            if (devBarLevel <= 1 && devBarExtras!.layout.width > 0)
                devBarExtrasWidth = Outer(devBarExtras!);
            // More is hidden at level 0, so its width is only refreshed at levels 1 and 2.
            if (devBarLevel >= 1 && devBarMore!.layout.width > 0)
                devBarMoreWidth = WholeWidth(devBarMore);
            var d = developerBar.resolvedStyle;
            var l = developerBar.layout;
            // Content width of the bar after its padding and border.
            float inner = l.width - d.paddingLeft - d.paddingRight
                        - d.borderLeftWidth - d.borderRightWidth;
            // Before the bar or feedback group is laid out the fit stops, leaving the level
            // unchanged.
            if (inner <= 0 || feedbackGroup.layout.width <= 0) return;
            float gaps = devBarLeft!.resolvedStyle.marginRight + devBarRight!.resolvedStyle.marginLeft;
            // Each side gets half of what the feedback group and gaps leave. Example: inner 1000,
            // feedback 400 with margins, gaps 16 gives side 292. devBarSide keeps this value
            // before the test cap.
            float side = devBarSide = (inner - Outer(feedbackGroup) - gaps) / 2;
            // The test cap can only lower the side room, never raise it.
            side = Mathf.Min(side, DevBarSideCapForTest ?? side);
            // A wider level than the current one needs clear spare room; the current
            // level keeps a two-pixel tolerance.
            float recovery = 2 * PixelInOwnUnits;
            // The lowest level whose need fits wins, and level 2 is the fallback. A wider level
            // needs side minus 12, the current level gets side plus two pixels, and narrower
            // levels get side. Example at scale 1, current level 1, side 292: level 0 needing 285
            // fails against 280, and level 1 needing 293 passes against 294, so the bar stays at
            // level 1. A width near a boundary therefore does not switch levels back and forth.
            int chosen = 2;
            for (int level = 0; level < 2; level++)
                if (Need(level) <= ((level < devBarLevel) ? (side - 12) : (level == devBarLevel ? (side + recovery) : side))) { chosen = level; break; }
            SetDevBarLevel(chosen);
            // The chip is sized against the side less the two-pixel recovery, slightly tighter
            // than the ranking used.
            FitFeaturesChip(side - recovery);
        }

        // The features chip takes the side's leftover room and is marked no-room
        // below 64 px. While compact it sits in the More panel unconstrained.
        void FitFeaturesChip(float side)
        {
            if (featuresChip == null) return;
            // At level 2 the chip is in the More panel, so its cap and no-room mark are cleared.
            if (devBarLevel == 2)
            {
                featuresChip.EnableInClassList("no-room", false);
                featuresChip.style.maxWidth = StyleKeyword.Null;
                return;
            }
            var m = featuresChip.resolvedStyle;
            // Room left for the chip after the extras, More (only at level 1), the notice and its
            // own margins. Example: side 290, extras 120, More 40, notice 0, margins 4 gives 126,
            // which is above 64, so no-room is off and the cap is 126.
            float room = side - devBarExtrasWidth
                       - (devBarLevel == 1 ? devBarMoreWidth : 0)
                       - DevBarNoticeWidth - m.marginLeft - m.marginRight;
            featuresChip.EnableInClassList("no-room", room < 64f);
            // Negative room is held at 0.
            featuresChip.style.maxWidth = Mathf.Max(0, room);
        }

        // The unclipped text width plus the element's own padding and border, never
        // less than its laid-out box, with its margins.
        static float WholeWidth(TextElement e)
        {
            // Taking the larger of the laid-out box and the measured text keeps a box wider than
            // its text, such as one held by a minimum width, from being under-counted.
            var s = e.resolvedStyle;
            float text = e.MeasureTextSize(e.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            return Mathf.Max(e.layout.width, text + s.paddingLeft + s.paddingRight + s.borderLeftWidth + s.borderRightWidth)
                 + s.marginLeft + s.marginRight;
        }

        void SetDevBarLevel(int level)
        {
            // An unchanged level returns early, so repeated fits do no reparenting and set no
            // dirty bit.
            if (devBarLevel == level) return;
            devBarLevel = level;
            developerBar!.EnableInClassList("compact", level == 2);
            // More is shown only at levels 1 and 2. Dropping to level 0 also closes the popover,
            // so it is never left open without its button.
            Show(devBarMore!, level > 0);
            if (level == 0) ShowDevBarMore(false);
            // Inserting at index 0 puts the identity first in More's top row; at level 0 it
            // returns to the end of the left side.
            if (level >= 1) devBarMoreTop!.Insert(0, buildIdentity!);
            else devBarLeft!.Add(buildIdentity!);
            if (level == 2)
            {
                // Compact: the features chip and the extras move into the More panel.
                devBarMoreBody!.Add(featuresChip!);
                devBarMoreBody.Add(devBarExtras!);
            }
            else if (devBarExtras!.parent != devBarRight)
            {
                // The chip goes back in front of the extras at the start of the right side. The
                // parent check skips this when they are already there, as in a switch between
                // levels 0 and 1.
                devBarRight!.Insert(0, featuresChip!);
                devBarRight.Insert(1, devBarExtras!);
            }
            // Reparenting changes the widths, so another fit is requested.
            dirty = true;
        }

        void ShowDevBarMore(bool open)
        {
            if (devBarMorePanel == null) return;
            // The popover only opens at levels 1 and 2; an open request at level 0 closes it.
            ShowDevSurface(devBarMoreSurface!, devBarMorePanel, open && devBarLevel > 0);
            // Placement follows showing because PlaceOverDevBar returns early while the panel is
            // hidden.
            if (open) PlaceDevBarMore();
        }

        // The panel's right edge lands on the More button's right edge and its bottom
        // on the bar's top edge.
        void PlaceDevBarMore()
        {
            // Nothing is placed until the More button has a drawn width.
            if (devBarMore == null || devBarMore.worldBound.width <= 0 || developerBar == null) return;
            PlaceOverDevBar(devBarMorePanel!,
                root.WorldToLocal(devBarMore.worldBound).xMax,
                root.WorldToLocal(developerBar.worldBound).yMin);
        }

        // Stands a popover on the developer bar's top edge, clamped into the surface area.
        void PlaceOverDevBar(VisualElement panel, float right, float over)
        {
            if (panel == null) return;
            if (panel.ClassListContains("hidden")) return;
            // A root with no layout yet must not place the panel at 0,0.
            if (root == null) return;
            if (root.layout.width <= 0 || root.layout.height <= 0) return;
            if (float.IsNaN(right) || float.IsNaN(over)) return;
            var area = SurfaceArea();
            // SurfaceArea is in world space; subtracting the root's world position brings it into
            // the root-local space of right and over.
            area.position -= root.worldBound.position;
            // The scale floor of 0.01 keeps the size caps below from dividing by zero.
            float scale = Mathf.Max(0.01f, MenuScale(panel));
            right = Mathf.Clamp(right, area.xMin, area.xMax);
            // The popover's bottom sits 8 units above the bar's top, clamped into the area.
            float bottom = Mathf.Clamp(over - 8f, area.yMin, area.yMax);
            // Offsets are measured from the root's right and bottom edges. Example: root width
            // 1200 and right 1100 give style right 100.
            SetIfChanged(panel.style.right,  n => panel.style.right  = n, root.layout.width  - right);
            SetIfChanged(panel.style.bottom, n => panel.style.bottom = n, root.layout.height - bottom);
            float pixel = PixelInOwnUnits;
            // The caps divide by the panel's scale because style sizes apply before scaling, then
            // take off one pixel so the edge stays inside the area.
            SetIfChanged(panel.style.maxWidth,  n => panel.style.maxWidth  = n, (right  - area.xMin) / scale - pixel);
            SetIfChanged(panel.style.maxHeight, n => panel.style.maxHeight = n, (bottom - area.yMin) / scale - pixel);
        }

        /// <summary>
        /// One screen pixel in panel units: a panel scale of 2 gives 0.5. Without a panel, or with
        /// a scale of 0 or less, it is 1.
        /// </summary>
        float PixelInOwnUnits => 1f / (Panel != null && Panel.scale > 0 ? Panel.scale : 1f);

        // Test probe: opens or closes the More panel through the real path.
        public void OpenDevBarMoreForTest(bool open) => ShowDevBarMore(open);

        public bool DevPanelOpen
        {
            get => !devPanel!.ClassListContains("hidden");
            set => ToggleDevPanel(value);
        }

        void ToggleDevPanel(bool visible)
        {
            // Without developer tools the panel can only close.
            visible &= DevToolsAvailable;
            ShowDevSurface(devPanelSurface, devPanel, visible);
            // With a mouse, opening fits the panel and then closes the first entry of openPullOuts
            // until the rest fit. One pull-out always stays.
            if (visible && !touchActive)
            {
                FitDevPanel();
                while (openPullOuts.Count > 1 && !PullOutsFit())
                    ClosePullOut(openPullOuts[0]);
            }
            // Closing the panel takes every menu and pull-out with it.
            if (!visible)
            {
                CloseDevMenus();
                SoundsPanelOpen = false;
                AnimalsPanelOpen = false;
                GraphicsPanelOpen = false;
                InterfacePanelOpen = false;
                ResetPanelOpen = false;
                ShotsPanelOpen = false;
                PlayerPanelOpen = false;
                GameplayPanelOpen = false;
                PlantsPanelOpen = false;
                MusicPanelOpen = false;
                // Refits after everything has closed.
                FitDevPanel();
            }
            dirty = true;
        }

        void PressDev()
        {
            // Press opens a hidden panel; otherwise it dismisses it.
            if (devPanel!.ClassListContains("hidden")) { ToggleDevPanel(true); return; }
            DismissDevPanel();
        }

        void DismissDevPanel()
        {
            // With a mouse and pull-outs open, only the panel and its menus close.
            if (touchActive || openPullOuts.Count == 0)
            {
                ToggleDevPanel(false);
                return;
            }
            // Pull-outs stay open here, unlike the full close in ToggleDevPanel, which also shuts
            // every pull-out.
            CloseDevMenus();
            ShowDevSurface(devPanelSurface, devPanel, false);
            dirty = true; 
        }

        void RegisterDevSurfaces()
        {
            // Each call passes an identifier, kind, layer, element and the action that closes it.
            // All but the seeds popover also pass the method that places them. The result is kept
            // for ShowDevSurface.
            Surface R(string id, SurfaceKind kind, SurfaceLayer layer, VisualElement element, Action close,
                Action place = null, SurfaceModality modality = SurfaceModality.None)
                => Hudless(id, kind, layer, element, close, place, modality);
            devPanelSurface = R("dev-panel", SurfaceKind.Panel, SurfaceLayer.Frame, devPanel,
                () => ToggleDevPanel(false), FitDevPanel);
            debugMessagesSurface = R("debug-messages-panel", SurfaceKind.Panel, SurfaceLayer.Overlay, debugMessagesPanel,
                () => ShowDebugMessages(false), PlaceDebugMessagesPanel);
            devBarMoreSurface = R("dev-bar-more-panel", SurfaceKind.Menu, SurfaceLayer.Overlay, devBarMorePanel,
                () => ShowDevBarMore(false), PlaceDevBarMore);
            captureMenuSurface = R("capture-menu", SurfaceKind.Menu, SurfaceLayer.Overlay, captureMenu,
                () => ShowCaptureMenu(false), PlaceCaptureMenu);
            addSeedsSurface = R("dev-popover", SurfaceKind.Menu, SurfaceLayer.Overlay, addSeedsMenu,
                () => CloseDevMenus(), modality: SurfaceModality.LightDismiss);
            // Missing panels are skipped. Each pull-out's entry is keyed by its element and closes
            // and places only that panel.
            foreach (var p in new[] { graphicsPanel, interfacePanel, goatsPanel, soundsPanel, musicPanel,
                                      resetPanel, shotsPanel, playerPanel, gameplayPanel, plantsPanel })
                if (p is { } p2)
                    pullOutSurfaces[p2] = R($"pull-out-{PullOutName(p2)}", SurfaceKind.Panel, SurfaceLayer.Overlay, p2,
                        () => ClosePullOut(p2), () => PlacePullOut(p2, limitHeight: true));
        }

        void ShowDevSurface(Surface? surface, VisualElement? element, bool open)
        {
            // When the element exists, surface is assumed to exist too.
            if (element == null) return;
            Show(element, open);
            if (open) Surfaces.Open(surface!); else Surfaces.Closed(surface!);
        }

        // Camera height above the ground, with the height above the sea in the tooltip.
        void UpdateAltitude()
        {
            var cam = bootstrap!.CameraController;
            // Altitude is shown only while exploring with a camera, ground and site present;
            // otherwise a dash is shown.
            if (cam == null || bootstrap.Ground == null || bootstrap.Site == null || bootstrap.Director is { Current: not TravelMode.Site })
            {
                // int.MinValue marks that the dash is already shown, so the text and tooltip are
                // not rewritten every tick.
                if (shownAltitude == int.MinValue) return;
                altitudeValue!.text = "—"; shownSeaLevel = shownAltitude = int.MinValue;
                altitudeChip!.tooltip = "Camera height above the ground";
                return;
            }
            var pos = cam.transform.position;
            var (worldX, worldZ) = Torlavex.World.SiteFrame.FromUnity(pos);
            float ground = bootstrap.GroundY(worldX, worldZ);
            // Rounded height above the ground: camera y 152.6 over ground 100.2 gives 52.
            int above = Mathf.RoundToInt(pos.y - ground);
            int above_sea = Mathf.RoundToInt(pos.y - bootstrap.Site.seaY);
            // Text and tooltip are only rewritten when their rounded values change.
            if (above != shownAltitude) altitudeValue!.text = (shownAltitude = above).ToString(CultureInfo.InvariantCulture);
            if (above_sea != shownSeaLevel) altitudeChip!.tooltip = Tips.Altitude(shownSeaLevel = above_sea);
        }

        // Exposed for tests: what the chip reads.
        public string? AltitudeShown => altitudeValue?.text;

        void UpdateDeveloperBar()
        {
            // Keeps the last 45 frame times as a rolling window.
            frameTimes.Enqueue(Time.unscaledDeltaTime);
            while (frameTimes.Count > 45) frameTimes.Dequeue();
            if (Time.unscaledTime >= nextFps && frameTimes.Count > 0)
            {
                nextFps = Time.unscaledTime + 0.25f;
                // Frames divided by their total seconds: 45 frames summing 0.75 s read 60. This
                // refreshes at most every 0.25 s.
                fpsValue!.text = Mathf.RoundToInt(frameTimes.Count / frameTimes.Sum()).ToString();
                if (FixedCanvas.Active && performanceChip != null)
                    performanceChip.tooltip = $"Frames per second\nWorld {FixedCanvas.RenderSize.x} × {FixedCanvas.RenderSize.y}" +
                                               (FixedCanvas.RenderChoice == null ? "" : $", {FixedCanvas.RenderChoice}");
            }
            if (Time.unscaledTime >= nextAltitude)
            {
                nextAltitude = Time.unscaledTime + 0.25f;
                // Altitude and the features chip refresh at most four times a second.
                UpdateAltitude();
                UpdateFeaturesChip();
            }
            // "Connecting…" shows only when there is no session and bootstrap still reports "Not
            // connected."; otherwise bootstrap's status is shown.
            string status = controller!.Session != null || bootstrap!.Status != "Not connected."
                ? bootstrap.Status
                : "Connecting…";
            if (status != shownStatus) syncStatus!.text = shownStatus = status;
            // Marked pending unless a session exists with no pending items and is connected.
            syncStatus!.EnableInClassList("pending", controller.Session is not { Pending.Count: 0, Connected: true });
            bool toolsAvailable = DevToolsAvailable;
            bool barPermitted = Stage2 || DeveloperBarAllowed();
            bool barShown = barPermitted;
            Show(developerBar!, barShown);
            // DebugInfo.Available is written, and dirty set, only when it changes.
            if (DebugInfo.Available != (barShown && toolsAvailable))
            {
                DebugInfo.Available = barShown && toolsAvailable;
                dirty = true;
            }
            UpdateFeedbackGroup();
            // With the bar hidden, only the feedback group is updated.
            if (!barShown) return;
            TickBuildReady();
            Show(devToggle!, toolsAvailable);
            Show(performanceChip!, toolsAvailable);
            Show(altitudeChip!, toolsAvailable);
            Show(featuresChip!, toolsAvailable);
            // Developer tools only.
            Show(diagnosticsButton!, controller.DeveloperToolsEnabled);
            Show(debugToggle!, controller.DeveloperToolsEnabled);
            // A panel may be open at the moment the visibility drops.
            if (!controller.DeveloperToolsEnabled && !debugMessagesPanel!.ClassListContains("hidden")) ShowDebugMessages(false);
            bool open = !debugMessagesPanel!.ClassListContains("hidden");
            // A test count, when set, replaces the debug channel's count.
            int count = DebugCountForTest ?? controller.Messages.ForChannel("debug").Count;
            // The toggle text is rebuilt only when the count or open state changes, with ▼ when
            // open and ▶ when closed.
            if (count != shownDebugCount || open != shownDebugOpen)
            {
                shownDebugCount = count;
                shownDebugOpen = open;
                debugToggle!.text = $"{(open ? "▼" : "▶")} Debug messages {count}";
            }
            // Messages re-render only when the rendered version lags messageVersion.
            if (open && debugMessages!.Rendered != messageVersion) RenderMessages(debugMessages, allowFollow: true);
        }

        // The reset notice's part about animals, empty when the site has none.
        string ResetAnimals()
        {
            var kinds = PestKind.ForSite(controller!.Site);
            // With no animal kinds the notice gets no animal clause at all.
            if (kinds.Count == 0) return "";
            var note = kinds.Contains(PestKind.Cows) ? " (the herd starts again in its pasture)" : "";
            // Yields ", N are removed", where N is the text PestKind.Names returns, and adds the
            // pasture note only when cows are among the kinds.
            return $", {PestKind.Names(kinds)} are removed{note}";
        }
    }
}
