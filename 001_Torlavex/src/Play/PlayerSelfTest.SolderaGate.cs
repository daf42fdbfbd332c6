/*
 * Drives the tutorial gate through the live interface as one coroutine, in a fixed order. It waits
 * for the globe and checks the gate. It enters the player's own Pacific Flight world to place a
 * fence post, then opens Soldera from the Tutorials list. Back on the globe it checks the project
 * order, list and pins, then re-enters Soldera by its pin, wins it, restarts it, and finally returns
 * to Pacific Flight. There it proves the post placed at the start survived. Each stage records a
 * Check and usually a screenshot, and the controller and interface are re-read after every landing
 * so later checks look at the world just entered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A failed check that later steps depend on ends the coroutine with yield break after
        /// Check has recorded it; checks that only describe state let the run continue.
        /// </summary>
        private IEnumerator SolderaGateTest()
        {
            var director = bootstrap.Director;
            // With no director there is nothing to wait on, so the missing view is recorded as a
            // failure and the test stops.
            if (director == null)
            {
                Check(false, "the app has a planetary view");
                yield break;
            }
            // WaitFor gives up after 25 seconds without failing; the Check after it reports the
            // mode actually reached, so a timeout shows as a failed check naming that mode.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, 25f);
            Check(director.Current == GameDirector.Mode.Globe,
                "the app starts on the planetary view (" + director.Current + ")");
            yield return TouchLayoutForTutorials();
            // The layout chosen by TouchLayoutForTutorials drives both playTouch and the "-phone"
            // suffix, so screenshots of the touch and desktop layouts get distinct names.
            playTouch = tutorialsTouch;
            var suffix = tutorialsTouch ? "-phone" : "";
            yield return WaitFor(() => TutorialGate.Open, 25f);
            Check(TutorialGate.Open, "the world server turns the tutorials on for this player");
            // Every later step needs the tutorials switched on, so a closed gate ends the run
            // here.
            if (!TutorialGate.Open) yield break;

            var data = director.Globe.Data;
            var bp = data.ProjectById("pacific-flight");
            Check(bp != null && bp.playable, "the planetary view lists Pacific Flight as playable");
            if (bp == null) yield break;
            // Marks Pacific Flight's arrival intro as not wanted, so landing there later is not
            // held up by it.
            ArrivalCamera.SetIntroWanted(director.IntroId(bp.id), false);
            var soldera = data.PlayableById("soldera");
            // The message reads soldera through ?. because soldera can still be null here; the null
            // return only comes after the check.
            Check(soldera != null && soldera.playable && soldera.map == "pacific-flight" && soldera.name == "Soldera",
                "the globe data has Soldera on Pacific Flight's map (" + soldera?.name + ", " + soldera?.map + ")");
            if (soldera == null) yield break;
            // Soldera must be New, because the no-pin and no-row checks that follow only hold before
            // it starts; a device that already played Soldera fails here but keeps going.
            Check(TutorialProgress.State("soldera") == TutorialState.New,
                "Soldera is new on this device (" + TutorialProgress.State("soldera") + ")");
            Check(data.ProjectById("soldera") == null && director.Interface.PinForTest("soldera") == null,
                "before Soldera starts, the planet view has no Soldera pin");
            yield return ExploreProjects(director);
            var rows = director.Interface.PickerRowsForTest;
            Check(rows.Contains(bp.name) && !rows.Contains(soldera.name),
                "before Soldera starts, the project list has Pacific Flight and no Soldera (" +
                string.Join(", ", rows) + ")");
            yield return SaveTutorialCapture("soldera-gate-list-new" + suffix);
            yield return FramePins(director, bp, soldera, "before Soldera starts");
            yield return SaveTutorialCapture("soldera-gate-pins-new" + suffix);
            // The pin must exist, be visible and be enabled in the hierarchy before the press
            // counts as a real player click.
            var bpPin = director.Interface.PinForTest(bp.id);
            Check(bpPin != null && Visible(bpPin) && bpPin.enabledInHierarchy,
                "Pacific Flight's pin shows and takes a click");
            yield return Press(bpPin, "Pacific Flight's pin");
            yield return LandWithWorld(bp.id, "a click on Pacific Flight's pin");
            if (!Landed(bp.id)) yield break;
            yield return TutorialsPanelScale(bp.name + "'s site interface");
            var controller = bootstrap.Controller;
            Check(controller.Tutorial == null,
                "Pacific Flight's pin opens the player's own Pacific Flight world, with no tutorial");
            string post = null;
            // PlacePost hands back the post id through a callback, since a coroutine cannot return
            // a value; the id is matched against fencePosts at the very end.
            yield return PlacePost(id => post = id);
            yield return Frames();
            yield return SaveTutorialWindow("soldera-gate-pacific-flight" + suffix);
            yield return GlobeButton("the globe button in Pacific Flight");
            // The full list is opened by a call rather than a click, and the panel is then polled
            // for up to 5 seconds.
            bootstrap.Interface.OpenTutorialsFromOutside();
            yield return WaitFor(() => bootstrap.Interface.TutorialsForTest != null, 5f);
            var list = bootstrap.Interface.TutorialsForTest;
            Check(list != null, "the full Tutorials list opens");
            if (list == null) yield break;
            // The touch and desktop layouts name Soldera's button differently, so the layout flag
            // picks the query name.
            var solderaButton = list.Q<Button>(tutorialsTouch ? "tutorial-soldera" : "tutorial-start-soldera");
            Check(solderaButton != null,
                "the full Tutorials list has Soldera's button (" + (tutorialsTouch ? "touch row" : "desktop Start") + ")");
            if (solderaButton == null) yield break;
            // Waits until the button can take a press, then lets two more frames pass before
            // pressing it.
            yield return WaitFor(() => Displayed(solderaButton) && solderaButton.enabledInHierarchy, 5f);
            yield return Frames(2);
            yield return Press(solderaButton, "Pacific Flight: Soldera in the full Tutorials list");
            yield return LandWithWorld("soldera", "Soldera's row in the full Tutorials list");
            if (!Landed("soldera")) yield break;
            yield return TutorialsPanelScale("Soldera's site interface");
            controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // Won must be false here as well: the world opened must be a fresh, unfinished Soldera
            // run.
            yield return WaitFor(() => controller.Tutorial is { IsSoldera: true } && !controller.Tutorial.Won, 15f);
            Check(controller.Tutorial is { IsSoldera: true } && !controller.Tutorial.Won,
                "the Tutorials list opens Soldera's world (" + controller.Tutorial?.Id + " step " +
                controller.Tutorial?.Step + ")");
            if (controller.Tutorial is not { IsSoldera: true }) yield break;
            Check(TutorialProgress.State("soldera") != TutorialState.New, "this device records Soldera as started");
            Check(bootstrap.Site?.name == "Soldera",
                "the place is named Soldera (" + bootstrap.Site?.name + ")");
            yield return Frames();
            yield return SaveTutorialWindow("soldera-gate-arrive" + suffix);
            yield return GlobeButton("the globe button in Soldera");
            var ordered = data.projects.Select(p => p.id).ToList();
            var afterId = ordered.IndexOf(bp.id);
            // For ordered = [..., "pacific-flight", "soldera", ...] this passes; the afterId + 1
            // bound stops a Pacific Flight in last place from indexing past the end.
            Check(afterId >= 0 && afterId + 1 < ordered.Count && ordered[afterId + 1] == "soldera",
                "after its start Soldera follows Pacific Flight in the planet view's projects (" +
                string.Join(", ", ordered) + ")");
            yield return ExploreProjects(director);
            rows = director.Interface.PickerRowsForTest;
            // Expected rows are the playable projects with the highest readiness first;
            // OrderByDescending is stable, so ties keep data order. SequenceEqual then rejects any
            // extra, missing or swapped row.
            var expected = data.projects.Where(p => p.playable)
                .OrderByDescending(p => p.readiness)
                .Select(p => p.name).ToList();
            Check(rows.Contains(soldera.name) && rows.SequenceEqual(expected),
                "after Soldera starts, the project list has Soldera, the readiest first, and only " +
                "playable projects (" + string.Join(", ", rows) + ")");
            // Every project, playable or not, must still have a pin; muted collects the names that
            // have none.
            var muted = data.projects.Where(p => director.Interface.PinForTest(p.id) == null)
                .Select(p => p.name).ToList();
            Check(muted.Count == 0, "each project no one can enter yet keeps its pin on the globe (without: " +
                                    string.Join(", ", muted) + ")");
            yield return SaveTutorialCapture("soldera-gate-list-started" + suffix);
            yield return FramePins(director, bp, soldera, "after Soldera starts");
            yield return SaveTutorialCapture("soldera-gate-pins-started" + suffix);
            var pin = director.Interface.PinForTest("soldera");
            Check(pin != null && Visible(pin) && pin.enabledInHierarchy, "Soldera's pin shows and takes a click");
            yield return Press(pin, "Soldera's pin");
            yield return LandWithWorld("soldera", "a click on Soldera's pin");
            if (!Landed("soldera")) yield break;
            controller = bootstrap.Controller;
            hud = bootstrap.Interface;
            yield return WaitFor(() => controller.Tutorial is { IsSoldera: true }, 15f);
            Check(controller.Tutorial is { IsSoldera: true }, "Soldera's pin opens Soldera's world");
            yield return Frames();
            yield return SaveTutorialWindow("soldera-gate-row" + suffix);
            // The wood switch is only checked on desktop, or on touch when Hud.Frame5 is set; the
            // same condition guards the check after the win.
            if (!tutorialsTouch || Hud.Frame5) CheckSolderaWoodSwitch(true);
            var dev = InterfaceElementAny(e => e.tooltip == "Dev");
            // Touch skips the dev panel and jumps the tutorial step straight to the number of
            // Soldera's steps; desktop opens Dev if it is closed and clicks Finish this tutorial.
            if (tutorialsTouch)
            {
                controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = Tutorial.SolderaSteps.Length });
            }
            else
            {
                if (!hud.DevPanelOpen) yield return PlayerClick(dev, "Dev");
                yield return PlayerClick(InterfaceElementAny(e => e.tooltip == "Finish this tutorial"), "Finish this tutorial");
            }
            yield return WaitFor(() => controller.Tutorial is { IsSoldera: true, Won: true }, 15f);
            Check(controller.Tutorial is { IsSoldera: true } && controller.Tutorial.Won,
                "Finish this tutorial wins Soldera");
            yield return WaitFor(() => InterfaceElement(e => e.name == "modal-won") != null, 8f);
            Check(InterfaceElement(e => e.name == "modal-won") != null, "the win dialog shows");
            // Stay here keeps the player in the won world; the ten frames give the switch and the
            // car time to react before they are checked.
            yield return Press(InterfaceElement(e => e.name == "tutorial-won-stay"), "Stay here");
            yield return Frames(10);
            if (!tutorialsTouch || Hud.Frame5)
            {
                // Touch watches the Frame5 wood switch and desktop the land chipper; both must end
                // up disabled once Soldera is won.
                var chipper = tutorialsTouch ? hud.Frame5WoodSwitchForTest : hud.LandChipperForTest;
                yield return WaitFor(() => chipper is { enabledInHierarchy: false }, 3f);
                CheckSolderaWoodSwitch(false);
            }
            var car = FindAnyObjectByType<SolderaCar>();
            // The car is looked up once and reused after the restart; it must be at home, and its
            // last move is one of the two listed kinds.
            yield return WaitFor(() => car != null && car.AtHome &&
                                       car.LastMove is "off screen" or "hex fade", 9.4f);
            Check(car != null && car.AtHome && car.LastMove is "off screen" or "hex fade",
                "the win sends the Subaru home, out of view or with the hex fade (" +
                (car?.LastMove ?? "no move") + ")");
            yield return CloseDevPanel();
            Check(hud.TutorialNow is { IsSoldera: true, Won: true },
                "after Stay here Aunty's card stays, as in the won backyard");
            yield return Frames();
            yield return SaveTutorialWindow("soldera-gate-won" + suffix);
            // Restart is chosen from the menu and its question answered; the wait that follows
            // only passes on a fresh run at step 1, not won.
            yield return RestartInMenu("the won Soldera world", true);
            yield return AnswerRestartQuestion("the won Soldera world");
            yield return WaitFor(() => controller.Tutorial is { IsSoldera: true, Step: 1, Won: false }, 25f);
            var fresh = controller.Tutorial;
            var world = controller.ConfirmedWorld;
            var goats = world?["goats"] as JArray;
            // A world with no goats array gives a count of 0, so the goat check fails rather than
            // throwing.
            var goatCount = goats?.OfType<JObject>().ToList()?.Count ?? 0;
            // kolohe is true only when the fresh run names a Kolohe id and a goat with that id
            // exists in the confirmed world.
            var kolohe = !string.IsNullOrEmpty(fresh?.Kolohe) &&
                         (goats?.OfType<JObject>().Any(goat => goat["id"]?.Value<string>() == fresh?.Kolohe) ?? false);
            var wood = Materials.Amount(world, "wood");
            // A site with no starting wood entry gives -1, which no wood amount should match; with
            // a start of 30, the world must report exactly 30 wood.
            var startWood = fresh?.Site.startMaterials.TryGetValue("wood", out var amount) == true ? amount : -1L;
            // Extra goats are allowed: the world needs at least the site's own goats, not an exact
            // count.
            Check(fresh is { IsSoldera: true, Step: 1, Won: false } && goatCount >= fresh.Site.goats.Count && kolohe &&
                  wood == startWood,
                "Restart starts the won Soldera world over: step 1, its goats and its starting wood (step " +
                fresh?.Step + ", won " + fresh?.Won + ", " + goatCount + " goats, kolohe " + kolohe + ", wood " +
                wood + ")");
            var edge = FindAnyObjectByType<SolderaEdge>();
            // After the restart the car must be away again, within 0.01 units of its away
            // position, along with the wall and the camera field.
            yield return WaitFor(() =>
                edge != null && edge.WallShown && bootstrap.CameraController.FieldArea != null &&
                car?.Car != null && !car.AtHome && Vector3.Distance(car.Car.position, car.AwayPosition) < 0.01f &&
                car.LastMove is "off screen" or "hex fade", 12.4f);
            Check(edge != null && edge.WallShown && bootstrap.CameraController.FieldArea != null,
                "the restart brings Soldera's wall and camera field back");
            Check(car?.Car != null && !car.AtHome && Vector3.Distance(car.Car.position, car.AwayPosition) < 0.01f &&
                  car.LastMove is "off screen" or "hex fade",
                "and parks the Subaru by the truck hex again, out of view or with the hex fade (" +
                (car?.LastMove ?? "no move") + ")");
            yield return Frames();
            yield return SaveTutorialWindow("soldera-gate-restarted" + suffix);
            yield return GlobeButton("the globe button after the restart");
            yield return ExploreProjects(director);
            // Pacific Flight is re-entered this time through its row in the project list, not its
            // pin.
            yield return Press(director.Interface.PickerEntry(bp.name), bp.name);
            yield return LandWithWorld(bp.id, bp.name + " from the project list after Soldera's restart");
            if (!Landed(bp.id)) yield break;
            controller = bootstrap.Controller;
            // The terrain is awaited so the confirmed world read below belongs to the site just
            // loaded.
            yield return WaitFor(() => bootstrap.Ground != null, 15f);
            // A missing fencePosts array becomes an empty list, so the post check fails cleanly
            // instead of throwing.
            var posts = (controller.ConfirmedWorld?["fencePosts"] as JArray)?.Select(t => t.ToString()).ToList()
                        ?? new List<string>();
            Check(controller.Tutorial == null && post != null && posts.Contains(post),
                "Soldera's restart leaves the player's own Pacific Flight world alone: no tutorial, and its " +
                "fence post at " + (post ?? "none") + " stays (" + posts.Count + " posts)");
            Check(FindAnyObjectByType<SolderaEdge>() == null && bootstrap.CameraController.FieldArea == null,
                "Pacific Flight's own world has no wall of Soldera's and no camera field");
            var subaru = bootstrap.WorldRoot.Find("Infrastructure/Props/PF-subaru");
            var marker = SiteProps.LoadProps(bootstrap.Site.siteId).Find(p => p.Type == "car");
            // The prop's x and negated z are compared with the car marker's 2D position within 1
            // unit; a prop at (12, 0, -5) matches a marker at (12, 5).
            Check(subaru != null && marker != null &&
                  Vector2.Distance(new Vector2(subaru.position.x, -subaru.position.z), marker.Position) < 1f,
                "and its Subaru stands at home (" + (subaru == null ? "none" : subaru.position.ToString()) + ")");
            yield return Frames();
            yield return SaveTutorialCapture("soldera-gate-pacific-flight-after" + suffix);
        }
    }
}
