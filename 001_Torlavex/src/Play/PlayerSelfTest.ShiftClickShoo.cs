/*
 * Drives the game through its own input and checks each outcome, the way a player would.
 * ShiftClickButtons selects an open hex, presses the Fence, Raze and Add hexes buttons with and
 * without Shift, and compares the jobs, wild slots and brush state that result. ShooDesktopTest
 * clicks a goat, presses H and runs RecordFade alongside to sample the fading ghost, then checks
 * the gunshot count, the authority's removal and the bolt. ShooKolohe uses the tutorial's Shoo
 * button and checks that Kolohe ends up at the truck. Every result goes through Check, and the
 * shared controller, view and static switches are put back before each test returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Shift-clicks on the Fence, Raze and Add hexes buttons do what their keys do
        IEnumerator ShiftClickButtons()
        {
            SiteController controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            Torlavex.World.SiteData.Cell getThere = OpenArea();
            Check(getThere != null, "found an open area for the Shift-click buttons");
            // Without an open hex none of the following clicks can be checked, so the test stops
            // here.
            if (getThere == null) yield break;
            Frame(getThere, OfflineStartSeconds);
            yield return Frames(5);
            controller.ApplySelection(new[] { getThere.index }, SiteController.SelectOp.Replace);
            yield return Frames(2);
            // The handles are copied before the click so that only a fence job the click creates
            // is counted, not one that was already queued.
            HashSet<JobHandle> jobsBefore = new(controller.Jobs.Handles);
            SiteController.FenceAroundOpenForTest = true;
            yield return ClickInterface(hud.VerbButton(Verb.Fence), null, 1);
            JobHandle fence = controller.Jobs.Handles.FirstOrDefault(j => !jobsBefore.Contains(j) && j.Verb == JobVerb.Fence);
            // One hex has six sides, so fencing around a single selected hex should give exactly 6
            // lines; PathActive must stay off because no path is drawn.
            Check(fence != null && fence.Total == 6 && !controller.PathActive, $"a click on Fence fences around the one selected hex, as F does with the skill ({fence?.Total ?? 0} lines)");
            yield return Snapshot("fdel-07-shift-click-fence");
            // The fence job and the test override are cleared so that later tests start without
            // them.
            controller.CancelJobs(JobVerb.Fence);
            SiteController.FenceAroundOpenForTest = null;
            // Raze: the wild grass in the patch the selection brush fans out
            Torlavex.World.SiteData.Cell grass = HexSelection.Brush(getThere, 3, bootstrap.Site).Skip(19)
                .FirstOrDefault(c => GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(controller.World, c.index)).Count > 0);
            // The cell taken is the first one after the brush's first 19 whose flats edge from the
            // site cell is positive, with each cell keyed as Q * 100000 + R.
            if (grass != null)
            {
                controller.ApplySelection(new[] { grass.index }, SiteController.SelectOp.Replace);
                yield return Frames(2);
                // The plan is read before the click, so a null Problem means Raze was allowed on
                // this selection before anything changed.
                VerbPlan razePlan = controller.PlanVerb(Verb.Raze);
                int wildBefore = WildSlots();
                yield return WithKey(Key.LeftShift, ClickInterface(hud.VerbButton(Verb.Raze), null, 1));
                // This passes once the wild slot count drops below its count from before the
                // click.
                yield return WaitFor(() => WildSlots() < wildBefore, 5);
                // PendingRaze being null shows that no confirmation step was left waiting.
                Check(razePlan.Problem == null && controller.PendingRaze == null && WildSlots() < wildBefore,
                    $"a Shift-click on Raze razes the wild grass at once without asking, as Shift + R does ({wildBefore} → {WildSlots()} wild slots)");
            }
            else { Check(false, "found a hex with wild grass for the Raze Shift-click"); }
            controller.ClearSelection();
            yield return Frames(2);
            // If VerbButton returns nothing for Brush, the button is looked up by its brush-toggle
            // class instead.
            Button brush = hud.VerbButton(Verb.Brush) ?? hud.InterfaceRoot.Q<Button>(className: "brush-toggle");
            // A plain click turns Add hexes on, so the Shift-click that follows steps an active
            // brush.
            yield return ClickInterface(brush, null, 1);
            int size = controller.BrushSize;
            yield return WithKey(Key.LeftShift, ClickInterface(brush, null, 1));
            // Sizes cycle through 0, 1 and 2, so a size of 2 steps to (2 + 1) % 3 = 0.
            Check(controller.BrushSelect && controller.BrushSize == (size + 1) % 3,
                $"a Shift-click on Add hexes steps its size, as Shift + B does ({size} → {controller.BrushSize})");
            yield return ClickInterface(brush, null, 1);
            Check(!controller.BrushSelect && controller.BrushSize == (size + 1) % 3,
                $"a click turns Add hexes off and keeps the size, as B does (on {controller.BrushSelect}, size {controller.BrushSize})");
            // back to the standing default for the tests that follow
            controller.SetBrushSize(size);
            yield return Press(Key.V);

            // The wild ground cover slots of the grass hex.
            int WildSlots() => GroundCoverSlots.WildCover(grass, Torlavex.Net.WorldCells.Hex(controller.World, grass.index)).Count;
        }

        // the shoo through the player's own gestures: select a goat, press H, the authority
        // removes it and its ghost fades out and bolts away over 1.3 s
        IEnumerator ShooDesktopTest()
        {
            var view = bootstrap.View;
            SiteCameraController cameraController = bootstrap.CameraController;
            UnityEngine.Camera unityCamera = cameraController.GetComponent<UnityEngine.Camera>();
            yield return WaitFor(() => view.GoatsDrawn().Count() >= 9, LevelColourPlantElevation);
            (string GoatId, GameObject GoatShape, JObject) target = view.Goats.FirstOrDefault(g => (string)g.State["shape"] == "billy");
            Check(target.GoatId != null, "found a living goat to shoo");
            if (target.GoatId == null) yield break;
            string id = target.GoatId;
            cameraController.Frame(target.GoatShape.transform.position, LevelColourPlantElevation, 0.9f, 0f);
            yield return Frames(3);
            Vector3 point = GoatPickPoint();
            // This waits until GoatAt reports this goat at the pick point, so the click lands on
            // it rather than on empty ground.
            yield return WaitFor(() => GoatAt(point, 120) == id, 3);
            string clickPick = bootstrap.Controller.AnimalAt(point);   // diagnostic only
            // The player's own Realistic Shoo setting is saved here and put back once the shots
            // are counted, while the shoo itself runs with it forced on.
            bool realistic = RealisticShoo.Preference;                                 // this run's own setting
            RealisticShoo.Preference = true;
            int shotsBefore = RealisticShoo.Shots;
            yield return Click(new Vector2(point.x, point.y));
            yield return WaitFor(() => bootstrap.Controller.SelectedAnimal == id, 1);
            Check(bootstrap.Controller.SelectedAnimal == id, $"a click selects the goat ({bootstrap.Controller.SelectedAnimal ?? "nothing"} selected; the pick at the click's point found {clickPick ?? "no animal"} before it and {bootstrap.Controller.AnimalAt(point) ?? "no animal"} now)");
            Vector3 eye = unityCamera.transform.position;
            float start = float.NaN;
            bool ghostSeen = false, ghostInWorld = false;     // maintained by RecordFade
            (float Time, float Distance, float Alpha, bool Pickable)? atPoint = null;   // how the ghost stood 0.6 s into its bolt
            // RecordFade runs alongside this coroutine and fills ghostSeen, ghostInWorld and
            // atPoint while the ghost bolts; the finally block stops it when this test ends.
            Coroutine tracking = StartCoroutine(RecordFade());
            try
            {
                yield return Press(Key.H);
                // atPoint gets a value only after the ghost has been sampled, so this also waits
                // for the shoo to take effect.
                yield return WaitFor(() => atPoint.HasValue, 3);
                yield return Frames(10);
                int shots = RealisticShoo.Shots - shotsBefore;
                RealisticShoo.Preference = realistic;
                Check(shots == 1 && RealisticShoo.LastShot is { Item1: > .05f } && RealisticShoo.Clip != null,
                    $"with Realistic Shoo on, one shoo fires one gunshot ({shots} shots, volume {RealisticShoo.LastShot?.Item1:0.00} at {RealisticShoo.LastShot?.Item2:0} m, clip {(RealisticShoo.Clip != null ? "loaded" : "missing")})");
                // The wait ends either when the confirmed world has no goats array or when no
                // entry in it has this id.
                yield return WaitFor(() =>
                    !(bootstrap.Controller.ConfirmedWorld?["goats"] is JArray goats) ||
                    !goats.Any(g => (string)g["id"] == id), 10);
                // This check is stricter than the wait: a missing goats array counts as not
                // removed.
                bool removed = bootstrap.Controller.ConfirmedWorld?["goats"] is JArray final &&
                    final.All(g => (string)g["id"] != id);
                Check(removed, $"H shoos the selected goat {id}: the authority removed it");
                if (removed)
                {
                    // The ghost may have been missed by RecordFade, so the current list of
                    // vanishing goats is checked too.
                    ghostSeen = ghostSeen || view.VanishingGoats.Any(g => g.id == id);
                    Check(ghostSeen, "the shooed goat stays on screen as a ghost instead of vanishing");
                    Check(!ghostInWorld && !view.Goats.Any(g => g.Id == id), "the ghost is not a world goat (it blocks nothing)");
                }
                if (removed && ghostSeen)
                {
                    yield return WaitFor(() => atPoint.HasValue, 3);
                    // the ghost bolts away from the camera and fades out over its 1.3 s
                    (float, float, float, bool) far = atPoint ?? (0f, float.NaN, float.NaN, false);
                    string stateAtPoint = atPoint.HasValue ? $"after {far.Item1:0.00} s of its bolt" : "never sampled at 0.6 s of its bolt";
                    // The ghost must have moved more than 1 m further from the camera than its
                    // starting distance.
                    Check(far.Item2 > start + 1f, $"the ghost bolts away from the camera ({start:0.0} m → {far.Item2:0.0} m {stateAtPoint})");
                    Check(far.Item3 > SwayCalmLevel && far.Item3 < WallStartMeters, $"the ghost fades as it runs (opacity {far.Item3:0.00} {stateAtPoint}, expected about 0.5)");
                    // The selectability check only runs when a sample exists, since the default
                    // Pickable of false would otherwise pass by itself.
                    if (atPoint.HasValue) Check(!far.Item4, $"the ghost cannot be selected (a pick ray at it {stateAtPoint})");
                    yield return WaitFor(() => !view.VanishingGoats.Any(g => g.id == id), 3);
                    Check(!view.VanishingGoats.Any(g => g.id == id), "the ghost is gone after its 1.3 s bolt");
                }
            }
            finally
            {
                StopCoroutine(tracking);
            }

            // The test's own helpers.
            // The screen point a little over the goat's back.
            Vector3 GoatPickPoint() => unityCamera.WorldToScreenPoint(target.GoatShape.transform.position + Vector3.up * 0.4f);
            // The drawn goat nearest the point, within that many pixels of it.
            string GoatAt(Vector3 at, int within) => view.Goats
                .Select(g => (g.Id, gap: Vector2.Distance(unityCamera.WorldToScreenPoint(g.Root.transform.position + Vector3.up * 0.4f), at)))
                .Where(g => g.gap <= within).OrderBy(g => g.gap).Select(g => g.Id).FirstOrDefault();
            // Follows the ghost each frame: how far it stands from the eye, and its state 0.6 s into its bolt.
            IEnumerator RecordFade()
            {
                while (true)
                {
                    var ghost = view.VanishingGoats.FirstOrDefault(g => g.id == id);
                    if (ghost.root != null)
                    {
                        ghostSeen = true;
                        ghostInWorld |= view.Goats.Any(g => g.Id == id);
                        var distance = Vector3.Distance(eye, ghost.root.transform.position);
                        if (float.IsNaN(start)) start = distance;
                        if (atPoint == null && ghost.seconds >= 0.6f)
                            atPoint = (ghost.seconds, distance, ghost.opacity,
                                bootstrap.Controller.AnimalAt(unityCamera.WorldToScreenPoint(ghost.root.transform.position + Vector3.up * 0.4f)) == id);
                    }
                    yield return null;
                }
            }
        }

        // the tutorial's shoo: Kolohe is sent back to Aunty's car through the animal box's Shoo
        IEnumerator ShooKolohe(Tutorial tutorial)
        {
            SiteController controller = bootstrap.Controller;
            string id = tutorial.Kolohe;
            Check(id != null && Kolohe() != null, $"Kolohe is in the world ({id ?? "no id"})");
            // Without Kolohe there is nothing to shoo, so the test stops.
            if (id == null || Kolohe() == null) yield break;

            // at step 3 the animal box opens only its Shoo
            if (playTouch) Check(Locked(ToolButton(Verb.Follow)), "the animal box's Follow is closed before the win");
            yield return SelectGoat(id);
            Check(controller.SelectedAnimal == id, $"a click selects Kolohe ({controller.SelectedAnimal ?? "nothing"})");
            if (controller.SelectedAnimal != id) yield break;

            if (playTouch) Check(!Locked(ToolButton(Verb.Shoo)) && Locked(ToolButton(Verb.Follow)), "at step 3 the animal box's Shoo is open and Follow is closed");
            yield return Act(ToolButton(Verb.Shoo), "Shoo (Kolohe)", false);
            // Kolohe() is compared with the truck's cell index, the same value that indexes
            // CellsByIndex below.
            yield return WaitFor(() => Kolohe() == tutorial.Site.truck, 5);
            Check(Kolohe() == tutorial.Site.truck, $"Shoo sends Kolohe back to Aunty's car ({Kolohe()}, the truck at {tutorial.Site.truck})");
            yield return WaitFor(() => bootstrap.Interface.CoachLine == "Kolohe, back in the car!", 8);
            Check(bootstrap.Interface.CoachLine == "Kolohe, back in the car!", $"Aunty calls Kolohe back ({bootstrap.Interface.CoachLine})");

            Torlavex.World.SiteData.Cell truck = bootstrap.Site.CellsByIndex[tutorial.Site.truck];
            // The wait uses real time, so time scale does not affect how long the drawn goat gets
            // to walk.
            yield return new WaitForSecondsRealtime(4);
            // If the goat is not drawn, FirstOrDefault returns a default tuple whose GoatShape is
            // null, and the check below reports "not drawn".
            GameObject goat = bootstrap.View.Goats.FirstOrDefault(g => g.Id == id).Root;
            // The truck point is set at the goat's own height, so only horizontal distance counts.
            bool atTheTruck = goat != null && Vector3.Distance(goat.transform.position, SiteFrame.ToUnity(truck.x, goat.transform.position.y, truck.z)) < FootstepsWalkSeconds;
            Check(atTheTruck, $"Kolohe's goat is drawn by the truck ({(goat == null ? "not drawn" : goat.transform.position.ToString())})");
            yield return SaveTutorialWindow("soldera-step-3-kolohe");
            controller.ClearSelection();

            // The hex Kolohe stands in, in the shown world.
            string Kolohe() => (string)(controller.World?["goats"] as JArray)?.FirstOrDefault(g => (string)g["id"] == id)?["currentIndex"];
        }
    }
}
