/*
 * Drives the viewer from the planetary view down to a site with simulated input, and checks that
 * no credit or attribution text appears while zooming or during the entry. It first returns to the
 * globe, waits for loading and the landing card, then checks and photographs the planet before and
 * after opening the credits from the menu. It then turns the globe toward the project. Each loop
 * pass pinches or turns the mouse wheel at the project's screen point, and collects any credit
 * text into one of two sets, chosen by whether the entry has begun. Afterwards it reports the zoom
 * text, the entry start, the landing and the entry text, then repeats the credit checks at the
 * site.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.Globe;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// Credits start on the planetary view, then the view zooms into the site's project
        /// until the entry starts and lands on the site, where the credits open once more.
        /// Screenshots record each zoom decade and the entry, and no credit or attribution
        /// text may appear on screen while zooming in or during the entry.
        IEnumerator CreditsDescent()
        {
            var director = bootstrap.Director;
            // Without a director nothing below can run, so the failure is recorded and the
            // coroutine ends.
            if (director == null) { Check(false, "the travel director exists"); yield break; }
            // Read once, so one run uses either pinches or the wheel throughout.
            var touchTravel = playTouch;
            var siteId = bootstrap.siteId;
            var credited = director.Globe.Data.ProjectById(siteId);
            Check(credited != null, "the globe has the project of the site (" + siteId + ")");
            if (credited == null) yield break;
            director.SiteInterface.CloseDialogsForTest();
            director.ReturnToGlobe();
            // The wait ends after SwayPopLimit even when the view never switches; the next check
            // turns that timeout into a failure.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, SwayPopLimit);
            Check(director.Current == GameDirector.Mode.Globe, "the globe button returns to the planetary view");
            if (director.Current != GameDirector.Mode.Globe) yield break;
            yield return WaitFor(() => director.GlobeInput != null && !director.Globe.Loading, 10f);
            var travelInput = director.GlobeInput;
            // Every run starts the zoom from the same distance: a radius of 3.15 converted to
            // meters.
            travelInput.SetMeters(GlobeMath.RadiusToMeters(3.15f));
            yield return Frames(40);
            var landing = director.Interface.LandingCardForTest;
            yield return WaitFor(() => landing != null && Displayed(landing), 5f);
            yield return Frames(HudJobsStopAsksAbove);
            CheckNoCreditText("the planetary view", null);
            yield return ScreenPicture("credits-1-planet");
            yield return CreditsFromMenu("the planetary view", "credits-2-planet-menu");
            // Maps the unit direction of the project's center onto Vector3.forward, which turns
            // the globe so the project lies along that axis.
            director.Globe.Orientation = GlobeMath.FromUnitVectors(
                GlobeMath.LatLonToSphere(credited.center.lat, credited.center.lon, 1d).normalized, Vector3.forward);
            yield return Frames(HudJobsStopAsksAbove);

            // Called on every pass, because each zoom step moves the globe and the camera.
            Vector2 ProjectOnScreen()
            {
                // The globe turns its Earth group, so the aim comes from the globe's own projection, in pixels.
                var (x, y, _) = director.GlobeInput.Project(credited.center.lat, credited.center.lon, false);
                return new Vector2((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height);
            }

            // Zoom in on the project until the entry starts, then follow it down to the site.
            var siteScale = Mathf.Max(0.01f, travelInput.InterfaceScale());
            var creditZoomText = new HashSet<string>();
            var creditEntryText = new HashSet<string>();
            // Starts at 1 and becomes -1 if the first wheel turn zoomed out.
            var wheelDirection = 1f;
            // Holds the decades already photographed, so each power of ten of altitude gets at
            // most one picture.
            var zoomPicturesByDecade = new HashSet<int>();
            var firstTurn = true;
            var creditZoomSteps = 0;
            // A negative value means the entry has not started yet.
            var entryStartedAt = -1f;
            var nextEntryCapture = 0f;
            var entryCaptures = 0;
            var budget = Time.realtimeSinceStartup + 240f;
            // Loops until the site is showing, the cover is gone and travel has ended, or until
            // 240 s of real time run out.
            while (Time.realtimeSinceStartup < budget && (director.Current != GameDirector.Mode.Site
                || director.Cover.Active || director.Traveling))
            {
                // Input is sent only on the globe above 300 m. In touch mode it also pauses while
                // traveling. Any other pass just waits five frames.
                if (director.Current == GameDirector.Mode.Globe && travelInput.Meters > 300d
                    && !(touchTravel && director.Traveling))
                {
                    var point = ProjectOnScreen();
                    var metersBefore = travelInput.Meters;
                    // Below 25,000 m the pinch uses offsets of 18 and 160 and a count of 40.
                    // Higher up it uses 24 and 48 with a count of 6. All offsets are scaled by
                    // siteScale.
                    if (touchTravel && travelInput.Meters < 25000d)
                        yield return TwoFingers(point, new Vector2(18f * siteScale, 0f),
                            new Vector2(160f * siteScale, 0f), 0f, 40);
                    else if (touchTravel)
                        yield return TwoFingers(point, new Vector2(24f * siteScale, 0f),
                            new Vector2(48f * siteScale, 0f), 0f, 6);
                    else
                    {
                        // The device is created once and kept in the mouse field for later passes.
                        if (mouse == null)
                        {
                            mouse = InputSystem.AddDevice<Mouse>();
                            mouse.MakeCurrent();
                        }
                        // Moves to the point, scrolls by 2 in wheelDirection, then sends a state
                        // with zero scroll. Each event is two frames apart.
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
                        yield return Frames(2);
                        InputSystem.QueueStateEvent(mouse, new MouseState
                        {
                            position = point,
                            scroll = new Vector2(0f, 2f * wheelDirection)
                        });
                        yield return Frames(2);
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
                    }
                    yield return Frames(6);
                    // Has a 0.1% tolerance: from 10,000 m, only a result above 10,010 m counts as
                    // zooming out. Only the first wheel turn is tested.
                    if (firstTurn && !touchTravel && travelInput.Meters > metersBefore * 1.001)
                    {
                        wheelDirection = -1f;
                        Debug.Log("SelfTest: credits: the wheel's first turn zoomed out; turning the other way.");
                    }
                    firstTurn = false;
                    creditZoomSteps++;
                }
                else
                    yield return Frames(5);

                // The first pass that sees travel records the start time and makes the first entry
                // picture due at once.
                if (director.Traveling && entryStartedAt < 0f)
                {
                    entryStartedAt = Time.realtimeSinceStartup;
                    nextEntryCapture = entryStartedAt;
                    Debug.Log(string.Format("SelfTest: credits: {0} {1} brought the view to {2:0} m, and the entry started ({3}).",
                        creditZoomSteps, touchTravel ? "pinches" : "wheel turns", travelInput.Meters, director.TravelPhase));
                }
                // Text seen before the entry goes to creditZoomText; text seen afterwards goes to
                // creditEntryText.
                CheckNoCreditText(null, entryStartedAt < 0f ? creditZoomText : creditEntryText);
                if (entryStartedAt < 0f)
                {
                    // For example, 12,000 m gives log10 of about 4.08, which floors to 4. Decades
                    // above 6 are recorded but not photographed.
                    var decade = Mathf.FloorToInt(Mathf.Log10((float)travelInput.Meters));
                    if (zoomPicturesByDecade.Add(decade) && decade <= 6)
                        yield return ScreenPicture(string.Format("credits-3-zoom-{0}-m", decade));
                }
                else if (Time.realtimeSinceStartup >= nextEntryCapture && entryCaptures < 8)
                {
                    // Takes at most eight pictures. The next due time advances from the schedule,
                    // not from now, so a slow capture can make the next picture due on the
                    // following pass.
                    yield return ScreenPicture(string.Format("credits-4-entry-{0}", ++entryCaptures));
                    nextEntryCapture += WeatherHoldSeconds;
                }
            }
            // These checks run even when the loop ended on the time budget, so a timeout shows up
            // as a failure.
            Check(creditZoomText.Count == 0, "while zooming in from the planet: no credit or attribution text on screen (" + (creditZoomText.Count == 0 ? "none" : string.Join("; ", creditZoomText)) + ")");
            Check(entryStartedAt >= 0f, string.Format("zooming in over {0} starts the entry ({1} steps, {2:0} m, view {3}, travel {4})",
                credited.name, creditZoomSteps, travelInput.Meters, director.Current, director.TravelPhase));
            Check(director.Current == GameDirector.Mode.Site && !director.Traveling,
                string.Format("the entry lands on the site (view {0}, travel {1}, {2:0} s, {3:0} m; the limit is 240 s from the first turn, and a busy host stretches a load)",
                    director.Current, director.TravelPhase,
                    entryStartedAt < 0f ? 0f : Time.realtimeSinceStartup - entryStartedAt, travelInput.Meters));
            Check(creditEntryText.Count == 0, "during the entry and the landing: no credit or attribution text on screen (" + (creditEntryText.Count == 0 ? "none" : string.Join("; ", creditEntryText)) + ")");
            // The site checks below only make sense once the site view is showing.
            if (director.Current != GameDirector.Mode.Site) yield break;
            // Waits RibbonPerfCount frames so the site view settles before its credit check and
            // picture.
            yield return Frames(RibbonPerfCount);
            CheckNoCreditText("the site", null);
            yield return ScreenPicture("credits-5-site");
            yield return CreditsFromMenu("the site", "credits-6-site-menu");
        }
    }
}
