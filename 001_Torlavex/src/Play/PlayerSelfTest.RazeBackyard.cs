/*
 * Drives the game's interface the way a player would and records each outcome through Check, with
 * a condition and a message that reports the values it saw. One coroutine opens the Dev page's Add
 * seeds menu and closes it twice, once by its × and once by Escape. Another takes a planted hex
 * through selecting, arming Raze, cancelling, expiry, a confirmed raze and a clear by Everything,
 * and leaves the replanting in between to the caller. The last picks a project on the globe, waits
 * out the drive-in arrival and saves an offscreen render at the chosen profile's size. All three
 * share the bootstrap and the partial class's helpers, and each stops with yield break once an
 * element it needs is missing, after the Check that reports it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.Presentation;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>On the backyard, a hex planted for the test is taken through Raze: armed,
        /// cancelled, expired, confirmed, then planted again and cleared by Everything.</summary>
        private IEnumerator RazeBackyardTest()
        {
            var controller = bootstrap.Controller;
            touchscreen ??= InputSystem.AddDevice<Touchscreen>();
            yield return WaitFor(() => bootstrap.View?.World != null && controller.Session?.Connected == true, 30f);
            Check(bootstrap.siteId == "backyard", $"the test runs on the backyard (-site backyard; this is {bootstrap.siteId})");
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;
            var hex = EmptyPlantableCells(1).FirstOrDefault();
            Check(hex != null, "an empty plantable hex in the backyard");
            if (hex == null) yield break;
            bool Planted() => PlayerPlantsIn(hex.index) > 0;
            IEnumerator Plant()
            {
                controller.DevAction(new Newtonsoft.Json.Linq.JObject { ["type"] = "debug.seed", ["species"] = "ilima", ["amount"] = 2 });
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                controller.Submit(new Newtonsoft.Json.Linq.JObject { ["type"] = "plant", ["cell"] = hex.index, ["species"] = "ilima", ["placement"] = "centered" }, null, true);
                yield return WaitFor(Planted, 10f);
            }
            yield return Plant();
            Check(Planted(), $"an ʻilima planted in {hex.index} to raze");
            if (!Planted()) yield break;
            yield return ArmedRazeSteps(hex, Planted, Plant);
        }

        private IEnumerator AddSeedsCloses()
        {
            Hud hud = bootstrap.Interface;
            VisualElement addHex = FrameCell("dev-add-seeds");
            Check(addHex != null, "the Dev page shows Add seeds");
            // Stopping here keeps the taps below from being given a null element.
            if (addHex == null) yield break;
            yield return ShowPageRow(addHex);
            yield return TapInterface(addHex, "Add seeds");
            yield return Frames(5);
            VisualElement menu = hud.AddSeedsMenuForTest;
            Button close = null;
            // Short-circuiting means close is assigned only when the menu was found, and the ×
            // must also sit directly in an element with class dialog-header.
            Check(menu != null && (close = menu.Query<Button>(null, "dialog-x").First()) != null && close.parent.ClassListContains("dialog-header"),
                $"Add seeds opens its menu with the × in its header row (menu {menu != null}, × {close != null})");
            if (menu == null || close == null) yield break;
            // The snapshot name records which layout was active, so phone and tablet captures
            // don't overwrite each other.
            yield return Snapshot("touch-add-seeds-" + (TabletLayoutNow ? "tablet" : "phone"));
            Rect screen = hud.InterfaceRoot.worldBound;
            // Collects, by label text or else name, every visible element the menu's query returns
            // that overlaps the ×, apart from those with class dialog-x, those that hold the × and
            // the ×'s own parts; the check below passes only when this list is empty.
            List<string> covers = menu.Query<VisualElement>()
                .Where(e => e != null && e.visible && !e.ClassListContains("dialog-x")
                    && !e.Contains(close) && !close.Contains(e) && e.worldBound.Overlaps(close.worldBound))
                .ToList().Select(e => e is Label l ? l.text : e.name).ToList();
            // A Rect is axis-aligned, so containing both the min and max corners means the whole ×
            // lies on the screen.
            Check(screen.Contains(close.worldBound.min) && screen.Contains(close.worldBound.max) && covers.Count == 0,
                $"the × is on the screen and covers nothing in the menu ({close.worldBound}{(covers.Count > 0 ? "; covers " + string.Join(", ", covers) : "")})");
            yield return TapInterface(close, "× on Add seeds");
            yield return Frames(3);
            // Checking PageName shows that the × closed only the menu and did not also leave the
            // page.
            Check(hud.AddSeedsMenuForTest == null && hud.PageName == "dev",
                $"× closes Add seeds, and the Dev page stays (page {hud.PageName})");
            // The menu is reopened the same way as the first time, so the Escape close starts from
            // the same state as the × close.
            yield return ShowPageRow(addHex);
            yield return TapInterface(addHex, "Add seeds again");           // the same tap again
            yield return Frames(5);
            Check(hud.AddSeedsMenuForTest != null, "Add seeds opens again");
            // If no keyboard is current, one is added, so Press has a device to act on.
            if (keyboard == null) keyboard = Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
            yield return Press(Key.Escape);                                 // Android's Back is a key, pressed either way (Input System)
            yield return Frames(3);
            Check(hud.AddSeedsMenuForTest == null && hud.PageName == "dev",
                $"Esc (Android's Back) closes Add seeds, and the Dev page stays (page {hud.PageName})");
        }

        /// <summary>
        /// Takes a hex that is already planted, a predicate that reports whether its planting is
        /// still there, and a coroutine that plants it again. Every path that reaches the end, or
        /// the early exits after the Raze lookups, calls Deselect, so the caller gets nothing left
        /// selected.
        /// </summary>
        private IEnumerator ArmedRazeSteps(Torlavex.World.SiteData.Cell hex, System.Func<bool> planted, System.Func<IEnumerator> plantAgain)
        {
            Hud hud = bootstrap.Interface;
            SiteController cycle = bootstrap.Controller;
            VisualElement first = null;
            yield return Frames(12);
            // This wait is in real time, so a changed time scale does not shorten it.
            yield return new WaitForSecondsRealtime(1f);
            yield return QuickTap(ScreenOf(hex));               // the planted block
            yield return Frames(5);
            // first is assigned inside the predicate, so the Raze element found during the wait is
            // kept for later steps.
            yield return WaitFor(() => (first = FrameCell("frame-raze")) != null, 3f);
            Check(cycle.Selection.Contains(hex.index) && first != null,
                $"a tap on the planted hex selects it, and Raze shows ({cycle.Selection.Count} selected)");
            if (first == null) { cycle.Deselect(); yield break; }
            // The selection and both accordion states are taken before arming, so the later checks
            // can show that arming and cancelling leave them as they were.
            List<string> selection = cycle.Selection.ToList();
            bool missionFolded = hud.Frame5MissionFoldedForTest;
            bool hexFolded = hud.Frame5HexFoldedForTest;
            yield return TapInterface(first, "Raze");               // the tap arms, and the field marks what goes
            Check(hud.RazeQuestionShown && cycle.PendingRaze != null, "a tap on Raze arms it");
            Check((first = FrameCell("frame-raze")) != null, "armed, Raze still shows");
            if (first == null) { cycle.Deselect(); yield break; }
            // armed, Raze's disc answers Yes, Raze in its middle
            Rect razedBox = first.worldBound;
            Label razed = first.Q<Label>("frame-raze-yes");
            Check(razed != null && Frame5Shows(razed) && razed.text == "Yes, Raze"
                  && Vector2.Distance(razed.worldBound.center, razedBox.center) <= 1f,
                $"armed, Raze's disc reads Yes, Raze in its middle, under the same thumb ({razed?.worldBound}, the disc {razedBox})");
            if (razed != null)
            {
                Rect r = razed.contentRect;
                // Measures the text at the label's content width with an at-most width and no
                // height limit, then allows half a point of slack on each axis.
                Vector2 needed = razed.MeasureTextSize(razed.text, r.width, VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined);
                Check(needed.x <= r.width + 0.5f && needed.y <= r.height + 0.5f,
                    $"Yes, Raze fits its disc ({needed} in {r.size})");
            }
            Check(hud.Frame5MissionFoldedForTest == missionFolded
                  && hud.Frame5HexFoldedForTest == hexFolded,
                "the accordion stays as it was while Raze is armed");
            // the note what goes beside Raze, over nothing that takes a tap
            VisualElement note = Element(e => e.name == "frame-raze-note");
            Label words = note != null ? note.Q<Label>("raze-note") : null;
            // The expected line is built from the same catalog, world, pending raze, filter and
            // site that the cycle holds; the ?. means a null view fails the check instead of
            // throwing.
            RazeConfirmationView words0 = RazeConfirmationView.Build(cycle.Catalog, cycle.World, cycle.PendingRaze, cycle.RazeFilter, bootstrap.Site);
            Check(note != null && Frame5Shows(note) && words != null && words.text == words0?.Line,
                $"the note says what goes and what stays (\"{words?.text}\", the view's \"{words0?.Line}\")");
            if (note != null && words != null && Frame5Shows(note))
            {
                Rect box = note.worldBound;
                VisualElement plate = first.Q(className: "fr5-gear-plate");
                // guarded is the leftmost edge of the disc and of the gear plate, when the plate
                // shows; for example, a disc at x 300 and a plate at 280 give 280, and a missing
                // or hidden plate gives 300.
                float guarded = Mathf.Min(razedBox.xMin, plate != null && Frame5Shows(plate) ? plate.worldBound.xMin : razedBox.xMin);
                // The note's right edge may pass guarded by at most half a point, and its bottom
                // must be within 1 point of the disc's bottom.
                Check(box.xMax <= guarded + 0.5f && Mathf.Abs(box.yMax - razedBox.yMax) <= 1f,
                    $"the note stands beside Raze, left of its disc and gear, level with its foot ({box}, the disc {razedBox}, clear of {guarded:0.#})");
                Check(note.pickingMode == PickingMode.Ignore && words.pickingMode == PickingMode.Ignore, "the note takes no taps but Everything's");
                Button all = note.Q<Button>("frame-raze-all");
                // Everything must show exactly when RazeAsksSimply is false.
                Check(all != null && Frame5Shows(all) == !cycle.RazeAsksSimply, $"the note shows Everything after the tutorial's win ({all != null}, asks simply {cycle.RazeAsksSimply})");
                if (all != null && Frame5Shows(all))
                {
                    Rect b = all.worldBound;
                    // 43.5 gives the 44-point target used below half a point of slack.
                    Check(b.width >= 43.5f && b.height >= 43.5f && all.pickingMode == PickingMode.Position,
                        $"Everything takes taps, at least a touch target ({b.size})");
                    Check(b.xMax <= words.worldBound.xMin + 0.5f,
                        $"Everything stands at the note's far end from Raze, left of its words ({b}, the words {words.worldBound})");
                    // For example, guarded at 280 and Everything's right edge at 230 leave 50
                    // points, which passes.
                    Check(guarded - b.xMax >= 44f, $"Everything stands a finger's width or more from Raze's disc and gear ({guarded - b.xMax:0.#} pt)");
                }
                // no frame-5 control reaches under the note either
                List<string> crampers = hud.InterfaceRoot.Query<Button>()
                    .ToList().Where(b => Frame5Shows(b) && !b.ClassListContains("verb-gear") && b != all && b.worldBound.Overlaps(box))
                    .Select(b => b.name).ToList();
                Check(crampers.Count == 0, $"the note covers no control ({string.Join(", ", crampers)})");
                CheckQuestionInset(note, "the raze note");
            }
            // This tap lands on the same hex that was selected; ForceRefresh runs before the reads
            // so the Hud's state is current.
            yield return QuickTap(ScreenOf(hex));       // a tap on the field cancels
            hud.ForceRefresh();
            yield return Frames(5);
            // The selection is compared as a set, so a change in order alone does not fail the
            // check.
            Check(!hud.RazeQuestionShown && cycle.PendingRaze == null && planted() && new HashSet<string>(cycle.Selection).SetEquals(selection),
                $"a tap on the field cancels the armed Raze, and keeps the planting and the selection ({cycle.Selection.Count} selected)");
            // arming expires on its own
            float wait0 = Hud.RazeArmedSeconds;
            Hud.RazeArmedSeconds = 1f;
            yield return TapInterface(FrameCell("frame-raze"), "Raze, to wait");
            Check(hud.RazeQuestionShown, "Raze arms again");
            // Waits the shortened time plus a quarter second, so 1.25 s in real time.
            yield return new WaitForSecondsRealtime(Hud.RazeArmedSeconds + 0.25f);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.RazeQuestionShown && cycle.PendingRaze == null && planted(),
                "the armed Raze cancels when no tap comes in time");
            Hud.RazeArmedSeconds = wait0;
            // The account's filter is what gets saved, not the active RazeFilter, and it is set
            // again after the raze.
            string filter0 = cycle.AccountRazeFilter;           // restored below
            cycle.SetRazeFilter("all");
            yield return WaitFor(() => Frame5Shows(FrameCell("frame-raze")?.Q(null, "verb-gear")) && cycle.RazeFilter == "all", 5f);
            yield return TapInterface(FrameCell("frame-raze"), "Raze, to raze");
            Check(cycle.PendingRaze != null, "Raze arms, with the filter All");
            // A second tap on the same disc while it is armed is the confirmation.
            yield return TapInterface(FrameCell("frame-raze"), "Yes, Raze (Raze again)", true);
            yield return WaitFor(() => !planted(), 10f);
            Check(!planted(), "a second tap on Raze razes the planting");
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.RazeQuestionShown, "after the raze Raze's disc shows its icon again");
            cycle.SetRazeFilter(filter0);                       // the probe's raze doesn't ride the user's choice
            yield return WaitFor(() => Frame5Shows(FrameCell("frame-raze")?.Q(null, "verb-gear")) && cycle.RazeFilter == filter0, 5f);
            // The raze can leave the hex unselected, so it is tapped again only in that case,
            // before plantAgain runs.
            if (!cycle.Selection.Contains(hex.index))
            {
                yield return QuickTap(ScreenOf(hex));
                yield return Frames(5);
            }
            yield return plantAgain();
            yield return WaitFor(planted, 10f);
            Check(planted(), "planted again, for Everything");
            if (planted())
            {
                yield return WaitFor(() => FrameCell("frame-raze") != null, 10f);
                yield return TapInterface(FrameCell("frame-raze"), "Raze, for Everything");
                // Looked up only after arming, because Everything shows in the note only while
                // Raze is armed.
                VisualElement everything = Element(e => e is Button && e.name == "frame-raze-all");
                Check(cycle.PendingRaze != null && everything != null && Frame5Shows(everything), "Raze arms, with Everything in its note");
                yield return TapInterface(everything, "Everything", true);
                yield return WaitFor(() => !planted(), 10f);
                Check(!planted() && cycle.PendingRaze == null, "Everything clears the hex: the planting goes");
            }
            cycle.Deselect();
        }

        /// <summary>
        /// Chooses the capture size from an optional -phoneProfile launch argument, starts travel
        /// to ohia-lani by clicking its entry in the project list, and runs LateUpdate by hand each
        /// frame while it waits for the arrival to begin and then to end. It then saves a render
        /// from the survey camera and calls Finish.
        /// </summary>
        private IEnumerator ArrivalFramingTest()
        {
            GameDirector director = bootstrap.Director;
            if (director == null) { Check(false, "the app has a planetary view"); yield break; }
            GlobeHud hud = director.Interface;
            // These defaults and the label desktop stay in use unless a known profile replaces
            // them.
            int captureW = 1920, captureH = 1080;
            string timing = "desktop";
            string profile = LaunchArguments.Value("-phoneProfile");
            if (profile != null)
            {
                InterfaceLayout.Profile p0;
                // An unknown profile name fails the check, but the test goes on at the default
                // size.
                if (InterfaceLayout.Find(profile) is InterfaceLayout.Profile p)
                {
                    p0 = p;
                    captureW = Mathf.RoundToInt(p0.Width * p0.Scale); captureH = Mathf.RoundToInt(p0.Height * p0.Scale); timing = p0.Name;
                }
                else Check(false, $"-phoneProfile {profile} is a known profile (UI/InterfaceLayout.cs)");
            }
            // The cast avoids integer division: 1920 and 1080 give 1.778, not 1.
            float aspect = captureW / (float)captureH;
            Debug.Log($"SelfTest: arrival framing test, {timing} {captureW}×{captureH} (aspect {aspect:0.000}).");
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && director.Traveling, 10f);
            Check(director.Current == GameDirector.Mode.Globe, $"the app starts on the planetary view ({director.Current})");
            yield return Frames(12);
            GlobeData.Project project = director.Globe.Data.ProjectById("ohia-lani");
            Check(project != null && project.playable, "the planetary view lists ohia-lani as playable");
            // Only a missing project stops the test; one that is not playable has already failed
            // its check and is still tried.
            if (project == null) yield break;
            yield return OpenProjectList(hud);
            Button entry = hud.PickerEntry(project.name);
            Check(entry != null, $"the project list has {project.name}");
            if (entry == null) yield break;
            yield return PlayerClick(entry, project.name);
            Check(director.Traveling || director.Current == GameDirector.Mode.Site,
                $"a click on {project.name} starts the travel ({director.TravelPhase})");
            // Holds the site camera at the capture's aspect each frame, since the arrival fits the site to it.
            void LateUpdate()
            {
                Camera site = bootstrap.CameraController != null ? bootstrap.CameraController.GetComponent<Camera>() : null;
                if (site != null) site.aspect = aspect;
            }
            BeginLoad();
            // Ends once an arrival exists, once the site is reached with no travel going on, or
            // once LoadGaveUp reports true.
            while (director.Arrival == null && (director.Current != GameDirector.Mode.Site || director.Traveling) && !LoadGaveUp())
            {
                LateUpdate();
                yield return null;
            }
            ArrivalCamera arrival = director.Arrival;
            Check(arrival != null,
                $"the drive-in arrival starts at {project.name} (travel {director.TravelPhase}, site {bootstrap.siteId}, -arrivalIntro {LaunchArguments.Value("-arrivalIntro") ?? "once"})");
            if (arrival == null) yield break;
            float span = arrival.Seconds;
            // The deadline is the arrival's own length plus 10 s of real time, so an arrival that
            // never ends cannot hold the loop forever.
            float until = Time.realtimeSinceStartup + span + 10f;
            while ((director.Arrival != null || director.Current != GameDirector.Mode.Site || director.Traveling) && Time.realtimeSinceStartup < until)
            {
                LateUpdate();
                yield return null;
            }
            Check(director.Arrival == null && !director.Traveling,
                $"the {span:0.0} s arrival finishes on its own ({director.TravelPhase})");
            LateUpdate();
            yield return Frames(10);
            Camera survey = bootstrap.CameraController.GetComponent<Camera>();
            Check(survey != null, "the site has a camera to capture from");
            // The render uses the profile's pixel size and aspect, and its name carries the timing
            // label.
            if (survey != null) SaveOffscreenRender(survey, captureW, captureH, aspect, $"arrival-end-{timing}");
            Finish();
        }
    }
}
