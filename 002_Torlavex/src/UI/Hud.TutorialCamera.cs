/*
 * Drives the tutorial's 3D camera and the interface around it. BloomCamera first steps the
 * interface fade and the field opening, then either runs a pending load pose or leads the view to
 * a plant with seeds, and widens the view when the tutorial's area moves past the last one seen.
 * StartHexCamera runs step 1's zoom once it has been asked, waiting out dialogs, travel and guides
 * for up to 10 s. WinSweepDone flies an eight-second sweep over the won yard while SweepInterface
 * and StepSweepInterface fade the root's children out and back in. OpenField sends the
 * field-opening message once, and StartFieldOpening then begins a sequence of parts (descend,
 * birds, gates) that FieldPart records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Leads the camera to the plant in the hex named by seedsLead, only at the "yard" step and
        /// only once per lead value. seedsLeadSeen holds the lead already handled, and leaving the
        /// step clears it, so a later return to the step leads again.
        /// </summary>
        private void SeedsLeadCamera(ISiteCamera camera)
        {
            string lead = tutorial.StepId == "yard" ? seedsLead : null;
            if (lead == null) { seedsLeadSeen = null; return; }
            // Returns while bloomArea lags the tutorial's area, so a pending widening in
            // BloomCamera goes first and the two flights do not race.
            if (lead == seedsLeadSeen || bloomArea != tutorial.Area ||
                LaunchArguments.Has("-noCoachCamera")) return;
            // The camera yields while a dialog, a card, a move, a guide or a seat has it.
            if (DialogOpen || TeachCardOpen || bootstrap.Director is { Traveling: true } ||
                camera.Guiding || RestSeated) return;
            // Stillness counts from the later of the player's last camera move and bloomSeatedAt.
            // For example, a move at 10 s and a seat that ended at 11 s let the lead run from 13 s
            // on.
            float elapsed = Time.unscaledTime - Mathf.Max(camera.LastPlayerMoveAt, bloomSeatedAt);
            if (camera.CameraGestureActive || elapsed < 2f) return;
            // The decision is made now (the player's seat has run out); the pose that
            // carries it runs now, or not at all if the view shows the plant already.
            seedsLeadSeen = lead;
            var pose = SeedsPose(lead);
            if (pose == null) return;
            var view = PoseView(camera, pose, new[] { lead });
            // Only a camera no farther out than the pose's distance plus half a metre can skip the
            // flight. At 30.4 m against a 30 m pose the view is checked; at 31 m the camera always
            // flies.
            if (camera.Distance <= view.Distance + 0.5f)
            {
                var points = BloomPoints(new[] { lead });
                // Every point of the hex (its outline and its raised centre) must project in front
                // of the camera and inside BloomFree to count as shown.
                if (points != null && points.Count > 0 && points.All(p => InPart(camera.ViewCamera, p, BloomFree)))
                {
                    Debug.Log($"Camera: the pouch ran out, and the plant with seeds in hex {lead} shows already, from {camera.Distance:0} m (the pose's {view.Distance:0} m).");
                    return;
                }
            }
            SeedsLeadMovedForTest = lead;
            // The flight takes 1.6 s with easing. seedsLeadSeen is already set, so a flight that
            // is interrupted is not retried for this lead.
            GuideToPose(camera, pose, view, SeedsLeadSeconds, "the pouch ran out: the plant with seeds in hex " + lead, holdMarks: true);
        }

        /// <summary>
        /// Returns null when there is no hex, when the tutorial has no PlantWithSeeds pose, or when
        /// the hex is not among the site's cells. Otherwise it places the pose over the cell's x
        /// and z.
        /// </summary>
        private TutorialCamera.Pose SeedsPose(string hex)
        {
            if (hex == null || PosesOf(tutorial)?.PlantWithSeeds is not { } pose ||
                !bootstrap.Site.CellsByIndex.TryGetValue(hex, out var cell)) return null;
            return TutorialCamera.Over(pose, cell.x, cell.z);
        }

        /// <summary>
        /// The interface fade and the field opening step first, whatever the tutorial. Everything
        /// after them runs only for a backyard tutorial seen through a perspective camera.
        /// </summary>
        private void BloomCamera()
        {
            StepSweepInterface();
            StepFieldOpening();
            var camera = bootstrap.CameraController;
            // coachMoving drops once the camera stops guiding, so the move guide held next ends
            // along with the flight.
            if (coachMoving && !(camera != null && camera.Guiding)) coachMoving = false;
            HoldCoachMoveGuide(coachMoving);
            var tutorial = this.tutorial;
            // Leaving the backyard or the perspective view clears bloomArea. The next entry then
            // starts fresh and decides loadPosePending again.
            if (tutorial == null || !tutorial.IsBackyard || camera == null || camera.ViewCamera is { orthographic: true })
            {
                bloomArea = null;
                return;
            }
            string area = tutorial.Area;
            // bloomSeatedAt keeps the time of the latest seated frame, so stillness after the
            // player stands up is measured from then.
            if (RestSeated) bloomSeatedAt = Time.unscaledTime;
            // A running sweep ends when the camera stops guiding, whether it arrived or the player
            // took over. After 16 s the guide is stopped with easing, and then the sweep ends.
            if (winSweep == WinSweep.Running && !camera.Guiding) EndWinSweep("arrived or taken");
            else if (winSweep == WinSweep.Running && Time.unscaledTime - winSweepAt > 16f)
            {
                camera.StopGuide("the win's sweep took too long", arrive: true);
                EndWinSweep("time");
            }
            // The tutorial's own pose, decided once when the view starts.
            if (bloomArea == null)
                loadPosePending = tutorial.Step > 1 && !tutorial.Won &&
                                  !LaunchArguments.Has("-noCoachCamera");
            // While that pose is pending it runs; otherwise a step's seeds lead
            // the camera to the plant with seeds in them.
            if (loadPosePending)
                LoadPose(camera, area);
            else
                SeedsLeadCamera(camera);
            // bloomArea only ratchets forward through BloomAreas. The first area, an area at or
            // before the last one, "all", an area not in the list (IndexOf gives -1) and the flag
            // are adopted without a flight. Going from index 0 to index 1 widens; going from 1
            // back to 0 only records 0.
            if (bloomArea == null || Array.IndexOf(BloomAreas, area) <= Array.IndexOf(BloomAreas, bloomArea) || area == "all" || LaunchArguments.Has("-noCoachCamera"))
            {
                bloomArea = area;
            }
            else if (!DialogOpen && !(bootstrap.Director is { Traveling: true }) && !camera.Guiding && !RestSeated)
            {
                float elapsed = Time.unscaledTime - Mathf.Max(camera.LastPlayerMoveAt, bloomSeatedAt);
                // A drag of the yard is a gesture's: the widen-up waits on it, since
                // the pose carries the camera back over whatever the player dragged to.
                if (!camera.CameraGestureActive && elapsed >= 2f)
                {
                    // bloomArea is set before the fit, so this widening runs once even when
                    // nothing ends up flying.
                    bloomArea = area;
                    // The yard widens around the yard's hexes; any other area widens around area2
                    // plus the start hex.
                    var bloomHexes = area == "yard"
                        ? tutorial.Site.yard
                        : tutorial.Site.area2.Append(tutorial.Site.startHex);
                    var points = BloomPoints(bloomHexes);
                    // An area with no known hexes gives no points, so nothing flies, although
                    // bloomArea has already moved on.
                    if (points.Count > 0 && camera.ViewCamera != null)
                    {
                        // A step's own pose composes with the widening: where the scene
                        // has one for the tutorial at this step, it carries the widened
                        // view - the yard's pullback. Where it has none, the fit below.
                        var bloomPose = PoseOf(tutorial);
                        if (bloomPose != null)
                        {
                            var covered = BloomCovered();
                            var poseView = PoseView(camera, bloomPose, bloomHexes);
                            BloomWidenedForTest = area;
                            BloomWidenedAtForTest = Time.unscaledTime;
                            BloomStillForTest = elapsed;
                            BloomCoveredForTest = covered;
                            // The pose carries the widening over BloomWidenSeconds, fitted around
                            // the same hexes that gave the points.
                            GuideToPose(camera, bloomPose, poseView, BloomWidenSeconds, "the yard opened (" + area + ")", holdMarks: true);
                        }
                        else if (points.All(p => InPart(camera.ViewCamera, p, BloomFree)))
                        {
                            // With every point already inside BloomFree, the camera stays where it
                            // is.
                            Debug.Log($"Camera: the yard opened ({area}), and its hexes are in view already.");
                        }
                        else
                        {
                            // Never flatter than the zoomed-out tutorial views.
                            var pitch = Mathf.Max(camera.Pitch, area == "yard" ? TeachPaperFade : 0.36f);
                            // The covered glass rects go to FitView along with BloomFree.
                            var covered = BloomCovered();
                            // The fit keeps the yaw, uses the clamped pitch and starts from the
                            // current distance. BloomMiddle has at least one cell here, because
                            // every known hex adds a centre point to points.
                            var bloom = camera.FitView(BloomMiddle(bloomHexes, camera), pitch, camera.Yaw, points, BloomFree, covered, camera.Distance);
                            BloomWidenedForTest = area;
                            BloomWidenedAtForTest = Time.unscaledTime;
                            BloomStillForTest = elapsed;
                            BloomCoveredForTest = covered;
                            CoachGuideTo(camera, bloom.Target, bloom.Distance, pitch, camera.Yaw, BloomWidenSeconds);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs step 1's zoom once startZoomAsked holds the time it was asked. The request is
        /// dropped for good when the step, the camera, a seat or the flag rules it out, or after 10
        /// s; otherwise it waits while a dialog, travel or a guide is on.
        /// </summary>
        private void StartHexCamera()
        {
            if (startZoomAsked is not float asked) return;
            var camera = bootstrap.CameraController;
            // The chained conditionals give the first reason that cancels. The timeout reason
            // reports what was still blocking: asked at 5 s and still blocked at 15.1 s, it logs
            // the dialog, travel and guiding states.
            string why = tutorial is not { StepId: "select", IsBackyard: true }
                    ? "the tutorial is at " + (tutorial?.StepId ?? "none")
                : camera == null || !camera.ViewCamera || camera.ViewCamera.orthographic ? "no 3D site camera"
                : RestSeated ? "the player sits"
                : LaunchArguments.Has("-noCoachCamera") ? "-noCoachCamera"
                : Time.unscaledTime - asked > 10f
                    ? $"it waited 10 s (dialog {DialogOpen}, travel {(bootstrap.Director is { Traveling: true })}, guiding {camera.Guiding})"
                : null;
            if (why != null)
            {
                startZoomAsked = null;
                Debug.Log("Camera: step 1's zoom does not run: " + why + ".");
                return;
            }
            // These checks only defer the zoom. startZoomAsked stays set, so a later call tries
            // again.
            if (DialogOpen || bootstrap.Director is { Traveling: true } || camera.Guiding)
                return;
            // From here on the request is used up, whatever happens next.
            startZoomAsked = null;
            // A camera move after the ask, or a gesture in progress, means the player chose their
            // own view.
            if (camera.LastPlayerMoveAt > asked || camera.CameraGestureActive)
            {
                Debug.Log("Camera: step 1's zoom skips; the player took the view.");
                return;
            }
            var site = bootstrap.Site;
            string hex = tutorial.Site.startHex;
            // The hex's outline is checked before the pose branch, so a hex without an outline
            // gives up the zoom even when the scene has a pose.
            if (hex == null || !site.CellsByIndex.TryGetValue(hex, out var cell) || cell.boundary == null || cell.boundary.Count == 0)
            {
                Debug.Log("Camera: step 1's zoom does not run: the start hex has no outline in the site data.");
                return;
            }
            // The scene's pose for the start, when it has one.
            var zoomPose = PoseOf(tutorial);
            if (zoomPose != null)
            {
                var view = PoseView(camera, zoomPose, new[] { hex });
                StartZoomedForTest = view;
                GuideToPose(camera, zoomPose, view, StartZoomSeconds, "step 1 zooms in on the gold hex " + hex, holdMarks: true);
                return;
            }
            var points = BloomPoints(new[] { hex });
            // Aims 1 m above the ground at the hex's centre.
            var target = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 1f, cell.z);
            // The arrival's own pitch, at the distance whose view carries the
            // gold hex's vertices on screen.
            float pitch = bootstrap.ArrivalView.Pitch;
            // Only the distance is fitted, with the arrival's pitch and the current yaw, so that
            // the outline's points stay inside StartZoomPart.
            float distance = camera.FitDistance(target, pitch, camera.Yaw, points, StartZoomPart, StartZoomNearest, null);
            StartZoomedForTest = new CameraView(target, distance, pitch, camera.Yaw);
            Debug.Log($"Camera: step 1 zooms in on the gold hex {hex}, from a zoom of {camera.Distance:0} at pitch {camera.Pitch:0.00} to {distance:0} at {pitch:0.00}.");
            CoachGuideTo(camera, target, distance, pitch, camera.Yaw, StartZoomSeconds);
        }

        /// <summary>
        /// Returns true once the win's sweep is over. From Idle it starts the sweep, or returns
        /// true at once when the sweep cannot run. While Running it returns false until BloomCamera
        /// ends the sweep. Over stays true until ResetWinSweep.
        /// </summary>
        private bool WinSweepDone()
        {
            if (winSweep == WinSweep.Over) return true;
            if (winSweep == WinSweep.Running) return false;
            // The selection count is recorded and the selection cleared before any check, so the
            // first call always deselects.
            WinClearedHexesForTest = controller.Selection.Count;
            controller.Deselect();
            var camera = bootstrap.CameraController;
            // The state is set to Over before the checks, so every early return leaves the sweep
            // finished and this setup runs only once per ResetWinSweep.
            winSweep = WinSweep.Over;
            if (tutorial is not { IsBackyard: true } || camera?.ViewCamera == null ||
                camera.ViewCamera.orthographic || LaunchArguments.Has("-noCoachCamera")) return true;
            // The sweep runs over the yard only; a seated player is left to it.
            if (RestSeated) return true;
            var area = tutorial.Site.yard;
            var points = BloomPoints(area);
            // An empty yard gives no points, and BloomMiddle needs at least one known cell, so the
            // sweep is skipped.
            if (points.Count == 0) return true;
            var target = BloomMiddle(area, camera);
            var (out2, back2) = SweepViews(target, camera.Yaw, (pitch, yaw) =>
                camera.FitDistance(target, pitch, yaw, points, SweepFree, 20f, null));
            // The camera is guided through the out view and then the back view over 8 s, while the
            // interface fades out.
            camera.GuideThrough(new[] { out2, back2 }, WinSweepSeconds);
            SweepInterface(true);
            // Running makes BloomCamera watch for the arrival or the 16 s limit; winSweepAt marks
            // the start of that limit.
            winSweep = WinSweep.Running;
            WinSweepRanForTest = true;
            winSweepAt = Time.unscaledTime;
            Debug.Log($"Camera: the win's sweep over the yard to {back2.Distance:0} m over 8 s.");
            return false;
        }

        // The win's sweep's two views: out, turned part of the way round, then
        // back at the fitted distance, turned a third of the way round. The fit
        // takes pitch and yaw to a distance. Pure, so a test can bring equal
        // views in from its own fit.
        public static (CameraView Out, CameraView Back) SweepViews(
            Vector3 target, float yaw, Func<float, float, float> fit)
        {
            // The fit is called once, for the back view's pitch and yaw. The out view reuses that
            // result, scaled by TendPitch, at a pitch of 0.36.
            float distance = fit(TendPitch, yaw + 2.0943952f);
            return (new CameraView(target, distance * TendPitch, 0.36f, yaw + 0.9424778f),
                    new CameraView(target, distance, TendPitch, yaw + 2.0943952f));
        }

        /// <summary>
        /// Restores the interface's visibility and starts the fade back in. It also marks dirty.
        /// </summary>
        private void EndWinSweep(string why)
        {
            winSweep = WinSweep.Over;
            SweepInterface(false);
            Debug.Log("Camera: the win's sweep ended (" + why + ").");
            dirty = true;
        }

        /// <summary>
        /// Returns the sweep to Idle so WinSweepDone can run again, and snaps sweepFade to zero.
        /// The StepSweepInterface call then writes the saved opacities back at once and clears the
        /// saved list.
        /// </summary>
        private void ResetWinSweep()
        {
            winSweep = WinSweep.Idle;
            WinSweepRanForTest = false;
            SweepInterface(false);
            sweepFade = 0f;
            StepSweepInterface();
        }
        // The points the bloom fits around: each listed hex's outline at the
        // ground and a point raised a little over its centre.

        private System.Collections.Generic.List<UnityEngine.Vector3> BloomPoints(
            System.Collections.Generic.IEnumerable<string> hexes)
        {
            // Hexes that are null or unknown add nothing. A known hex without an outline still
            // adds its raised centre, so two known hexes with six-point outlines give 14 points.
            var points = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var site = bootstrap.Site;
            foreach (var hex in hexes)
            {
                if (hex == null || !site.CellsByIndex.TryGetValue(hex, out var cell)) continue;
                if (cell.boundary != null)
                    foreach (var p in cell.boundary)
                        points.Add(SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z), p.z));
                points.Add(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 1.5f, cell.z));
            }
            return points;
        }

        // Where the bloom flies to: the middle of the area's cells at its
        // ground, raised as far as the camera's target stands over its own
        // ground (up to 6 m).

        private UnityEngine.Vector3 BloomMiddle(
            System.Collections.Generic.IEnumerable<string> hexes, Torlavex.Play.ISiteCamera camera)
        {
            // Takes the middle of the cells' bounding box, not their mean: cells at x 0, 2 and 10
            // give x 5.
            var site = bootstrap.Site;
            var cells = hexes.Where(id => id != null && site.CellsByIndex.ContainsKey(id))
                             .Select(id => site.CellsByIndex[id]).ToList();
            float x = (cells.Min(c => c.x) + cells.Max(c => c.x)) / 2f;
            float z = (cells.Min(c => c.z) + cells.Max(c => c.z)) / 2f;
            var (tx, tz) = SiteFrame.FromUnity(camera.Target);
            // The rise is clamped: a target 3 m above its ground gives 3, one below its ground
            // gives 0, and one 9 m above gives 6.
            float rise = Mathf.Clamp(camera.Target.y - bootstrap.GroundY(tx, tz), 0f, 6f);
            return SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + rise, z);
        }

        // The glass parts of the panel, as viewport rects (0 to 1, y up from
        // the bottom): the parts the bloom's fit must keep its points out of.
        // A control that is shown but nearly transparent covers nothing.

        // The glass panels cover the bloom where they stand, once they are more than faintly
        // shown (the same 0.05 floor CoverCollector uses).
        const string BloomGlassClass = "glass";
        const float BloomGlassOpacity = 0.05f;

        private System.Collections.Generic.List<UnityEngine.Rect> BloomCovered()
        {
            var covered = new System.Collections.Generic.List<UnityEngine.Rect>();
            var size = root?.worldBound.size ?? Vector2.zero;
            // With no hud or no laid-out root size, nothing counts as covered.
            if (hud == null || size.x <= 0 || size.y <= 0) return covered;
            hud.Query(className: BloomGlassClass).ForEach(element =>
            {
                if (!ShownWithAncestors(element) || element.resolvedStyle.opacity < BloomGlassOpacity) return;
                var bounds = element.worldBound;
                if (bounds.width <= 1f || bounds.height <= 1f) return;
                // Viewport y grows upward and panel y downward, so y is flipped. On a 1000 px tall
                // root, an element from y 0 to 100 covers viewport y 0.9 to 1.
                covered.Add(UnityEngine.Rect.MinMaxRect(
                    bounds.xMin / size.x, 1f - bounds.yMax / size.y,
                    bounds.xMax / size.x, 1f - bounds.yMin / size.y));
            });
            return covered;
        }

        /// <summary>
        /// A point behind the camera (viewport z not positive) never counts as inside the part.
        /// </summary>
        private static bool InPart(UnityEngine.Camera view, UnityEngine.Vector3 point, UnityEngine.Rect part) =>
            view.WorldToViewportPoint(point) is var p && p.z > 0f && part.Contains(new UnityEngine.Vector2(p.x, p.y));

        /// <summary>
        /// On hide, the first call snapshots each child's inline opacity and visibility. A second
        /// hide while the list is non-empty keeps that first snapshot, so values that are already
        /// faded are never saved.
        /// </summary>
        private void SweepInterface(bool hide)
        {
            // Hidden, not displayed off, so the fade runs to its end. The root's
            // direct children are the interface, the dialog layer aside.
            if (hide && sweepFaded.Count == 0 && root != null)
                foreach (var child in root.Children())
                    if (child != dialogLayer)
                        sweepFaded.Add((child, child.style.opacity, child.style.visibility));
            // On show, visibility comes back at once, so the fade back in can be seen.
            if (!hide)
                foreach (var (element, _, visibility) in sweepFaded)
                    element.style.visibility = visibility;
            // sweepHides stays false when there is nothing to fade, for example when there is no
            // root.
            sweepHides = hide && sweepFaded.Count > 0;
        }

        private void StepSweepInterface()
        {
            if (sweepFaded.Count == 0) return;
            // sweepFade moves from 0 to 1 over 0.6 s when hiding and back over 0.4 s when showing.
            // At 60 fps each hiding frame adds about 0.028.
            sweepFade = Mathf.MoveTowards(sweepFade, sweepHides ? 1f : 0f,
                Time.unscaledDeltaTime / (sweepHides ? 0.6f : 0.4f));
            // The easing's own curve, the inverse for the return.
            float level = 1f - Mathf.SmoothStep(0f, 1f, sweepFade);
            foreach (var (element, opacity, visibility) in sweepFaded)
            {
                // A saved opacity that has a value scales the level; one set by keyword fades from
                // 1. At zero fade the saved style is put back exactly, keyword included.
                element.style.opacity = sweepFade <= 0f ? opacity : (opacity.keyword == StyleKeyword.Undefined ? opacity.value : 1f) * level;
                // Only a finished fade-out hides the elements.
                if (sweepHides && sweepFade >= 1f) element.style.visibility = Visibility.Hidden;
            }
            // The return done, the saved styles are back and the list clears.
            if (!sweepHides && sweepFade <= 0f) sweepFaded.Clear();
        }

        /// <summary>
        /// These test hooks expose the field opening's state. FieldOpeningHeldForTest is the only
        /// one that changes behaviour, by keeping OpenField from sending.
        /// </summary>
        public bool FieldOpeningHeldForTest { get; set; }

        public string FieldOpeningForTest => fieldOpening.ToString();
        public bool FieldOpeningRunningForTest => fieldOpening != FieldOpeningPart.Idle;
        public string FieldOpeningEndForTest { get; private set; }
        public int FieldOpenSendsForTest { get; private set; }
        public CameraView? FieldGateViewForTest { get; private set; }
        public bool FieldGateSeenForTest { get; private set; }
        public int FieldBirdsForTest { get; private set; }
        public int FieldBirdsLandedForTest { get; private set; }
        public bool FieldBirdsSeenForTest { get; private set; }
        public CameraView? FieldReturnViewForTest { get; private set; }
        public string FieldFlipStartForTest { get; private set; }
        public CameraView? FieldHighViewForTest { get; private set; }
        public float FieldFlipSecondsForTest { get; private set; }
        // The field's gates open: send the one message that turns the
        // field over to the player. Idempotent - one open, once.

        private void OpenField(string why)
        {
            // One open, and the site actually teaching one.
            var site = bootstrap.Site;
            // fieldOpenSent makes the send happen once, and the held flag stops it entirely.
            if (fieldOpenSent || FieldOpeningHeldForTest) return;
            // Without a won backyard, a field in the site's tutorial data, or a FieldOpening, the
            // retry on entry is cancelled as well.
            if (tutorial is not { IsBackyard: true, Won: true } ||
                site?.tutorial?.field is not { Count: > 0 } || bootstrap.FieldOpening == null)
            { fieldOpenOnEntry = false; return; }
            // No confirmed world yet: the send waits for the entry.
            if (controller.ConfirmedWorld == null) { fieldOpenOnEntry = true; return; }
            // Played past its open already: nothing to send.
            if (Tutorial.FieldOpen(site, controller.ConfirmedWorld))
            { fieldOpenOnEntry = false; return; }
            // Submit returns whether the send went out, the text kept below as the open's id, and
            // a failure reason.
            var (ok, text, reason) = controller.Submit(new JObject { ["type"] = "tutorial.openField" }, null, true);
            if (!ok)
            {
                // The send retries on the entry a moment later.
                Debug.Log($"Tutorial: the field's opening ({why}) was not sent: {reason}.");
                fieldOpenOnEntry = true;
                // The retry waits 2 s, because FollowFieldEntry ignores fieldOpenOnEntry until
                // fieldEntryAfter.
                fieldEntryAfter = Time.unscaledTime + 2f;
                return;
            }
            // Marked as sent and given its id before the sequence starts, so a repeat call returns
            // at the first check.
            fieldOpenSent = true;
            fieldOpenOnEntry = false;
            fieldOpenId = text;
            controller.FieldOpenPendingId = text;
            FieldOpenSendsForTest++;
            Debug.Log($"Tutorial: the field's opening sent ({why}).");
            // The opening's sequence starts with the send.
            StartFieldOpening();
        }

        // The won yard's field opens as the player enters it, once the
        // step has settled and no dialog, travel, cover or redraw is running.

        private void FollowFieldEntry()
        {
            // Besides the retry's own delay, the entry waits until 1.5 s have passed since
            // coachStepAt.
            if (!fieldOpenOnEntry || fieldOpenSent || Time.unscaledTime < fieldEntryAfter ||
                Time.unscaledTime - coachStepAt < 1.5f) return;
            if (tutorial is not { IsBackyard: true, Won: true } || winPending || DialogOpen ||
                !Surfaces.Active(SurfaceScope.Tutorial) ||
                bootstrap.Director is { Traveling: true } ||
                bootstrap.Director?.Cover is { Active: true } ||
                bootstrap.FieldOpening is { Redrawing: true }) return;
            // All the conditions above must hold on the same call. A blocked call simply returns,
            // and the next call checks again.
            OpenField("a won yard entered");
        }

        /// <summary>
        /// Every test hook and all per-opening state are reset first, so a second opening never
        /// reads the previous one's gate view, perches or bird landing time.
        /// </summary>
        private void StartFieldOpening()
        {
            var camera = bootstrap.CameraController;
            var opening = bootstrap.FieldOpening;
            FieldOpeningPartsForTest.Clear();
            FieldGateViewForTest = null;
            FieldGateSeenForTest = false;
            FieldBirdsForTest = FieldBirdsLandedForTest = 0;
            FieldGatesAfterArrivalForTest = float.NaN;
            FieldBirdsSeenForTest = false;
            fieldBirdPerches = Array.Empty<Vector3>();
            fieldBirdsLandedAt = -1f;
            FieldReturnViewForTest = null;
            fieldGateView = null;
            FieldFlipStartForTest = null;
            FieldFlipAtRiseForTest = float.NaN;
            FieldHighViewForTest = null;
            FieldFlipSecondsForTest = 0f;
            FieldFlipFadeForTest = float.NaN;
            FieldOpeningEndForTest = null;
            // Without an opening or a 3D camera, or with the flag or a seat, no parts run;
            // fieldLinePending is set instead.
            if (opening == null || camera == null || !camera.ViewCamera || camera.ViewCamera.orthographic || LaunchArguments.Has("-noCoachCamera") || RestSeated)
            {
                FieldOpeningEndForTest = "no sequence";
                fieldLinePending = true;
                Debug.Log("Tutorial: the field opens with no sequence (Mini, -noCoachCamera, a seat or no camera).");
                return;
            }
            // The view flown back to: where the camera is now.
            FieldReturnViewForTest = fieldReturnView = new CameraView(camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
            fieldOpeningAt = Time.unscaledTime;
            opening.HoldGates(0f);
            SweepInterface(true);
            // With no gate to descend to, the sequence starts at Rise instead of Descend.
            FieldPart(DescendToGate(camera, opening) ? FieldOpeningPart.Descending : FieldOpeningPart.Rising);
        }
        // The descent's target is the gate the tutorial's poses name; no name,
        // or a name not among the gates, takes the gate nearest ahead of the camera.
        private bool DescendToGate(ISiteCamera camera, IFieldOpening opening)
        {
            if (opening.Gates is not { Count: > 0 } gates) return false;
            string name = PosesOf(tutorial)?.FieldGate;
            int named = name == null ? -1 : GateNamed(gates, name);
            if (name != null && named < 0)
                Debug.LogWarning($"Camera: the tutorial's field gate {name} is not among the site's gates; the view takes the gate ahead.");
            // A name found at index 2 picks gate 2. A null or missing name picks GateAhead's
            // index, which is valid here because the list is non-empty.
            var gate = gates[named >= 0 ? named : GateAhead(gates, camera.Yaw)];
            float yaw = YawAlong(gate.Outward);
            // The view down the gate, fitted around it from its middle.
            var gateView = camera.FitView(gate.Middle, 0.45f, yaw, gate.Points, FieldGatePart, Array.Empty<Rect>(), 7f);
            // Capped at a close-up's distance.
            float zoom = Mathf.Min(gateView.Distance, 16f);
            // The gate's points and wall perches are kept for the later parts; StartGateBirds
            // flies birds to these perches.
            fieldGatePoints = gate.Points;
            fieldBirdPerches = gate.WallPerches;
            FieldGateViewForTest = fieldGateView = new CameraView(gateView.Target, zoom, 0.45f, yaw);
            CoachGuideTo(camera, gateView.Target, zoom, 0.45f, yaw, FieldDescendSeconds);
            Debug.Log($"Camera: the field's opening comes down to the gate, {zoom:0.0} m from it, over 1.8 s.");
            return true;
        }

        /// <summary>
        /// A linear search by Id in which the first match wins. A null list gives -1.
        /// </summary>
        public static int GateNamed(IReadOnlyList<FieldGate> gates, string id)
        {
            for (int i = 0; i < (gates?.Count ?? 0); i++)
                if (gates[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Picks the gate whose Outward has the largest dot product with the forward direction for
        /// this yaw. Ties keep the earlier gate, and an empty or null list gives -1.
        /// </summary>
        public static int GateAhead(IReadOnlyList<FieldGate> gates, float yaw)
        {
            var ahead = ForwardOf(yaw);
            int best = -1; float score = float.NegativeInfinity;
            for (int i = 0; i < (gates?.Count ?? 0); i++)
                if (Vector3.Dot(gates[i].Outward, ahead) is var d && d > score) { best = i; score = d; }
            return best;
        }

        private void StartGateBirds(ISiteCamera camera, IFieldOpening opening)
        {
            var eye = camera.ViewCamera;
            // Records whether every perch projects inside FieldSeenPart. This is computed before
            // the birds start.
            FieldBirdsSeenForTest = eye != null && fieldBirdPerches.Count > 0 && fieldBirdPerches.All(p => InPart(eye, p, FieldSeenPart));
            // Birds start from the camera's position, with 4.5 passed along. No camera or no
            // perches means zero birds.
            FieldBirdsForTest = eye != null && fieldBirdPerches.Count > 0
                ? opening.StartGateBirds(fieldBirdPerches, eye.transform.position, FieldBirdsPerchSeconds) : 0;
            // Zero birds, including when the opening started none, opens the gates at once.
            if (FieldBirdsForTest == 0)
            {
                // No birds to fly: the gates open at once.
                Debug.Log($"Tutorial: the field's opening has no birds at the gate ({fieldBirdPerches.Count} perches on the wall).");
                OpenGates(opening);
                return;
            }
            fieldBirdsLandedAt = -1f;
            FieldPart(FieldOpeningPart.Birds);
        }

        private void OpenGates(IFieldOpening opening)
        {
            FieldBirdsLandedForTest = opening.GateBirdsLanded;
            // Records the time spent in the Birds part: birds from 20 s and gates at 23.5 s give
            // 3.5. Opening straight from no birds gives 0.
            FieldGatesAfterArrivalForTest = fieldOpening == FieldOpeningPart.Birds ? (Time.unscaledTime - fieldPartAt) : 0f;
            FieldPart(FieldOpeningPart.Gates);
        }

        /// <summary>
        /// Every part change goes through here, so fieldPartAt always marks when the current part
        /// began, and the test list holds the parts in order.
        /// </summary>
        private void FieldPart(FieldOpeningPart part)
        {
            fieldOpening = part;
            fieldPartAt = Time.unscaledTime;
            FieldOpeningPartsForTest.Add(part.ToString());
            Debug.Log($"Tutorial: the field's opening: {part}.");
        }
    }
}
