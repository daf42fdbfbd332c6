/*
 * Runs three coroutine checks against the live game, each yielding frames or real-time waits so
 * the game updates between its steps. The first compares beams by kind against the animals counted
 * in the scene while the Highlight animals checkbox is switched on and off. The second drags the
 * hour before the tutorial's win and checks the clock and the tutorial sky. The third parks a
 * virtual mouse, rests it on a control and measures the tooltip that opens. All three share the
 * partial class's bootstrap, playTouch and mouse fields, and report through Check, Snapshot,
 * SaveWindow or SurfaceViolation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The checks run in a fixed order: wait for animals, count what the scene shows while the
        /// checkbox is off, switch it on and compare beams per kind, then switch it off and expect
        /// every kind at zero.
        /// </summary>
        IEnumerator HighlightAnimalsTest()
        {
            // Passes only when Find returns null, so there must be one combined animal checkbox
            // rather than a goat-only one.
            Check(Find(element => element is Toggle
                                  && ((Toggle)element).text == "Highlight goats") == null,
                  "the Dev panel has no separate Highlight goats checkbox");
            // The checkbox is an unlabeled Toggle beside its Label, so the Toggle used is the first
            // one under the Label's parent; a missing match or parent leaves null through the
            // null-conditional operators.
            Toggle highlightAnimals = Find(element => element is Label
                                                       && ((Label)element).text == "Highlight animals")
                ?.parent?.Q<Toggle>();
            Check(highlightAnimals != null, "the Dev panel has a Highlight animals checkbox");
            // Every later step needs the checkbox, so after the failed check the coroutine ends.
            if (highlightAnimals == null)
            {
                yield break;
            }

            SiteAnimals animals = SiteAnimals.Active;
            // Waits at most 20 s of real time, unaffected by timeScale, for the first chicken to
            // become active; the loop ends at once when there are no animals or no chickens.
            float chickensUntil = Time.realtimeSinceStartup + 20f;
            while (animals != null && animals.Chickens.Count > 0 && !animals.Chickens[0].Root.activeInHierarchy
                   && Time.realtimeSinceStartup < chickensUntil)
            {
                yield return null;
            }

            WorldView highlightView = bootstrap.View;
            // Each goat is a tuple whose second item is its GameObject and whose third is a
            // JObject; goats without a GameObject are dropped, and a null view gives an empty
            // list.
            List<(string, GameObject, JObject)> goats = highlightView?.Goats
                                                            .Where(goat => goat.Item2 != null)
                                                            .ToList()
                                                        ?? new List<(string, GameObject, JObject)>();
            // The branch runs only when every goat's JObject has a "removed" entry and the first
            // goat's "currentIndex" reads as a non-null string; a missing index fails the pattern
            // and skips it.
            if (goats.Count > 0 && goats.All(goat => goat.Item3?["removed"] != null)
                                && (string)goats[0].Item3?["currentIndex"] is string removedHit)
            {
                // Every goat of this world was removed: put one on land the way a review does, so
                // its band still stands in the scene.
                if (highlightView.ReviewGoat(removedHit) == null)
                {
                    // A review goat is added only when ReviewGoat finds none on that hex, so no
                    // second one is placed there.
                    highlightView.AddReviewGoats(new[] { removedHit });
                }

                // Two frames let the added goat enter the scene before anything is counted.
                yield return Frames(2);
                Debug.Log("SelfTest: every goat is dying; a review goat stands on hex " + removedHit + ".");
            }

            // The expected counts are taken while the highlight is still off. Bridge counts only
            // when animals.Dog exists and is active, chickens counts only active ones, and dogs
            // keeps only adopted entries with a GameObject.
            bool bridgeShown = animals?.Dog != null && animals.Dog.Root.activeInHierarchy;
            int chickens = animals?.Chickens.Count(c => c.Root.activeInHierarchy) ?? 0;
            List<GameObject> dogs = bootstrap.View?.AdoptedDogs?.Dogs
                                        .Where(dog => dog.Item2 != null)
                                        .Select(dog => dog.Item2).ToList()
                                    ?? new List<GameObject>();

            // The toggle is off: every source draws nothing.
            Check(!highlightAnimals.value
                  && HighlightCount("Goat highlight") + HighlightCount("Bridge highlight")
                  + HighlightCount("Dog highlight") + HighlightCount("Chicken highlight") == 0,
                  "with the checkbox off, no beam shows");

            // Submit acts as Enter on the checkbox; the five frames give the highlight time to
            // build before it is measured.
            Submit(highlightAnimals);
            yield return Frames(5);
            Check(highlightAnimals.value && AnimalHighlight.Shown, "Enter on the checkbox turns Highlight animals on");
            // The goats whose bands are on the way out: none beams.
            HashSet<GameObject> dying = new HashSet<GameObject>(highlightView?.Goats
                                                                    .Where(goat => goat.Item3?["removed"] != null)
                                                                    .Select(goat => goat.Item2)
                                                                ?? Enumerable.Empty<GameObject>());
            // Only beam pairs whose two transforms both exist are counted. A pair counts as
            // beaming when its second transform has AnimalHighlight.BeamName as its name.
            List<(Transform, Transform)> goatBeams = HighlightBeams("Goat highlight")
                                                         .Where(beam => beam.Item1 != null && beam.Item2 != null).ToList();
            // Example: four goat pairs, one for a dying goat, gives living 3. Beaming must also be
            // 3, and beamed counts every pair on a dying goat, whatever its name, so it must be 0.
            List<(Transform, Transform)> livingBeams = goatBeams.Where(beam => !IsDying(beam, dying)).ToList();
            int living = livingBeams.Count;
            int beaming = livingBeams.Count(beam => beam.Item2.name == AnimalHighlight.BeamName);
            int beamed = goatBeams.Count(beam => IsDying(beam, dying));
            // Also passes when the world has no goats at all.
            Check(living > 0 || goats.Count == 0, "a living goat is drawn (" + living + ")");
            Check(beaming == living, "each living goat has a beam (" + beaming + " beams, " + living + " goats, "
                                     + (goatBeams.Count - living) + " dying)");
            Check(beamed == 0, "a dying goat has no beam (" + beamed + " beams on " + (goatBeams.Count - living)
                               + " dying goats)");
            if (living > 0)
            {
                // The goats beam gold.
                Check(HighlightColor("Goat highlight") == AnimalHighlight.Goat, "the goat beams are gold");
            }

            if (bridgeShown)
            {
                Check(HighlightCount("Bridge highlight") == 1,
                      "Bridge has one beam (" + HighlightCount("Bridge highlight") + ")");
                Check(HighlightColor("Bridge highlight") == AnimalHighlight.Bridge, "Bridge's beam is red");
                // Only x and z are compared, so the beam's height does not matter; the beam may
                // stand at most 0.01 units from Bridge.
                Vector3 spot = HighlightBeams("Bridge highlight")[0].Item1.position;
                Vector3 at = animals.Dog.Root.transform.position;
                Check(new Vector2(spot.x - at.x, spot.z - at.z).magnitude < .01f,
                      "Bridge's beam stands at her ("
                      + new Vector2(spot.x - at.x, spot.z - at.z).magnitude.ToString("0.000") + " m away)");
            }
            else
            {
                // With no active Bridge the beam count must be exactly zero.
                Check(HighlightCount("Bridge highlight") == 0,
                      "no schedule Bridge beam where the schedule draws no Bridge");
            }

            // Adopted dogs must match their beams one to one and are expected to share Bridge's
            // colour.
            Check(HighlightCount("Dog highlight") == dogs.Count, "each adopted dog has a beam ("
                                                                 + HighlightCount("Dog highlight")
                                                                 + " beams, " + dogs.Count + " dogs)");
            if (dogs.Count > 0)
            {
                Check(HighlightColor("Dog highlight") == AnimalHighlight.Bridge, "the dog beams are red");
                List<Vector3> dogBeams = HighlightBeams("Dog highlight")
                    .Where(beam => beam.Item2.name == AnimalHighlight.BeamName)
                    .Select(beam => beam.Item2.position).ToList();
                // For each dog, takes the x-z distance to its nearest beam, and keeps the worst of
                // these. Example: nearest gaps of 0.002 and 0.005 give a drift of 0.005, which
                // passes.
                float drift = dogs.Max(dog =>
                {
                    Vector3 p = dog.transform.position;
                    return dogBeams.Select(b => new Vector2(b.x - p.x, b.z - p.z).magnitude)
                                   .DefaultIfEmpty(float.PositiveInfinity).Min();
                });
                Check(drift < .01f, "each dog's beam stands at it (worst "
                                    + drift.ToString("0.000") + " m away)");
            }

            // Compared against the active chickens counted before the checkbox was switched on.
            Check(HighlightCount("Chicken highlight") == chickens, "each chicken has a beam ("
                                                                   + HighlightCount("Chicken highlight")
                                                                   + " beams, " + chickens
                                                                   + " chickens)");
            if (chickens > 0)
            {
                Check(HighlightColor("Chicken highlight") == AnimalHighlight.Chicken, "the chicken beams are white");
            }

            Debug.Log("SelfTest: Highlight animals: " + living + " living goats, "
                      + (goatBeams.Count - living) + " dying, schedule Bridge "
                      + (bridgeShown ? "drawn" : "absent") + ", " + dogs.Count + " adopted dogs, "
                      + chickens + " chickens.");
            // The capture is taken while every beam is still on screen.
            yield return Snapshot("dev-highlight-animals");

            // Enter again: gone.
            Submit(highlightAnimals);
            yield return Frames(5);
            // The second Submit must flip both the checkbox and AnimalHighlight.Shown back to off.
            Check(!highlightAnimals.value && !AnimalHighlight.Shown,
                  "Enter again turns Highlight animals off");
            Check(HighlightCount("Goat highlight") + HighlightCount("Bridge highlight")
                  + HighlightCount("Dog highlight") + HighlightCount("Chicken highlight") == 0,
                  "with the checkbox off again, no beam shows");
        }

        /// <summary>The highlight markers of that name standing in the scene, each with its light child.</summary>
        static List<(Transform, Transform)> HighlightBeams(string name) =>
            FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(marker => marker.name == name && marker.gameObject.activeInHierarchy)
                .Select(marker => (marker, marker.childCount > 0 ? marker.GetChild(0) : null)).ToList();

        static int HighlightCount(string name) => HighlightBeams(name).Count;

        /// <summary>The colour the first such beam is drawn in, or clear when none stands.</summary>
        static Color HighlightColor(string name) =>
            HighlightBeams(name).Select(beam => beam.Item1.GetComponentInChildren<MeshRenderer>()?.sharedMaterial)
                .FirstOrDefault(material => material != null)?.GetColor("_BaseColor") ?? Color.clear;

        /// <summary>A goat's beam stands on the goat's own root.</summary>
        static bool IsDying((Transform, Transform) beam, HashSet<GameObject> dying) =>
            beam.Item1.parent != null && dying.Contains(beam.Item1.parent.gameObject);

        // Before the tutorial's win, drag the hour by hand, check the clock runs on from the
        // dragged hour, then hand the light back to the tutorial's sky clock.
        IEnumerator HourDragTutorial()
        {
            // Cycle turns advanceTime into a word for the messages below.
            var lighting = bootstrap.Lighting;
            SiteController controller = bootstrap.Controller;
            string Cycle() => lighting.advanceTime ? "running" : "stopped";
            // The test means nothing after the win, so a won tutorial fails at once and the
            // coroutine stops.
            if (controller.Tutorial.Won)
            {
                Check(false, "-hourDragTest with -site backyard needs a tutorial before its win (step "
                             + controller.Tutorial.Step + ")");
                yield break;
            }

            // The light may still stand in the dark hours: wait for the tutorial's daytime.
            yield return WaitFor(() => lighting.TutorialSkyShown && lighting.advanceTime
                                       && lighting.hour >= 5f && lighting.hour <= 14.01f, 10f);
            // These checks re-test the condition WaitFor waited on, so they fail if it never held
            // within its 10 s.
            Check(lighting.TutorialSkyShown && lighting.advanceTime,
                  "before the win the light follows the tutorial's sky clock (step "
                  + controller.Tutorial.Step + ", sky " + lighting.TutorialSkyShown + ", cycle "
                  + Cycle() + ")");
            // An hour about the middle of the day.
            Check(lighting.hour >= 5f && lighting.hour <= 14.01f,
                  "and it is daytime, from sunrise to 2 pm (" + lighting.hour.ToString("0.00") + " h)");
            const float runSeconds = 3f;
            // The drag target is ChipRow when the current hour is below FootstepsWalkSeconds, and
            // 9 otherwise.
            float dragged = lighting.hour < FootstepsWalkSeconds ? ChipRow : 9f;
            yield return HourDrag(dragged, "the tutorial's sky clock");
            // Dragging must not stop the cycle or turn on the freeze switch, yet it must leave the
            // tutorial's sky clock.
            Check(lighting.advanceTime && !HourFreezeShown(),
                  "a drag freezes nothing (cycle " + Cycle() + ", switch "
                  + (HourFreezeShown() ? "on" : "off") + ")");
            Check(!lighting.TutorialSkyShown, "an hour set by hand leaves the tutorial's sky clock");
            // The dragged hour may miss its target by less than half an hour, as HourGap measures
            // it.
            Check(HourGap(lighting.hour, dragged) < .5f,
                  "the hour is where the drag put it (" + lighting.hour.ToString("0.00") + " h, wanted "
                  + dragged.ToString("0.00") + " h)");
            float draggedHour = lighting.hour;
            yield return new WaitForSecondsRealtime(runSeconds);
            // Mathf.Repeat wraps the difference into 0 to 24, so crossing midnight still counts
            // forward: from 23.9 h to 0.1 h gives 0.2.
            float ran = Mathf.Repeat(lighting.hour - draggedHour, 24f);
            Check(ran > 0f && ran < .5f && !lighting.TutorialSkyShown,
                  "the clock runs on from the dragged hour (" + draggedHour.ToString("0.00") + " h to "
                  + lighting.hour.ToString("0.00") + " h in " + runSeconds + " s, sky "
                  + lighting.TutorialSkyShown + ")");
            // With playTouch the light is handed back by calling FollowWorldHour; otherwise the
            // graphics panel's buttons are used.
            if (playTouch)
            {
                lighting.FollowWorldHour();
            }
            else
            {
                // The freeze switch is turned on first, so the check after Restore defaults shows
                // the clock being restarted rather than one that never stopped.
                yield return HourFreezeClick(true, "the freeze switch on before Restore defaults");
                yield return HourClick(bootstrap.Interface.GraphicsRestoreButton, "Restore defaults");
                // Waits CloseLookDown seconds of real time before reading the cycle and the
                // switch.
                yield return new WaitForSecondsRealtime(CloseLookDown);
                Check(lighting.advanceTime && !HourFreezeShown(),
                      "Restore defaults starts the clock (cycle " + Cycle() + ", switch "
                      + (HourFreezeShown() ? "on" : "off") + ")");
            }

            // With no hour set the light returns to the tutorial's own sky clock.
            yield return WaitFor(() => lighting.TutorialSkyShown
                                       && lighting.hour >= 5f && lighting.hour <= 14.01f, 5f);
            // Re-tests what the 5 s WaitFor waited on, so a light that never returns to the sky
            // clock fails here.
            Check(lighting.TutorialSkyShown
                  && lighting.hour >= 5f && lighting.hour <= 14.01f,
                  "with no hour set the light follows the tutorial's sky clock again (sky "
                  + lighting.TutorialSkyShown + ", " + lighting.hour.ToString("0.00") + " h)");
        }

        // Rest the pointer on a control until its tooltip shows, capture the window, and check the
        // tooltip stays on the window, leaves the pointer uncovered and stands within 13 × 21 pt
        // of it.
        IEnumerator HoverTooltip(VisualElement control, string key, string what, string change,
                                 string capture, Func<VisualElement> shownTip, Rect screen)
        {
            // Set inside the WaitFor lambda, so it keeps the tooltip that ended the wait.
            VisualElement shown = null;
            // The virtual mouse is added once and stored in the mouse field for later calls;
            // MakeCurrent makes it the current Mouse.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }

            // The pointer starts off every interface control, with no tooltip open.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, Screen.height - 2f) });
            // Waits up to 1 s for any tooltip from an earlier hover to close.
            yield return WaitFor(() => shownTip() == null, 1f);

            // The pointer stays in panel coordinates so it can be compared with worldBound; only
            // the queued mouse event gets the window position from PanelToWindow.
            Vector2 pointer = InterfaceClick.PointOn(control).Value;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = PanelToWindow(control.panel, pointer) });
            shown = null;
            yield return WaitFor(() => (shown = shownTip()) != null, WeatherHoldSeconds);
            // Two frames let the tooltip lay out before it is captured and measured.
            yield return Frames(2);
            yield return SaveWindow(capture);
            if (shown == null)
            {
                // Violation keys join a kind, the control's key and the change with "|".
                SurfaceViolation("tooltip|" + key + "|" + change, "the pointer rested 2.5 s on " + what
                                 + " (tooltip \"" + control.tooltip + "\") and no tooltip showed");
            }
            else
            {
                Rect tip = shown.worldBound;
                Debug.Log("SelfTest: surfaces: " + what + " shows the tooltip \""
                          + (shown as Label)?.text + "\" at " + tip + ", the pointer at " + pointer
                          + ", window " + screen);
                // The tooltip may pass each window edge by at most ClickRiseRatio.
                if (tip.xMin < screen.xMin - ClickRiseRatio || tip.yMin < screen.yMin - ClickRiseRatio
                                                            || tip.xMax > screen.xMax + ClickRiseRatio
                                                            || tip.yMax > screen.yMax + ClickRiseRatio)
                {
                    SurfaceViolation("offscreen|tooltip|" + key + "|" + change, "the tooltip of " + what + " "
                                     + tip + " passes the window " + screen);
                }

                if (tip.Contains(pointer))
                {
                    SurfaceViolation("cover|tooltip|pointer|" + key + "|" + change, "the tooltip of " + what + " "
                                     + tip + " covers the pointer at " + pointer);
                }

                // Gives the gap from the pointer to the tooltip along each axis, zero where the
                // pointer lies within its span. Example: a tip from x 110 to 200 and from y 130,
                // with the pointer at (100, 100), gives 10 × 30, and 30 exceeds 21.
                Vector2 toward = new Vector2(Mathf.Max(tip.xMin - pointer.x, 0f, pointer.x - tip.xMax),
                                             Mathf.Max(tip.yMin - pointer.y, 0f, pointer.y - tip.yMax));
                if (toward.x > 13f || toward.y > 21f)
                {
                    SurfaceViolation("far|tooltip|" + key + "|" + change, "the tooltip of " + what + " " + tip
                                     + " shows " + toward.x.ToString("0") + " × " + toward.y.ToString("0")
                                     + " pt from the pointer at " + pointer);
                }
            }

            // Parking the pointer back in the corner and waiting three frames lets this tooltip
            // close before the next hover.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, Screen.height - 2f) });
            yield return Frames(3);
        }
    }
}
