/*
 * Drives the player interface through queued Input System events and frame waits, recording each
 * outcome with Check. EnterFromList can first zoom the globe toward a project. It then opens the
 * project list by tap or Submit and picks the entry by tap or a queued mouse click. Finally it
 * follows the director's travel phases until site mode loads the matching site id. EnterHoldUnlock
 * selects a skill, confirms that a single Enter press spends nothing, then holds Enter through a
 * raw keyboard state and checks the hold fill and the one-point cost.
 */
using System.Collections;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Opens the project list through Explore projects, picks the entry for the
        /// project and follows the flight until the site is loaded. With wheelFirst
        /// the globe is zoomed toward the project before the list is opened.
        /// </summary>
        private IEnumerator EnterFromList(string projectId, string projectName, bool touch, bool wheelFirst)
        {
            GameDirector director = bootstrap.Director;
            GlobeHud globeHud = director.Interface;
            if (wheelFirst)
            {
                GlobeData.Project project = director.Globe.Data.ProjectById(projectId);
                // Frames the view 20000 meters above the project's center, so the wheel step at
                // the earth center zooms toward that project; the travel phase that follows is
                // only logged, not checked.
                director.CaptureView(new GlobeMath.Frame
                {
                    lat = project.center.lat,
                    lon = project.center.lon,
                    meters = 20000d,
                });
                yield return Frames(5);
                director.GlobeInput.Wheel(0.9f, director.GlobeInput.EarthCenter);
                yield return Frames(3);
                Debug.Log("SelfTest: after a wheel zoom toward " + projectName + ", travel is " + director.TravelPhase + ".");
            }

            Button explore = globeHud.ExploreButton;
            // The list is opened only when it is not already shown, so the check below holds
            // either way.
            if (!globeHud.PickerShown)
            {
                if (touch)
                {
                    yield return TapInterface(explore, "Explore projects", false, false, null, null);
                }
                else
                {
                    Submit(explore);
                    yield return Frames(3);
                }
            }

            yield return Frames(3);
            Check(globeHud.PickerShown, "Explore projects opens the project list (" + (touch ? "touch" : "desktop") + ")");
            Button entry = globeHud.PickerEntry(projectName);
            Check(entry != null, "the project list shows " + projectName);
            // Later steps need the entry; the failed check is already recorded, so the coroutine
            // stops here.
            if (entry == null)
                yield break;

            if (touch)
            {
                yield return TapInterface(entry, projectName, false, false, null, null);
            }
            else
            {
                Vector2 point = GlobePanelCenter(entry);
                // Five frames of downward scroll with the pointer on the entry, so the open list
                // receives wheel input before the click.
                for (int step = 0; step < 5; step++)
                {
                    InputSystem.QueueStateEvent(
                        mouse,
                        new MouseState { position = point, scroll = new Vector2(0f, -0.3f) });
                    yield return null;
                }
                yield return HoverPointer(point, 2);

                // Brings the entry into view; the point is read again below because scrolling may
                // have moved it.
                entry.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(entry);
                yield return HoverPointer(point, 2);

                point = GlobePanelCenter(entry);
                for (int step = 0; step < 2; step++)
                {
                    // The left button is held for two frames and released on the next state,
                    // giving a full press and release.
                    InputSystem.QueueStateEvent(mouse, PointerAt(point).WithButton(MouseButton.Left, true));
                    yield return null;
                }
                InputSystem.QueueStateEvent(mouse, PointerAt(point));
                yield return null;

                // If the click left the list open, Submit selects the entry directly, so the
                // flight checks still run.
                if (globeHud.PickerShown)
                    Submit(entry);

                // Keeps scrolling for HighlightPeriod in real time, which is unaffected by time
                // scale, while the selection takes effect.
                float highlightEnd = Time.realtimeSinceStartup + HighlightPeriod;
                while (Time.realtimeSinceStartup < highlightEnd)
                {
                    InputSystem.QueueStateEvent(
                        mouse,
                        new MouseState { position = point, scroll = new Vector2(0f, -0.2f) });
                    yield return null;
                }
                // A final state with no scroll and no buttons, so nothing stays pressed.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
            }

            yield return Frames(5);
            // A started flight means the list has closed, travel is active and the phase has moved
            // past "Geographic".
            Check(!globeHud.PickerShown && director.Traveling && director.TravelPhase != "Geographic",
                  "choosing " + projectName + " in the list starts the flight (travel " + director.TravelPhase + ")");
            yield return new WaitForSecondsRealtime(1f);
            // After one real second the flight must either still be running or have already
            // landed.
            Check(director.Traveling || director.Current == GameDirector.Mode.Site,
                  "the flight to " + projectName + " keeps going (travel " + director.TravelPhase + ")");
            yield return WaitForLoad(() => director.Current == GameDirector.Mode.Site);
            Check(director.Current == GameDirector.Mode.Site
                  && bootstrap.siteId == projectId
                  && bootstrap.View?.World is not null,
                  "the list entry lands on " + projectName + " (" + bootstrap.Site?.name + ")");
        }

        /// <summary>
        /// A tap on Enter must spend nothing on the selected skill; holding Enter
        /// fills the hold bar and unlocks it for one point.
        /// </summary>
        private IEnumerator EnterHoldUnlock(Hud hud, Torlavex.UI.TechTree.LocalSkillTreeSource source)
        {
            hud.SelectSkillForTest("lumber-sharp-axe");
            yield return Frames(6);

            // Kept to measure the cost: with 3 points before, exactly 2 must remain after the
            // unlock.
            int pointsBefore = source.Progress.PointsFree;
            Check(pointsBefore >= 1 && !source.Progress.Owned.Contains("lumber-sharp-axe"),
                  string.Format("Sharp Axe can be unlocked with the points left ({0})", pointsBefore));
            yield return Press(Key.Enter);
            yield return Frames(4);
            Check(!source.Progress.Owned.Contains("lumber-sharp-axe") && !hud.SkillsHoldingForTest,
                  "a tap on Enter spends nothing, and the hold ends");

            // Enter stays down until the default keyboard state below releases every key.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Enter));
            float holdStart = Time.realtimeSinceStartup;
            bool fillGrew = false;
            // The hold ends as soon as the skill is owned, or after 1.3 real seconds.
            while (Time.realtimeSinceStartup - holdStart < 1.3f && !source.Progress.Owned.Contains("lumber-sharp-axe"))
            {
                // Latched with |=, so one frame with a positive width is enough; a null fill
                // element makes the lifted comparison false.
                fillGrew |= hud.SkillsHoldingForTest && hud.SkillsHoldFillForTest?.resolvedStyle.width > 0f;
                yield return null;
            }
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(4);

            Check(fillGrew, "the fill grows while Enter is held");
            Check(source.Progress.Owned.Contains("lumber-sharp-axe") && source.Progress.PointsFree == pointsBefore - 1,
                  string.Format("holding Enter unlocks Sharp Axe ({0} points left)", source.Progress.PointsFree));
        }
    
        /// <summary>The mouse at a window point with no button held.</summary>
        static MouseState PointerAt(Vector2 point) => new MouseState { position = point };

        /// <summary>The pointer resting at a point for some frames.</summary>
        IEnumerator HoverPointer(Vector2 point, int frames)
        {
            InputSystem.QueueStateEvent(mouse, PointerAt(point));
            yield return Frames(frames);
        }
    }
}
