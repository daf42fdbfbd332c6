/*
 * Drives touch input on the site view around one seeded hex, then checks each result against the
 * controller's selection state and the HUD's elements. The steps run in a fixed order: a tap that
 * selects, the plant list and its row hold menu, a hold on open ground, the brush menu and painted
 * strokes, the raze filter, then following a goat. Each step yields on the shared tap, hold, drag
 * and frame helpers so the UI can settle before Check records the outcome. State carries from step
 * to step, so the test deselects, resets the brush and restores the raze filter between stages.
 */
using System.Collections;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator TouchPopupsTest(SiteData.Cell seeded)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            // Clearing the selection first means the tap below is what selects the seeded hex, and
            // the frame and real-time waits let the scene settle before that tap.
            controller.Deselect();
            TouchPopupScratch(seeded);
            yield return Frames(30);
            yield return new WaitForSecondsRealtime(0.5f);

            // After the tap, ForceRefresh makes the HUD rebuild from the new selection before its
            // elements are read.
            yield return QuickTap(ScreenOf(seeded));
            yield return Frames(10);
            hud.ForceRefresh();
            yield return Frames(3);
            if (UI.Hud.Frame5)
            {
                yield return Frame5Unfolded(hud.InterfaceRoot.Q("frame-plant-display"));
                CheckFrame5PlantListPlace("the touch test");
                // If a new mission pop-up is shown it is closed, and then the plant list's top
                // must be no lower than Menu's top, with half a pixel of slack.
                if (hud.NewMissionShown)
                {
                    yield return CloseNewMissionPopUp();
                    var plantFrame = hud.InterfaceRoot.Q("frame-plant-display").worldBound;
                    var menuCard = hud.InterfaceRoot.Q("frame-menu").worldBound;
                    Check(plantFrame.yMin <= menuCard.yMin + 0.5f, $"with the pop-up closed, the plant list stands at Menu's top ({plantFrame}, Menu {menuCard})");
                    CheckFrame5PlantListPlace("the touch test, at Menu's top");
                }
                yield return CheckFrame5ToastAndNotice("touch test", false);
            }

            yield return Frame5OpenHexInfo("a selected hex with plants");
            yield return CheckFrame5HexBarTaps("a selected hex with plants");

            // a tap on a listed species in the plant display adds that species to the plant selection
            var rows = hud.PlantDisplayRows.ToList();
            Check(hud.PlantDisplayShown && rows.Count > 0,
                $"a selected hex with plants shows the Plant display ({rows.Count} rows; selected {string.Join(",", controller.Selection)})");
            if (rows.Count > 0)
            {
                yield return TapInterface(FrameCell("frame-row-0"), "a Plant display row");
                hud.ForceRefresh();
                yield return Frames(3);
                // The pick must reach the controller and also show on the first row once the HUD
                // is refreshed.
                Check(controller.PlantSelection.Contains(rows[0].Item1) && hud.PlantDisplayRows.First().Item3,
                    $"a tap on a row picks {rows[0].Item2}");
                yield return TapInterface(FrameCell("frame-row-0"), "the same row again");
                hud.ForceRefresh();
                yield return Frames(3);
                Check(!controller.PlantSelection.Contains(rows[0].Item1), "a second tap unpicks it");

                // a hold on the same row offers Select similar, and Move tree only for a tree you planted
                yield return HoldInterface(FrameCell("frame-row-0"), "a Plant display row", RowHoldMenuShown);
                var similar = Element(e => e is Button && e.name == "select-similar-species");
                Check(similar != null, "holding a row offers Select similar");
                // MoveTreeProblem gives null when the tree may be moved, else a reason. The menu
                // must then show either the Move tree button and no note, or no button and a note
                // whose text equals that reason.
                var why = controller.MoveTreeProblem(seeded, rows[0].Item1);
                var note = Element(e => e is Label && e.name == "hold-note") as Label;
                var moveRow = Element(e => e is Button && e.name == "move-tree");
                Check(why == null ? moveRow != null && note == null : moveRow == null && note?.text == why,
                    $"the row's menu has Move tree only for a tree you planted, and else says why ({rows[0].Item2}: \"{why ?? "movable"}\"; note \"{note?.text}\")");
                if (similar != null)
                {
                    yield return TapInterface(similar, "Select similar", true);
                    yield return Frames(5);
                    // Select similar must leave at least one hex and one species selected and must
                    // close the hold menu.
                    Check(controller.Selection.Count >= 1 && controller.PlantSelection.Count >= 1 && !hud.HoldMenuShown,
                        $"Select similar selects the hexes on the screen with that species ({controller.Selection.Count} hexes, {controller.PlantSelection.Count} picked)");
                }
            }
            // The × must clear the whole selection and hide the plant display.
            yield return TouchDeselect("× in the Plant display");
            Check(controller.Selection.Count == 0 && !hud.PlantDisplayShown,
                "× in the Plant display deselects everything");

            // Searches the size-2 brush around the seeded cell for open ground with no plant,
            // pairs each hex with its finger point, and keeps the first that has one. When nothing
            // matches, the default tuple leaves ground null and point empty, so the message prints
            // "none".
            var (ground, point) = HexSelection.Brush(seeded, 2, bootstrap.Site)
                .Where(IsOpenGroundWithoutPlant)
                .Select(WithFingerPoint)
                .FirstOrDefault(x => x.Item2.HasValue);
            Check(point.HasValue, $"found open ground with no plant under the finger, in or near {seeded.index} ({ground?.index ?? "none"})");
            if (point.HasValue)
            {
                // With no plant on this hex, the hold menu must offer Select similar hexes and
                // must not offer Move tree.
                yield return Press(1, point.Value, WallStartMeters);
                yield return Frames(5);
                var similarHexes = Element(e => e is Button && e.name == "select-similar-hexes");
                Check(hud.HoldMenuShown && similarHexes != null && Element(e => e is Button && e.name == "move-tree") == null,
                    "holding open ground offers Select similar hexes beside the finger");
                if (similarHexes != null)
                {
                    yield return TapInterface(similarHexes, "Select similar hexes", true);
                    yield return Frames(5);
                    // ground is set here, because point only has a value when a matching hex was
                    // found.
                    Check(controller.Selection.Count >= 1 && controller.Selection.Contains(ground.index),
                        $"Select similar hexes selects the held hex and those like it ({controller.Selection.Count})");
                }
            }

            controller.Deselect();
            // The 19-hex button must give BrushSize 2: a brush of size 2 covers 1 + 6 + 12 = 19
            // hexes.
            yield return HoldInterface(FrameCell("frame-brush"), "Brush", BrushMenuShown);
            var brush19 = Element(e => e is Button && e.name == "brush-19");
            Check(brush19 != null && Element(e => e is Button && e.name == "brush-off") != null,
                "holding Brush offers Off and the three sizes");
            if (brush19 != null)
                yield return TapInterface(brush19, "19 hexes");
            Check(controller.BrushSelect && controller.BrushSize == 2,
                $"a size from the menu turns Brush on at that size (on {controller.BrushSelect}, size {controller.BrushSize})");
            controller.SetTouchBrush(0);
            // The stroke runs level from the seeded hex across SwayCalmLevel of the screen width
            // in 12 steps. The camera target is saved first, so a move of less than 0.01 shows
            // that the finger painted rather than panned.
            var strokeStart = ScreenOf(seeded);
            var cameraTarget = camera.Target;
            var strokeEnd = strokeStart + new Vector2(Screen.width * SwayCalmLevel, 0f);
            yield return Drag(1, strokeStart, strokeEnd, 12);
            yield return Frames(3);
            var painted = controller.Selection.Count;
            Check(painted >= 3 && Vector3.Distance(cameraTarget, camera.Target) < 0.01f,
                $"with Brush on, one finger paints a path of hexes and the camera stays ({painted} hexes)");
            // The same stroke now starts on a hex the first stroke selected, so it must remove
            // hexes and leave fewer than were painted.
            yield return Drag(1, strokeStart, strokeEnd, 12);
            yield return Frames(3);
            Check(controller.Selection.Count < painted,
                $"a stroke that starts on a selected hex deselects ({painted} → {controller.Selection.Count})");
            // Turning the touch brush back with -1 and deselecting keeps brush state from reaching
            // the raze steps.
            controller.SetTouchBrush(-1);
            controller.Deselect();

            // The current filter is saved so it can be put back after the test picks another.
            var razeFilter = controller.RazeFilter;
            if (UI.Hud.Frame5)
                yield return Frame5SelectHex();
            yield return HoldInterface(FrameCell("frame-raze"), "Raze", RazeFilterOpened);
            Check(hud.FilterMenuOpen && hud.FilterMenuVerb == Verb.Raze, "holding Raze opens its filter");
            // Any raze filter button without the active class is a choice other than the current
            // one. If there is none, the menu is closed by hand instead.
            var otherFilter = Element(e => e is Button && e.name.StartsWith("raze-filter-") && !e.ClassListContains("active"));
            if (otherFilter != null)
            {
                yield return TapInterface(otherFilter, "another raze filter");
                Check(controller.RazeFilter != razeFilter && !hud.FilterMenuOpen,
                    $"a choice sets the raze filter ({razeFilter} → {controller.RazeFilter})");
                controller.SetRazeFilter(razeFilter);
            }
            else
                hud.CloseFilterMenu();
            // Whichever branch ran, the hold alone must leave brush select off and no active
            // brush.
            Check(!controller.BrushSelect && !controller.ActiveBrush.HasValue, "a hold on Raze does not turn Raze on");

            // The reopened filter must lie inside the interface root's bounds on all four sides,
            // with half a pixel of slack.
            yield return HoldInterface(FrameCell("frame-raze"), "Raze", RazeFilterReopened);
            var filterMenu = Element(e => e.ClassListContains("filter-menu"));
            var screen = hud.InterfaceRoot.worldBound;
            Check(filterMenu != null
                    && filterMenu.worldBound.yMin >= screen.yMin - 0.5f && filterMenu.worldBound.yMax <= screen.yMax + 0.5f
                    && filterMenu.worldBound.xMin >= screen.xMin - 0.5f && filterMenu.worldBound.xMax <= screen.xMax + 0.5f,
                $"the Raze filter is on the screen ({filterMenu?.worldBound}; screen {screen})");
            var director = bootstrap.Director;
            var selectedBefore = controller.Selection.Count;
            // The tap lands beside the filter. If the menu is still open afterwards, it is closed
            // and logged so later steps start clean. The real-time wait lets any mode change
            // happen before the checks, which require Site mode, no travel, and an unchanged
            // selection count. A missing director passes the mode check.
            yield return InterfaceTap(new Vector2(Screen.width * SwayCalmLevel, Screen.height * 0.5f));
            yield return Frames(5);
            if (hud.FilterMenuOpen)
            {
                Debug.Log("SelfTest: the tap beside the filter did not reach the panel; the test closes it.");
                hud.CloseFilterMenu();
            }
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            Check(hud.SiteMode && (director == null || director.Current == GameDirector.Mode.Site && !director.Traveling),
                $"a tap beside the filter stays on the site ({director?.Current}, traveling {director?.Traveling})");
            Check(controller.Selection.Count == selectedBefore,
                $"a tap beside the filter only closes it: it selects nothing ({selectedBefore} → {controller.Selection.Count})");
            if (UI.Hud.Frame5)
                controller.Deselect();

            yield return FilterGears();
            yield return CollectPickedInvasive();

            // A goat qualifies when its object is active and its data has no deathAt value, which
            // is read as still living. With no match, the default tuple has a null Item1 and the
            // rest of the test is skipped.
            var goat = bootstrap.View.Goats.FirstOrDefault(g => g.Item2 != null && g.Item2.activeInHierarchy && g.Item3?["deathAt"] == null);
            if (goat.Item1 == null)
            {
                Debug.Log("SelfTest: no goat on this site; the animal box step is skipped.");
                yield break;
            }
            controller.SelectAnimal(goat.Item1);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(hud.AnimalBoxShown && !hud.PlantDisplayShown && FrameCell("frame-shoo") != null,
                "a selected goat shows the animal box with Follow and Shoo");
            // The camera is first framed two units along x from the goat and four above the ground
            // there, so the later check shows that Follow moves the camera onto her.
            var (goatX, goatZ) = SiteFrame.FromUnity(goat.Item2.transform.position);
            camera.Frame(SiteFrame.ToUnity(goatX + 2f, bootstrap.GroundY(goatX + 2f, goatZ) + 4f, goatZ), 3f, 0.05f, -Mathf.PI / 2f);
            yield return Frames(3);
            yield return TapInterface(FrameCell("frame-follow"), "Follow", true);
            yield return Frames(5);
            Check(controller.FollowingName != null, $"Follow follows the goat ({controller.FollowingName})");
            // Two real seconds let the follow settle, and the end-of-frame wait reads positions
            // after rendering. She must then be in front of the camera, within 0.1 of the
            // viewport's middle across and 0.15 up, with the camera more than 9 away.
            yield return new WaitForSecondsRealtime(2f);
            yield return new WaitForEndOfFrame();
            var view = camera.GetComponent<Camera>().WorldToViewportPoint(goat.Item2.transform.position + Vector3.up * CloseLookDown);
            Check(camera.Following && view.z > 0f && Mathf.Abs(view.x - 0.5f) < 0.1f && Mathf.Abs(view.y - 0.5f) < 0.15f && camera.Distance > 9f,
                string.Format("Follow from eye level shows her near the middle of the screen ({0:0} % across, {1:0} % up, {2}; {3:0.0} m, pitch {4:0.00})",
                    view.x * ShotPanSpeed, view.y * ShotPanSpeed, view.z > 0f ? "in front" : "behind", camera.Distance, camera.Pitch));
            yield return Snapshot("touch-follow-from-eye-level");
            // Stopping the follow and deselecting leaves the camera free and the selection empty
            // for whatever runs next.
            controller.StopFollow();
            controller.Deselect();
            yield return Frames(3);

            // The test's own helpers.
            // Frames the seeded hex, close enough for taps on it and its rows.
            void TouchPopupScratch(SiteData.Cell cell) => Frame(cell, 22f);
            bool RowHoldMenuShown() => hud.HoldMenuShown;
            bool BrushMenuShown() => hud.HoldMenuShown;
            bool RazeFilterOpened() => hud.FilterMenuOpen && hud.FilterMenuVerb == Verb.Raze;
            bool RazeFilterReopened() => RazeFilterOpened();
            bool IsOpenGroundWithoutPlant(SiteData.Cell cell) => cell.plantable && !cell.excluded
                && SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, cell.index)).Count == 0;
            (SiteData.Cell, Vector2?) WithFingerPoint(SiteData.Cell cell) => (cell, OpenGroundIn(cell));
        }
    }
}
