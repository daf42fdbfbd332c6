/*
 * Steers the camera through the Soldera tutorial's steps, and builds and runs the tutorial's Restart
 * control. On each call, SolderaCamera checks whether the step has changed. On a change it resets the
 * once-per-step flags and may frame the goal patch at once. Within a step it frames patches or
 * wood only after the player has left the camera alone for a while. Views come from authored
 * per-step poses, which PosesOf caches per site and board, or are fitted to cells by SolderaFit and
 * PoseView. Restart goes through a confirmation dialog into RestartNow, which clears progress and
 * local state, and ResolveRestartWait then classifies the sent restart as refused, fresh, timed
 * out or waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        // ========================================== the restart walk
        private void SolderaCamera()
        {
            // The camera is left alone unless this is the Soldera tutorial with a camera controller,
            // no dialog is open, the director is not travelling and the "-noCoachCamera" launch
            // argument is absent.
            if (tutorial is not { IsSoldera: true } || bootstrap.CameraController is not { } camera
                || DialogOpen || bootstrap.Director is { Traveling: true } || LaunchArguments.Has("-noCoachCamera"))
                return;
            var view = camera.ViewCamera;
            if (view == null)
                return;
            var site = bootstrap.Site;
            var board = tutorial.Site;
            var poses = PosesOf(tutorial);
            // The hexes the site knows, as cells, each once.
            List<SiteData.Cell> Cover(IEnumerable<string> hexes) => hexes
                .Where(hex => hex != null && site.CellsByIndex.ContainsKey(hex)).Distinct()
                .Select(hex => site.CellsByIndex[hex]).ToList();
            // The board's wood trees, nearest the patch first: with withPatch, after the patch's
            // own cells and every tree; without, only the trees still standing.
            List<SiteData.Cell> WoodFrame(List<SiteData.Cell> around, bool withPatch)
            {
                var world = controller.ConfirmedWorld ?? controller.World;
                var trees = Cover((board.woodTrees ?? new List<string>())
                    .Where(hex => withPatch || TutorialGuide.OrchardTreeStands(world, site, hex)));
                if (around is { Count: > 0 })
                {
                    var centre = new Vector2(around.Average(c => c.x), around.Average(c => c.z));
                    trees = trees.OrderBy(c => Vector2.Distance(centre, new Vector2(c.x, c.z))).ToList();
                }
                return withPatch && around != null ? around.Concat(trees).ToList() : trees;
            }
            // Soldera's move: the step's authored pose when there is one, else a view that
            // holds the cells; holdMarks keeps the marks still while the camera travels.
            void GuideSoldera(List<SiteData.Cell> cells, TutorialCamera.Pose pose, bool holdMarks)
            {
                if (pose != null)
                    GuideToPose(camera, pose, PoseView(camera, pose, cells.Select(c => c.index)), SolderaMoveSeconds, "Soldera's " + tutorial.StepId + " step", holdMarks);
                else if (cells.Count > 0)
                {
                    var (target, distance, yaw) = SolderaFit(cells, view, camera.Yaw);
                    if (holdMarks) CoachGuideTo(camera, target, distance, TendPitch, yaw, SolderaMoveSeconds);
                    else camera.GuideTo(target, distance, TendPitch, yaw, SolderaMoveSeconds);
                }
                solderaMovedAt = Time.unscaledTime;
            }
            // The goats' meal: once they have eaten, the view frames the start patch and the open
            // patch once, and the time is kept so the guide waits while they eat.
            void SolderaMealView(ISiteCamera on, Camera seen)
            {
                if (!tutorial.Eaten || !float.IsNaN(solderaMealAt) || on.Guiding || seen == null) return;
                GuideSoldera(Cover(TutorialGuide.SolderaGoalPatch(board, 0).Concat(TutorialGuide.SolderaOpenPatch(board))), poses?.Own("goats"), true);
                solderaMealAt = Time.unscaledTime;
                solderaSelectionSeen = controller.SelectionVersion;
            }
            // Settled means nothing is guiding the camera and the player's last move is more than
            // 2.5 s old; a last move at 10.0 s and a clock at 12.6 s gives settled.
            bool settled = !camera.Guiding && Time.unscaledTime - camera.LastPlayerMoveAt > SolderaQuietSeconds;
            var patch = Cover(TutorialGuide.SolderaGoalPatch(board, 0));
            string step = tutorial.StepId;
            // A step change only resets per-step state and may make one opening move; the
            // within-step checks below wait for a later call.
            if (tutorial.Step != solderaCameraStep)
            {
                // This must be read before solderaMealAt is cleared below: it is true when a meal
                // framing time was recorded and the player has not moved the camera since then.
                bool mealAlreadyMoved = !float.IsNaN(solderaMealAt) && camera.LastPlayerMoveAt < solderaMealAt;
                solderaCameraStep = tutorial.Step;
                solderaPatchShown = false;
                // The compare flag is reset only for steps below 5, so from step 5 on a step
                // change does not re-arm the patch comparison.
                if (tutorial.Step < 5)
                    solderaPatchesShown = false; // a repeated count speaks again
                solderaKiaweSeenAt = Time.unscaledTime;
                solderaMealAt = float.NaN;
                // On entering the fence step the goal patch is framed straight away when an
                // authored fence pose exists or part of the patch is off screen.
                if (step == "fence" && !mealAlreadyMoved // and not while they are at the meal
                    && (poses?.Own("fence") != null || !patch.All(camera.Visible)))
                {
                    GuideSoldera(patch, poses?.Own("fence"), true);
                    return;
                }
                if (step == "wood" && !solderaSituation.GoatInside)
                {
                    var woodPose = poses?.Own("wood");
                    // With an authored wood pose, only the first patch.Count + 2 entries of the
                    // wood frame are fitted; without one, the whole frame is used.
                    GuideSoldera(woodPose != null ? WoodFrame(patch, true).Take(patch.Count + 2).ToList() : WoodFrame(patch, true), woodPose, true);
                }
                return;
            }
            // This check comes after the step-change branch, so the per-step flags are still reset
            // while the goat is inside.
            if (solderaSituation.GoatInside) return; // Soldera stops speaking the instant the goat is fenced
            if (step == "goats")
                SolderaMealView(camera, view);
            else if (step == "grow")
            {
                // The comparison is framed at most once per step, and only after the camera has
                // settled.
                if (solderaSituation.PatchesCompared && !solderaPatchesShown && settled)
                {
                    solderaPatchesShown = true;
                    var compared = Cover(TutorialGuide.SolderaGoalPatch(board, 0).Concat(TutorialGuide.SolderaOpenPatch(board)));
                    var growPose = poses?.Own("grow");
                    if (growPose != null || !compared.All(camera.Visible))
                        GuideSoldera(compared, growPose, true);
                }
            }
            else if (step == "restore")
            {
                // Both branches below need the player settled, 8.2 s since Soldera's last move, and
                // the comparison line not already showing as the extra coach text.
                bool reset = settled && Time.unscaledTime - solderaMovedAt >= 8.2f // after her inside words land
                    && coachExtra != "Inside our fence the plants are growing, while the goats grazed the patch outside.";
                if (solderaSituation.PatchesCompared && !solderaPatchesShown && reset)
                {
                    // Two facts this turn had no words of their own. Once per step, before the second fence.
                    solderaPatchesShown = true;
                    var compared = Cover(TutorialGuide.SolderaGoalPatch(board, 0).Concat(TutorialGuide.SolderaOpenPatch(board)));
                    var growPose = poses?.Own("grow");
                    if (growPose != null || !compared.All(camera.Visible))
                        GuideSoldera(compared, growPose, true);
                    SayOnce("soldera-patches-compare", "Inside our fence the plants are growing, while the goats grazed the patch outside.");
                }
                else if (solderaSituation.AsksSecondFence && !solderaPatchShown && reset)
                {
                    // One shot per step, told once.
                    solderaPatchShown = true;
                    var second = Cover(TutorialGuide.SolderaGoalPatch(board, 1));
                    var restorePose = poses?.Own("restore");
                    if (restorePose != null || !second.All(camera.Visible))
                        GuideSoldera(second, restorePose, true);
                }
            }
            else if (step == "wood")
            {
                // Once there is enough wood, the remaining work is one framing of the fence patch
                // per step; the kiawe search below is skipped.
                if (solderaSituation.WoodEnough)
                {
                    if (!solderaPatchShown && settled && (poses?.Own("fence") != null || !patch.All(camera.Visible)))
                    {
                        solderaPatchShown = true;
                        GuideSoldera(patch, poses?.Own("fence"), true);
                    }
                    return;
                }
                // The confirmed world is preferred to the live world when looking up the step's
                // hexes.
                var frozen = Cover(TutorialGuide.SolderaHexes(tutorial, controller.ConfirmedWorld ?? controller.World, site, controller.Catalog));
                if (frozen.Count == 0) return; // no world yet, or the step names nothing
                // While any of the hexes is on screen, the unseen timer keeps restarting, so the
                // camera only steps in after they have been out of view.
                if (frozen.Any(camera.Visible))
                {
                    solderaKiaweSeenAt = Time.unscaledTime;
                    return;
                }
                // A move needs the camera settled, the hexes unseen for over 2 s and Soldera's last
                // move over 6 s old, so her moves are spaced out.
                if (settled && Time.unscaledTime - solderaKiaweSeenAt > 2f && Time.unscaledTime - solderaMovedAt > 6f)
                    GuideSoldera(WoodFrame(null, false), poses?.Own("wood"), false);
            }
        }

        /// <summary>A view at the tending pitch and the given yaw that holds every cell, its ground and six metres
        /// above it, inside the camera's rest field of view with a margin; never nearer than 50 m, never beyond
        /// the camera's maximum distance.</summary>
        private (Vector3 Target, float Distance, float Yaw) SolderaFit(List<SiteData.Cell> cells, Camera view, float yaw)
        {
            var camera = bootstrap.CameraController;
            // The target is the centre of the cells' bounding box in x and z, not their average.
            float cx = (cells.Min(c => c.x) + cells.Max(c => c.x)) / 2f;
            float cz = (cells.Min(c => c.z) + cells.Max(c => c.z)) / 2f;
            float lift = bootstrap.GroundY(cx, cz) + 2f;
            // RestFieldOfView is in degrees, and multiplying by PI/360 gives half the angle in
            // radians; a 60° field gives tan 30° ≈ 0.577.
            float tanHalf = Mathf.Tan(camera.RestFieldOfView * Mathf.PI / 360f);
            float halfHeight = tanHalf * TeachPaperFade;
            // The 0.75 factor narrows the usable width, leaving a side margin.
            float halfWidth = tanHalf * view.aspect * 0.75f;
            float sinPitch = Mathf.Sin(TendPitch);
            float cosPitch = Mathf.Cos(TendPitch);
            float sinYaw = Mathf.Sin(yaw);
            float cosYaw = Mathf.Cos(yaw);
            float distance = 50f;
            foreach (var cell in cells)
            {
                foreach (float top in new[] { 0f, 6f })
                {
                    float dx = cell.x - cx;
                    float dz = cell.z - cz;
                    float dy = bootstrap.GroundY(cell.x, cell.z) + top - lift;
                    // Each offset is turned into camera axes: across is sideways on screen and
                    // along is forward over the ground. The pitch then splits them into depth
                    // along the view and up on screen.
                    float across = dx * cosYaw - dz * sinYaw;
                    float along = dx * sinYaw + dz * cosYaw;
                    float depth = dy * sinPitch + along * cosPitch;
                    float up = dy * cosPitch - along * sinPitch;
                    // A point fits when distance ≥ depth + (|offset| + 8 m) / half extent; with
                    // across 20, halfWidth 0.5 and depth 0, the point needs 56 m. The largest such
                    // need over all points, and at least 50, wins.
                    distance = Mathf.Max(distance, Mathf.Max(depth + (Mathf.Abs(across) + 8f) / halfWidth, depth + (Mathf.Abs(up) + 8f) / halfHeight));
                }
            }
            // The 10% extra turns the 50 m floor into 55 m, but the camera's maximum distance caps
            // the result even below that.
            return (SiteFrame.ToUnity(cx, lift, cz), Mathf.Min(distance * 1.1f, camera.maxDistance), yaw);
        }

        /// <summary>
        /// GuideToPose sets these two, so tests can read the last pose step and view it was sent
        /// to.
        /// </summary>
        public string PoseStepForTest { get; private set; }
        public CameraView? PoseViewForTest { get; private set; }

        /// <summary>The per-step poses for the loaded tutorial, read once per site and board.</summary>
        private TutorialCamera PosesOf(Tutorial shown)
        {
            var site = bootstrap.Site;
            var board = shown?.Site;
            // The cache is keyed on object identity, so a new site or board instance reloads the
            // poses even when its content is the same.
            if (ReferenceEquals(site, posesSite) && ReferenceEquals(board, posesBoard)) return posesKnown;
            posesKnown = null;
            posesSite = site;
            posesBoard = board;
            return posesKnown = TutorialCamera.Load(site?.siteId, board?.id);
        }

        /// <summary>The pose of the step the tutorial shows, or null where the world has none.</summary>
        private TutorialCamera.Pose PoseOf(Tutorial shown) =>
            PosesOf(shown)?.For(shown.StepId);

        /// <summary>One step's view: the pose's target, and the distance that fits the hexes' bloom points and the
        /// pose's own frame points, never nearer than the pose's authored distance.</summary>
        private CameraView PoseView(ISiteCamera camera, TutorialCamera.Pose pose,
            IEnumerable<string> hexes)
        {
            var target = pose.Target(bootstrap.GroundY);
            var points = BloomPoints(hexes ?? Enumerable.Empty<string>());
            // The hexes' bloom points and the pose's own frame points are fitted together. With
            // neither, the authored distance is used unchanged.
            points.AddRange(pose.FramePoints(bootstrap.GroundY));
            float distance = points.Count == 0 ? pose.DistanceMeters
                : camera.FitDistance(target, pose.Pitch, pose.Yaw, points, BloomFree,
                    pose.DistanceMeters, BloomCovered());
            return new CameraView(target, distance, pose.Pitch, pose.Yaw);
        }

        /// <summary>The pose's pitch and yaw, centred on the middle of the named hexes at the pose's lift; the
        /// pose's own view where none of the hexes is on the site.</summary>
        private CameraView HeadingView(ISiteCamera camera, TutorialCamera.Pose pose,
            IReadOnlyCollection<string> hexes)
        {
            var site = bootstrap.Site;
            // Null ids and ids the site does not hold are dropped; if none remain, the plain pose
            // view is used instead.
            var cells = hexes.Where(id => id != null && site.CellsByIndex.ContainsKey(id))
                .Select(id => site.CellsByIndex[id]).ToList();
            if (cells.Count == 0)
                return PoseView(camera, pose, hexes);
            // The centre is the middle of the cells' bounding box, lifted by the pose's lift above
            // the ground there.
            float x = (cells.Min(c => c.x) + cells.Max(c => c.x)) / 2f;
            float z = (cells.Min(c => c.z) + cells.Max(c => c.z)) / 2f;
            var target = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + pose.LiftMeters, z);
            float distance = camera.FitDistance(target, pose.Pitch, pose.Yaw, BloomPoints(hexes), BloomFree,
                pose.DistanceMeters, BloomCovered());
            return new CameraView(target, distance, pose.Pitch, pose.Yaw);
        }

        /// <summary>The pose's view, unless fitting it would take the camera past twice the authored distance;
        /// then the heading view over the hexes.</summary>
        private CameraView PoseOrHeadingView(ISiteCamera camera, TutorialCamera.Pose pose,
            IReadOnlyCollection<string> hexes)
        {
            var view = PoseView(camera, pose, hexes);
            // With an authored 80 m, a fitted 170 m exceeds 160 m, so the heading view over the
            // hexes is used instead.
            return view.Distance > pose.DistanceMeters * 2f ? HeadingView(camera, pose, hexes) : view;
        }

        /// <summary>Walks the loaded tutorial's camera through a named step's pose, logging where it goes.</summary>
        private void GuideToPose(ISiteCamera camera, TutorialCamera.Pose pose, CameraView view, float seconds, string why, bool holdMarks = true)
        {
            // The test hooks are recorded before the move, even if the guide call then does
            // nothing.
            PoseStepForTest = pose.Step;
            PoseViewForTest = view;
            var (fx, fy) = SiteFrame.FromUnity(view.Target);
            // The current heading is shown as the negated yaw in degrees, wrapped to 0–360; a yaw
            // of −π/2 logs as 90 degrees.
            Debug.Log($"Camera: {why}: step {pose.Step}'s pose, at {fx:0.0}, {fy:0.0} facing {pose.HeadingDegrees:0.#} degrees, pitch {pose.PitchDegrees:0.#}, "
                + $"{view.Distance:0} m (authored {pose.DistanceMeters:0}), from a zoom of {camera.Distance:0} facing "
                + $"{Mathf.Repeat(-camera.Yaw * Mathf.Rad2Deg, 360f):0} degrees, over {seconds:0.0} s.");
            if (holdMarks) CoachGuideTo(camera, view.Target, view.Distance, view.Pitch, view.Yaw, seconds);
            else { coachMoving = false; camera.GuideTo(view.Target, view.Distance, view.Pitch, view.Yaw, seconds); }
        }

        /// <summary>The one step-eased guide move; <see cref="coachMoving"/> holds the marks while a backyard
        /// tutorial's camera is being guided.</summary>
        private void CoachGuideTo(ISiteCamera camera, Vector3 target, float distance, float pitch, float yaw, float seconds)
        {
            // Marks are held only for a backyard tutorial, and only while the camera reports that
            // it is still guiding after the move starts.
            coachMoving = tutorial is { IsBackyard: true };
            camera.GuideTo(target, distance, pitch, yaw, seconds);
            HoldCoachMoveGuide(coachMoving && camera.Guiding);
        }

        /// <summary>
        /// Tests can swap the clock; otherwise unscaled time is used, so a paused time scale does
        /// not stall restart timeouts.
        /// </summary>
        private float RestartNowSeconds => RestartClockForTest?.Invoke() ?? Time.unscaledTime;
        public Vector3? RestartFramedForTest { get; private set; }
        /// <summary>
        /// This is null while the row is not attached to a panel.
        /// </summary>
        public VisualElement RestartForTest => restartRow?.panel != null ? restartRow : null;
        /// <summary>
        /// Touch play opens the restart menu from the frame menu; other input uses the coach menu
        /// button.
        /// </summary>
        public VisualElement RestartMenuForTest => touchActive ? frMenu : coachMenuButton;
        private void RestartRow(Button row)
        {
            restartRow = row;
            // The row is disabled while a restart is waiting.
            row.SetEnabled(!restartWaits);
        }

        /// <summary>Keeps the Restart row centred in the gap below the glass's lowest drawn ink, with at least
        /// 8 units of margin below it.</summary>
        private void CentreRestart5()
        {
            // This only applies to the frame-5 layout with a visible Restart row; a row without a
            // resolved height (NaN or under 1) is left until layout has run.
            if (!Frame5 || frCoachRestart == null || frCoachRestart.resolvedStyle.display == DisplayStyle.None) return;
            var row = frCoachRestart.worldBound;
            if (float.IsNaN(row.height) || row.height < 1f) return;
            if (RestartInkAbove() is not float ink) return;
            // after is the row's natural gap below the ink, ignoring its current top margin. With
            // the row top at 120, a margin of 4 and ink at 100, after is 16: the top margin
            // becomes 0 and the bottom 16. With ink at 110, after is 6: top 2, bottom 8.
            float after = row.yMin - frCoachRestart.resolvedStyle.marginTop - ink;
            float bias = Mathf.Max(8f, after);
            // Only changed values are written, so an unchanged layout does not set styles again
            // from its own geometry callbacks.
            if (Differs(frCoachRestart.style.marginTop, bias - after)) frCoachRestart.style.marginTop = bias - after;
            if (Differs(frCoachRestart.style.marginBottom, bias)) frCoachRestart.style.marginBottom = bias;
        }

        /// <summary>The glass's lowest drawn ink above the Restart row, or null where there is none to measure.
        /// Goal rows that overflow their scroller count as the scroller's viewport.</summary>
        private float? RestartInkAbove()
        {
            if (frCoach == null || frCoachRestart == null)
                return null;
            float top = frCoachRestart.worldBound.yMin;
            float? ink = null;
            var rows = frGoal as ScrollView;
            // An overflowing goal scroller counts as ink down to its viewport's bottom, and its
            // rows are skipped, because scrolled-away rows would report positions that are not on
            // screen.
            bool scrolls = rows != null && InterfaceOverflow.IsVisible(rows)
                && ScrollContentHeight(rows) > rows.contentViewport.layout.height + 0.5f;
            if (scrolls)
                ink = rows.contentViewport.worldBound.yMax;
            frCoach.Query<VisualElement>().ForEach(e =>
            {
                // The Restart row, its children and the frame-5 coach bar are never counted as ink
                // above the row.
                if (e == frCoachRestart || frCoachRestart.Contains(e)
                    || fr5CoachBar != null && (e == fr5CoachBar || fr5CoachBar.Contains(e)))
                    return;
                if (scrolls && (e == rows || rows.Contains(e)))
                    return;
                // Goal rows are skipped even when their scroller does not overflow.
                if (e.ClassListContains("goal-row") || !Draws(e))
                    return;
                if (!InterfaceOverflow.IsVisible(e))
                    return;
                var bound = e.worldBound;
                // Only elements whose bottom is at most half a unit below the row's top are
                // counted.
                if (float.IsNaN(bound.height) || bound.height < 0.5f || bound.yMax > top + 0.5f)
                    return;
                ink = ink.HasValue ? Mathf.Max(ink.Value, bound.yMax) : bound.yMax;
            });
            return ink;
        }

        /// <summary>Does the element put anything on screen: text, an icon, a background, or a border.</summary>
        private static bool Draws(VisualElement e)
        {
            // && binds tighter than ||, so this reads as text with non-empty content, or any
            // VectorIcon.
            if (e is TextElement text && !string.IsNullOrEmpty(text.text) || e is VectorIcon)
                return true;
            var style = e.resolvedStyle;
            return style.backgroundImage.texture != null
                || style.backgroundImage.sprite != null
                || style.backgroundImage.vectorImage != null
                || style.backgroundColor.a > 0.01f
                || Edge(style.borderTopWidth, style.borderTopColor)
                || Edge(style.borderBottomWidth, style.borderBottomColor)
                || Edge(style.borderLeftWidth, style.borderLeftColor)
                || Edge(style.borderRightWidth, style.borderRightColor);
        }

        /// <summary>
        /// A border counts only when both its width and its colour's alpha are above 0.01.
        /// </summary>
        private static bool Edge(float width, Color colour) =>
            width > 0.01f && colour.a > 0.01f;

        private void BuildPhoneRestart()
        {
            // The button is built once, and only when a phone root exists.
            if (frCoachRestart != null || phoneRoot == null)
                return;
            if (Frame5 && fr5CoachBar != null)
            {
                // The Btn click action is a no-op here: the restart is driven by the pointer
                // handlers below.
                var button = frCoachRestart = Btn(frCoach, "", () => { }, "fr5-coach-restart");
                button.name = "frame-coach-restart";
                var icon = VectorIcon.Turn(16f, false);
                icon.StrokeToken = "text";
                button.Add(icon);
                Text(button, "Restart", "fr5-coach-restart-word", "w6");
                bool pressed = false;
                // Pointer handlers trickle down and stop propagation, so a press is remembered and
                // handled only by this button.
                button.RegisterCallback<PointerDownEvent>(e =>
                {
                    pressed = true;
                    e.StopPropagation();
                }, TrickleDown.TrickleDown);
                button.RegisterCallback<PointerUpEvent>(e =>
                {
                    e.StopPropagation();
                    if (!pressed)
                        return;
                    pressed = false;
                    // A restart needs the press to start on the button, the release to land inside
                    // its bounds and the button to be enabled.
                    if (!button.worldBound.Contains(e.position) || !button.enabledInHierarchy)
                        return;
                    Feedback.Raise(Feedback.Kind.ToolChanged);
                    AskRestartTutorial();
                    UiClicks.Pressed(button);
                }, TrickleDown.TrickleDown);
                // Clicks are swallowed, so the pointer-up handler is the only path to the dialog.
                button.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
                // The row is recentred whenever the button or the coach panel changes geometry.
                button.RegisterCallback<GeometryChangedEvent>(_ => CentreRestart5());
                frCoach.RegisterCallback<GeometryChangedEvent>(_ => CentreRestart5());
                return;
            }
            // The other layout uses a plain corner button, which starts with the "hidden" class.
            frCoachRestart = Btn(phoneRoot, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                AskRestartTutorial();
            }, "fr-cell", "fr-corner", "fr-coach-restart", "coach-restart", "hidden");
            frCoachRestart.name = "frame-coach-restart";
            frCoachRestart.Add(FrameIcon(VectorIcon.Turn(20f, false)));
            Text(frCoachRestart, "Restart", "fr-label", "w5");
        }

        private void AskRestartTutorial()
        {
            // No dialog opens without a tutorial or while a sent restart is still pending.
            if (tutorial == null || restartSent != null)
                return;
            // The id is taken when the dialog opens, so confirming restarts the tutorial that was
            // shown at the time.
            string id = tutorial.Site.id;
            var box = Box(null, "help-dialog", "glass", "confirm-dialog", "restart-dialog");
            Text(box, "Restart this tutorial?", "dialog-title", "w7");
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "coach" };
            var actions = Box(box, "clear-dialog-actions");
            Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button", "tutorial-restart-cancel");
            // Restart is the focused button; it closes the dialog before restarting and asks for
            // the camera to frame the restart.
            dialog.Focus = Btn(actions, "Restart", () =>
            {
                CloseDialog(dialog);
                RestartNow(id, true);
            }, "clear-dialog-button", "tutorial-start", "tutorial-restart");
            OpenDialog(dialog, SurfaceScope.Tutorial);
        }

        public void StartTutorialOver()
        {
            // This entry asks no question and requests no framing.
            var shown = controller.Tutorial;
            if (shown != null)
                RestartNow(shown.Site.id);
        }

        private void RestartNow(string id, bool frame = false)
        {
            TutorialProgress.ClearRestart(id);
            controller.ClearSelection();
            restartPendingWaitId = null;
            restartPendingWaitSince = -1f;
            // The restart time is stamped even when nothing was sent, but restartSent holds the
            // pending id only for a sent restart.
            var (sent, cancelled) = controller.RestartTutorial();
            restartSent = sent ? controller.RestartPendingId : null;
            restartSentAt = RestartNowSeconds;
            if (restartSent != null)
                ClearRestartTimeoutNotice();
            // Framing is kept only when it was asked for and the restart was sent.
            restartFrames = frame && sent;
            RestartFramedForTest = null;
            Debug.Log($"Tutorials: restarting {id} ({(sent ? $"sent; {cancelled} waiting changes cancelled" : "not sent")}).");
            // All locally held win, acknowledgement, orchard, coach-step and plant state is reset,
            // and dirty is set so the next update rebuilds from the fresh tutorial.
            winShown = winPending = bankVisited = false;
            ackSent = false;
            orchardAckSentStep = -1;
            orchardTopUpsSeen = -1;
            markedOrchardZone = null;
            ResetFieldOpening();
            if (teachDialog != null)
                CloseDialog(teachDialog);
            TeachLeft();
            coachStepSeen = 0;
            coachStepRecorded = 0;
            coachIdRecorded = null;
            coachWonRecorded = false;
            GestureIntroLeft();
            TutorialProgress.ForgetRun(id);
            playerPlants.Clear();
            playerPlantsKnown = false;
            dirty = true;
        }

        /// <summary>
        /// A tutorial that is both Soldera and orchard gets the Soldera message, because Soldera is checked
        /// first.
        /// </summary>
        internal static string RestartTimeoutMessage(Tutorial shown)
        {
            if (shown.IsSoldera)
                return "Soldera didn't restart. Try again.";
            if (shown.IsOrchard)
                return GameText.OrchardRestartTimedOut;
            return "The yard didn't restart. Try again.";
        }

        internal void ClearRestartTimeoutNotice()
        {
            restartTimedOutId = null;
            // −1 marks that no revision is held for a timed-out restart.
            restartTimedOutRevision = -1L;
            FailureNotice.Clear(RestartTimeoutNoticeKey);
        }

        internal void ClearRestartNoticeOnLeave()
        {
            // Leaving also drops any pending wait, not just the notice.
            restartPendingWaitId = null;
            restartPendingWaitSince = -1f;
            ClearRestartTimeoutNotice();
        }

        /// <summary>Where a sent restart stands: refused by its answer, fresh once the answered restart shows a
        /// new revision or an unwon first step, timed out after 20 s, otherwise still waiting.</summary>
        internal static RestartWaitOutcome ResolveRestartWait(string id, string restartSent, float elapsedSeconds,
            (string Id, bool Accepted)? lastOutcome, long restartRevision, long shownRevision, int shownStep, bool shownWon,
            string timeoutMessage)
        {
            const float timeoutSeconds = 20f;
            // An outcome counts only if its id matches the sent restart, so an answer to an
            // earlier restart is ignored.
            bool answered = lastOutcome.HasValue && lastOutcome.Value.Id == restartSent;
            // A refusal wins over both freshness and the timeout.
            if (answered && !lastOutcome.Value.Accepted)
                return RestartWaitOutcome.Refused;
            // Revision freshness needs a known restart revision (0 or more) reached by the shown
            // one; a restart revision of 7 with 7 shown is fresh. Otherwise an unwon first step
            // counts as fresh.
            if (answered && (restartRevision >= 0L && shownRevision >= restartRevision || shownStep == 1 && !shownWon))
            {
                FailureNotice.Clear(RestartTimeoutNoticeKey);
                return RestartWaitOutcome.Fresh;
            }
            // The comparison is strict, so exactly 20 s is still waiting.
            if (elapsedSeconds > timeoutSeconds)
            {
                FailureNotice.ReportPlayerAffecting(RestartTimeoutNoticeKey, timeoutMessage,
                    $"Tutorials: the restart of {id} had no fresh yard after {timeoutSeconds:0} s (step {shownStep}, answered={answered}, "
                    + $"shownRevision={shownRevision}, restartRevision={restartRevision}, elapsed={elapsedSeconds:F1}s)");
                return RestartWaitOutcome.TimedOut;
            }
            return RestartWaitOutcome.Waiting;
        }
    }
}
