/*
 * Drives scripted touches and tutorial states through the running game and records each result
 * with Check. GlobeTouchChecks feeds one-finger and two-finger gestures at screen points. It notes
 * the ground under a point with AnchorAt, projects that ground back with ScreenOf, and compares
 * the Earth's orientation, zoom and momentum against pixel and degree tolerances. GoatsFencedIn
 * waits for a goat to be shut inside the tutorial fence, then checks the coach line, instruction
 * and hex marks. It shoos the goats out in bursts while a nested coroutine logs every long camera
 * move. Both are coroutines and advance only when run by StartCoroutine or yielded from another
 * coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.World;
using UnityEngine;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Touch checks on the globe: a drag on the landing card's glass stays
        /// with the card, a drag keeps the ground under the finger, a flick
        /// glides briefly, a pinch zooms and a twist turns about the fingers.
        /// </summary>
        IEnumerator GlobeTouchChecks(Torlavex.Globe.GameDirector director)
        {
            var input = director.GlobeInput;
            var hud = director.Interface;
            float scale = Mathf.Max(0.01f, input.InterfaceScale());

            // The reference frame: the whole Earth, clear of everything.
            director.CaptureView(null);
            var card = hud.LandingCardForTest;
            yield return WaitFor(() => (card = hud.LandingCardForTest) != null, 5f);
            yield return Frames(HudJobsStopAsksAbove);
            var fit = GlobeFitCheck.Run(director, bootstrap.Interface);
            Check(fit.Item1, $"the start view shows the whole Earth inside the safe area, clear of Menu and the landing card ({fit.Item2})");
            CheckNoCreditText("the start view of the planet");

            // A swipe that starts on the glass of the card is not the Earth's.
            var glassCard = card;
            while (glassCard != null && !glassCard.ClassListContains("planet-card")) glassCard = glassCard.parent;
            // glassCard is null when no ancestor carries the planet-card class, so the panel is
            // null too and the whole glass search is skipped.
            var cardPanel = glassCard?.panel;
            // Converts panel units to viewport pixels by the ratio of widths: a 1080-pixel
            // viewport over a 540-unit panel gives 2, so the card point (100, 50) is pressed at
            // (200, 100). With no panel the factor stays 1.
            float toViewport = cardPanel != null ? input.ViewportWidth / Mathf.Max(1f, cardPanel.visualTree.layout.width) : 1f;
            Vector2? glassSpot = null;
            if (cardPanel != null)
            {
                var b = glassCard.worldBound;
                // Scans the card's bounds on an 8-unit grid, keeping 6 units inside every edge.
                // Rows run from the top and each row from the right edge inward. The first point
                // OnCardGlass accepts ends both loops through their HasValue tests.
                for (float y = b.yMin + 6f; y < b.yMax - 6f && !glassSpot.HasValue; y += 8f)
                    for (float x = b.xMax - 6f; x > b.xMin + 6f && !glassSpot.HasValue; x -= 8f)
                        if (OnCardGlass(new Vector2(x, y) * toViewport))
                            glassSpot = new Vector2(x, y) * toViewport;
            }
            Check(glassSpot.HasValue, $"the landing card has a spot of its own glass to press ({glassCard?.worldBound})");

            if (glassSpot.HasValue)
            {
                Vector2 glass = glassSpot.Value;
                // Orientation is taken before the touch so the angle afterward measures only the
                // turn this drag caused.
                var before = director.Globe.Orientation;
                // Touch id 1 carries every one-finger gesture here, and each gesture ends with
                // Ended before the next Began.
                yield return TouchEvent(1, BottomLeftCoachStaysVisible(glass), TouchPhase.Began);
                yield return Frames(1);
                // Six moves of 8 units end 48 units right of the start, the same point the Ended
                // event uses, so the lift adds no extra motion.
                for (int i = 1; i <= 6; i++)
                {
                    yield return TouchEvent(1, BottomLeftCoachStaysVisible(glass + new Vector2(8f * i, 0f)), TouchPhase.Moved);
                }
                yield return TouchEvent(1, BottomLeftCoachStaysVisible(glass + new Vector2(48f, 0f)), TouchPhase.Ended);
                yield return Frames(3);
                // Quaternion.Angle gives degrees. The check allows under 0.01° and also needs no
                // momentum, so a glide started by the release also fails.
                float turned = Quaternion.Angle(before, director.Globe.Orientation);
                Check(turned < 0.01f && !input.Flinging, $"a drag that starts on the landing card's glass leaves the Earth still: the card takes the finger (from {FormatPoint(glass)}, the Earth turned {turned:0.###}°)");
            }

            var c = input.EarthCenter;
            // r is the Earth's outline radius in pixels for its distance and the viewport height;
            // the drag, pinch and twist points below are placed as fractions of it.
            float r = GlobeMath.OutlineRadius(director.Globe.Distance, input.ViewportHeight);

            // West or east, whichever side no interface covers.
            bool covered = UnderInterface(c + new Vector2(-0.45f * r, -0.3f * r));
            // If the probe point on the left is under interface, s becomes -1, the start mirrors
            // to the right of center and the drag runs west. With r = 200 the start sits 90 px to
            // one side of center and 60 px off vertically.
            float s = covered ? -1f : 1f;
            string eastWest = covered ? "west" : "east";
            var fromAt = c + new Vector2(-0.45f * s * r, -0.3f * r);
            var drag = new Vector2(CloseLookDown * s * r, 0f);
            // AnchorAt gives null when the point misses the Earth. Otherwise it notes the ground
            // under the start so ScreenOf can project that same ground later.
            GlobeMath.Anchor? at = AnchorAt(fromAt);
            Check(at.HasValue, $"the drag starts on the Earth at {FormatPoint(fromAt)} (center {FormatPoint(c)}, radius {r:0} px)");
            Check(!UnderInterface(fromAt), $"the drag starts where no interface takes the finger (a drag {eastWest} from {FormatPoint(fromAt)})");
            if (at.HasValue)
            {
                GlobeMath.Anchor ground = at.Value;

                yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt), TouchPhase.Began);
                yield return Frames(1);
                for (int i = 1; i <= 12; i++)
                {
                    yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt + drag * i / FootstepsWalkSeconds), TouchPhase.Moved);
                }
                yield return Frames(2);
                // The ground's projection is compared with the intended final finger point fromAt
                // + drag and must be within 3 px.
                Vector2 off = ScreenOf(ground) - (fromAt + drag);
                Check(off.magnitude < 3f, $"a drag {eastWest} keeps the ground under the finger (off by {FormatPoint(off)} px after {Mathf.Abs(drag.x):0} px)");

                // A finger that rests before it lifts leaves the Earth where it is.
                yield return new WaitForSecondsRealtime(DecorFarMostInOneBin);
                yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt + drag), TouchPhase.Ended);
                yield return Frames(3);
                // The spot three frames after the lift is the baseline; more frames then show
                // whether momentum moved that ground by 1 px or more.
                Vector2 held = ScreenOf(ground);
                yield return Frames(HudJobsStopAsksAbove);
                Check(!input.Flinging && (ScreenOf(ground) - held).magnitude < 1f, $"a finger that rests before it lifts leaves the Earth still (moved {FormatPoint(ScreenOf(ground) - held)} px)");
            }

            // The flick: up to three tries, a lift whose frame outlasted the
            // momentum window is logged and flicked again.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Each try starts from a freshly captured view and five settling frames, and
                // re-anchors the ground at the same start, since earlier gestures have turned the
                // Earth.
                director.CaptureView(null);
                yield return Frames(5);

                GlobeMath.Anchor? flickAt = AnchorAt(fromAt);
                // If the start no longer hits the Earth, the flick is dropped and no check is
                // recorded.
                if (!flickAt.HasValue) break;
                GlobeMath.Anchor flickGround = flickAt.Value;
                yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt), TouchPhase.Began);
                yield return Frames(1);
                // Six moves cover the same distance as the twelve-step drag above in fewer frames,
                // so the release carries speed.
                for (int i = 1; i <= 6; i++)
                {
                    yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt + drag * i / 6f), TouchPhase.Moved);
                }
                // held is read before the lift, so the measured glide counts only motion from the
                // release onward.
                Vector2 held = ScreenOf(flickGround);
                yield return TouchEvent(1, BottomLeftCoachStaysVisible(fromAt + drag), TouchPhase.Ended);
                // The frame length right after the lift decides a retry: above 0.08 s with no
                // momentum seen, tries 1 and 2 are logged and repeated, while try 3 is checked
                // regardless.
                float liftFrame = Time.unscaledDeltaTime;
                bool reading = input.Flinging;
                if (!reading && liftFrame > 0.08f && attempt < 3)
                {
                    Debug.Log($"SelfTest: the flick's lift took a frame of {liftFrame * 1000f:0} ms, past the momentum's 80 ms: flick again");
                    continue;
                }
                float releasedAt = Time.realtimeSinceStartup;
                // Waits up to 3 s for the momentum to stop; the check then needs it stopped, so a
                // longer glide fails.
                yield return WaitFor(() => !input.Flinging, 3f);
                Vector2 turn = ScreenOf(flickGround) - held;
                // Multiplying by s makes glide positive in the drag direction on either side. For
                // example, turn (-30, 4) with s = -1 gives a glide of 30, which passes if 30 is
                // below 1.15 × MaxGlidePixels; the vertical 4 is under max(8, 15).
                float glide = turn.x * s;
                Check(reading
                    && !input.Flinging
                    && glide > 2f && glide < GlobeController.MaxGlidePixels * 1.15f
                    && Mathf.Abs(turn.y) < Mathf.Max(8f, glide * 0.5f),
                    $"a flick {eastWest} turns the Earth on {eastWest}, briefly (glide {FormatPoint(turn)} px, stopped after {Time.realtimeSinceStartup - releasedAt:0.00} s, momentum seen {reading}, lift frame {liftFrame * 1000f:0} ms, try {attempt})");
                break;
            }

            director.CaptureView(null);
            yield return Frames(5);

            Vector2 upwardFrom = c + new Vector2(SwayCalmLevel, DecorFarMostInOneBin) * r;
            GlobeMath.Anchor? upwardAt = AnchorAt(upwardFrom);
            // The pinch must bring Meters below 60 % of this value, so 20000 km must fall under
            // 12000 km. The ground between the fingers must also stay within 4 px.
            double metersBefore = input.Meters;
            if (upwardAt.HasValue)
            {
                GlobeMath.Anchor pinchGround = upwardAt.Value;
                Vector2 upwardSpan = new Vector2(LevelColourPlantElevation, 0f);
                Vector2 twistSpan = new Vector2(ShotPanSpeed, 0f);
                // The rotation argument 0 here against -45° in radians below is what separates the
                // pinch from the twist.
                yield return TwoFingers(BottomLeftCoachStaysVisible(upwardFrom), ScaledSpan(upwardSpan), ScaledSpan(twistSpan), 0f, HudJobsStopAsksAbove);
                yield return Frames(3);
                Vector2 drift = ScreenOf(pinchGround) - upwardFrom;
                Check(input.Meters < metersBefore * 0.6 && drift.magnitude < 4f,
                    $"a pinch outward zooms in about the point between the fingers ({metersBefore / 1000:0} → {input.Meters / 1000:0} km; that ground is off by {FormatPoint(drift)} px)");
            }
            else Check(false, $"the pinch point {FormatPoint(upwardFrom)} lies on the Earth");

            // Uses the live EarthCenter because the pinch moved the view. The two anchors, at the
            // point and a fixed offset to its right, define a ground direction whose screen angle
            // is read afterward.
            Vector2 rightFrom = input.EarthCenter + new Vector2(-0.2f * r, 0.1f * r);
            GlobeMath.Anchor? rightLeft = AnchorAt(rightFrom);
            GlobeMath.Anchor? rightRight = AnchorAt(rightFrom + new Vector2(OfflineStartSeconds, 0f));
            if (rightLeft.HasValue && rightRight.HasValue)
            {
                GlobeMath.Anchor left = rightLeft.Value;
                GlobeMath.Anchor right = rightRight.Value;
                float angle = 45f * Mathf.Deg2Rad;
                Vector2 span = new Vector2(70f, 0f);
                // The check expects that ground direction to turn between -25° and -50°, a band
                // around -45°.
                yield return TwoFingers(BottomLeftCoachStaysVisible(rightFrom), ScaledSpan(span), ScaledSpan(span), -angle, 12);
                yield return Frames(3);
                Vector2 leftAfter = ScreenOf(right) - ScreenOf(left);
                // y is negated before Atan2, so an after-vector of (50, 50) from a pair that
                // started level reads -45°.
                float turned = Mathf.Atan2(-leftAfter.y, leftAfter.x) * Mathf.Rad2Deg;
                // Only the left anchor, at the twist center, must stay within 6 px.
                Vector2 pointDrift = ScreenOf(left) - rightFrom;
                Check(turned < -25f && turned > -50f && pointDrift.magnitude < 6f,
                    $"a clockwise twist of 45° turns the view clockwise about the fingers ({turned:0.0}°; the point between them is off by {FormatPoint(pointDrift)} px)");
            }
            else Check(false, $"the twist point {FormatPoint(rightFrom)} lies on the Earth");

            director.CaptureView(null);
            yield return Frames(5);

            // Page points (y down) to the window (y up), and spans likewise.
            Vector2 BottomLeftCoachStaysVisible(Vector2 css) => new Vector2(css.x * scale, Screen.height - css.y * scale);
            Vector2 ScaledSpan(Vector2 css) => new Vector2(css.x * scale, -css.y * scale);
            bool UnderInterface(Vector2 css) => input.ScreenPointBlocked(BottomLeftCoachStaysVisible(css));
            // The ground under a page point, or null off the Earth.
            GlobeMath.Anchor? AnchorAt(Vector2 css) =>
                GlobeMath.ZoomAnchor(input.EarthNdc(css), director.Globe.Distance, input.Aspect, director.Globe.Orientation);
            // Where that ground shows now, in viewport units.
            Vector2 ScreenOf(GlobeMath.Anchor ground)
            {
                var projected = input.Project(ground.lat, ground.lon, false);
                return new Vector2((projected.Item1 + 1f) / 2f * input.ViewportWidth, (1f - projected.Item2) / 2f * input.ViewportHeight);
            }
            // Whether a press there lands on the card's own glass, not on one of its buttons.
            bool OnCardGlass(Vector2 css)
            {
                Vector2 screen = BottomLeftCoachStaysVisible(css);
                for (var e = cardPanel.Pick(UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(cardPanel, new Vector2(screen.x, Screen.height - screen.y))); e != null; e = e.parent)
                {
                    if (e is UnityEngine.UIElements.Button) return false;
                    if (e == glassCard) return true;
                }
                return false;
            }
            static string FormatPoint(Vector2 p) => $"({p.x:0.#}, {p.y:0.#})";
        }

        /// <summary>
        /// Step 4 with a goat shut inside the closed fence: the coach names the
        /// goat, the step asks for the Shoo that takes it out, and the camera
        /// makes no move while the goat is inside. tf-i7w4ug
        /// </summary>
        IEnumerator GoatsFencedIn(List<SiteData.Cell> patch, SiteData.TutorialData board)
        {
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;

            var coachMoves = new List<string>();
            bool watching = true;
            float watchFrom = Time.unscaledTime;
            // Observe polls every frame until watching is false. It reads only the last camera
            // move, so one move longer than 0.2 s that began after watchFrom is added again each
            // frame it remains the last; any such move makes the count nonzero. Every exit below
            // clears watching so it ends.
            IEnumerator Observe()
            {
                while (watching)
                {
                    if (camera.LastDuration > 0.2f && camera.LastStart >= watchFrom) coachMoves.Add(camera.LastDestination);
                    yield return null;
                }
            }
            StartCoroutine(Observe());

            FilmFrames film = null;
            // Filming needs both a capture directory and a window; otherwise only a log line is
            // written and film stays null.
            if (LaunchArguments.Has("-solderaGoatFilm"))
            {
                if (CaptureDirectory != null && !Application.isBatchMode)
                {
                    film = new FilmFrames(this, CaptureDirectory, "soldera-goat-inside-film");
                    film.Begin();
                }
                else Debug.Log("SelfTest: -solderaGoatFilm saves no film: it needs a window and -selfTestCaptures.");
            }
            yield return WaitFor(() => TutorialGuide.GoatsFenced(controller.ConfirmedWorld ?? controller.World, site, board).Count > 0, 20f);
            // Reads ConfirmedWorld when present, else World. No fenced goat is not a failure: it
            // is logged as not run and the watcher is stopped.
            var goats = TutorialGuide.GoatsFenced(controller.ConfirmedWorld ?? controller.World, site, board);
            if (goats.Count == 0)
            {
                Debug.Log($"SelfTest: no goat stood inside the closed fence (step {controller.Tutorial?.Step}); the goat-inside check did not run.");
                watching = false;
                yield break;
            }
            Debug.Log($"SelfTest: the fence closed round {string.Join(" ", goats)}.");
            yield return FramePatch(patch);
            yield return new WaitForSecondsRealtime(0.6f);
            // Read again after framing and 0.6 s, since a goat may have jumped out meanwhile.
            goats = TutorialGuide.GoatsFenced(controller.ConfirmedWorld ?? controller.World, site, board);
            if (goats.Count == 0)
            {
                Debug.Log("SelfTest: the goat left the fence before the check (a jump).");
                watching = false;
                yield break;
            }

            // Both fence and wood are accepted as the step held by the goat.
            string watchedKind = controller.Tutorial?.StepId;
            Check(watchedKind == "fence" || watchedKind == "wood",
                $"a goat inside the closed fence holds steps 3 and 4 (step {controller.Tutorial?.Step}; {string.Join(" ", goats)})");
            // Exact string match, so any change to the coach wording fails this check.
            Check(hud.CoachLine == "Uh oh, a goat got inside the fence! Let's shoo it out.",
                $"Aunty: a goat is inside the fence ({hud.CoachLine})");
            Check(hud.SolderaSituationForTest.GoatInside && hud.CoachDoForTest == GameText.SolderaDo(watchedKind, hud.SolderaSituationForTest),
                $"the instruction names the goat and Shoo ({hud.CoachDoForTest})");

            // Turns the fenced goat ids into their distinct currentIndex hexes, so two goats on
            // one hex count once; the pulsing marks must equal this count.
            var hexes = (controller.ConfirmedWorld ?? controller.World)["goats"].OfType<JObject>()
                .Where(g => goats.Contains((string)g["id"]))
                .Select(g => (string)g["currentIndex"]).Distinct().ToList();
            // The shoo card is handled only when it is the one on show.
            if (hud.TeachCardIdForTest == "shoo")
            {
                yield return SolderaCard("shoo", "the first goat shut inside the fence");
            }
            yield return WaitFor(() => bootstrap.SelectionMarks.TutorialPulsingHexes == hexes.Count, 3f);
            Check(bootstrap.SelectionMarks.TutorialPulsingHexes == hexes.Count,
                $"the guide marks the goats' hexes ({bootstrap.SelectionMarks.TutorialPulsingHexes} of {hexes.Count})");
            yield return SaveTutorialWindow("soldera-step-4-goat-inside");
            // Eight seconds with goats still inside give the watcher time to catch any camera
            // move.
            yield return new WaitForSecondsRealtime(8f);

            // Up to three shoo bursts, each rebuilt from the live World because a burst may free
            // only some goats. The loop stops early once none is fenced.
            for (int burst = 0; burst < 3 && TutorialGuide.GoatsFenced(controller.World, site, board).Count > 0; burst++)
            {
                var ids = TutorialGuide.GoatsFenced(controller.World, site, board);
                var owners = controller.World["goats"].OfType<JObject>()
                    .Where(g => ids.Contains((string)g["id"]))
                    .Select(g => (string)g["currentIndex"]).Distinct().ToList();
                yield return ShooGoatsIn(owners, "the goats inside the fence", true);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return WaitFor(() => TutorialGuide.GoatsFenced(controller.World, site, board).Count == 0, 10f);

            // With no tutorial, Step is null and the lifted comparison is false, so the check
            // fails.
            Check(controller.Tutorial?.Step >= 5, $"the shoo that takes the goats out ends the step (step {controller.Tutorial?.Step})");
            // With a film running, one more second passes before the watcher stops.
            if (film != null)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            // Clearing watching before reading coachMoves stops the list from growing during the
            // check.
            watching = false;
            Check(coachMoves.Count == 0,
                $"the coach makes no camera move while a goat is inside the closed fence ({(coachMoves.Count == 0 ? "none" : string.Join("; ", coachMoves))}; tf-i7w4ug)");
            yield return FramePatch(patch);
        }
    }
}
