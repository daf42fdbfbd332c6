/*
 * Runs a scripted trunk-planting scenario as one coroutine that records each result through Check
 * and keeps going, stopping early only when something later steps need is missing: the hex, the
 * trunk, the wiliwili pouch slot or the planted plant. Without the -trunkPlantHex argument it
 * builds the scene itself: it seeds stock, plants ground covers next door, grows a kiawe to stage
 * 4 and razes it, waiting on the authority's pending queue between steps. It then probes the drawn
 * stump with rays, looks for a hex where the Plant tool's preview is refused, checks the pouch
 * previews, and plants, re-plants and razes on the trunk. The fields cell, trunkId and stumpTop
 * are filled here in that order and read by the local helpers at the end, which also close over
 * controller, hud and site.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using Torlavex.Live;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Top of the picked trunk's drawn stump, read from StumpPose after the row click;
        /// StumpPreviewShown returns false and PreviewShot leaves the camera alone while it has no
        /// value.
        /// </summary>
        UnityEngine.Vector3? stumpTop;

        /// <summary>
        /// The hex under test. SpotOf(cell), Kiawe, Seen and PlantOnTrunk all read it, so it must
        /// be set before any of them runs.
        /// </summary>
        Torlavex.World.SiteData.Cell cell;
        /// <summary>
        /// Id of the free trunk; PlantOnTrunk compares each plant's hostTrunk against it, so it is
        /// only meaningful once set below.
        /// </summary>
        string trunkId;

        /// <summary>
        /// A plant is planted on a stump rather than in the ground: grow a kiawe to stage 4 and
        /// raze it so the hex holds a free trunk. The pointer on the stump names it and lights
        /// its hex, clicks at it select the hex and then the stump, the trunk's row picks it, and
        /// the pouch shows its plant on the stump. A wiliwili planted from the pouch stands on the
        /// trunk, a second plant there is refused in words, and the raze frees the trunk again.
        /// </summary>
        private IEnumerator TrunkPlantTest()
        {
            // The field, which Plantable reads through Buildable.
            controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var site = bootstrap.Site;
            // Batch mode fires pointer events straight at the rows; a real window drives the
            // EventSystem with real clicks.
            bool windowed = !Application.isBatchMode;
            Debug.Log("SelfTest: trunk plant test, " + (!windowed
                ? "batch mode: pointer events to the rows"
                : "in a real window: mouse clicks through the EventSystem") + ".");
            yield return Frames(5);
            // With the argument, the whole setup branch is skipped, so the named hex must already
            // hold a free trunk or the check after the trunk lookup fails and the run ends.
            var hexArgument = LaunchArguments.Value("-trunkPlantHex");
            if (hexArgument != null)
            {
                // An index the site does not know fails a single check and ends the run before any
                // trunk search.
                if (!site.CellsByIndex.TryGetValue(hexArgument, out cell))
                {
                    Check(false, "the site has hex " + hexArgument);
                    yield break;
                }
            }
            else
            {
                cell = OpenArea();
                Check(cell != null, "found an open area for the trunk plant test");
                if (cell == null) { yield break; }
                // Asks debug.seed for amount 4 of each of the three species planted below; ViewNow
                // then waits for the pending queue to empty.
                foreach (var speciesId in new[] { "kiawe", "ilima", "pili" })
                {
                    controller.DevAction(new JObject
                    {
                        ["type"] = "debug.seed",
                        ["species"] = speciesId,
                        ["amount"] = 4,
                    });
                }
                yield return ViewNow();
                // Ground covers on up to two plantable hexes next to the open one.
                var grounds = cell.neighbors
                    .Select(index => site.CellsByIndex.TryGetValue(index, out var neighbour) ? neighbour : null)
                    .Where(Plantable).Take(2).ToList();
                // When no neighbour is plantable, this check fails but the run goes on with no
                // ground covers.
                Check(grounds.Count > 0, "hex " + cell.index + " has a free hex next door for the ground covers");
                foreach (var ground in grounds)
                {
                    // Each ground hex is razed with target all before ilima and pili are planted
                    // on it at random spots.
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = ground.index, ["target"] = "all" }, null, true);
                    foreach (var speciesId in new[] { "ilima", "pili" })
                    {
                        controller.Submit(new JObject
                        {
                            ["type"] = "plant",
                            ["cell"] = ground.index,
                            ["species"] = speciesId,
                            ["placement"] = "random",
                        }, null, true);
                    }
                }
                // The kiawe goes into the open hex at a random spot; its stump is what the rest of
                // the run works on.
                controller.Submit(new JObject
                {
                    ["type"] = "plant",
                    ["cell"] = cell.index,
                    ["species"] = "kiawe",
                    ["placement"] = "random",
                }, null, true);
                yield return ViewNow();
                // The kiawe grows a stage a day; each day is waited for before the next.
                for (var day = 2; day <= 4; day++)
                {
                    // One debug.grow per pass, limited to this hex since all is false.
                    controller.DevAction(new JObject
                    {
                        ["type"] = "debug.grow",
                        ["all"] = false,
                        ["cell"] = cell.index,
                    });
                    yield return ViewNow();
                    // Copies day so the lambda reads this pass's value; a for-loop variable is one
                    // variable shared by every pass.
                    var next = day;
                    // Waits up to 10 seconds for the shown stage to reach the day number; on day 4
                    // Seen must reach 4 before the loop ends.
                    yield return WaitFor(() => Seen() >= next, 10f);
                }
                var tree = Kiawe();
                // A kiawe below stage 4 fails the check but is still razed; only a missing kiawe
                // ends the run.
                Check(tree != null && (int?)tree["growth"] >= 4, "the kiawe reached stage 4 (stage " + tree?["growth"] + ")");
                if (tree == null) { yield break; }
                // Razes only the kiawe, by its id, then waits up to 15 seconds for a free trunk to
                // appear in the hex.
                controller.Submit(new JObject
                {
                    ["type"] = "raze",
                    ["cell"] = cell.index,
                    ["plantId"] = (string)tree["id"],
                }, null, true);
                yield return WaitFor(() => TrunksOf(cell).Any(), 15f);
            }

            var trunk = TrunksOf(cell).FirstOrDefault();
            Check(trunk != null, "hex " + cell.index + " holds a free trunk");
            if (trunk == null) { yield break; }
            trunkId = (string)trunk["id"];
            // The hover text and the trunk's row text are each compared to this exact string.
            var stumpName = controller.Catalog.Name((string)trunk["species"]) + " stump";
            Frame(cell, 22f);
            yield return Frames(10);

            // Item1 of the pose is the seat that every ray below aims at; without a pose the whole
            // ray block is skipped.
            var drawn = bootstrap.View.Decor?.StumpPose("terracotta-pot", trunkId, 0, null, false, 0)?.Item1;
            Check(drawn.HasValue, "trunk " + trunkId + " is drawn with a seat");
            if (drawn is Vector3 seat)
            {
                // Rays at the stump from twelve headings around it: each should take the stump in
                // its own hex, even where the ground behind it lies in another hex.
                Ray? edgeRay = null;
                Ray? firstOnStump = null;
                int onStump = 0;
                int crossings = 0;
                var missed = new List<string>();
                // Headings are 30 degrees apart: heading 3 gives an angle of PI/2, so sin is 1 and
                // cos is 0, and the ray starts 3 units out along site x from the seat.
                for (int heading = 0; heading < 12; heading++)
                {
                    float angle = heading * Mathf.PI / 6f;
                    var (seatX, seatZ) = SiteFrame.FromUnity(seat);
                    float x = seatX + Mathf.Sin(angle) * 3f;
                    float z = seatZ + Mathf.Cos(angle) * 3f;
                    // The ray starts ClickRiseRatio above the ground at its own start point.
                    var origin = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + ClickRiseRatio, z);
                    // Aims 0.05 below the seat.
                    var ray = new Ray(origin, (seat - Vector3.up * 0.05f - origin).normalized);
                    SiteData.Cell underRay = null;
                    // Walks the ray in 0.02 steps up to OfflineStartSeconds; the hex at the first
                    // point not above the ground is where the ray meets the ground. If no point
                    // gets there, underRay stays null and counts as a crossing.
                    for (float along = 0f; along < OfflineStartSeconds; along += 0.02f)
                    {
                        var (groundX, groundZ) = SiteFrame.FromUnity(ray.GetPoint(along));
                        if (!(ray.GetPoint(along).y > bootstrap.GroundY(groundX, groundZ))) { underRay = controller.Locator.Find(groundX, groundZ); break; }
                    }
                    var hit = controller.HoverRayForTest(ray);
                    // A hit counts only if it is a plant, has the trunk's id and lies in this same
                    // hex.
                    bool stopped = hit != null && hit.Kind == "plant" && hit.PlantId == trunkId && hit.Cell == cell;
                    if (stopped) { onStump++; firstOnStump ??= ray; }
                    else { missed.Add(string.Format("heading {0}°: {1} {2} in {3}", heading * 30, hit?.Kind, hit?.PlantId, hit?.Cell?.index)); }
                    // Crossings are counted whether or not the ray hit; edgeRay keeps the first
                    // ray that both crosses into another hex and takes the stump.
                    if (underRay != cell) { crossings++; if (stopped) { edgeRay ??= ray; } }
                    Debug.Log(string.Format("SelfTest: trunk plant: ray at the stump from heading {0}° meets the ground in {1}; the pointer takes {2} {3} in {4}",
                        heading * 30, underRay?.index ?? "no hex", hit?.Kind, hit?.PlantId, hit?.Cell?.index));
                }
                // Re-aims the hover along the first ray that took the stump, so the name and
                // lit-hex checks read that state.
                if (firstOnStump is Ray pointed)
                {
                    controller.HoverRayForTest(pointed);
                    yield return Frames(2);
                    Check(controller.HoverThingName() == stumpName && controller.HoveredCell == cell,
                        "the pointer on it says “" + stumpName + "” (“" + controller.HoverThingName() + "”) and lights hex " + cell.index + " (" + controller.HoveredCell?.index + ")");
                }
                controller.HoverRayForTest(null);
                // All 12 rays must take the stump; the message lists each miss with its heading,
                // kind, plant id and hex.
                Check(onStump == 12, $"a ray at the drawn stump from each of 12 headings takes the stump in its hex {cell.index} ({crossings} of them meet the ground in another hex; missed: {string.Join("; ", missed)})");
                if (edgeRay is Ray edge)
                {
                    // Clearing first makes the first click a hex selection; the same ray clicked
                    // again must then pick the stump itself.
                    controller.ClearSelection();
                    yield return Frames(2);
                    controller.ClickRayForTest(edge);
                    yield return Frames(2);
                    Check(controller.Selection.Count == 1 && controller.Selection.Contains(cell.index),
                        "a click at the stump where the ground behind it is another hex's selects the stump's hex (" + string.Join(",", controller.Selection) + ")");
                    controller.ClickRayForTest(edge);
                    yield return Frames(2);
                    Check(controller.PlantSelection.Count == 1 && controller.PlantSelection.Contains(trunkId),
                        "a second click there picks the stump (" + string.Join(",", controller.PlantSelection) + ")");
                    controller.ClearSelection();
                }
                else { Debug.Log("SelfTest: trunk plant: no heading put the ground behind stump " + trunkId + " in another hex; the edge clicks are not run here."); }
            }

            // The red preview on a hex at the stump that the Plant tool refuses.
            var trunkSpecies = controller.Catalog.Get("wiliwili");
            SiteData.Cell refused = null;
            // Tries the stump's hex, then its neighbours, or only the stump's hex when neighbors
            // is null. It skips unknown indices and hexes that PlantingBlocker already rejects,
            // and keeps the first hex whose capture preview shows a HoverBlock.
            foreach (var hexIndex in new[] { cell.index }.Concat(cell.neighbors ?? new List<string>()))
            {
                if (!site.CellsByIndex.TryGetValue(hexIndex, out var hex)) { continue; }
                if (SiteRules.PlantingBlocker(hex, SpotOf(hex), controller.IsPost(hex.index), trunkSpecies, false) != null) { continue; }
                controller.SetCapturePlant("wiliwili", hex);
                yield return Frames(4);
                if (controller.HoverBlock != null) { refused = hex; break; }
            }
            Check(refused != null, "a hex at the stump shows the Plant tool's preview and refuses it (" + (controller.HoverBlock ?? "none") + ")");
            if (refused != null)
            {
                // The camera looks at a point 2 above the ground at the refused hex's centre from
                // 14 away, using CloseLookDown as the heading in radians with the same sin-for-x,
                // cos-for-z layout as the rays.
                var top = SiteFrame.ToUnity(refused.x, bootstrap.GroundY(refused.x, refused.z) + 2f, refused.z);
                var (xRefused, zRefused) = SiteFrame.FromUnity(top);
                float behindX = xRefused + Mathf.Sin(CloseLookDown) * 14f;
                float behindZ = zRefused + Mathf.Cos(CloseLookDown) * 14f;
                var camY = bootstrap.GroundY(behindX, behindZ) + ClickRiseRatio;
                // The pitch is the angle of the height difference over the 14 units, less 0.15.
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(behindX, camY, behindZ), 3f,
                    Mathf.Atan2(camY - top.y, 14f) - 0.15f, CloseLookDown);
                yield return Frames(30);
                Debug.Log("SelfTest: trunk plant: the red preview shot is of hex " + refused.index + ", refused " + controller.HoverBlock);
                yield return WindowShot("trunk-plant-0b-refused-hover-ghost");
            }
            // Passing nulls ends the capture preview before the pouch is set up.
            controller.SetCapturePlant(null, null);
            yield return Frames(4);

            // Three wiliwili and three aalii are seeded, each followed by a wait for the queue to
            // empty.
            controller.DevAction(new JObject
            {
                ["type"] = "debug.seed",
                ["species"] = "wiliwili",
                ["amount"] = 3,
            });
            yield return ViewNow();
            controller.DevAction(new JObject
            {
                ["type"] = "debug.seed",
                ["species"] = "aalii",
                ["amount"] = 3,
            });
            yield return ViewNow();
            // Each species gets a pouch slot of its own unless it already has one.
            foreach (var species in new[] { "wiliwili", "aalii" })
            {
                // The pouch is read again on each pass, since the first species' assignment
                // changes it.
                var pouch = ViewModelNow().Pouch;
                if (pouch.Any(slot => slot.Species == species)) { continue; }
                // Uses the last empty slot; with no empty slot the species is skipped, and the
                // wiliwili check below then fails and ends the run.
                var free = pouch.LastOrDefault(slot => string.IsNullOrEmpty(slot.Species));
                if (free == null) { continue; }
                controller.AssignPouch(free.SlotId, species);
                yield return ViewNow();
                yield return Frames(4);
            }
            var wiliwiliSlot = ViewModelNow().Pouch.FirstOrDefault(slot => slot.Species == "wiliwili");
            Check(wiliwiliSlot != null, "the pouch holds wiliwili");
            if (wiliwiliSlot == null) { yield break; }
            Frame(cell, 22f);
            yield return Frames(10);

            // Click the land, then take the trunk from its row.
            controller.ClearSelection();
            yield return new WaitForSecondsRealtime(0.45f);
            // 0.45 real seconds are waited before and after the land click and after the row
            // click.
            yield return Click(ScreenOf(cell));
            yield return new WaitForSecondsRealtime(0.45f);
            Check(controller.Selection.Contains(cell.index), "a click on the land selects hex " + cell.index);
            yield return ShowPlantRow(trunkId);
            int row = PlantRowIndex(trunkId);
            Check(row >= 0, "the free trunk has a row (" + PlantRowsText() + ")");
            if (row < 0) { yield break; }
            // The row text must equal stumpName exactly, with nothing added.
            Check(hud.PlantRowsShown.ElementAt(row).Item2 == stumpName,
                "its row says “" + stumpName + "” and nothing more (“" + hud.PlantRowsShown.ElementAt(row).Item2 + "”)");
            yield return WindowShot("trunk-plant-1-row");
            yield return ClickRow(hud.PlantRowElement(row));
            yield return new WaitForSecondsRealtime(0.45f);
            Check(controller.PlantSelection.Contains(trunkId), "a click on the row picks the trunk (" + string.Join(",", controller.PlantSelection) + ")");
            // Read only after the trunk is picked, so the previews and shots below measure against
            // the picked stump.
            stumpTop = bootstrap.View.Decor?.StumpPose("terracotta-pot", trunkId, 0, null, false, 0)?.Item1;

            // Pointing at a pouch slot previews its plant on the stump.
            var aaliiSlot = ViewModelNow().Pouch.FirstOrDefault(slot => slot.Species == "aalii");
            Check(aaliiSlot != null, "the pouch holds aalii");
            if (aaliiSlot != null)
            {
                // The aalii preview is checked and shot first; a missing aalii slot fails one
                // check without ending the run.
                yield return PointAtPouchSlot(aaliiSlot.Index);
                Check(StumpPreviewShown(out var shrubPreview), "pointing at a shrub's pouch shows it on the stump (" + shrubPreview + ")");
                yield return PreviewShot("trunk-plant-1a-pouch-preview-shrub", 3f, 0.14f);
            }
            yield return PointAtPouchSlot(wiliwiliSlot.Index);
            Check(StumpPreviewShown(out var preview), "pointing at the pouch shows the plant on the stump (" + preview + ")");
            yield return PreviewShot("trunk-plant-1b-pouch-preview", 3f, 0.14f);
            yield return PreviewShot("trunk-plant-1c-pouch-preview-near", ClickRiseRatio, 0.14f);
            yield return PreviewShot("trunk-plant-1d-pouch-preview-whole", 8f, -0.12f);
            // Passes null and -1 to PointVerb; in a window the mouse then moves 20 pixels in from
            // the top-right corner, since Unity screen coordinates start at the bottom left,
            // before the no-preview shot.
            controller.PointVerb(null, -1);
            if (windowed)
            {
                yield return MoveMouse(new Vector2(Screen.width - 20f, Screen.height - 20f));
            }
            yield return PreviewShot("trunk-plant-1e-no-preview-whole", 8f, -0.12f);

            // Plant from the pouch card onto the picked trunk.
            Frame(cell, 22f);
            yield return Frames(20);
            // The problem count is taken before the pouch click, and the check after planting
            // requires it unchanged.
            int problemsBefore = controller.ProblemSequence;
            yield return ClickInterface(hud.PouchCardForTest(wiliwiliSlot.Index), null, 1);
            // Moves the mouse to mid-width, 85 percent up the screen, after the card click.
            yield return MoveMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.85f));
            yield return WaitFor(() => PlantOnTrunk() != null, 15f);
            var planted = PlantOnTrunk();
            Check(planted != null && (string)planted["species"] == "wiliwili",
                string.Format("the {0} stands on the trunk, and the server took it ({1} {2}, last problem “{3}”)",
                    "wiliwili", planted?["species"], planted?["id"], controller.LastProblem));
            Check(controller.ProblemSequence == problemsBefore, "no problem line shows");
            if (planted == null) { yield break; }
            // The planted wiliwili must carry birthStageCap 5.
            Check((int?)planted["birthStageCap"] == 5, "its cap is 5 (" + planted["birthStageCap"] + ")");
            var plantId = (string)planted["id"];
            yield return ShowPlantRow(plantId);
            Check(PlantRowIndex(plantId) >= 0, "the plant has a row (" + PlantRowsText() + ")");
            yield return ShowPlantRow(trunkId);
            // Once planted, the trunk must have no row on any page and must not be picked.
            Check(PlantRowIndex(trunkId) < 0, "the planted trunk has no row on any page (" + PlantRowsText() + ")");
            Check(controller.PlantSelection.All(id => id != trunkId), "the planted trunk is not picked");
            yield return ShowPlantRow(plantId);
            yield return WindowShot("trunk-plant-2-planted");

            // A second plant on the same stump is refused in its own words.
            var again = controller.ProblemSequence;
            // A direct submit with placement trunk and the trunk as host; unlike the setup
            // submits, it passes false as the last argument.
            controller.Submit(new JObject
            {
                ["type"] = "plant",
                ["cell"] = cell.index,
                ["species"] = "wiliwili",
                ["placement"] = "trunk",
                ["host"] = trunkId,
            }, null, false);
            // After waiting up to 15 seconds for the problem count to change, the check reads
            // LastProblem, which must hold both the trunk-occupied text and the word stump.
            yield return WaitFor(() => controller.ProblemSequence != again, 15f);
            Check(controller.LastProblem != null && controller.LastProblem.Contains(GameText.Problem("trunk-occupied"))
                && controller.LastProblem.Contains("stump"),
                "a second plant on it is refused in words (“" + controller.LastProblem + "”)");
            yield return WindowShot("trunk-plant-2b-refusal");

            // The raze clears the plant and frees the trunk.
            controller.Submit(new JObject
            {
                ["type"] = "raze",
                ["cell"] = cell.index,
                ["plantId"] = plantId,
            }, null, true);
            yield return ViewNow();
            // After the raze, the trunk must be listed as free again and get its row back.
            yield return WaitFor(() => PlantOnTrunk() == null, 15f);
            Check(TrunksOf(cell).Any(free => (string)free["id"] == trunkId), "the raze took the plant, and the trunk is free again");
            yield return ShowPlantRow(trunkId);
            Check(PlantRowIndex(trunkId) >= 0, "the trunk's row is back (" + PlantRowsText() + ")");
            yield return WindowShot("trunk-plant-3-razed");

            // The test's own helpers.
            JToken SpotOf(SiteData.Cell hex) => Torlavex.Net.WorldCells.Hex(controller.World, hex.index);
            // Free trunks of a hex, worked out from its world entry, the site id and the world's
            // rule time.
            IEnumerable<JObject> TrunksOf(SiteData.Cell hex) => FallenTrees.FreeTrunks(SpotOf(hex), site.siteId, FallenTrees.RuleTime(controller.World));
            // The first kiawe entry in the test hex, or null.
            JObject Kiawe() => SiteRules.Entries(SpotOf(cell)).Select(e => e.Plant).FirstOrDefault(p => (string)p["species"] == "kiawe");
            // The kiawe's growth stage in the shown world.
            int Seen() => (int?)Kiawe()?["growth"] ?? 0;
            // The plant that stands on the trunk, by its host.
            JObject PlantOnTrunk() => SiteRules.Entries(SpotOf(cell)).Select(e => e.Plant).FirstOrDefault(p => (string)p["hostTrunk"] == trunkId);
            // Waits until the authority has answered everything sent and the view has caught up.
            IEnumerator ViewNow()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(3);
            }
            // Position of the row with this key in the shown rows, or -1 when it is not on the
            // current page.
            int PlantRowIndex(string id)
            {
                var i = 0;
                foreach (var r in hud.PlantRowsShown) { if (r.Key == id) return i; i++; }
                return -1;
            }
            string PlantRowsText() => string.Join(" | ", hud.PlantRowsShown.Select(r => r.Text));
            // Turns the plant list to its first page, then on until the plant's row shows.
            IEnumerator ShowPlantRow(string id)
            {
                hud.ForceRefresh();
                yield return Frames(2);
                // Steps back Pages times to reach page one from any page, then forward at most
                // Pages minus 1 times until the row shows: with 3 pages and the row on page 3,
                // that is 3 steps back and 2 forward. If the row never shows, the list is left on
                // the last page.
                for (var back = 0; back < hud.PlantListPage.Pages; back++) controller.PlantPageStep?.Invoke(-1);
                yield return Frames(2);
                for (var page = 1; page < hud.PlantListPage.Pages && PlantRowIndex(id) < 0; page++)
                {
                    controller.PlantPageStep?.Invoke(1);
                    yield return Frames(2);
                }
            }
            IEnumerator ClickRow(VisualElement row) => ClickInterface(row, null, 1);
            IEnumerator PointAtPouchSlot(int index)
            {
                // In a window the real mouse moves to the card's centre before the verb is
                // pointed, so hover and pointing agree.
                if (windowed) yield return MoveMouse(PanelCenter(hud.PouchCardForTest(index)));
                controller.PointVerb(Verb.Plant, index);
                yield return Frames(4);
            }
            // The plant ghost stands on the stump's top.
            bool StumpPreviewShown(out string what)
            {
                var foot = FindAnyObjectByType<Previews>()?.VerbGhostFootForTest;
                what = foot == null ? "no ghost" : $"ghost at {foot}, the stump's top at {stumpTop}";
                // Compares only x and z, within 0.3, so the height of the ghost's foot against the
                // stump top is not checked; with no ghost or no stumpTop it returns false.
                return foot is Vector3 f && stumpTop is Vector3 top && Vector2.Distance(new Vector2(f.x, f.z), new Vector2(top.x, top.z)) < 0.3f;
            }
            // A shot of the stump from back metres along the CloseLookDown heading.
            IEnumerator PreviewShot(string name, float back, float tilt)
            {
                if (stumpTop is Vector3 top)
                {
                    var (x, z) = SiteFrame.FromUnity(top);
                    // The camera stands back units from the stump top along the CloseLookDown
                    // heading, ClickRiseRatio above the ground there, pitched by the angle of the
                    // height difference over back plus tilt. For example, back 8 with tilt -0.12
                    // is used for the whole-view shots.
                    float far = x + Mathf.Sin(CloseLookDown) * back, inward = z + Mathf.Cos(CloseLookDown) * back;
                    float ground = bootstrap.GroundY(far, inward) + ClickRiseRatio;
                    bootstrap.CameraController.Frame(SiteFrame.ToUnity(far, ground, inward), 3f, Mathf.Atan2(ground - top.y, back) + tilt, CloseLookDown);
                    yield return Frames(SwayMaskLayer);
                }
                // The shot is taken even when stumpTop has no value, with the camera left where it
                // was.
                yield return WindowShot(name);
            }
        }
    }
}
