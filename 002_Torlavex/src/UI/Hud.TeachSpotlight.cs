/*
 * Runs the tutorial lesson cards on the HUD: it chooses which controls each card highlights, draws
 * the dimmed leader with spotlight holes, lets taps reach highlighted controls and the taught hex,
 * and moves the camera when the card hides that hex. PlaceTeachLeader rebuilds the shared
 * teachPass list and teachHexGap rect. TeachPassesAt, TeachPressed and TeachFieldPassAt only read
 * those two, so their answers change only after the next placement. LessonHexView waits until the
 * hex has stayed covered for 0.3 s. It then applies a tutorial camera pose fitted by
 * LessonClearTarget, slides the view with LessonHexSlide, or fits the hex into a band beside the
 * card, and it makes at most one move per step and page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Appends the elements the current step highlights and skips any that resolve to null. It
        /// returns true only for the plant and yard steps, for the orchard's plant, next and rest
        /// steps, or when ToolCardTargets returns true. Without a tutorial it adds nothing and
        /// returns false.
        /// </summary>
        private bool TeachUpTargets(List<VisualElement> targets)
        {
            // Tool cards are handled before the tutorial null check, so they highlight even when
            // no tutorial is set.
            if (IsToolCard(teachStep))
            {
                return ToolCardTargets(targets);
            }

            if (tutorial == null)
            {
                return false;
            }
            // The Soldera branch fills targets but always reports false.
            if (tutorial.IsSoldera)
            {
                SolderaTeachTargets(targets);
                return false;
            }
            if (tutorial.IsOrchard)
            {
                OrchardTeachTargets(targets);
                return teachStep == "plant" || teachStep == "next" || teachStep == "rest";
            }
            VisualElement element;
            switch (teachStep)
            {
                case "raze":
                    element = VerbTarget(Verb.Raze);
                    if (element != null)
                    {
                        targets.Add(element);
                    }
                    return false;
                case "fertilize":
                    element = VerbTarget(Verb.Fertilize);
                    if (element != null)
                    {
                        targets.Add(element);
                    }
                    return false;
                case "grow":
                    // The turn controls exist only on the touch layout; TeachTurnTargets checks
                    // touchActive again itself.
                    if (touchActive)
                    {
                        TeachTurnTargets(targets);
                    }
                    return false;
                case "collect":
                    // The turn controls stay highlighted only until coachSituation reports the
                    // seeds ready.
                    if (!coachSituation.SeedsReady)
                    {
                        TeachTurnTargets(targets);
                    }
                    return false;
                case "plant":
                case "yard":
                    return true;
                case "sizes":
                    // The info target appears only on page 1 and only after the lesson hex has
                    // been selected.
                    if (teachPage == 1 && LessonHexSelected)
                    {
                        VisualElement info = LessonInfoTarget;
                        if (info != null)
                        {
                            targets.Add(info);
                        }
                    }
                    return false;
                case "seeds":
                    // Page 1 highlights the collect verb and the seeds target. Every other page
                    // highlights the info target, but only once the hex is selected.
                    if (teachPage == 1)
                    {
                        VisualElement collect = VerbTarget(Verb.Collect);
                        if (collect != null)
                        {
                            targets.Add(collect);
                        }
                        VisualElement sow = LessonSeedsTarget;
                        if (sow != null)
                        {
                            targets.Add(sow);
                        }
                    }
                    else if (LessonHexSelected)
                    {
                        VisualElement info = LessonInfoTarget;
                        if (info != null)
                        {
                            targets.Add(info);
                        }
                    }
                    return false;
                case BonusCardId:
                    // Nothing is highlighted when the bonus is skipped or has no item; TeachChain
                    // may also yield null.
                    if (!BonusSkippedNow)
                    {
                        string item = BonusItem;
                        if (item != null)
                        {
                            VisualElement card = TeachChain(item);
                            if (card != null)
                            {
                                targets.Add(card);
                            }
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// On desktop the verb's own button is used. On touch the verb is looked up in frCells, and
        /// a verb without a cell gives null.
        /// </summary>
        private VisualElement VerbTarget(Verb verb)
        {
            if (!touchActive)
            {
                return VerbButton(verb);
            }
            return frCells.TryGetValue(verb, out FrameCell cell) ? cell.Button : null;
        }

        private void TeachTurnTargets(List<VisualElement> targets)
        {
            if (!touchActive)
            {
                return;
            }
            // TeachShown may return null for either turn control, and such controls are left out.
            VisualElement[] turnTargets = {fr5TurnLeft, fr5TurnRight};
            foreach (VisualElement turn in turnTargets)
            {
                VisualElement shown = TeachShown(turn);
                if (shown != null)
                {
                    targets.Add(shown);
                }
            }
        }

        /// <summary>
        /// Rebuilds teachPass and teachHexGap, gathers spotlight rects in world space, and hands
        /// them to teachLeader. If the dialog, leader or card is missing, or the leader is not on a
        /// panel, it returns early and the previous teachPass and teachHexGap stay in force.
        /// </summary>
        private void PlaceTeachLeader()
        {
            if (teachDialog == null || teachLeader == null || teachLeader.panel == null || teachCard == null)
            {
                return;
            }
            List<Rect> spotlights = new List<Rect>();
            Rect paper = teachCard.worldBound;
            // A control passes taps only when its shown element is at least 1×1 and not wholly
            // inside the card. For example, with the card at 100..400 and a button at 380..420
            // horizontally, the button's xMax of 420 exceeds 400, so the button passes.
            void Pass(VisualElement control)
            {
                VisualElement shown = TeachShown(control);
                if (shown == null || shown.worldBound.width < 1f || shown.worldBound.height < 1f)
                {
                    return;
                }
                Rect button = shown.worldBound;
                bool covers = paper.xMin <= button.xMin && paper.yMin <= button.yMin
                    && paper.xMax >= button.xMax && paper.yMax >= button.yMax;
                if (!covers)
                {
                    teachPass.Add(shown);
                }
            }
            // Cleared before refilling, so controls from an earlier step stop passing taps.
            teachPass.Clear();
            foreach (VisualElement tool in pulsing)
            {
                VisualElement shown = TeachShown(tool);
                if (shown != null && shown.worldBound.width >= 1f && shown.worldBound.height >= 1f)
                {
                    spotlights.Add(shown.worldBound);
                    Pass(shown);
                }
            }
            if (pouchOutline?.parent != null && pouchOutline.resolvedStyle.display != DisplayStyle.None)
            {
                // A pouch outline 56 or less wide gets no spotlight. Otherwise the hole starts
                // CloseXTouchDesktop in from the left and top and is 56 smaller in each dimension.
                if (pouchOutline.worldBound.width > 56f)
                {
                    Rect card = pouchOutline.worldBound;
                    spotlights.Add(new Rect(card.x + CloseXTouchDesktop, card.y + CloseXTouchDesktop,
                        card.width - 56f, card.height - 56f));
                    // On touch the whole frSlots strip passes taps; on desktop each pouch card's
                    // first tuple item passes separately.
                    foreach (VisualElement slot in touchActive ? new[] {frSlots} : pouchCards.Select(c => (VisualElement)c.Item1).ToArray())
                    {
                        Pass(slot);
                    }
                }
            }
            // Reset on every placement. It is set again only when the lesson points at the hex and
            // the hex's screen rect resolves, and that is what lets taps through on the tile.
            teachHexGap = null;
            if (LessonPointsAtHex)
            {
                Rect? hex = LessonHexRect(LessonHex);
                if (hex != null)
                {
                    spotlights.Add(hex.Value);
                    teachHexGap = hex;
                }
            }
            // Seeds page 1 spotlights the options panel without adding it to teachPass, so the
            // panel is lit but does not receive taps through the overlay.
            if (teachStep == "seeds" && teachPage == 1)
            {
                VisualElement options = TeachShown(touchActive ? frInfo : actionOptions);
                if (options != null)
                {
                    spotlights.Add(options.worldBound);
                }
            }
            // The overlay is dimmed only while the teach dialog is first in dialogs. Otherwise a
            // clear colour is used and the spotlights are still drawn.
            bool frontmost = dialogs.Count > 0 && dialogs[0] == teachDialog;
            teachLeader.Set(dialogLayer.worldBound, teachCard.worldBound, spotlights,
                frontmost ? TeachDim : Color.clear, teachLeadShown);
        }

        /// <summary>
        /// Desktop uses the full layer width. Touch uses the overlap of the surface and the field
        /// column, but falls back to the whole surface when that overlap is under half the surface
        /// width. For example, a surface of 0..1000 with a field of 600..900 overlaps by 300, which
        /// is under 500, so the result is (0, 1000).
        /// </summary>
        private (float Left, float Right) TeachBandSides(Rect layer)
        {
            if (!touchActive)
            {
                return (layer.xMin, layer.xMax);
            }
            Rect surface = SurfaceArea();
            OverlayStack.Span field = FieldColumn();
            float left = Mathf.Max(surface.xMin, field.Left);
            float right = Mathf.Min(surface.xMax, field.Left + field.Width);
            return right - left < surface.width * 0.5f ? (surface.xMin, surface.xMax) : (left, right);
        }

        /// <summary>
        /// Gives the rect the card must keep clear of. That is the last hex gap if there is one;
        /// otherwise the options panel on seeds page 1; otherwise the info target when the hex is
        /// selected and the step is sizes on page 1, or any other step on a page other than 1.
        /// </summary>
        private Rect? LessonAim()
        {
            if (!TeachLesson || teachShrinking)
            {
                return null;
            }
            if (teachHexGap != null)
            {
                return teachHexGap.Value;
            }
            VisualElement target = teachStep == "seeds" && teachPage == 1 ? TeachShown(touchActive ? frInfo : actionOptions)
                : (teachStep == "sizes") == (teachPage == 1) && LessonHexSelected ? LessonInfoTarget : null;
            return target == null ? (Rect?)null : target.worldBound;
        }
        private (float Left, float Right) LessonAside(float x0, float x1, float top, float bottom)
        {
            Rect? aim = LessonAim();
            // An aim entirely above or below the band leaves the band whole.
            if (aim == null || aim.Value.yMax <= top || aim.Value.yMin >= bottom)
            {
                return (x0, x1);
            }
            const float keep = 24f;
            float gap = aim.Value.xMin - keep - x0;
            float above = x1 - (aim.Value.xMax + keep);
            // When neither side has 300 free after the 24 margin, the band is returned whole.
            // Otherwise the roomier side wins. For example, with a band of 0..1200 and an aim at
            // 500..600, the left gap is 476 and the right is 576, so the result is (624, 1200).
            if (Mathf.Max(gap, above) < 300f)
            {
                return (x0, x1);
            }
            return gap >= above ? (x0, aim.Value.xMin - keep) : (aim.Value.xMax + keep, x1);
        }

        /// <summary>
        /// Seeds points at the hex on every page, other steps only on page 1, and only until the
        /// hex is selected.
        /// </summary>
        private bool LessonPointsAtHex =>
            TeachLesson && !teachShrinking && (teachStep == "seeds" || teachPage == 1) && LessonHex != null && !LessonHexSelected;

        public static TutorialCamera.Pose LessonPoseOf(TutorialCamera poses, string cardId, string stepId,
            SiteData site, string hex)
        {
            if (poses == null)
            {
                return null;
            }
            // For seeds with a hex known to the site, the PlantWithSeeds pose is recentred over
            // that cell. Otherwise, or when that lookup fails, the step's own pose is used, and
            // that pose may be null.
            if (cardId == "seeds")
            {
                TutorialCamera.Pose plant = poses.PlantWithSeeds;
                if (plant != null && hex != null && site?.CellsByIndex != null && site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
                {
                    return TutorialCamera.Over(plant, cell.x, cell.z);
                }
            }
            return poses.For(stepId);
        }

        /// <summary>
        /// Projects the points through the view to panel x using a pinhole model. If 300 is already
        /// free on either side of them within the band, the view is returned unchanged. Otherwise
        /// the view is pulled back and shifted so the points sit just left of a 300-wide card at
        /// the band's right end. Bad inputs, or any point within 0.1 of the eye's plane, also
        /// return the view unchanged.
        /// </summary>
        public static CameraView LessonClearTarget(CameraView view, IReadOnlyList<Vector3> points, float fovDegrees, float aspect,
            float panelWidth, float bandX0, float bandX1)
        {
            if (points == null || points.Count == 0 || panelWidth <= 0f || aspect <= 0f || fovDegrees <= 0f)
            {
                return view;
            }
            const float keep = 24f;
            const float reach = 300f;
            const float margin = 16f;
            Vector3 forward = new Vector3(-Mathf.Sin(view.Yaw) * Mathf.Cos(view.Pitch), -Mathf.Sin(view.Pitch),
                Mathf.Cos(view.Yaw) * Mathf.Cos(view.Pitch));
            Vector3 right = new Vector3(Mathf.Cos(view.Yaw), 0f, Mathf.Sin(view.Yaw));
            Vector3 eye = view.Target - forward * view.Distance;
            // This is the horizontal half-angle tangent, so a lateral offset of distance·slope
            // lands exactly on the panel's right edge.
            float slope = Mathf.Tan(fovDegrees * 0.5f * Mathf.Deg2Rad) * aspect;
            float least = float.MaxValue;
            float most = float.MinValue;
            float depth = 0f;
            int seen = 0;
            foreach (Vector3 point in points)
            {
                Vector3 offset = point - eye;
                float distance = Vector3.Dot(offset, forward);
                if (distance <= 0.1f)
                {
                    return view;
                }
                float x = (Vector3.Dot(offset, right) / (distance * slope) * 0.5f + 0.5f) * panelWidth;
                least = Mathf.Min(least, x);
                most = Mathf.Max(most, x);
                depth += distance;
                seen++;
            }
            // Fails the same 300 test as LessonAside, so no move happens when the points already
            // have room.
            if (Mathf.Max(least - keep - bandX0, bandX1 - (most + keep)) >= reach)
            {
                return view;
            }
            float paper = 300f;
            float m = bandX0 + margin;
            // The points must fit between m and edge, which leaves room for the 300-wide card, its
            // 24 keep and another 24.
            float edge = bandX1 - paper - keep - 24f;
            float span = edge - m;
            float width = most - least;
            if (span < 40f)
            {
                return view;
            }
            float middle = depth / seen;
            // If the points are wider than span−8, the eye backs out so that the width scales by
            // middle/(middle+stretch) down to span−8. For example, with middle 20, width 500 and
            // span 258, stretch is 20·(500/250−1) = 20, zoom is 0.5 and pack is 250.
            float stretch = width > span - 8f ? middle * (width / (span - 8f) - 1f) : 0f;
            float zoom = middle / (middle + stretch);
            float pack = width * zoom;
            // Whenever pack fits in span, this picks edge−pack/2, so the points sit flush against
            // the card side of the band.
            float center = Mathf.Max(m + pack * 0.5f, edge - pack * 0.5f);
            float centerX = panelWidth * 0.5f + (((least + most) * 0.5f) - panelWidth * 0.5f) * zoom;
            // Converts the pixel gap between the wanted and zoomed centres to world units at the
            // new depth. Moving the target against right shifts the points rightward on screen
            // when shift is positive.
            float shift = (center - centerX) / panelWidth * 2f * (middle + stretch) * slope;
            return new CameraView(view.Target - right * shift, view.Distance + stretch, view.Pitch, view.Yaw);
        }

        private void LessonHexView()
        {
            Rect host = dialogLayer?.worldBound ?? default;
            Rect? under = teachHexGap;
            // The card counts as covering the hex when the hex rect is unknown, its centre lies
            // off the layer, or the rect grown by 12 on every side overlaps the card.
            bool covers = LessonPointsAtHex && !teachGrowing && teachCard != null && host.width > 0f
                && (under == null || !host.Contains(under.Value.center) || new Rect(under.Value.xMin - 12f, under.Value.yMin - 12f,
                    under.Value.width + 24f, under.Value.height + 24f).Overlaps(teachCard.worldBound));
            if (!covers)
            {
                lessonCoveredSince = -1f;
                return;
            }
            // The step:page key makes the camera move once per card page rather than on every
            // call.
            string view = $"{teachStep}:{teachPage.ToString(CultureInfo.InvariantCulture)}";
            if (lessonViewFor == view)
            {
                return;
            }
            if (lessonCoveredSince < 0f)
            {
                lessonCoveredSince = Time.unscaledTime;
            }
            // The camera waits 0.3 s of unbroken cover before moving, so brief overlaps during
            // layout are ignored.
            if (Time.unscaledTime - lessonCoveredSince < LessonCoveredSeconds)
            {
                return;
            }
            ISiteCamera cam = bootstrap.CameraController;
            Vector2 size = root?.worldBound.size ?? Vector2.zero;
            // The first matching reason blocks the move. It is logged once per key after 2 s of
            // cover. lessonViewFor stays unset in this case, so the move is retried once the
            // reason clears.
            string reason = LaunchArguments.Has("-noCoachCamera") ? "-noCoachCamera"
                : RestSeated ? "the player sits"
                : cam?.ViewCamera == null || cam.ViewCamera.orthographic ? "no perspective camera"
                : cam.Guiding ? "a camera guide"
                : cam.Dragging || cam.CameraGestureActive ? "the player's drag"
                : size.x <= 0f || size.y <= 0f ? "no layout"
                : LessonHex == null ? "no hex" : null;
            if (reason != null)
            {
                if (lessonHeldFor != view && Time.unscaledTime - lessonCoveredSince > 2f)
                {
                    lessonHeldFor = view;
                    Debug.Log($"Tutorial: Aunty's {teachStep} card hides its hex, and {reason} holds the view.");
                }
                return;
            }
            string hex = LessonHex;
            // Marked before any move. The later no-room exits therefore also stop any retry for
            // this key.
            lessonViewFor = view;
            TutorialCamera.Pose pose = LessonPoseOf(PosesOf(tutorial), teachStep, tutorial?.StepId, bootstrap.Site, hex);
            // A tutorial pose takes precedence. It is refined by LessonClearTarget within the
            // field band and glided to over 0.8 s.
            if (pose != null)
            {
                var sides = TeachBandSides(host);
                CameraView home = LessonClearTarget(PoseView(cam, pose, new[] {hex}), BloomPoints(new[] {hex}), cam.RestFieldOfView, cam.ViewCamera.aspect,
                    size.x, sides.Left, sides.Right);
                LessonViewMoveForTest = (view, "pose", cam.Distance, home.Distance, Vector3.Distance(cam.Target, home.Target));
                GuideToPose(cam, pose, home, LessonViewSeconds,
                    $"Aunty's {teachStep} card shows its hex {hex}", false);
                return;
            }
            Rect surface = SurfaceArea();
            const float keep = 24f;
            // A hex rect whose centre is vertically on the surface is slid sideways. Otherwise the
            // hex is fitted into a side band by FitView.
            if (under != null && under.Value.center.y > surface.yMin && under.Value.center.y < surface.yMax)
            {
                LessonHexSlide(hex, under.Value, TeachBandSides(host), keep, size);
                return;
            }
            // This is the width left beside the card. When the real card width leaves under 80, a
            // 300-wide card is assumed instead, and under 40 the camera gives up.
            float usable = surface.width - TeachPaperWidth(size.x) - keep - 8f;
            if (usable < 80f)
            {
                usable = surface.width - 300f - keep - 8f;
            }
            if (usable < 40f)
            {
                Debug.Log($"Tutorial: Aunty's {teachStep} card hides its hex, and the screen has no room beside the paper ({surface.width:0} pt).");
                return;
            }
            // The band goes on the left when the hex rect is unknown or its centre lies left of
            // the card's centre.
            bool onLeft = under == null || under.Value.center.x <= teachCard.worldBound.center.x;
            float bandX0 = onLeft ? surface.xMin + 8f : surface.xMax - usable;
            float bandX1 = onLeft ? surface.xMin + usable : surface.xMax - 8f;
            // The band is made into viewport fractions, and y is flipped because panel y grows
            // downward while viewport y grows upward. For example, with a height of 800 and a
            // surface of 50..750, yMin is 1−742/800 = 0.0725.
            Rect band = Rect.MinMaxRect(bandX0 / size.x, 1f - (surface.yMax - 8f) / size.y, bandX1 / size.x,
                1f - (surface.yMin + 8f) / size.y);
            string[] hexes = {hex};
            CameraView fit = cam.FitView(BloomMiddle(hexes, cam), cam.Pitch, cam.Yaw, BloomPoints(hexes), band, BloomCovered(), cam.Distance);
            Debug.Log($"Camera: Aunty's {teachStep} card hides its hex {hex} (its box {under?.ToString() ?? "behind the eye"}, the paper {teachCard.worldBound}):"
                + $" the view glides to put it {(onLeft ? "left" : "right")} of the paper, from a zoom of {cam.Distance:0} to {fit.Distance:0}.");
            LessonViewMoveForTest = (view, "fit", cam.Distance, fit.Distance, Vector3.Distance(cam.Target, fit.Target));
            cam.GuideTo(fit.Target, fit.Distance, cam.Pitch, cam.Yaw, LessonViewSeconds);
        }

        public (string Card, string Move, float From, float To, float Shift)? LessonViewMoveForTest { get; private set; }
        public Rect? TeachHexGapForTest => teachHexGap;

        /// <summary>
        /// Slides the camera sideways, and backs it out when needed, so the hex box lands in the
        /// band beside the card. parkCap is the room left over when the card is taken to be 300
        /// wide.
        /// </summary>
        private void LessonHexSlide(string hex, Rect box, (float Left, float Right) band, float keep, Vector2 size)
        {
            ISiteCamera cam = bootstrap.CameraController;
            Camera view = cam.ViewCamera;
            string collide = "Tutorial: Aunty's " + teachStep + " card hides its hex";
            const float parkKeep = 16f;
            bool onLeft = box.center.x <= teachCard.worldBound.center.x;
            (float x0, float x1) = band;
            float ownBand = x1 - x0 - TeachPaperWidth(size.x) - keep - 8f;
            float parkCap = x1 - x0 - 300f - keep - 4f;
            if (parkCap - parkKeep < 40f || !bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
            {
                Debug.Log($"Tutorial: Aunty's {teachStep} card hides its hex, and the screen has no room beside the paper ({x1 - x0:0} pt).");
                return;
            }
            // The cell is projected at its ground height, and viewport z is its depth in front of
            // the camera.
            Vector3 ground = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            Vector3 viewPos = view.WorldToViewportPoint(ground);
            if (viewPos.z <= view.nearClipPlane)
            {
                Debug.Log($"{collide}, which stands behind the eye.");
                return;
            }
            Rect surface = SurfaceArea();
            float middle = size.y / 2f;
            // back is the factor by which screen sizes shrink when depth grows to z/back. It is
            // limited by fitting the box width into parkCap and by keeping the box's top and
            // bottom within the surface around screen middle, each with 1.1 slack. For example,
            // with parkCap 300 and a 400-wide box, back is 284/440 ≈ 0.645 and step is about
            // 0.55·z.
            float back = 1f;
            if (box.width + parkKeep > parkCap)
            {
                back = Mathf.Min(back, (parkCap - parkKeep) / (1.1f * box.width));
            }
            if (box.yMax > surface.yMax - parkKeep && box.yMax > middle)
            {
                back = Mathf.Min(back, (surface.yMax - parkKeep - middle) / (1.1f * (box.yMax - middle)));
            }
            if (box.yMin < surface.yMin + parkKeep && box.yMin < middle)
            {
                back = Mathf.Min(back, (middle - surface.yMin - parkKeep) / (1.1f * (middle - box.yMin)));
            }
            back = Mathf.Clamp(back, 0.05f, 1f);
            float step = back < 1f ? viewPos.z / back - viewPos.z : 0f;
            float width = box.width * back;
            // This is the box centre after shrinking toward the screen centre, as happens when the
            // camera backs out.
            float hexX = size.x / 2f + (box.center.x - size.x / 2f) * back;
            float minLeft = onLeft ? x0 + parkKeep : x1 - ownBand;
            float maxLeft = onLeft ? x0 + ownBand - width : x1 - parkKeep - width;
            // When the box fits in the card-free band it is clamped inside that band. Otherwise it
            // is parked at the band's outer edge, parkKeep in from it.
            float left = width + parkKeep <= ownBand ? Mathf.Clamp(hexX - width / 2f, minLeft, maxLeft)
                : (onLeft ? x0 + parkKeep : x1 - parkKeep - width);
            float halfWidth = (viewPos.z + step) * Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad) * view.aspect;
            Vector3 flat = view.transform.right;
            flat.y = 0f;
            // The pixel offset is turned into metres using the half-width visible at the new
            // depth, along the camera's right vector flattened to the ground.
            Vector3 slideBy = flat.normalized * ((hexX - (left + width / 2f)) / size.x * 2f * halfWidth);
            float distance = cam.Distance + step;
            Debug.Log($"Camera: Aunty's {teachStep} card hides its hex {hex} (its box {box}, the paper {teachCard.worldBound}): the view slides {slideBy.magnitude:0.0} m"
                + (step > 0f ? $" and backs out from a zoom of {cam.Distance:0} to {distance:0}" : $" at a zoom of {cam.Distance:0}")
                + $" to put it {(onLeft ? "left" : "right")} of the paper, at x {left:0} pt.");
            LessonViewMoveForTest = (teachStep + ":" + teachPage.ToString(CultureInfo.InvariantCulture), step > 0f ? "back out" : "slide",
                cam.Distance, distance, slideBy.magnitude);
            cam.GuideTo(cam.Target + slideBy, distance, cam.Pitch, cam.Yaw, LessonViewSeconds);
        }

        /// <summary>
        /// Returns the panel-space bounding box of the hex's corners at height 0. It is null when
        /// there is no panel, the cell is unknown, the cell has fewer than three corners, or any
        /// corner fails to project or comes out non-finite.
        /// </summary>
        private Rect? LessonHexRect(string hex)
        {
            IPanel panel = root?.panel;
            if (panel == null || !bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell) || cell.boundary == null || cell.boundary.Count <= 2)
            {
                return null;
            }
            float least = float.MaxValue;
            float top = float.MaxValue;
            float most = float.MinValue;
            float bottom = float.MinValue;
            foreach (SiteData.Point corner in cell.boundary)
            {
                Vector2? world = WindowPoint(corner.ExactX, corner.ExactZ, 0f);
                if (world == null)
                {
                    return null;
                }
                // Screen y is flipped because WindowPoint's origin is at the bottom.
                Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(world.Value.x, Screen.height - world.Value.y) * ActionToast.CaptureScale);
                if (!float.IsFinite(panelPoint.x) || !float.IsFinite(panelPoint.y))
                {
                    return null;
                }
                least = Mathf.Min(least, panelPoint.x);
                top = Mathf.Min(top, panelPoint.y);
                most = Mathf.Max(most, panelPoint.x);
                bottom = Mathf.Max(bottom, panelPoint.y);
            }
            return Rect.MinMaxRect(least, top, most, bottom);
        }

        private bool TeachPassesAt(Vector2 world)
        {
            // Taps pass only while the teach dialog is last in dialogs and not growing, and the
            // card itself never lets a tap through.
            if (teachDialog == null || teachGrowing || dialogs.Count == 0 || dialogs[dialogs.Count - 1] != teachDialog)
            {
                return false;
            }
            if (teachCard != null && teachCard.worldBound.Contains(world))
            {
                return false;
            }
            // The hex gap passes taps even though it is never in teachPass.
            if (teachHexGap is Rect hex && hex.Contains(world))
            {
                return true;
            }
            if (teachPass.Count == 0)
            {
                return false;
            }
            foreach (VisualElement pass in teachPass)
            {
                if (pass.panel != null && pass.worldBound.Contains(world) && Displayed(pass))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A left press on a teachPass control, or on any descendant of one, found by walking up
        /// the parents, advances the card as Next does. Seeds page 0 is excluded.
        /// </summary>
        private void TeachPressed(PointerDownEvent e)
        {
            if (teachDialog == null || teachShrinking || teachGrowing || e.button != 0 || teachPass.Count == 0)
            {
                return;
            }
            if (teachStep == "seeds" && teachPage == 0)
            {
                return;
            }
            for (VisualElement press = e.target as VisualElement; press != null; press = press.parent)
            {
                if (teachPass.Contains(press))
                {
                    Debug.Log($"Tutorial: a press on {TeachName(press)} closes Aunty's big card at {teachStep} as Next does.");
                    TeachNext();
                    return;
                }
            }
        }

        public bool TeachFieldPassAt(Vector2 screen)
        {
            IPanel panel = root?.panel;
            // Screen positions arrive with y upward and are flipped into panel space. The result
            // is true only inside the hex gap and when TeachPassesAt agrees.
            if (panel == null || teachHexGap is not Rect hex || float.IsInfinity(screen.x))
            {
                return false;
            }
            Vector2 at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            return hex.Contains(at) && TeachPassesAt(at);
        }
    }
}
