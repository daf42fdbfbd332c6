/*
 * Runs several tutorial pieces of the HUD as polled state machines that share fields on this
 * partial class and time themselves with Time.unscaledTime. The field opening goes through fixed
 * parts in order: descend to the gate, wait for birds, swing the gates, wait for the site to show
 * the field drawn open, rise to a high view, flip, hold, and return. Any player move or lost
 * camera or site sends it to EndFieldOpening, which releases everything. The bonus lantern lesson
 * moves from Waiting to Card or Leading and then to Done, and it is recorded both on the device
 * and in the world. The file also swaps the coach's portraits, works out the fence lesson's step
 * and the corner to pulse, and builds the gesture intro overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Advances the opening by at most one part per call. Each part measures its own elapsed
        /// time from fieldPartAt in unscaled time, so timeouts keep running while the game's time
        /// scale is slowed or paused.
        /// </summary>
        private void StepFieldOpening()
        {
            IFieldOpening play = bootstrap.FieldOpening;
            SiteData site = bootstrap.Site;

            if (fieldOpening == FieldOpeningPart.Idle)
            {
                // While idle, a line held back by EndFieldOpening (fieldLinePending) is spoken
                // only once the site reports the field drawn open and no redraw is running. An
                // opening that was cut short still gets its line later this way.
                if (fieldLinePending && site?.FieldDrawnOpen == true && play?.Redrawing != true) SayFieldOpened();
                FollowFieldEntry();
                return;
            }

            ISiteCamera camera = bootstrap.CameraController;
            // A missing camera, opening or site ends the sequence instead of stepping on with
            // nulls.
            if (camera == null || play == null || site == null) { EndFieldOpening("the camera or the site left"); return; }
            // Control goes straight back to the player on any of three conditions: a camera move
            // after the opening began (LastPlayerMoveAt later than fieldOpeningAt), a live camera
            // gesture, or RestSeated.
            if (camera.LastPlayerMoveAt > fieldOpeningAt || camera.CameraGestureActive || RestSeated) { EndFieldOpening("the player moved"); return; }
            float elapsed = Time.unscaledTime - fieldPartAt;

            switch (fieldOpening)
            {
                case FieldOpeningPart.Descending:
                    // The descent is given 3.6 s. A stopped guide makes the next check see
                    // !Guiding, so the sequence goes on to the birds whether or not the camera
                    // reached the gate.
                    if (camera.Guiding && elapsed > 3.6f) camera.StopGuide("the field's descent to the gate took too long");
                    if (!camera.Guiding)
                    {
                        Camera eye = camera.ViewCamera;
                        // Records whether every gate point sits inside FieldSeenPart of the view.
                        // An empty point list or a missing camera gives false, and the value does
                        // not change the path taken.
                        FieldGateSeenForTest = eye != null && fieldGatePoints.Count > 0 && fieldGatePoints.All(
                            p => InPart(eye, p, FieldSeenPart));
                        StartGateBirds(camera, play);
                    }
                    break;

                case FieldOpeningPart.Birds:
                    // The landing time is stamped once, when the landed count first reaches
                    // FieldBirdsForTest; a negative value means not yet. The gates open 0.3 s
                    // after landing, or at FieldBirdsLatestSeconds if the birds never land.
                    if (fieldBirdsLandedAt < 0 && play.GateBirdsLanded >= FieldBirdsForTest) fieldBirdsLandedAt = Time.unscaledTime;
                    if ((fieldBirdsLandedAt >= 0 && Time.unscaledTime - fieldBirdsLandedAt >= FieldBirdsBeatSeconds)
                        || elapsed >= FieldBirdsLatestSeconds)
                        OpenGates(play);
                    break;

                case FieldOpeningPart.Gates:
                    // Eases the gates over 1.5 s. At elapsed 0.75 s, SmoothStep(0, 1, 0.5) gives
                    // 0.5, and past 1.5 s the value clamps to 1.
                    play.HoldGates(Mathf.SmoothStep(0, 1, elapsed / 1.5f));
                    if (elapsed >= 1.5f) FieldPart(FieldOpeningPart.Waiting);
                    break;

                case FieldOpeningPart.Waiting:
                    (string id, bool accepted, string why)? answer = controller.LastFieldOpenOutcome;
                    if (answer != null && !answer.Value.accepted && answer.Value.id == fieldOpenId
                        && !Tutorial.FieldOpen(site, controller.ConfirmedWorld))
                    { EndFieldOpening($"the authority refused it: {answer.Value.why}"); break; }
                    // The gates are released to the site's own state (null) before the rise
                    // starts. The whole wait is capped at 12 s.
                    if (site.FieldDrawnOpen && !play.Redrawing)
                    {
                        play.HoldGates(null);
                        RiseOverField(camera, site);
                        FieldPart(FieldOpeningPart.Rising);
                    }
                    else if (elapsed > FieldWaitSeconds) EndFieldOpening("the field was not drawn open in time");
                    break;

                case FieldOpeningPart.Rising:
                    // Caps the rise at 6 s from fieldRiseAt, so an unfinished guide cannot hold
                    // the flip back forever.
                    StopSlowRise(camera);
                    Camera view = camera.ViewCamera;
                    bool seen = view != null && fieldSeenPoints.Count > 0 && fieldSeenPoints.All(
                        p => InPart(view, p, FieldSeenPart));
                    // The flip starts when every field point is in view or the guide has ended.
                    // FieldFlipAtRiseForTest is the share of the 3 s rise used: a flip at 1.5 s
                    // gives 0.5.
                    if (seen || !camera.Guiding)
                    {
                        FieldFlipStartForTest = seen ? "the whole field in view" : "the rise ended";
                        FieldFlipAtRiseForTest = (Time.unscaledTime - fieldRiseAt) / FieldRiseSeconds;
                        FieldFlipSecondsForTest = play.StartFlip();
                        FieldPart(FieldOpeningPart.Flipping);
                    }
                    break;

                case FieldOpeningPart.Flipping:
                    StopSlowRise(camera);
                    // Samples the sweep fade once, halfway through the flip length that StartFlip
                    // returned; NaN means it has not been sampled yet.
                    if (float.IsNaN(FieldFlipFadeForTest) && elapsed >= FieldFlipSecondsForTest / 2) FieldFlipFadeForTest = sweepFade;
                    // Both the flip and any camera guide must be finished before the interface
                    // sweep is cleared and the line is said.
                    if (!play.Flipping && !camera.Guiding)
                    {
                        SweepInterface(false);
                        SayFieldOpened();
                        FieldPart(FieldOpeningPart.Holding);
                    }
                    break;

                case FieldOpeningPart.Holding:
                    // The high view is held for 0.6 s, then a 2 s guide takes the camera back to
                    // fieldReturnView.
                    if (elapsed >= FieldHoldSeconds)
                    {
                        CoachGuideTo(camera, fieldReturnView.Target, fieldReturnView.Distance,
                            fieldReturnView.Pitch, fieldReturnView.Yaw, FieldReturnSeconds);
                        FieldPart(FieldOpeningPart.Returning);
                    }
                    break;

                case FieldOpeningPart.Returning:
                    // The return is given 4 s. "arrived" is the one reason EndFieldOpening treats
                    // as needing no StopGuide.
                    if (camera.Guiding && elapsed > 4f) camera.StopGuide("the field's return took too long");
                    if (!camera.Guiding) EndFieldOpening("arrived");
                    break;
            }
        }

        /// <summary>
        /// The high view: far enough back to take in the yard and the field past the
        /// gates, and turned to look out from the yard over the field.
        /// </summary>
        private void RiseOverField(ISiteCamera camera, SiteData site)
        {
            // Yard ids are kept only if they are non-null and present in the site's cells, and
            // field ids only if present. Ids that are not drawn on this site are dropped before
            // any point or middle is computed.
            List<string> yard = tutorial.Site.yard.Where(id => id != null && site.CellsByIndex.ContainsKey(id)).ToList();
            List<string> seen = site.tutorial.field.Where(site.CellsByIndex.ContainsKey).ToList();
            List<string> everything = yard.Concat(seen).ToList();
            List<Vector3> blooms = BloomPoints(everything);
            // fieldRiseAt and fieldSeenPoints are set before the early return, so the Rising
            // part's 6 s cap and its seen test still have values when no guide is started.
            fieldRiseAt = Time.unscaledTime;
            fieldSeenPoints = BloomPoints(seen);
            // With no yard, no field or no bloom points, no guide starts here, and the Rising part
            // moves on as soon as the camera reports it is not guiding.
            if (yard.Count == 0 || seen.Count == 0 || blooms.Count == 0) return;

            Vector3 target = BloomMiddle(everything, camera);
            Vector3 outward = HexesMiddle(site, seen) - HexesMiddle(site, yard);
            // Faces from the yard's middle toward the field's middle when they are more than 1
            // unit apart (sqrMagnitude > 1); closer than that, the direction is unreliable and the
            // current yaw is kept.
            float yaw = outward.sqrMagnitude > 1 ? YawAlong(outward) : camera.Yaw;
            // Fits the yard and the field at pitch 1 along that yaw, starting from at least 20 m
            // or the current distance if that is larger.
            float distance = camera.FitDistance(target, 1f, yaw, blooms, SweepFree,
                Mathf.Max(20f, camera.Distance));
            CameraView high = new CameraView(target, distance, 1f, yaw);
            FieldHighViewForTest = high;
            // When a gate view was recorded, the rise passes through the RiseBack waypoint so it
            // leaves the gate smoothly; otherwise it is a direct coach guide. Both take 3 s.
            if (fieldGateView is CameraView gate)
                camera.GuideThrough(new[] { RiseBack(gate, high), high }, FieldRiseSeconds);
            else CoachGuideTo(camera, target, distance, 1f, yaw, FieldRiseSeconds);
            Debug.Log($"Camera: the field's opening rises to {distance:0} m over {FieldRiseSeconds:0.0} s, looking out over the field.");
        }

        /// <summary>How far to turn to face along <paramref name="direction"/>, flat on the ground.</summary>
        public static float YawAlong(Vector3 direction) => Mathf.Atan2(-direction.x, direction.z);
        /// <summary>Where a yaw looks, flat along the ground.</summary>
        public static Vector3 ForwardOf(float yaw) => new Vector3(-Mathf.Sin(yaw), 0, Mathf.Cos(yaw));

        /// <summary>
        /// The view the rise passes through on its way from the gate to the high view:
        /// a fifth of the way along in target and turn, between the two in distance
        /// and pitch.
        /// </summary>
        public static CameraView RiseBack(CameraView gate, CameraView high)
        {
            // DeltaAngle takes the shorter way round. A gate yaw of 170° and a high yaw of -170°
            // give a turn of 20°, not -340°, so the waypoint turns 4°. The distance is the
            // geometric mean: 10 m and 40 m give 20 m.
            float turn = Mathf.DeltaAngle(gate.Yaw * Mathf.Rad2Deg, high.Yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            return new CameraView(Vector3.Lerp(gate.Target, high.Target, FieldRiseBackShare),
                Mathf.Sqrt(gate.Distance * high.Distance), (gate.Pitch + high.Pitch) / 2,
                gate.Yaw + turn * FieldRiseBackShare);
        }

        private void StopSlowRise(ISiteCamera camera)
        {
            // Used in both Rising and Flipping, so the flip's camera move shares the same 6 s
            // limit measured from the start of the rise.
            if (camera.Guiding && Time.unscaledTime - fieldRiseAt > 6f) camera.StopGuide("the field's rise took too long");
        }

        private static Vector3 HexesMiddle(SiteData site, List<string> hexes)
        {
            Vector3 sum = Vector3.zero;
            // Sums the cell positions at ground height. An empty list returns the zero vector
            // instead of dividing by zero.
            foreach (string hex in hexes) sum += SiteFrame.ToUnity(site.CellsByIndex[hex].x, 0, site.CellsByIndex[hex].z);
            return hexes.Count > 0 ? sum / hexes.Count : sum;
        }

        /// <summary>
        /// The opening ends: a guide still moving is let go unless it arrived, the flip
        /// and the gates are released, the sweep is cleared, and the part returns to idle.
        /// </summary>
        private void EndFieldOpening(string why)
        {
            IFieldOpening play = bootstrap.FieldOpening;
            // Only the parts in which the opening drives the camera stop a guide. Idle, Birds,
            // Gates, Waiting and Holding leave the camera as it is.
            if (fieldOpening is FieldOpeningPart.Descending or FieldOpeningPart.Rising or FieldOpeningPart.Flipping or FieldOpeningPart.Returning
                && why != "arrived") bootstrap.CameraController?.StopGuide($"the field's opening ended ({why})", false);
            play?.StopFlip();
            play?.HoldGates(null);
            // Birds are stopped only when the lesson uses them (FieldBirdsForTest above zero).
            if (FieldBirdsForTest > 0 && play != null) play.StopGateBirds(false);
            SweepInterface(false);
            fieldOpening = FieldOpeningPart.Idle;
            FieldOpeningEndForTest = why;
            FieldOpeningPartsForTest.Add(FieldOpeningPart.Idle.ToString());
            // Hands the line to the idle branch, which says it once the field shows open;
            // SayFieldOpened clears the flag.
            fieldLinePending = true;
            Debug.Log($"Tutorial: the field's opening ended ({why}).");
            dirty = true;
        }

        private void SayFieldOpened()
        {
            fieldLinePending = false;
            // Keyed "field-opened" through SayOnce, so a later opening or the idle branch does not
            // repeat it.
            if (tutorial != null) SayOnce("field-opened", "Now we can restore the whole field, out to the trees.");
        }

        /// <summary>Called as a new yard begins, so nothing is left over from the last.</summary>
        private void ResetFieldOpening()
        {
            // A running opening is ended first, so its camera guide, gates and sweep are released
            // before the per-yard fields are cleared.
            if (fieldOpening != FieldOpeningPart.Idle) EndFieldOpening("the yard was left or started over");
            if (FieldBirdsForTest > 0) bootstrap.FieldOpening?.StopGateBirds(true);
            fieldOpenSent = fieldOpenOnEntry = fieldLinePending = false;
            fieldGatePoints = Array.Empty<Vector3>();
            fieldBirdPerches = Array.Empty<Vector3>();
            fieldGateView = null;
            fieldSeenPoints = new List<Vector3>();
            fieldOpenId = null; fieldEntryAfter = 0;
        }

        // --- the bonus lesson: make lanterns --------------------------------

        /// <summary>Where the bonus lesson stands in this session; each change is logged.</summary>
        private BonusState bonusState
        {
            get => bonusStateNow;
            set
            {
                // Assigning the current value does nothing, so the log records only real changes,
                // together with the world record and the device mark at that moment.
                if (value == bonusStateNow) return;
                Debug.Log($"Tutorial: bonus lesson {bonusStateNow} to {value} (world {(tutorial?.BonusDone(BonusLesson) ?? false ? "recorded" : "unrecorded")}, " +
                    $"device {(tutorial != null && TutorialProgress.Said(tutorial.Id, BonusCardId) ? "marked" : "unmarked")}).");
                bonusStateNow = value;
            }
        }

        /// <summary>Lets a test skip the wait for the first night.</summary>
        public bool BonusNightForTest { get; set; }
        /// <summary>True while the lesson's card is open, unfolded.</summary>
        public bool BonusCardOpenForTest => teachDialog != null && teachStep == BonusCardId && !teachShrinking;
        public bool BonusLeadingForTest => BonusLeading;
        public bool BonusDoneForTest => bonusState == BonusState.Done;
        public VisualElement BonusNextForTest => BonusLeading ? teachChainShown : null;
        /// <summary>True once the win card has been shown and is no longer pending.</summary>
        public bool WinShownForTest => winShown && !winPending;
        private bool BonusLeading => bonusState == BonusState.Leading;
        private bool BonusSkippedNow => bonusState == BonusState.Done;
        /// <summary>The first listed decor look in the bonus group.</summary>
        private static string BonusItem => DecorLooks.Ordered.FirstOrDefault(look => look.Group == BonusGroup && DecorLooks.Listed(look))?.Id;
        /// <summary>
        /// Either record counts: the world's lesson record or the device mark for the card.
        /// </summary>
        private bool BonusRecorded => tutorial.BonusDone(BonusLesson) || TutorialProgress.Said(tutorial.Id, BonusCardId);

        /// <summary>Follows the lead once the card has been taken, and otherwise sees whether this is the moment to open the card.</summary>
        private void BonusRefresh()
        {
            // Outside a won backyard, the lesson resets to Waiting, so it can start again once
            // both hold.
            if (!tutorial.IsBackyard || !tutorial.Won) { bonusState = BonusState.Waiting; bonusSawDecor = false; return; }
            if (bonusState == BonusState.Leading) { BonusLeadWatch(); return; }
            if (bonusState != BonusState.Waiting) return;
            // Already recorded on either side: the lesson is Done without opening the card.
            if (BonusRecorded) { bonusState = BonusState.Done; return; }
            if (!controller.DecorateOpen || !SiteController.BonusLightsInApp) return;
            // The card waits for a clear moment: coach visible, no dialog, win card shown and
            // settled, not leaving for the first run, no cover, and the tutorial surface active.
            if (coachHidden || DialogOpen || winPending || !winShown || leavingForFirstRun || !CoachCardCanArrive
                || !Surfaces.Active(SurfaceScope.Tutorial)) return;
            if (fieldOpenOnEntry || fieldOpening != FieldOpeningPart.Idle) return;
            if (!BonusNight()) return;
            BonusChainStart();
            // If OpenTeach fails, the state stays Waiting and the checks run again on the next
            // refresh.
            if (!OpenTeach(BonusCardId, TeachTarget() != null && TeachSmallOpacity(false) > .5f)) return;
            bonusState = BonusState.Card;
            // Recorded as soon as the card opens, so closing or skipping it still counts as done.
            BonusRecord();
        }

        /// <summary>True when it is now the first night (unless a test skips that wait) and dark at this site.</summary>
        private bool BonusNight()
        {
            ISiteLighting site = bootstrap.Lighting;
            SiteSeasons seasons = site?.Seasons;
            // Without live seasons there is no night, so the card never opens.
            if (seasons == null || !seasons.Live) return false;
            double latitude = TutorialSky.LatitudeOf(seasons.Site);
            double day;
            // If no day can be worked out for now, it is not night.
            if (TutorialSky.Days(seasons.Field, seasons.NowMs, tutorial, latitude) is double atFiveAm) day = atFiveAm; else return false;
            // Unless the test flag is set, the day must fall in the first night's span [dusk0,
            // dawn0). The dark check then uses the whole day number and the site's hour.
            if (!BonusNightForTest && !(TutorialSky.FirstNight(seasons.Field, tutorial, latitude) is (double dusk0, double dawn0)
                && !(day < dusk0 || day >= dawn0))) return false;
            return TutorialSky.NightHour(Math.Floor(day), site.hour, latitude);
        }

        private void BonusRecord()
        {
            // The device mark comes first. The world submission is sent only while the world lacks
            // the record, and a refusal is logged but not retried here.
            TutorialProgress.MarkSaid(tutorial.Id, BonusCardId);
            if (tutorial.BonusDone(BonusLesson)) return;
            var (accepted, _, why) = controller.Submit(new JObject { ["type"] = "tutorial.bonus", ["lesson"] = BonusLesson }, null, true);
            if (!accepted) Debug.Log($"Tutorial: the bonus lesson's record was refused ({why}).");
        }

        /// <summary>
        /// Clears what the lead watches (the lantern pick, decor state, chain hint), so a new lead
        /// starts from nothing.
        /// </summary>
        private void BonusChainStart()
        {
            teachLanternPicked = false;
            teachDecorAtStart = null;
            teachChainShown = null; teachChainAt = 0;
            bonusSawDecor = false;
        }

        private void BonusLead() { BonusChainStart(); bonusState = BonusState.Leading; }
        private void BonusSkipped() { bonusState = BonusState.Done; ClearPulses(); }
        /// <summary>
        /// Closing finishes the lesson only from Card. If the player chose to be led, Leading is
        /// kept.
        /// </summary>
        private void BonusCardClosed() { if (bonusState == BonusState.Card) bonusState = BonusState.Done; }
        private void BonusOpenAgain() { if (OpenTeach(BonusCardId, false)) bonusState = BonusState.Card; }

        /// <summary>The bonus lesson's own ending: a lantern was picked up, or the player left decorating after having been in it.</summary>
        private void BonusLeadWatch()
        {
            // Picking a lantern ends the lesson. Before the player enters decorating nothing
            // happens; after entering, leaving decorating ends it.
            if (teachLanternPicked) { bonusState = BonusState.Done; return; }
            if (controller.DecorMode) { bonusSawDecor = true; return; }
            if (bonusSawDecor) bonusState = BonusState.Done;
        }

        /// <summary>
        /// Drops back to Waiting, where BonusRecorded then usually moves it to Done.
        /// </summary>
        private void BonusLeft() { bonusState = BonusState.Waiting; bonusSawDecor = false; }
        private void BonusTabShown(string group)
        {
            // Opening the bonus group's tab unprompted in a won backyard counts as doing the
            // lesson, so the card will not open later.
            if (group != BonusGroup || tutorial == null || !tutorial.IsBackyard || !tutorial.Won
                || bonusState != BonusState.Waiting || BonusRecorded) return;
            bonusState = BonusState.Done;
            BonusRecord();
        }
        private bool CoachCardCanArrive => Surfaces.Active(SurfaceScope.Tutorial) && bootstrap.Director?.Cover.Active != true;

        private void ReadCoachFaces()
        {
            if (coachFacesRead) return;
            coachPicture1 = ImageOrLater(CoachFacePicture1);
            coachPicture2 = ImageOrLater(CoachFacePicture2);
            // While either picture is still loading, coachFacesRead stays false, so later calls
            // try again until both loads have finished.
            if (imageLoads.ContainsKey(CoachFacePicture1) || imageLoads.ContainsKey(CoachFacePicture2)) return;
            coachFacesRead = true;
            if (coachPicture1 == null && coachPicture2 == null)
                Debug.Log("Aunty's portraits are not in this build: her card shows the speech bubble. unity/tools/site-exports.sh copies them from the build host's private folder.");
            ApplyCoachFaces();
        }

        private void ApplyCoachFaces()
        {
            // && binds tighter than ||: this returns when the faces are unread, or when both
            // pictures are missing. The bubble is hidden only if at least one picture exists.
            if (!coachFacesRead || coachPicture1 == null && coachPicture2 == null) return;
            coachFace.SetPictures(coachPicture1, coachPicture2);
            Show(coachBubble, false);
            frCoachFace?.SetPictures(coachPicture1, coachPicture2);
            if (frCoachFaceCell != null) Show(frCoachFaceCell, true);
            teachFace?.SetPictures(coachPicture1, coachPicture2);
            if (teachFace != null && teachPrint != null) Show(teachPrint, true);
        }

        /// <summary>Shifts to the other picture when the coach says a new line, at most once every eight seconds.</summary>
        private void RefreshCoachFace(string line)
        {
            ReadCoachFaces();
            // The same line again changes nothing. The first line is only remembered, and later
            // lines shift the face only while the coach is shown and at least 8 s after the last
            // shift.
            if (line == coachFaceLine) return;
            bool firstLine = coachFaceLine == null;
            coachFaceLine = line;
            if (!firstLine && !coachHidden && Time.unscaledTime - coachFaceShiftAt >= CoachFaceRest) ShiftCoachFace();
        }

        private void ShiftCoachFace()
        {
            coachFaceShiftAt = Time.unscaledTime;
            // Flips between the two pictures, and the touch frame, if present, follows the same
            // choice.
            coachFaceSecond = !coachFaceSecond;
            coachFace.ShowSecond(coachFaceSecond);
            frCoachFace?.ShowSecond(coachFaceSecond);
        }

        /// <summary>How many of the coach's two pictures are loaded.</summary>
        public int CoachFacePicturesForTest => (coachPicture1 != null ? 1 : 0) + (coachPicture2 != null ? 1 : 0);
        /// <summary>Whether the second picture is the one showing.</summary>
        public bool CoachFaceSecondForTest => coachFaceSecond;
        public (VisualElement, VisualElement)? CoachFaceForTest
        {
            // Reports the touch frame while touch is active and the desktop frame otherwise; null
            // if that frame was not built.
            get { CoachFace frame = touchActive ? frCoachFace : coachFace; return frame == null ? null : (frame.First, frame.Second); }
        }
        /// <summary>The note that replaces the face while the coach is away.</summary>
        public VisualElement CoachFaceHiddenNoteForTest => (touchActive ? frCoachFace : coachFace)?.HiddenNote;
        public VisualElement CoachBubbleForTest => coachBubble;
        public void ShiftCoachFaceForTest() => ShiftCoachFace();
        /// <summary>Stops the blend between the two pictures coming to an end, or sets it again.</summary>
        public void HoldCoachFaceBlendForTest(float? opacity)
        {
            foreach (CoachFace frame in new[] { coachFace, frCoachFace })
                if (frame is not null)
                {
                    // A null opacity restores the stylesheet's transition and opacity. A value
                    // sets a zero transition and fixes the opacity, freezing the blend.
                    frame.Second.style.transitionDuration = opacity == null
                        ? new StyleList<TimeValue>(StyleKeyword.Null) : new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0) });
                    frame.Second.style.opacity = opacity ?? new StyleFloat(StyleKeyword.Null);
                }
        }

        public string FencePulseForTest { get; private set; }

        /// <summary>How many more fence lines the free wood can pay for; unlimited when the economy is off or the cost is unknown.</summary>
        private int FencePaidLines(IReadOnlyDictionary<string, long> values, bool economy)
            => economy && values != null && values.TryGetValue("fence.buildWood", out long cost) && cost > 0
                ? (int)Math.Min(int.MaxValue, controller.FenceWoodFree() / cost) : int.MaxValue;

        /// <summary>The fence lesson's step, found from the state; unless quiet, the corner to pulse is added to <paramref name="marks"/>.</summary>
        private GameText.FencePart FenceLesson(JObject world, List<string> ring, IEnumerable<string> patch,
            int paidLines, bool quiet, ref List<string> marks)
        {
            // Any fence job in the queue counts as running, whichever ring it belongs to.
            bool running = controller.Jobs.Handles.Any(job => job.Verb == JobVerb.Fence);
            // no ring to teach
            if (ring == null || ring.Count < 3) return running ? GameText.FencePart.Running : GameText.FencePart.Select;

            var standing = SiteRules.FenceLines(world);
            int n = ring.Count;
            // A post already standing: the loop closes when the line reaches it.
            var posts = new HashSet<string>((world?["fencePosts"] as JArray ?? new JArray()).Select(p => (string)p), StringComparer.Ordinal);
            bool fx(string post) => posts.Contains(post);
            // The post before this one on the ring, so a path of one corner walks the ring's own way.
            string Hex(string post) => ring.IndexOf(post) is var i && i >= 0 ? ring[(i - 1 + n) % n] : null;
            // A line between two posts that already stands costs nothing.
            static bool Available(HashSet<string> lines, string a, string b) => lines.Contains(SiteRules.SegmentKey(a, b));
            // The ring's first corner that passes fx, falling back to its first corner.
            string first = ring.FirstOrDefault(fx) ?? ring[0];
            GameText.FencePart step;
            string pulse;
            var corners = controller.PathActive ? controller.PathCorners : null;
            // With a path being drawn, the step follows the legs built: 0 gives Handshake, 1 gives
            // Free, 2 or more give Confirm. The pulse is the next corner the standing lines and
            // paid lines still allow.
            if (corners != null && corners.Count > 0)
            {
                string end = corners[corners.Count - 1].index;
                int built = controller.PathLegsBuilt;
                step = built <= 0 ? GameText.FencePart.Leg1 : built == 1 ? GameText.FencePart.Leg2 : GameText.FencePart.Finish;
                // The corner before the end, or Hex(end) when the path has a single corner.
                string second = corners.Count >= 2 ? corners[corners.Count - 2].index : Hex(end);
                pulse = Play.FenceCoach.NextCorner(ring, end, second, fx,
                    (a, b) => Available(standing, a, b), paidLines);
                // a path with nothing left to build stops
                if (pulse == null) step = GameText.FencePart.Stop;
            }
            else if (running) { step = GameText.FencePart.Running; pulse = null; }
            else if (controller.Selection.Count == 1 && controller.Selection.Contains(first)) { step = GameText.FencePart.Press; pulse = first; }
            else { step = GameText.FencePart.Select; pulse = first; }

            // When quiet or with nothing to pulse, only the step is returned, and CoachRing and
            // marks are left untouched.
            if (pulse == null || quiet) return step;
            // the press step records no pulse
            if (step != GameText.FencePart.Press) FencePulseForTest = pulse;
            // Replaces the coach ring and the marks: the patch plus the pulsed corner.
            controller.CoachRing = ring.Where(fx).ToList();
            marks = patch.Append(pulse).ToList();
            return step;
        }

        /// <summary>
        /// While the intro is up: the panels stay shut only whilst one of the two
        /// edge lessons is the thing being taught.
        /// </summary>
        private bool GestureIntroFoldsPanels => gestureShown && gestureIntro.Active
            && gestureIntro.Step is GestureLessonStep.LeftEdge or GestureLessonStep.RightEdge;
        // --- the first-run gesture intro ---

        /// <summary>True while the first-run intro is running.</summary>
        public bool GestureIntroActive => gestureIntro.Active;
        /// <summary>Whether the intro is running and being shown.</summary>
        private bool GestureIntroShown => gestureIntro.Active && gestureShown;
        /// <summary>Whether the intro is running and being shown. For tests.</summary>
        public bool GestureIntroActiveForTest => GestureIntroShown;
        /// <summary>The lesson's current step. For tests.</summary>
        public GestureLessonStep GestureIntroStepForTest => gestureIntro.Step;
        public string GestureIntroPromptForTest => gestureText?.text;
        public Button GestureIntroSkipForTest => gestureSkip;
        public VisualElement GestureIntroCanvasForTest => gestureCanvas;
        /// <summary>A side's slider rectangle in canvas coordinates.</summary>
        public Rect GestureIntroSliderForTest(bool right) => right ? gestureRightSlider : gestureLeftSlider;
        /// <summary>The intro's input rectangle, in canvas coordinates.</summary>
        public Rect GestureIntroInputAreaForTest => gestureInputArea;
        /// <summary>Draws the slider outlines directly.</summary>
        public void GestureIntroOutlineForTest(Rect left, Rect right) => gestureCanvas?.Outline(left, right);
        public void GestureIntroTouchMarkForTest(Vector2? at) => gestureCanvas?.TouchMark(at);
        /// <summary>Starts the lesson through the same path a first open takes.</summary>
        public void StartGestureIntroForTest(bool replay = true) => StartGestureIntro(replay);

        private void BuildGestureIntro()
        {
            // The root starts hidden (display None). Every element except the skip button ignores
            // picking, so touches reach what lies underneath the overlay.
            gestureRoot = new VisualElement { name = "gesture-intro", pickingMode = PickingMode.Ignore };
            gestureRoot.AddToClassList("gesture-intro-root");
            gestureRoot.style.display = DisplayStyle.None;

            gestureCanvas = new GestureOverlayCanvas { name = "gesture-intro-canvas", pickingMode = PickingMode.Ignore };
            gestureCanvas.AddToClassList("gesture-intro-canvas");
            gestureRoot.Add(gestureCanvas);

            gesturePanel = new VisualElement { name = "gesture-intro-panel", pickingMode = PickingMode.Ignore };
            gesturePanel.AddToClassList("gesture-intro-panel");

            gesturePill = new VisualElement { name = "gesture-intro-pill", pickingMode = PickingMode.Ignore };
            gesturePill.AddToClassList("gesture-intro-pill");
            gestureText = new Label { name = "gesture-intro-text", pickingMode = PickingMode.Ignore };
            gestureText.AddToClassList("gesture-intro-text");
            gesturePill.Add(gestureText);
            gestureDots = new GestureProgressDots { name = "gesture-intro-dots", pickingMode = PickingMode.Ignore };
            gestureDots.AddToClassList("gesture-intro-dots");
            gesturePill.Add(gestureDots);
            gesturePanel.Add(gesturePill);

            gestureSkip = new Button(() => SkipGestureIntro()) { name = "gesture-intro-skip", text = "Skip" };
            // Not focusable, so it does not take keyboard focus, yet it still takes pointer clicks
            // (Position).
            gestureSkip.focusable = false; gestureSkip.pickingMode = PickingMode.Position;
            gestureSkip.AddToClassList("gesture-intro-skip");
            UiClicks.Soft(gestureSkip);
            gesturePanel.Add(gestureSkip);

            gestureRoot.Add(gesturePanel);
            // Added to the overlay layer, so the intro draws above the rest of the HUD.
            overlayLayer.Add(gestureRoot);
        }
    }
}
