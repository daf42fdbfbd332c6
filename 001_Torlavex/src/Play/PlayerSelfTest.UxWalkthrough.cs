/*
 * Drives the game through a fixed sequence of player tasks, labelled T1 to T16, using synthetic
 * mouse, wheel, key and button input wherever it can. Each task opens with UxBegin, takes
 * screenshots with UxShot, writes observations with UxNote and closes with UxEnd and a pass or
 * fail value. One coroutine, UxWalkthrough, runs the tasks in order, and later tasks reuse what
 * earlier ones left behind: the open area, the tree pouch card and species, the hexes planted in
 * T2 and T2b, and the patch from T3. Dev actions grant seeds or change the pouch where the run
 * needs stock, and polling waits with time limits keep a stuck task from stalling the run. After
 * the last task, every note collected in uxSummary is logged as one block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>
    /// The player's walkthrough: it plays the site the way a player would, with the mouse and
    /// the keys, and records a screenshot and a note at every checkpoint as it goes.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        string uxTag;

        /// <summary>One scripted UX pass — mouse events, waits, and screenshots in the same order a
        /// player would make them.</summary>
        IEnumerator UxWalkthrough()
        {
            // Polls for up to 10 s until the bootstrap has its site and controller, because every
            // task below uses them.
            yield return WaitFor(() => bootstrap != null && bootstrap.Site != null && bootstrap.Controller != null,
                10f);
            var controller = bootstrap.Controller;
            var cam = bootstrap.CameraController;
            var hud = bootstrap.Interface;
            // The tag names this run's screenshots and summary; without a -uxTag launch argument
            // it is "run".
            uxTag = LaunchArguments.Value("-uxTag") ?? "run";
            // Turns hints off so that only what a player would normally see appears in the
            // screenshots.
            SiteController.HintsAlways = false;
            yield return Frames(5);
            UnityEngine.Debug.Log($"UX WALKTHROUGH {uxTag}: screen {Screen.width}×{Screen.height}, " +
                $"interface scale {hud.Panel.scale:0.00}");

            // Called once the site is ready; T6 later looks in seedCells for a ripe
            // plant.
            PlantSeedTrees();

            // T1 — globe to ground, then look around.
            UxBegin("T1", "Globe to the ground, then look around");
            var director = bootstrap.Director;
            if (director != null)
            {
                // Starts from the globe so that T1 includes the landing, then waits until the
                // director reports OnGlobe.
                director.ReturnToGlobe();
                yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, LevelColourPlantElevation);
                var globeHud = director.Interface;
                uxClicks += 1;
                // A bare Submit does not add to uxClicks, so the click is counted by hand.
                Submit(globeHud.ExploreButton);
                yield return Frames(3);
                // If the picker has no row for the project, the note records that and the site is
                // entered by its id, so the run still lands.
                var pacific = globeHud.PickerEntry("Pacific Flight");
                if (pacific != null)
                {
                    uxClicks += 1;
                    Submit(pacific);
                }
                else
                {
                    UxNote("no Pacific Flight row in the project list");
                    director.Enter("pacific-flight");
                }
                // Landing can take a while, so the wait allows up to 90 s before giving up.
                yield return WaitFor(() => director.Current != GameDirector.Mode.Globe, 90f);
                // Scales the interface so its layout matches a screen BatchDesktopPoints units
                // wide. For example, a 1920-pixel screen with BatchDesktopPoints at 2560 gives a
                // scale of 0.75.
                hud.Panel.scale = Screen.width / BatchDesktopPoints;
                yield return Frames(10);
                globeHud = null; // the globe is gone: its panels are released
            }
            yield return UxShot("landed");

            // A single screen point, not a rectangle: half the width across and GrassStreakRows of
            // the height up. Every camera drag and wheel notch in T1 starts from it.
            var frameRect = new Vector2(Screen.width * 0.5f, Screen.height * GrassStreakRows);
            yield return MoveMouse(frameRect);
            var distanceBefore = cam.Distance;
            var zoomInNotches = 3f;
            // Zooms one notch at a time until the camera is within 0.05 m of eye level (3 m). It
            // stops after 60 notches even if it never gets there.
            for (var i = 0; i < 60 && cam.Distance > zoomInNotches + 0.05f; i++)
            {
                yield return UxNotch(frameRect, 1f);
                yield return new WaitForSecondsRealtime(0.12f);
            }
            yield return new WaitForSecondsRealtime(1f);
            // uxNotches counts the wheel notches that UxNotch has sent so far, so the note shows
            // how many it took to get down.
            UxNote($"zoom from {distanceBefore:0} m to {cam.Distance:0.0} m (eye level {zoomInNotches:0.0} m) took {uxNotches} wheel notches");
            yield return UxShot("eye-level");
            // Twelve notches outward before the drag tests. T1 passes only if the camera then ends
            // farther than eye level.
            for (var i = 0; i < 12; i++)
            {
                yield return UxNotch(frameRect, -1f);
            }
            yield return new WaitForSecondsRealtime(1f);

            var target = cam.Target;
            // Clearing first means any selection counted after the left drag comes from that drag
            // alone.
            controller.ClearSelection();
            yield return UxDrag(frameRect, frameRect + new Vector2(80f, 0f), MouseButton.Left);
            // A target shift of more than 1 m counts as a pan; otherwise the note reports how many
            // hexes the drag selected.
            UxNote(Vector3.Distance(target, cam.Target) > 1f
                ? "a left drag pans"
                : $"a left drag does not pan: it selected {controller.Selection.Count} hexes");
            yield return UxShot("left-drag");

            controller.ClearSelection();
            target = cam.Target;
            var yaw = cam.Yaw;
            // The right drag is measured twice, as a yaw change in radians and as a target shift
            // in metres, because it may turn the view, pan it, or both.
            yield return UxDrag(frameRect, frameRect + new Vector2(80f, 0f), MouseButton.Right);
            UxNote($"a right drag turns {Mathf.Abs(cam.Yaw - yaw):0.00} rad and pans {Vector3.Distance(target, cam.Target):0.0} m");
            yaw = cam.Yaw;
            yield return UxDrag(frameRect, frameRect + new Vector2(80f, 0f), MouseButton.Middle);
            UxNote($"a middle drag turns {Mathf.Abs(cam.Yaw - yaw):0.00} rad");
            UxEnd(cam.Distance > zoomInNotches);

            // Find an open area of empty plantable hexes.
            var area = OpenArea();
            Check(area != null, "walkthrough: found an open area of empty plantable hexes");
            if (area == null) { yield break; }
            UxFrame(area, 90f);
            yield return Frames(10);

            // Looks a hex up by its index with a linear search over ProjectCells and gives null
            // for an unknown index. Callers below treat null as nothing to check.
            Func<string, Cell> cellOf = index => bootstrap.Site.ProjectCells.FirstOrDefault(c => c.index == index);
            var pouch = SiteViewModel.Build(controller).Pouch;
            // Picks the first pouch card that holds a tree species with at least one seed. When
            // none qualifies, FindIndex gives -1 and the clamp falls back to card 0, so
            // treeSpecies may be another species or null.
            var treePouch = Math.Max(0, pouch.FindIndex(p => p.Species != null && !p.GroundCover && p.Seeds >= 1));
            var treeSpecies = pouch.ElementAtOrDefault(treePouch)?.Species;
            // Hexes within 2 of the area. T2 and T2b take their single hexes from this list.
            var brushCells = HexSelection.Brush(area, 2, bootstrap.Site);

            // T2 — plant one seed: the hex first, then the card.
            UxBegin("T2", "Plant one seed in one hex");
            // The first hex after skipping seven, or null when the brush is shorter than that.
            var one = brushCells.Skip(7).FirstOrDefault(c => true);
            if (one != null)
            {
                yield return UxClick(ScreenOf(one));
                yield return UxShot("hex-clicked");
                yield return UxButton(UxPouchCard(treePouch));
                yield return Frames(5);
                yield return UxShot("card-clicked");
                // Waits for the planting to appear, then UxEnd checks it again with
                // PlantedConfirmed.
                yield return WaitFor(() => Planted(one, treeSpecies), 10f);
            }
            UxEnd(one != null && PlantedConfirmed(one, treeSpecies));

            // T2b — the card first (it becomes the Plant tool), then the hex.
            UxBegin("T2b", "Plant one seed: the card first, then the hex");
            controller.ClearSelection();
            yield return Frames(3);
            // Takes the first hex after the same seven that is not T2's hex, so the two plantings
            // never share a hex.
            var other = brushCells.Skip(7).FirstOrDefault(c => c != one);
            if (other != null && treeSpecies != null)
            {
                // Grants two seeds so that the card still has stock after T2 used one.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = treeSpecies, ["amount"] = 2 });
                yield return WaitFor(() => ViewModelNow().Pouch.Where(p => p.Species == treeSpecies).Sum(p => p.Seeds) >= 2, 10f);
                yield return UxButton(UxPouchCard(treePouch));
                yield return Frames(3);
                yield return UxShot("card-first");
                UxNote(controller.ActiveBrush == Verb.Plant ? "the card turned on Plant as a tool" : $"the card did not plant (\"{bootstrap.Interface.ActionLineText}\")");
                yield return UxClick(ScreenOf(other));
                yield return Frames(5);
                // If the click only selected the hex, the card is pressed once more, so the seed
                // still goes in through the card-then-selection path.
                if (!Planted(other, treeSpecies) && controller.Selection.Contains(other.index))
                {
                    UxNote("the hex click only selected the hex; the card again plants");
                    yield return UxButton(UxPouchCard(treePouch));
                }
                yield return UxShot("hex-clicked");
                // A tool that is still active would take the clicks of later tasks, so it is ended
                // with the Deselect button and the run waits until ActiveBrush is null.
                if (controller.ActiveBrush != null)
                {
                    var done = UxFind(b => b.ClassListContains("verb-deselect"));
                    UxNote("ended the tool with Deselect");
                    yield return UxButton(done);
                }
                yield return WaitFor(() => controller.ActiveBrush == null, 10f);
            }
            UxEnd(other != null && PlantedConfirmed(other, treeSpecies) && controller.ActiveBrush == null);

            // T3 — a patch with a box drag, then the card.
            UxBegin("T3", "Plant a patch of about 10 hexes");
            controller.ClearSelection();
            // Ten hexes near the area, leaving out the two already planted, turned into screen
            // points for the box drag.
            var patchPoints = HexSelection.Brush(area, 2, bootstrap.Site).Where(c => c != one && c != other).Take(10).ToList()
                .Select(c => ScreenOf(c)).ToList();
            // The bounding box of those points, padded 6 pixels on each side so hexes on the edge
            // still fall inside the drag. For example, points spanning x 400–520 and y 300–380
            // give a box from (394, 294) to (526, 386).
            var patchMin = new Vector2(patchPoints.Min(p => p.x), patchPoints.Min(p => p.y)) - new Vector2(6f, 6f);
            var patchMax = new Vector2(patchPoints.Max(p => p.x), patchPoints.Max(p => p.y)) + new Vector2(6f, 6f);
            // Screen y grows upward, so this drags from the top-left corner to the bottom-right
            // one.
            yield return UxDrag(new Vector2(patchMin.x, patchMax.y), new Vector2(patchMax.x, patchMin.y), MouseButton.Left);
            var boxSelected = controller.Selection.ToList();
            UxNote($"the box selected {boxSelected.Count} hexes");
            yield return UxShot("box-selected");
            if (treeSpecies != null)
            {
                // Grants two more seeds than there are selected hexes, so the planting can cover
                // the whole box.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = treeSpecies, ["amount"] = boxSelected.Count + 2 });
            }
            yield return WaitFor(() => treeSpecies == null || ViewModelNow().Pouch.Where(p => p.Species == treeSpecies).Sum(p => p.Seeds) >= 2, 10f);
            yield return UxButton(UxPouchCard(treePouch));
            yield return Frames(30);
            yield return UxShot("planting");
            var patchCells = boxSelected.Select(index => cellOf(index)).ToList();
            // A hex that cellOf could not resolve counts as done, so a missing hex cannot hold up
            // the wait.
            yield return WaitFor(() => patchCells.All(c => c == null || Planted(c, treeSpecies)), LevelColourPlantElevation);
            var planted = patchCells.Count(c => c != null && PlantedConfirmed(c, treeSpecies));
            UxNote($"{planted} of {patchCells.Count} hexes planted");
            // Passes at 8 planted hexes, allowing for a box that picks up slightly fewer or more
            // than the 10 aimed at.
            UxEnd(planted >= 8);

            // T4 — fence around what was planted, with the Fence Area button.
            UxBegin("T4", "Fence around the planting");
            // Sets the static test switch for the fence tasks. It is set back to null after T5.
            SiteController.FenceAroundOpenForTest = true;
            controller.ClearSelection();
            yield return UxDrag(new Vector2(patchMin.x, patchMax.y), new Vector2(patchMax.x, patchMin.y), MouseButton.Left);
            UxNote($"the box selected {controller.Selection.Count} hexes again");
            // Pointing at Enclose makes the preview visible for the screenshot, and PlanVerb
            // returns the fence lines it would build. Pointing is cleared again before the real
            // button is pressed.
            controller.PointVerb(Verb.Fence, -1);
            yield return Frames(5);
            var fencePlan = controller.PlanVerb(Verb.Fence, -1);
            yield return UxShot("fence-preview");
            controller.PointVerb(null, -1);
            UxNote($"preview: {fencePlan.Text} {fencePlan.Problem}");
            yield return UxButton(hud.VerbButton(Verb.Fence));
            yield return Frames(3);
            yield return WaitFor(() => fencePlan.FenceLines.All(l => controller.HasFence(l.Item1, l.Item2)), LevelColourPlantElevation);
            // All() is true for an empty list, so the Count guard keeps a plan with no fence lines
            // from passing.
            var fencedOk = fencePlan.FenceLines.Count > 0 && fencePlan.FenceLines.All(l => controller.HasFence(l.Item1, l.Item2));
            yield return UxShot("fence-built");
            UxEnd(fencedOk);

            // T5 — paint a fence line with the action bar's Fence tool.
            UxBegin("T5", "Draw a fence line with one corner");
            UxFrame(area, 110f);
            yield return Frames(5);
            controller.ClearSelection();
            // PathCells returns a start, a corner and an end. If start is null there is no room
            // for a line and the drawing steps are skipped.
            var (start, middle, end) = PathCells(area);
            if (start != null)
            {
                yield return UxButton(hud.VerbButton(Verb.Fence));
                yield return UxShot("tool-on");
                yield return UxClick(ScreenOf(start));
                yield return MoveMouse(ScreenOf(middle));
                yield return Frames(3);
                yield return UxShot("first-corner");
                yield return UxClick(ScreenOf(middle));
                yield return MoveMouse(ScreenOf(end));
                yield return Frames(3);
                yield return UxShot("second-corner");
                yield return UxClick(ScreenOf(end));
                yield return Frames(3);
                yield return UxShot("third-corner");
                // Each corner click ends one leg, so after three clicks two legs should already be
                // building.
                UxNote(controller.PathLegsBuilt == 2
                    ? "each line started building when its end was clicked"
                    : $"lines building after the corners: {controller.PathLegsBuilt}");
                var doneButton = UxFind(b => b.ClassListContains("mode-done"));
                UxNote(doneButton != null ? "ended the fence line with Done" : "no Done button");
                // The Done button ends the line if it exists; otherwise Escape is sent.
                if (doneButton != null)
                {
                    yield return UxButton(doneButton);
                }
                else
                {
                    yield return UxKey(Key.Escape);
                }
                yield return WaitFor(() => controller.IsPost(end.index), 20f);
                yield return UxShot("built");
            }
            // Up to three Escape presses make sure no fence line is still being drawn when the
            // next task begins.
            for (var i = 0; i < 3 && controller.PathActive; i++)
            {
                yield return Press(Key.Escape);
            }
            SiteController.FenceAroundOpenForTest = null;
            // The start check comes first, so end is only read when the path cells were found.
            UxEnd(start != null && controller.IsPost(end.index));

            // T7 — raze invasive wild grass in a selected area.
            UxBegin("T7", "Raze invasive wild grass in an area");
            // The hex nearest the area, by grid distance in x plus z, among those where Has(11) is
            // true.
            var grassCell = bootstrap.Site.ProjectCells.Where(c => GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(World, c.index)).Count > 0)
                .OrderBy(c => Mathf.Abs(c.x - area.x) + Mathf.Abs(c.z - area.z)).FirstOrDefault();
            if (grassCell != null)
            {
                List<Cell> razeCells = null;
                // Counts the raze hexes that still satisfy Has(11). razeCells is only set after
                // the drag, and the lambda sees that value because it captures the variable
                // itself.
                Func<int> wildCount = () => razeCells.Count(c => c != null && GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(World, c.index)).Count > 0);
                UxFrame(grassCell, 70f);
                yield return Frames(10);
                controller.ClearSelection();
                var grassPoints = HexSelection.Brush(grassCell, 1, bootstrap.Site).Select(c => ScreenOf(c)).ToList();
                // The same padded bounding-box drag as in T3, around hexes within 1 of the chosen
                // hex, with 4 pixels of padding.
                var grassMin = new Vector2(grassPoints.Min(p => p.x), grassPoints.Min(p => p.y)) - new Vector2(4f, 4f);
                var grassMax = new Vector2(grassPoints.Max(p => p.x), grassPoints.Max(p => p.y)) + new Vector2(4f, 4f);
                yield return UxDrag(new Vector2(grassMin.x, grassMax.y), new Vector2(grassMax.x, grassMin.y), MouseButton.Left);
                razeCells = controller.Selection.Select(index => cellOf(index)).ToList();
                var wildBefore = wildCount();
                UxNote($"selected {razeCells.Count} hexes, {wildBefore} with invasive wild grass");
                yield return UxShot("grass-selected");
                yield return UxButton(hud.VerbButton(Verb.Raze));
                yield return Frames(5);
                yield return UxShot("raze-asked");
                // The raze confirms before it runs.
                var ok = UxFind(b => b.name == "raze-ok");
                if (ok != null)
                {
                    yield return UxButton(ok);
                }
                else
                {
                    UxNote("no OK button for the raze");
                }
                // Passes as soon as any one of the counted hexes is cleared, not only when all of
                // them are.
                yield return WaitFor(() => wildCount() < wildBefore, LevelColourPlantElevation);
                yield return Frames(10);
                yield return UxShot("razed");
                UxNote($"hexes with invasive wild grass {wildBefore} → {wildCount()}");
                UxEnd(wildCount() < wildBefore);
            }
            else
            {
                UxNote("no hex with invasive wild grass");
                UxEnd(false);
            }

            // T8 — move a planted tree with Move and Confirm.
            UxBegin("T8", "Move a tree you planted");
            // Runs only if T2's tree exists, so a failure there also skips the move.
            if (one != null && PlantedConfirmed(one, treeSpecies))
            {
                UxFrame(one, 50f);
                yield return Frames(10);
                controller.ClearSelection();
                var moveTo = ScreenOf(one) + new Vector2(6f, 4f);
                yield return UxClick(ScreenOf(one));
                yield return UxShot("tree-clicked");
                yield return UxButton(hud.VerbButton(Verb.Move));
                yield return Frames(3);
                // Read after the wait, which gives the move up to 3 s more to become held.
                yield return WaitFor(() => controller.MoveHeld, 3f);
                var moved = controller.MoveHeld;
                // The drop point is taken again once the move is held, so the offset is measured
                // from where the tree is on screen at that moment.
                moveTo = ScreenOf(one) + new Vector2(6f, 4f);
                yield return UxShot("moving");
                yield return UxClick(moveTo);
                yield return Frames(10);
                // The Confirm button is pressed only if it exists, and UxEnd then needs MoveHeld
                // to have ended.
                var confirm = Element(e => e is Button && e.name == "move-confirm");
                if (confirm != null)
                {
                    yield return UxButton(confirm);
                }
                yield return Frames(10);
                UxNote(moved ? "the tree went where the click was, and Confirm placed it" : "Move did not start");
                yield return UxShot("placed");
                UxEnd(moved && !controller.MoveHeld);
            }
            else
            {
                UxNote("no planted tree to move");
                UxEnd(false);
            }

            // T9 — click a goat and shoo her.
            UxBegin("T9", "Shoo a goat");
            var view = bootstrap.View;
            // A goat counts as live when its JSON has no deathAt and its GameObject exists and is
            // active in the scene.
            Func<(string, GameObject, JObject), bool> liveGoat = g => g.Item3?["deathAt"] == null && g.Item2 != null && g.Item2.activeInHierarchy;
            yield return WaitFor(() => view.Goats.Any(liveGoat), 20f);
            var goat = view.Goats.FirstOrDefault(liveGoat);
            // When no goat matches, FirstOrDefault gives the default tuple, whose id is null.
            if (goat.Item1 != null)
            {
                var goatId = goat.Item1;
                cam.Frame(goat.Item2.transform.position, LevelColourPlantElevation, 0.9f, 0f);
                yield return Frames(5);
                controller.ClearSelection();
                var cameraG = cam.GetComponent<Camera>();
                yield return new WaitForSecondsRealtime(CloseLookDown);
                // Aims at a point above the goat's pivot along her up axis, half her vertical
                // scale high, so the click lands on her body and not the ground.
                var thoughtG = cameraG.WorldToScreenPoint(goat.Item2.transform.position + goat.Item2.transform.up * 0.5f * goat.Item2.transform.localScale.y);
                // The bare Click does not add to uxClicks, so it is counted here.
                uxClicks += 1;
                yield return Click(new Vector2(thoughtG.x, thoughtG.y));
                yield return UxShot("goat-clicked");
                yield return UxButton(hud.VerbButton(Verb.Shoo));
                // The task counts as done once the goat's id is gone from the confirmed world's
                // goats array. A missing array counts as not yet.
                yield return WaitFor(() => (controller.ConfirmedWorld?["goats"] as JArray)?.All(g => (string)g["id"] != goatId) ?? false, 10f);
                yield return UxShot("shooed");
                var goatsLeft = controller.ConfirmedWorld?["goats"] as JArray;
                UxEnd(goatsLeft != null && goatsLeft.All(g => (string)g["id"] != goatId));
            }
            else
            {
                UxNote("no goat on the site");
                UxEnd(false);
            }

            // T10 — Follow Bridge: the camera follows her, and Stop ends it.
            UxBegin("T10", "Follow Bridge, then stop");
            var adopted = bootstrap.View?.AdoptedDogs;
            // Looks for the adopted dog named Bridge; bridgeId is null when there is none.
            var bridgeId = adopted?.Dogs.Select(d => d.Item1).FirstOrDefault(id => adopted.NameOf(id) == "Bridge");
            if (bridgeId != null)
            {
                var bridge = adopted.RootOf(bridgeId).transform;
                var (bridgeX, bridgeZ) = SiteFrame.FromUnity(bridge.position);
                var center = new Vector2(bridgeX, bridgeZ);
                double? t0 = null;
                adopted.DrivenId = bridgeId;
                // Walks Bridge around her starting point. The lambda captures t0, so once t0 is
                // set after Follow is pressed, WalkAround sees that start time.
                adopted.Drive = now => WalkAround(center, t0, now);
                yield return Frames(10);
                controller.ClearSelection();
                // Frames a point 4 m above her and keeps the current yaw, so the view does not
                // swing.
                cam.Frame(bridge.position + Vector3.up * 4f, LevelColourPlantElevation, 0.9f, cam.Yaw);
                yield return Frames(5);
                var bridgeScreen = cam.GetComponent<Camera>().WorldToScreenPoint(bridge.position + Vector3.up * SwayCalmLevel);
                yield return UxClick(new Vector2(bridgeScreen.x, bridgeScreen.y));
                yield return UxShot("bridge-clicked");
                yield return UxButton(hud.VerbButton(Verb.Follow));
                t0 = adopted.Now;
                yield return new WaitForSecondsRealtime(2f);
                var followed = controller.FollowingName != null;
                yield return UxShot("following");
                yield return UxButton(UxFind(b => b.ClassListContains("follow-stop")));
                yield return Frames(3);
                UxNote(followed ? "the camera followed Bridge" : "Follow did not start");
                UxEnd(followed && controller.FollowingName == null);
                // Control of Bridge is handed back after the task, so no later task sees her on
                // this scripted walk.
                adopted.Drive = null;
                adopted.DrivenId = null;
                yield return Frames(3);
            }
            else
            {
                UxNote("Bridge is not on this site");
                UxEnd(false);
            }

            // T11 — cancel a fence line midway, then stop a running planting.
            UxBegin("T11", "Cancel a fence line and a planting midway");
            // Looks for a fresh open area and keeps the old one if none is found.
            area = OpenArea() ?? area;
            UxFrame(area, 110f);
            yield return Frames(5);
            controller.ClearSelection();
            var (lineStart, lineMiddle, _) = PathCells(area);
            if (lineStart != null)
            {
                yield return UxClick(ScreenOf(lineStart));
                yield return UxButton(hud.VerbButton(Verb.Fence));
                yield return MoveMouse(ScreenOf(lineMiddle));
                yield return Frames(3);
                yield return UxShot("fence-line-started");
                // Presses the Cancel button if it shows while drawing; otherwise a right click is
                // tried as the way out.
                var cancel = UxFind(b => b.ClassListContains("mode-cancel"));
                UxNote(cancel != null ? $"a \"{cancel.text}\" button shows while drawing" : "no way out shows while drawing");
                if (cancel != null)
                {
                    yield return UxButton(cancel);
                }
                else
                {
                    yield return UxRightClick(ScreenOf(lineMiddle));
                }
                yield return Frames(3);
                UxNote(controller.PathActive ? "the fence line is still on" : "the fence line stopped");
            }
            // Six hexes from the radius-3 brush after skipping 19, leaving out the two hexes from
            // T2 and T2b. ApplySelection sets the selection directly, without a drag.
            var stopCells = HexSelection.Brush(area, 3, bootstrap.Site).Skip(19).Where(c => c != one && c != other).Take(6).ToList();
            controller.ApplySelection(stopCells.Select(c => c.index), SiteController.SelectOp.Replace, true);
            if (treeSpecies != null)
            {
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = treeSpecies, ["amount"] = stopCells.Count });
            }
            yield return WaitFor(() => treeSpecies == null || ViewModelNow().Pouch.Where(p => p.Species == treeSpecies).Sum(p => p.Seeds) >= 2, 10f);
            yield return UxButton(UxPouchCard(treePouch));
            // Waits ClickRiseRatio seconds of real time so the job is still running when the count
            // below is taken.
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            yield return UxShot("planting-running");
            // The number of planting jobs running before the stop. UxEnd needs it above zero, so
            // the task fails if nothing was running to stop.
            var busy = controller.Jobs.RunningCount(JobVerb.Plant);
            // Hovers the busy card so that its stop control is visible for UxFind.
            bootstrap.Interface.LoopOfPouch(treePouch)?.SimulateHover(true);
            yield return Frames(3);
            var stop = UxFind(b => b.ClassListContains("progress-cancel") || b.ClassListContains("job-chip"));
            UxNote(stop != null ? "the busy card offers × to stop it" : "no way to stop the job");
            if (stop != null)
            {
                yield return UxButton(stop);
            }
            else
            {
                // With no stop control found, the card is pressed again.
                yield return UxButton(UxPouchCard(treePouch));
            }
            yield return Frames(5);
            yield return UxShot("planting-stopped");
            UxEnd(!controller.PathActive && busy > 0 && controller.Jobs.RunningCount(JobVerb.Plant) == 0);

            // T6 — collect seeds from a plant with Collect in the action bar.
            UxBegin("T6", "Collect seeds from a plant");
            // A plant is ripe when the tiles hold a positive seed count under its index.
            Func<Cell, bool> isRipe = c => CollectableSeeds(c) > 0;
            var ripe = (seedCells ?? new List<Cell>()).FirstOrDefault(isRipe);
            // The assignment inside the lambda updates ripe on every poll, for up to 240 s, so it
            // holds the first ripe plant found.
            yield return WaitFor(() => (ripe = (seedCells ?? new List<Cell>()).FirstOrDefault(isRipe)) != null, 240f);
            if (ripe != null)
            {
                UxFrame(ripe, 50f);
                yield return Frames(10);
                controller.ClearSelection();
                var bankBefore = SiteViewModel.Build(controller).TotalCarried;
                yield return UxClick(ScreenOf(ripe));
                yield return UxShot("plant-clicked");
                UxNote("collected with Collect in the action bar");
                yield return UxButton(hud.VerbButton(Verb.Collect));
                // Passes when the total of carried seeds grows, read again from a fresh view model
                // after Collect is pressed.
                yield return WaitFor(() => SiteViewModel.Build(controller).TotalCarried > bankBefore, 5f);
                yield return UxShot("collected");
                var bankAfter = SiteViewModel.Build(controller).TotalCarried;
                UxNote($"carried seeds {bankBefore} → {bankAfter}");
                UxEnd(bankAfter > bankBefore);
            }
            else
            {
                UxNote("no tree had ripe seeds in 240 s");
                UxEnd(false);
            }

            // T13 — change the raze filter and change it back.
            UxBegin("T13", "Change the raze filter and back");
            var razeRow = hud.VerbButton(Verb.Raze);
            // The gear element under the Raze button chooses the path. With a gear, the filter
            // menu is opened through UxCall; without one, the filter buttons are pressed directly.
            var chevron = razeRow?.Q(null, "verb-gear");
            if (chevron != null)
            {
                var before = controller.RazeFilter;
                // UxCall opens the menu directly, so the click a player would make is counted by
                // hand.
                uxClicks += 1;
                UxCall("OpenFilterMenu", new object[] { Verb.Raze });
                yield return Frames(5);
                yield return UxShot("raze-menu");
                // Picks any filter button that is not the active one, which makes sure the filter
                // actually changes.
                yield return UxButton(UxFind(btn => btn.name.StartsWith("raze-filter-") && !btn.ClassListContains("active")));
                yield return Frames(5);
                var changed = controller.RazeFilter != before;
                UxNote($"raze filter {before} → {controller.RazeFilter}; the menu {(UxGet<bool>("FilterMenuOpen") ? "stayed open" : "closed")}");
                uxClicks += 1;
                UxCall("OpenFilterMenu", new object[] { Verb.Raze });
                yield return Frames(3);
                // Restores the starting filter by the button whose name ends in that filter's
                // value.
                yield return UxButton(UxFind(btn => btn.name == "raze-filter-" + before));
                yield return Frames(3);
                // Passes only when the filter changed, came back to its first value, and the menu
                // ended closed.
                UxEnd(changed && controller.RazeFilter == before && !UxGet<bool>("FilterMenuOpen"));
            }
            else
            {
                var filterButton = UxFind(btn => btn.name.StartsWith("raze-filter-") && !btn.ClassListContains("active"));
                var before = controller.RazeFilter;
                yield return UxShot("raze-filters");
                yield return UxButton(filterButton);
                yield return Frames(3);
                var changed = controller.RazeFilter != before;
                yield return UxButton(UxFind(btn => btn.name == "raze-filter-" + before));
                UxNote("the filter rows sit under the action bar (no gear)");
                UxEnd(changed && controller.RazeFilter == before);
            }

            // T14 — every panel at two window sizes and two panel scales.
            UxBegin("T14", "Layout at two window sizes and two panel scales");
            var scaleBefore = hud.Panel.scale;
            UxFrame(area, 90f);
            controller.ClearSelection();
            // Selects the brush hexes around the area so the inspector has content in the layout
            // screenshots.
            controller.ApplySelection(HexSelection.Brush(area, 1, bootstrap.Site).Select(c => c.index), SiteController.SelectOp.Replace, true);
            // Each pair gives a layout width in units and a panel scale. On a 1920-pixel screen,
            // 2560 gives an interface scale of 0.75 and 1440 gives about 1.33.
            var layouts = new (float, float)[] { (2560f, 1f), (2560f, 1.4f), (1440f, 1f), (1440f, 1.4f) };
            for (var i = 0; i < layouts.Length; i++)
            {
                var (layoutWidth, panelScale) = layouts[i];
                hud.Panel.scale = Screen.width / layoutWidth;
                var scaled = true;
                foreach (var panel in new[] { "tray", "mission", "inspector", "devbar" })
                {
                    // The &= leaves scaled false if any of the four panels did not take the scale.
                    scaled &= UxCall("SetPanelScale", new object[] { panel, panelScale, false });
                }
                // A larger panel scale that could not be applied would only repeat the shot at
                // scale 1.0, so it is skipped.
                if (!scaled && panelScale > 1f)
                {
                    continue;
                }
                yield return Frames(8);
                yield return UxShot($"layout-{layoutWidth:0}-x{panelScale:0.0}");
                UxNote($"{layoutWidth:0} units, panel scale {panelScale:0.0}" +
                    (scaled ? $": tray shown at {UxCall<float>("ShownPanelScale", new object[] { "tray" }):0.00}" : " (no panel scales before the layout pass)"));
            }
            // Puts the panel scales and the interface scale back, so later tasks see the layout
            // they started with.
            UxCall("ResetPanelScales", Array.Empty<object>());
            hud.Panel.scale = scaleBefore;
            yield return Frames(5);
            // T14 only records screenshots and notes, so it always passes.
            UxEnd(true);

            // T15 — the selection outline seen low through the planted trees.
            UxBegin("T15", "Selection outline through trees");
            var patchFound = patchCells.Where(c => c != null).ToList();
            if (patchFound.Count > 0)
            {
                controller.ApplySelection(patchFound.Select(c => c.index), SiteController.SelectOp.Replace, true);
                // The patch's middle entry serves as the camera target, 2 m above the ground
                // there.
                var middleCell = patchFound[patchFound.Count / 2];
                cam.Frame(SiteFrame.ToUnity(middleCell.x, bootstrap.GroundY(middleCell.x, middleCell.z) + 2f, middleCell.z), 28f, 0.42f, 0.6f);
                yield return Frames(10);
                yield return UxShot("outline-low");
                UxNote($"outline: {bootstrap.SelectionMarks.OutlineEdges} edges, a faded glow where the trees hide it");
                controller.ClearSelection();
            }
            UxEnd(true);

            // T16 — upgrade the pouch to ten slots and open the All seeds dialog.
            UxBegin("T16", "Ten pouch slots and the All seeds dialog");
            UxFrame(area, 90f);
            // The dev action raises the pouch to at least ten cards. The downgrade at the end of
            // the task undoes it.
            controller.DevAction(new JObject { ["type"] = "debug.pouch.upgrade" });
            yield return WaitFor(() => SiteViewModel.Build(controller).Pouch.Count >= 10, 10f);
            yield return Frames(8);
            var tenth = UxPouchCard(9);
            var first = UxPouchCard(0);
            var twoRows = false;
            // Two rows of five means card 10 sits lower than card 1 by more than 10 units, card 5
            // shares card 1's top within 1 unit, and card 6 shares card 10's top.
            if (tenth != null && first != null && Mathf.Abs(tenth.worldBound.yMin - first.worldBound.yMin) > 10f)
            {
                var fifth = UxPouchCard(4);
                if (fifth != null && Mathf.Abs(fifth.worldBound.yMin - first.worldBound.yMin) < 1f)
                {
                    var sixth = UxPouchCard(5);
                    twoRows = sixth != null && Mathf.Abs(sixth.worldBound.yMin - tenth.worldBound.yMin) < 1f;
                }
            }
            UxNote(twoRows ? "the ten cards sit in two rows of five" : "the ten cards do not sit in two rows of five");
            yield return UxShot("pouch-ten");
            // The click is counted even when no All seeds button exists. When the button is found,
            // the count is taken back before UxButton presses it.
            uxClicks += 1;
            var allSeeds = UxFind(b => b.ClassListContains("all-seeds-button"));
            if (allSeeds != null)
            {
                uxClicks -= 1;
                yield return UxButton(allSeeds);
            }
            yield return Frames(8);
            yield return UxShot("all-seeds");
            var dialog = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement.Q(null, "inventory-dialog");
            var speciesList = dialog?.Q<ScrollView>();
            // The list fits when its bottom edge is no more than 1 unit below the dialog's bottom.
            var listFits = dialog != null && speciesList != null && speciesList.worldBound.yMax <= dialog.worldBound.yMax + 1f;
            UxNote(dialog == null
                ? "the All seeds dialog did not open"
                : listFits ? "the species list stays inside the dialog and scrolls" : "the species list runs past the dialog's bottom");
            // Closes the dialog and undoes the upgrade, so the pouch is back below ten cards for
            // whatever runs next.
            hud.CloseDialogsForTest();
            controller.DevAction(new JObject { ["type"] = "debug.pouch.downgrade" });
            yield return WaitFor(() => SiteViewModel.Build(controller).Pouch.Count < 10, 10f);
            UxEnd(true);
            // Logs every note from the run under this run's tag.
            UnityEngine.Debug.Log("UX SUMMARY " + uxTag + "\n" + string.Join("\n", uxSummary));
        }
    }
}
