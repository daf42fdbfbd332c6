/*
 * Runs the Hud's touch gesture lesson and its tutorial markers, all timed with unscaled time. Each
 * frame, UpdateGestureIntro decides whether the lesson should start, hide or end, collects the
 * on-screen controls as obstacles, places the lesson panel clear of them and passes the step,
 * slider pill and input band to the gesture canvas. gestureIntro holds the step state, and
 * gestureStepAt times each step. The lesson is registered as a surface, so the surface system and
 * the Hud close it together. UpdateTutorialMarkers places a growth ring over the first player
 * plant on the start hex and shows queued place names, while the orchard helpers keep the tapped
 * zone, cache the fence ring per board and check wood for the unbuilt segments.
 */
namespace Torlavex.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Torlavex.Net;
    using Torlavex.Play;
    using Torlavex.Tutorials;
    using Torlavex.Touch;
    using Torlavex.World;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using UnityEngine.InputSystem.UI;
    using UnityEngine.UIElements;

    /// <summary>Unscaled Hud layer: chips, labels, transient toasts; never Time.timeScale.</summary>
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Registers the lesson root as a screen-attached overlay notice for the field scope.
        /// StartGestureIntro opens this registration, so this must run first. When the surface
        /// system closes the notice, GestureIntroClosedBySurface cancels and hides the lesson.
        /// </summary>
        private void RegisterGestureIntroSurface()
        {
            if (gestureRoot == null) return;
            gestureIntroSurface = Surfaces.Register(new Surface
            {
                Id = "gesture-intro",
                Kind = SurfaceKind.Notice,
                Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Screen,
                Layer = SurfaceLayer.Overlay,
                Element = gestureRoot,
                Owner = this,
                Close = GestureIntroClosedBySurface,
            });
        }

        /// <summary>
        /// Starts only on touch, outside the flat map, in site mode and with no restart waiting,
        /// and only if the surface system grants the notice. A refused Open leaves the lesson state
        /// untouched. replay true means the lesson was launched from Help, so finishing it never
        /// marks it as seen.
        /// </summary>
        public void StartGestureIntro(bool replay)
        {
            if (gestureRoot == null || !touchActive || FieldHooks.FlatMap() || !SiteMode || restartWaits) return;
            if (!Surfaces.Open(gestureIntroSurface)) return;
            gestureIntro.Start(replay);
            // Starts the step timer that drives the fade-in and the logged durations. Clearing
            // gesturePlacedSize makes PlaceGesturePanel write the panel position on its next call.
            gestureStepAt = Time.unscaledTime;
            gesturePlacedSize = Vector2.zero;
            RefreshGestureContent();
            Debug.Log($"Tutorial: gesture intro started ({(replay ? "replay from Help" : "Morning Bloom step grow")}).");
        }

        /// <summary>
        /// Skips only the current step. If steps remain, the timer and text restart. Otherwise a
        /// first run is saved as said for this tutorial, the surface is released and the panel is
        /// hidden.
        /// </summary>
        private void SkipGestureIntro()
        {
            if (!gestureIntro.Active) return;
            // Captured before Skip advances the step, so the log can name the skipped step and how
            // long it was shown.
            GestureLessonStep skipped = gestureIntro.Step;
            float spent = Time.unscaledTime - gestureStepAt;
            Feedback.Raise(Feedback.Kind.Selection);
            gestureIntro.Skip();
            if (gestureIntro.Active)
            {
                gestureStepAt = Time.unscaledTime;
                RefreshGestureContent();
                gesturePlacedSize = Vector2.zero;
                Debug.Log($"Tutorial: gesture intro skipped {skipped} after {spent:0.0} s -> {gestureIntro.Step}.");
                return;
            }
            if (!gestureIntro.Replay && tutorial != null)
                TutorialProgress.MarkSaid(tutorial.Id, GestureIntroKey);
            Surfaces.Closed(gestureIntroSurface);
            HideGestureIntro();
            Debug.Log($"Tutorial: gesture intro skipped {skipped} after {spent:0.0} s -> done.");
        }

        /// <summary>
        /// Ends the lesson without marking it seen and releases the surface. It also runs when the
        /// lesson is inactive but its panel is still shown, so a stale panel is not left on screen.
        /// </summary>
        private void GestureIntroLeft()
        {
            if (!gestureIntro.Active && !gestureShown) return;
            gestureIntro.Cancel();
            Surfaces.Closed(gestureIntroSurface);
            HideGestureIntro();
        }

        /// <summary>
        /// Runs when the close comes from the surface system, so it only cancels and hides, without
        /// calling Surfaces.Closed.
        /// </summary>
        private void GestureIntroClosedBySurface()
        {
            gestureIntro.Cancel();
            HideGestureIntro();
        }

        private void HideGestureIntro()
        {
            // The gestureShown flag guards the style write, so calling this every frame while
            // hidden does nothing.
            if (!gestureShown) return;
            gestureShown = false;
            if (gestureRoot != null) gestureRoot.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows the text line for the current step index and sets the dots to that step out of
        /// five. A step outside GestureIntroLines gives empty text. gestureDrawnStep records what
        /// was drawn, so UpdateGestureIntro redraws only when the step changes.
        /// </summary>
        private void RefreshGestureContent()
        {
            int step = (int)gestureIntro.Step;
            gestureDrawnStep = gestureIntro.Step;
            if (gestureText != null)
                gestureText.text = step >= 0 && step < Torlavex.Play.GameText.GestureIntroLines.Length
                    ? Torlavex.Play.GameText.GestureIntroLines[step]
                    : "";
            gestureDots?.Set(step, 5);
        }

        /// <summary>
        /// Walks up the parent chain, so any descendant of the lesson root counts as inside. This
        /// keeps the lesson's own elements out of its obstacle list.
        /// </summary>
        private bool IsInsideGestureIntro(VisualElement element)
        {
            for (VisualElement e = element; e != null; e = e.parent)
                if (e == gestureRoot) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds gestureObstacles in lesson-root coordinates. Each world rect is shifted by
        /// rootOrigin, so a control at world (100, 50) with origin (20, 10) is stored at (80, 40).
        /// </summary>
        private void CollectGestureObstacles(Vector2 rootOrigin)
        {
            void AddRect(Rect rect)
            {
                // Rects under one point in either size are dropped, which skips collapsed or empty
                // elements.
                if (rect.width < 1f || rect.height < 1f) return;
                gestureObstacles.Add(new Rect(rect.xMin - rootOrigin.x, rect.yMin - rootOrigin.y, rect.width, rect.height));
            }

            void AddContainer(VisualElement element)
            {
                if (element == null || element.panel == null) return;
                // The element counts only if it and every ancestor are displayed, visible and at
                // least 0.02 opaque. A hidden parent therefore excludes a child whose own style is
                // visible.
                for (VisualElement e = element; e != null; e = e.parent)
                {
                    if (e.resolvedStyle.display == DisplayStyle.None
                        || e.resolvedStyle.visibility == Visibility.Hidden
                        || e.resolvedStyle.opacity < 0.02f)
                        return;
                }
                AddRect(element.worldBound);
            }

            gestureObstacles.Clear();
            // Items from InterfaceOverlap come first, minus those inside the lesson itself, then
            // the named containers. Null containers are skipped by AddContainer.
            foreach (InterfaceOverlap.Item item in InterfaceOverlap.Items(root))
                if (!IsInsideGestureIntro(item.Element)) AddRect(item.Rect);
            AddContainer(frCoach);
            AddContainer(fr5TrackerBar);
            AddContainer(fr5TrackerWords);
            AddContainer(frInfo);
            AddContainer(frAnimal);
            AddContainer(fr5VerbPlank);
            AddContainer(frRaze);
            AddContainer(frToolLine);
            AddContainer(frDecorBarRow);
            AddContainer(fr5DecorSheet);
            AddContainer(fr5Pill);
            AddContainer(fr5Stock);
            AddContainer(fr5List);
            AddContainer(fr5PouchStrip);
            AddContainer(fr5Strip);
            AddContainer(frHoldMenu);
            AddContainer(Toast?.Element);
            AddContainer(failureNotice);
            AddContainer(packDetail);
            AddContainer(skillsAsideBox);
            AddContainer(slowNotice);
            AddContainer(updateNotice);
            AddContainer(growthFrozenBadge);
            AddContainer(sbProjectNotice);
            AddContainer(restChip);
            AddContainer(frFps);
        }

        /// <summary>
        /// Per-frame driver with ordered gates. It leaves or hides when the context forbids the
        /// lesson, auto-starts a first run, checks that the tutorial is still on its grow step,
        /// then lays out, observes touches and draws. Each gate returns early, so later steps can
        /// assume the lesson is active and shown.
        /// </summary>
        private void UpdateGestureIntro()
        {
            if (gestureRoot == null) return;
            // Outside touch, in the flat map, during a restart, while seated to rest or with the
            // UI hidden, an active lesson ends unsaved, so it can start again later.
            if (!touchActive || FieldHooks.FlatMap() || restartWaits || RestSeated || uiHidden)
            {
                if (gestureIntro.Active) GestureIntroLeft();
                else HideGestureIntro();
                return;
            }
            // Auto-starts only for the non-Soldera backyard tutorial at its grow step, once the grow
            // teach card has been said and the lesson itself has not. It also requires no hidden
            // coach, no open or pending teach card, and an active field surface.
            if (!gestureIntro.Active && !coachHidden && !TeachCardOpen && teachPending == null
                && Surfaces.Active(SurfaceScope.Field) && tutorial != null && !tutorial.IsSoldera
                && tutorial.Id == "backyard" && tutorial.StepId == "grow"
                && TutorialProgress.Said(tutorial.Id, TeachKey("grow"))
                && !TutorialProgress.Said(tutorial.Id, GestureIntroKey))
                StartGestureIntro(false);
            if (!gestureIntro.Active)
            {
                HideGestureIntro();
                return;
            }
            // A replay ignores the tutorial step. A first run ends when the backyard tutorial
            // leaves grow, and it is saved as seen only when ShouldMarkSeenOnStepLeave allows it
            // for the new step.
            if (!gestureIntro.Replay)
            {
                if (tutorial == null || !tutorial.IsBackyard || tutorial.StepId != "grow")
                {
                    if (tutorial != null && GestureIntroState.ShouldMarkSeenOnStepLeave(tutorial.Step, !tutorial.IsBackyard))
                        TutorialProgress.MarkSaid(tutorial.Id, GestureIntroKey);
                    GestureIntroLeft();
                    return;
                }
                // A hidden coach or an open teach card only hides the panel. The lesson stays
                // active and reappears once they clear.
                if (coachHidden || TeachCardOpen)
                {
                    HideGestureIntro();
                    return;
                }
            }

            float width = root.layout.width;
            float height = root.layout.height;
            // Until the root is laid out beyond one point, nothing is placed, and the lesson
            // retries on the next frame.
            if (width <= 1f || height <= 1f) return;
            if (!gestureShown)
            {
                gestureShown = true;
                gestureRoot.style.display = DisplayStyle.Flex;
                gesturePlacedSize = Vector2.zero;
            }

            // Prefers the live panel scale and falls back to InterfaceLayout.Scale when the panel
            // is missing or reports zero.
            float scale = Panel != null && Panel.scale > 0f ? Panel.scale : InterfaceLayout.Scale();
            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(scale);
            float corner = InterfaceLayout.CornerRadius(scale);
            bool tablet = InterfaceLayout.Tablet;
            Rect rootBound = gestureRoot.worldBound;
            // Obstacles and input areas are kept relative to the lesson root. An unlaid root falls
            // back to a zero origin.
            Vector2 rootOrigin = rootBound.width > 0f ? rootBound.position : Vector2.zero;
            CollectGestureObstacles(rootOrigin);

            (Rect leftBand, Rect rightBand) = Frame5Layout.EdgeSliderBands(width, height, safe, corner, tablet, null);
            (Rect leftSlider, Rect rightSlider) = GestureIntroState.SliderPills(leftBand, rightBand, gestureObstacles);
            gestureLeftSlider = leftSlider;
            gestureRightSlider = rightSlider;
            // The test flag zeroes both slider pills, so the layout can be exercised with no
            // slider band.
            if (GestureIntroNoSliderBandForTest)
                gestureLeftSlider = gestureRightSlider = leftSlider = rightSlider = Rect.zero;

            // Only the edge steps use a slider pill. Other steps get Rect.zero and take the
            // centred path in PlaceGesturePanel.
            bool rightEdge = gestureIntro.Step == GestureLessonStep.RightEdge;
            Rect slider = rightEdge ? rightSlider
                : gestureIntro.Step == GestureLessonStep.LeftEdge ? leftSlider
                : Rect.zero;
            float trackX = GestureIntroState.SliderTrackX(slider, safe, width, rightEdge);
            TouchGestures touches = bootstrap.CameraController?.Touches;
            // The edge step's touch band is in screen pixels and is converted to root points. It
            // is empty for non-edge steps or when no camera touches exist.
            Rect band = touches == null ? Rect.zero
                : rightEdge ? touches.RightEdgeBand
                : gestureIntro.Step == GestureLessonStep.LeftEdge ? touches.LeftEdgeBand
                : Rect.zero;
            gestureInputArea = RootPointsOfScreenBand(band, rootOrigin);
            gestureCanvas.InputArea(gestureInputArea);
            // While an input area is live, the lesson root stays as its parent's last child so it
            // draws above its siblings.
            if (gestureInputArea.width > 0f) KeepGestureLessonOnTop();
            if (gestureDrawnStep != gestureIntro.Step) RefreshGestureContent();

            (bool placed, float offset, Rect panelRect, bool moved) = PlaceGesturePanel(width, height, safe, tablet, slider);
            // With no clear spot, the panel is hidden, but the canvas still draws the step with
            // zero fade and no pill.
            if (!placed)
            {
                gesturePanel.style.visibility = Visibility.Hidden;
                gestureCanvas.UpdateVisual(gestureIntro.Step, 0f, tablet, width, height, slider, trackX, Rect.zero, 0f);
                return;
            }
            gesturePanel.style.visibility = Visibility.Visible;

            // Kept before Observe may advance the step, so the log names the step just completed.
            GestureLessonStep observed = gestureIntro.Step;
            // Observe returns true when the touches complete the current step. The timer then
            // restarts, so the next step fades in from zero.
            if (gestureIntro.Observe(bootstrap.CameraController?.Touches))
            {
                float spent = Time.unscaledTime - gestureStepAt;
                Feedback.Raise(Feedback.Kind.Selection);
                gestureStepAt = Time.unscaledTime;
                if (!gestureIntro.Active)
                {
                    if (!gestureIntro.Replay && tutorial != null)
                        TutorialProgress.MarkSaid(tutorial.Id, GestureIntroKey);
                    Surfaces.Closed(gestureIntroSurface);
                    Debug.Log($"Tutorial: gesture intro completed {observed} in {spent:0.0} s -> done.");
                    HideGestureIntro();
                    return;
                }
                Debug.Log($"Tutorial: gesture intro completed {observed} in {spent:0.0} s -> {gestureIntro.Step}.");
                RefreshGestureContent();
                gesturePlacedSize = Vector2.zero;
            }

            // Fades in over GestureFadeInSeconds from the step start. For example, half that time
            // after a step change gives opacity 0.5.
            float fade = Mathf.Clamp01((Time.unscaledTime - gestureStepAt) / GestureFadeInSeconds);
            gesturePanel.style.opacity = fade;
            _ = gesturePanel.layout;
            Rect pillBound = gesturePill.worldBound;
            // If the panel did not move, the pill's laid-out bound is used relative to the root.
            // After a move, the pill is built from the new panel rect, using the measured pill
            // size or, failing that, the panel width and TeachPaperFade of its height.
            Rect pill = !moved && rootBound.width > 0f && pillBound.width > 0f
                ? new Rect(pillBound.xMin - rootBound.xMin, pillBound.yMin - rootBound.yMin, pillBound.width, pillBound.height)
                : new Rect(panelRect.xMin, panelRect.yMin,
                    pillBound.width > 0f ? pillBound.width : panelRect.width,
                    pillBound.height > 0f ? pillBound.height : panelRect.height * TeachPaperFade);
            // The ceiling is the lowest bottom of any obstacle above the pill and within 24 points
            // sideways, plus 6, and is never above the safe top plus 4. With the pill top at 300
            // and an obstacle ending at 200, the ceiling is 206 and reach is 94, unless offset is
            // larger.
            float ceiling = Mathf.Max(safe.Top + 4f, 4f);
            foreach (Rect obstacle in gestureObstacles)
            {
                if (obstacle.xMax > pill.xMin - 24f && obstacle.xMin < pill.xMax + 24f && obstacle.yMax <= pill.yMin + 4f)
                    ceiling = Mathf.Max(ceiling, obstacle.yMax + 6f);
            }
            float reach = Mathf.Max(offset, Mathf.Max(0f, pill.yMin - ceiling));
            gestureCanvas.UpdateVisual(gestureIntro.Step, fade, tablet, width, height, slider, trackX, pill, reach);
        }

        /// <summary>
        /// Screen y runs up from the bottom, so each corner is flipped with Screen.height before
        /// mapping to the panel. Min and max rebuild the rect whichever way the corners land. A
        /// missing panel or an empty band gives Rect.zero.
        /// </summary>
        private Rect RootPointsOfScreenBand(Rect px, Vector2 origin)
        {
            IPanel panel = root?.panel;
            if (panel == null || px.width <= 0f || px.height <= 0f) return Rect.zero;
            Vector2 first = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(px.xMin, Screen.height - px.yMax)) - origin;
            Vector2 second = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(px.xMax, Screen.height - px.yMin)) - origin;
            return Rect.MinMaxRect(
                Mathf.Min(first.x, second.x), Mathf.Min(first.y, second.y),
                Mathf.Max(first.x, second.x), Mathf.Max(first.y, second.y));
        }

        private void KeepGestureLessonOnTop()
        {
            VisualElement parent = gestureRoot.parent;
            // Calls BringToFront only when the root is not already last, so the hierarchy is not
            // changed every frame.
            if (parent != null && parent.IndexOf(gestureRoot) != parent.childCount - 1)
                gestureRoot.BringToFront();
        }

        /// <summary>
        /// Returns whether a spot was found, the room reserved above the panel, the panel rect, and
        /// whether its style position changed. An edge step with a slider tries once beside the
        /// slider. Other steps try a centred column of room plus panel height, with shrinking room,
        /// leaving space above the panel for the canvas drawing.
        /// </summary>
        private (bool, float, Rect, bool) PlaceGesturePanel(float width, float height, InterfaceLayout.Insets safe, bool tablet, Rect slider)
        {
            Vector2 size = new Vector2(width, height);
            GestureLessonStep step = gestureIntro.Step;
            bool edgeStep = step == GestureLessonStep.LeftEdge || step == GestureLessonStep.RightEdge;
            bool besideSlider = edgeStep && slider.width > 0f;
            // Until the panel measures more than 10 points, fixed size estimates per device class
            // are used.
            float panelWidth = gesturePanel.layout.width > 10f ? gesturePanel.layout.width : tablet ? 360f : 310f;
            float panelHeight = gesturePanel.layout.height > 10f ? gesturePanel.layout.height : tablet ? 116f : 104f;
            float top = Mathf.Max(safe.Top + 62f, tablet ? GraphicsMapListLeastDesktop : 64f);
            float bottom = height - Mathf.Max(safe.Bottom + 10f, tablet ? GraphicsMapListLeastDesktop : 68f);
            // Keeps an 8 point side margin and a 6 point top and bottom margin inside the safe
            // insets, but the bounds never shrink below one panel size.
            Rect bounds = Rect.MinMaxRect(
                safe.Left + 8f,
                Mathf.Max(safe.Top + 6f, 6f),
                Mathf.Max(safe.Left + 8f + panelWidth, width - safe.Right - 8f),
                Mathf.Max(safe.Top + 6f + panelHeight, height - safe.Bottom - 6f));

            // The slider is added as a temporary obstacle so the panel avoids it. The list is
            // trimmed back to kept afterwards, leaving the collected obstacles unchanged.
            int kept = gestureObstacles.Count;
            if (besideSlider) gestureObstacles.Add(slider);
            Rect? found = null;
            float offset = 0f;
            if (besideSlider)
            {
                float gap = tablet ? 42f : XpFloatRise;
                // On the left edge the panel goes right of the slider, and on the right edge to
                // its left. It is centred on the slider's height, and when it cannot fit between
                // top and bottom, it sits at top.
                float x = step == GestureLessonStep.LeftEdge ? slider.xMax + gap : slider.xMin - gap - panelWidth;
                float y = Mathf.Clamp(slider.center.y - panelHeight * 0.5f, top, Mathf.Max(top, bottom - panelHeight));
                found = GestureIntroState.PlacePanelClear(new Rect(x, y, panelWidth, panelHeight), bounds, gestureObstacles, 6f);
            }
            else
            {
                float roomy = edgeStep ? 0f : tablet ? 132f : 106f;
                float snug = edgeStep ? 0f : tablet ? 92f : 74f;
                float middle = (top + bottom) * 0.5f;
                // Tries roomy, then snug, then zero room, and the first clear column wins. The
                // panel sits room points below that column's top. For example, a phone panel 104
                // high first tries a 210-point column and lands 106 below its top.
                foreach (float room in new[] { roomy, snug, 0f })
                {
                    float tall = room + panelHeight;
                    float y = Mathf.Clamp(middle - tall * 0.5f, top, Mathf.Max(top, bottom - tall));
                    Rect? clear = GestureIntroState.PlacePanelClear(
                        new Rect((width - panelWidth) * 0.5f, y, panelWidth, tall), bounds, gestureObstacles, 6f);
                    if (clear is Rect spot)
                    {
                        offset = room;
                        found = new Rect(spot.x, spot.y + room, panelWidth, panelHeight);
                        break;
                    }
                }
            }
            if (gestureObstacles.Count > kept)
                gestureObstacles.RemoveRange(kept, gestureObstacles.Count - kept);

            if (found is not Rect placed) return (false, 0f, Rect.zero, false);
            // A change in root size, or a position off by more than half a point, counts as a
            // move. Only then are the styles rewritten.
            bool moved = gesturePlacedSize != size
                || Mathf.Abs(gesturePanel.style.left.value.value - placed.x) > 0.5f
                || Mathf.Abs(gesturePanel.style.top.value.value - placed.y) > 0.5f;
            if (moved)
            {
                gesturePanel.style.left = placed.x;
                gesturePanel.style.top = placed.y;
                gesturePlacedSize = size;
            }
            return (true, offset, placed, moved);
        }

        /// <summary>
        /// Coordinates run from 4 to 20 units and are scaled by s, as is the line width.
        /// </summary>
        private static VectorIcon GestureReplayIcon(float size) => new VectorIcon(size, (p, s) =>
        {
            // Four-way arrows: a cross with a head on each end.
            p.lineWidth = 2 * s;
            p.BeginPath(); p.MoveTo(new Vector2(12 * s, 4 * s));
            p.LineTo(new Vector2(12 * s, 20 * s));
            p.MoveTo(new Vector2(4 * s, 12 * s));
            p.LineTo(new Vector2(20 * s, 12 * s));
            p.MoveTo(new Vector2(9 * s, 7 * s));
            p.LineTo(new Vector2(12 * s, 4 * s));
            p.LineTo(new Vector2(15 * s, 7 * s));
            p.MoveTo(new Vector2(9 * s, 17 * s));
            p.LineTo(new Vector2(12 * s, 20 * s));
            p.LineTo(new Vector2(15 * s, 17 * s));
            p.MoveTo(new Vector2(7 * s, 9 * s));
            p.LineTo(new Vector2(4 * s, 12 * s));
            p.LineTo(new Vector2(7 * s, 15 * s));
            p.MoveTo(new Vector2(17 * s, 9 * s));
            p.LineTo(new Vector2(20 * s, 12 * s));
            p.LineTo(new Vector2(17 * s, 15 * s));
            p.Stroke();
        });

        /// <summary>
        /// Each returns a value only while the marker's resolved display is Flex, and null before
        /// the markers are built.
        /// </summary>
        public string TutorialMarkerForTest => growthRing != null && growthRing.resolvedStyle.display == DisplayStyle.Flex ? "ring" : null;
        public string RevealedNameForTest => nameLabel != null && nameLabel.resolvedStyle.display == DisplayStyle.Flex ? nameLabel.text : null;

        /// <summary>
        /// A name arriving while another is still within its five seconds is queued, and
        /// UpdateTutorialMarkers shows queued names in order as each one expires. Building first
        /// ensures the label exists on the first call.
        /// </summary>
        private void ShowName(string hex, string name)
        {
            BuildTutorialMarkers();
            if (nameLabel == null) return;
            if (nameHex != null && Time.unscaledTime < nameUntil)
            {
                namesWaiting.Enqueue((hex, name));
                return;
            }
            nameLabel.text = name;
            nameHex = hex;
            nameUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// A zero nameUntil lets the next ShowName display at once.
        /// </summary>
        private void ClearNames()
        {
            namesWaiting.Clear();
            nameHex = null;
            nameUntil = 0f;
        }

        public float GrowthRingFraction => growthRing?.Fraction ?? 0f;

        /// <summary>
        /// Builds the ring and the name label once, on the job bar layer. Both ignore picking so
        /// they never block taps, start hidden, and are shown by Place. Nothing is built until that
        /// layer exists.
        /// </summary>
        private void BuildTutorialMarkers()
        {
            if (growthRing != null || jobBarLayer == null) return;
            growthRing = new GrowthRing { pickingMode = PickingMode.Ignore, name = "tutorial-growth-ring" };
            growthRing.AddToClassList("tutorial-growth-ring");
            jobBarLayer.Add(growthRing);
            nameLabel = new Label { pickingMode = PickingMode.Ignore, name = "tutorial-name-reveal" };
            nameLabel.AddToClassList("tutorial-name-reveal");
            nameLabel.AddToClassList("w8");
            jobBarLayer.Add(nameLabel);
            growthRing.style.display = nameLabel.style.display = DisplayStyle.None;
        }

        private void UpdateTutorialMarkers()
        {
            BuildTutorialMarkers();
            if (growthRing == null) return;
            // The ring targets the start hex only in site mode, on the backyard grow step, with no
            // hidden coach and no open teach card. It is shown only while a player-planted
            // resident stands there.
            string ringHex = tutorial != null && SiteMode && !coachHidden && !TeachCardOpen
                && tutorial.IsBackyard && tutorial.StepId == "grow" ? tutorial.Site.startHex : null;
            long predictedNow = (long)bootstrap.ServerNow;
            JObject seedling = ringHex == null ? null : FirstPlayerPlant(ringHex);
            Place(growthRing, seedling != null ? ringHex : null, RingLift, 0f);
            if (seedling != null)
            {
                // Growth age comes from the plant anchor evaluated at predicted server time, else
                // from the stored growthAge, else zero. The fraction is growth over 65, clamped,
                // so 32.5 gives a half ring.
                double growth = WorldAnchors.PlantAnchor.TryRead(seedling, out WorldAnchors.PlantAnchor anchor)
                    ? WorldAnchors.Evaluate(in anchor, predictedNow).GrowthAge ?? 0
                    : (double?)seedling["growthAge"] ?? 0;
                growthRing.Fraction = Mathf.Clamp01((float)(growth / 65.0));
            }
            bool named = tutorial != null && SiteMode;
            // A queued name is shown only after the current one expires and only while a tutorial
            // runs in site mode. Otherwise names wait in the queue.
            if (named && Time.unscaledTime >= nameUntil && namesWaiting.Count > 0)
            {
                (string hex, string name) = namesWaiting.Dequeue();
                nameLabel.text = name;
                nameHex = hex;
                nameUntil = Time.unscaledTime + NameSeconds;
            }
            bool showingName = named && nameHex != null && Time.unscaledTime < nameUntil;
            // The bob goes from 0 to -8 over the five seconds, so the label drifts up by 8 points.
            // Opacity stays at 1 until the last second, then fades to 0.
            Place(nameLabel, showingName ? nameHex : null, NameLift,
                -8f * (1f - (nameUntil - Time.unscaledTime) / NameSeconds));
            if (showingName)
            {
                nameLabel.style.opacity = Mathf.Clamp01(nameUntil - Time.unscaledTime);
                // Shifting left by half its width and adding back the SolderaApproachMeters that
                // Place subtracted centres the label on the projected point.
                nameLabel.style.translate = new Translate(Length.Percent(-50), 0f);
                nameLabel.style.left = nameLabel.style.left.value.value + SolderaApproachMeters;
            }
        }

        private JObject FirstPlayerPlant(string hex)
        {
            // A missing preExisting flag counts as player-placed, and null is returned when no
            // such resident exists.
            foreach (JObject plant in SiteRules.Residents(WorldCells.Hex(controller.World, hex)))
                if ((bool?)plant["preExisting"] != true) return plant;
            return null;
        }

        /// <summary>
        /// Hides the marker when any lookup fails. Otherwise it projects the cell at the given lift
        /// to a window point, flips y for the panel and scales by ActionToast.CaptureScale. It then
        /// sets the marker's left and top to the point less SolderaApproachMeters, with bob added to
        /// top.
        /// </summary>
        private void Place(VisualElement marker, string hex, float lift, float bob)
        {
            IFieldCamera fieldCamera = controller?.FieldCamera;
            IPanel panel = root?.panel;
            if (hex == null
                || fieldCamera == null
                || panel == null
                || !bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell)
                || WindowPoint(cell.x, cell.z, lift) is not Vector2 window)
            {
                marker.style.display = DisplayStyle.None;
                return;
            }
            Vector2 point = RuntimePanelUtils.ScreenToPanel(
                panel,
                new Vector2(window.x, Screen.height - window.y) * ActionToast.CaptureScale);
            marker.style.display = DisplayStyle.Flex;
            marker.style.left = point.x - SolderaApproachMeters;
            marker.style.top = point.y - SolderaApproachMeters + bob;
        }

        /// <summary>Test seam: the current orchard situation.</summary>
        public Torlavex.Play.GameText.OrchardSituation OrchardSituationForTest => orchardSituation;

        /// <summary>Test seam: the orchard goal rows the player can read right now, from
        /// the legend in use.</summary>
        public IReadOnlyList<(string, string, string, bool)> OrchardGoalRowsForTest =>
            (touchActive ? frOrchardRows : orchardRows)
                .Where(r => !r.Element.ClassListContains("hidden"))
                .Select(r => (r.ZoneId, r.Words.text, r.Count.text, r.Element.ClassListContains("goal-row-met")))
                .ToList();

        /// <summary>Last-tap marker for the legend; tapping the marked zone again unmarks it.</summary>
        private void MarkOrchardZone(string zoneId)
        {
            // Marks are taken only during an orchard tutorial that is not yet won. dirty is raised
            // so the change is picked up.
            if (tutorial is not { IsOrchard: true, Won: false }) return;
            markedOrchardZone = markedOrchardZone == zoneId ? null : zoneId;
            dirty = true;
        }

        /// <summary>The ring around the board's start patch, hexes only, resolved once per board.</summary>
        private List<string> OrchardRing(SiteData.TutorialData board, SiteData site)
        {
            // The cache is compared by reference, so an equal but new board object recomputes the
            // ring. A null startPatch is passed as an empty list.
            if (!ReferenceEquals(orchardRingBoard, board))
            {
                orchardRing = FenceCoach.Ring(board.startPatch ?? new List<string>(), site);
                orchardRingBoard = board;
            }
            return orchardRing;
        }

        /// <summary>Is there enough wood to fence the rest of the ring? A wood tree still
        /// standing on the ring means no; without the economy or a fence price there is no
        /// limit; otherwise every missing segment costs the fence price.</summary>
        private static bool OrchardWoodEnough(JObject world, SiteData site, SiteData.TutorialData board, List<string> ring,
                                              IReadOnlyDictionary<string, long> values, bool economy)
        {
            // Fewer than three ring hexes skip the wood check and count as enough.
            if (ring == null || ring.Count < 3) return true;
            var onRing = new HashSet<string>(ring, StringComparer.Ordinal);
            // A standing wood tree on any ring hex returns false before the price is considered.
            if ((board.woodTrees ?? new List<string>()).Any(hex => onRing.Contains(hex) && TutorialGuide.OrchardTreeStands(world, site, hex))) return false;
            if (!economy || !values.TryGetValue("fence.buildWood", out long per) || per <= 0) return true;
            var standing = SiteRules.FenceLines(world);
            // Each hex is paired with the next, and the last wraps to the first, so n hexes make n
            // segments. For example, with 6 segments, 2 built and a price of 3, 4 segments remain
            // and 12 wood is needed.
            int remaining = ring.Select((hex, i) => SiteRules.SegmentKey(hex, ring[(i + 1) % ring.Count]))
                .Count(key => !standing.Contains(key));
            return Materials.Amount(world, "wood") >= remaining * per;
        }
    }
}
