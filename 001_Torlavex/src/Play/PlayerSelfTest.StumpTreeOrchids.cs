/*
 * Drives a whole site through its controller as one coroutine. It waits for the site to load,
 * seeds and grows trees, razes a kiawe to leave a free trunk, plants a tree on the stump, grows it
 * to stage 4 and hangs three vandas on its bark. It then holds the tree at eight poses and
 * measures two distances for each orchid: from its computed seat to the drawn bark, and from the
 * seat to where the orchid is drawn. Each stage reads state the previous stage produced, so the
 * order of steps matters. Results go through Check and Debug.Log, and screenshots are taken at
 * three poses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator StumpTreeOrchidSteps()
        {
            // The deadline uses real time, so the load wait is bounded even when game time is
            // paused. Each loop pass yields one frame until the world, interface and controller
            // all exist or the deadline passes.
            var start = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null) && Time.realtimeSinceStartup < start) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "stump tree orchid: the site loaded");
            // Check only records the failure, so this early exit keeps the later code from reading
            // a null world.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var view = bootstrap.View;
            var cam = bootstrap.CameraController;
            // Virtual devices are kept in the shared mouse and keyboard fields and made current,
            // so code that reads Mouse.current or Keyboard.current sees them.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            yield return BatchDesktopScale();
            yield return SetAnimalsFrozen(true, "stump tree orchid");
            // A missing or empty value falls back to "koaia". So does a value starting with "-",
            // which is taken to be the next flag and not a species.
            var treeSpecies = (LaunchArguments.Value("-stumpTreeOrchidTest") is { Length: > 0 } named
                               && !named.StartsWith("-")) ? named : "koaia";
            var cell = OpenArea();
            Check(cell != null, "stump tree orchid: found an open area");
            if (cell == null) yield break;
            // Distinct seeds a species only once when the tree species is kiawe, ilima or pili.
            var species = new[] { "kiawe", "ilima", "pili", treeSpecies }.Distinct();
            foreach (var name in species)
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = name, ["amount"] = 4 });
            yield return TreesGrow();
            // Takes at most two neighbours that are bare, plantable, not excluded, without pasture
            // and without infrastructure. Each is razed and planted with ilima and pili. With
            // fewer matches, fewer neighbours are planted.
            foreach (var near in cell.neighbors.Select(index => site.CellsByIndex.TryGetValue(index, out var near) ? near : null).Where(c =>
                c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                && (c.infrastructure == null || c.infrastructure.Count == 0)).Take(2))
            {
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = near.index, ["target"] = "all" });
                foreach (var name in new[] { "ilima", "pili" })
                    controller.Submit(new JObject { ["type"] = "plant", ["cell"] = near.index,
                        ["species"] = name, ["placement"] = "random" });
            }
            var kiaweBefore = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(view.World, cell.index))
                                       .Where(p => (string)p["species"] == "kiawe")
                                       .Select(p => (string)p["id"]).ToHashSet();
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index,
                ["species"] = "kiawe", ["placement"] = "random" });
            yield return TreesGrow();
            // Each pass grows only this cell and then waits up to 10 s for the first kiawe to
            // reach that stage. A missing growth value gives null, the comparison is false and the
            // wait runs out. Passes 2, 3 and 4 end at stage 4.
            for (var pass = 2; pass <= 4; pass++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return TreesGrow();
                yield return WaitFor(() => (int?)Torlavex.Net.WorldCells.Hex(view.World, cell.index)?["plants"]?["trees"]?.FirstOrDefault(p =>
                    (string)p["species"] == "kiawe")?["growth"] >= pass, 10f);
            }
            var kiaweNow = Torlavex.Net.WorldCells.Hex(view.World, cell.index)?["plants"]?["trees"]?.FirstOrDefault(p =>
                (string)p["species"] == "kiawe");
            // Without a standing kiawe there is nothing for the raze to target.
            if (kiaweNow == null) { Check(false, "stump tree orchid: the kiawe stands"); yield break; }
            Debug.Log("SelfTest: stump tree orchid: the kiawe before its raze: " + kiaweNow.ToString(Formatting.None));
            // Targeting plantId razes only this kiawe; the test expects that to leave a free
            // trunk, which FreeTrunks picks up.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["plantId"] = (string)kiaweNow["id"] });
            yield return WaitFor(() => FreeTrunks().Any(), 15f);
            var trunk = (string)FreeTrunks().FirstOrDefault()?["id"];
            Check(trunk != null, "stump tree orchid: the raze left a free trunk");
            if (trunk == null) yield break;
            // The camera drops over the cell at ground height. The wait then needs the shot to be
            // active and settled with a next tilt of about zero before the stump is looked up.
            yield return DropShot(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z),
                                      6f, CloseLookDown, 0f);
            yield return WaitFor(() => cam.Settled, LevelColourPlantElevation);
            // The stump's seat supplies the radius and height that are logged and the top point
            // that later camera shots aim at.
            if (!StumpSeats.Find(trunk, out var stumpSeats))
            {
                Check(false, "stump tree orchid: the stump is drawn, with a seat");
                yield break;
            }
            yield return PlantOnStump(cell, trunk, treeSpecies);
            yield return WaitFor(() => Tree() != null, 15f);
            var tree = Tree();
            if (tree == null)
            {
                Check(false, $"stump tree orchid: a tree stands on the stump ({treeSpecies})");
                yield break;
            }
            var treeId = (string)tree["id"];
            // This is the same three-pass growth loop, but it reads the tree on the stump through
            // Tree().
            for (var pass = 2; pass <= 4; pass++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return TreesGrow();
                yield return WaitFor(() => (int?)Tree()?["growth"] >= pass, 10f);
            }
            // A tree that has vanished counts as stage 0, so the check fails rather than throwing.
            var grown = (int?)Tree()?["growth"] ?? 0;
            Check(grown >= 4, $"stump tree orchid: the tree on the stump grew to stage 4 ({treeSpecies}, {(int?)Tree()?["growth"]})");
            yield return new WaitForSecondsRealtime(SkyDayTurnSeconds);
            var plant = view.PlantOf(treeId);
            Check(plant != null, $"stump tree orchid: the tree on the stump is drawn ({treeSpecies})");
            if (plant == null) yield break;
            (int yaw, int up)[] slots = { (SwayMaskLayer, 40), (150, 80), (270, 120) };
            foreach (var slot in slots)
            {
                // Submit returns a tuple, and Item1 is whether the placement was accepted.
                var placed = controller.Submit(new JObject { ["type"] = "decor.place", ["cell"] = cell.index,
                    ["item"] = "vanda", ["palette"] = 0, ["tree"] = treeId,
                    ["yaw"] = slot.yaw, ["up"] = slot.up }).Item1;
                Check(placed, $"stump tree orchid: a vanda at {slot.yaw} degrees, {slot.up} cm is accepted");
                yield return TreesGrow();
            }
            // Only vandas below VandaStraightCentimetres are kept, and exactly one per slot is
            // expected.
            var orchids = VandasOn(cell).Where(o => (int)o["up"] < VandaStraightCentimetres).ToArray();
            Check(orchids.Length == slots.Length, $"stump tree orchid: three vandas on the tree ({treeSpecies}, {orchids.Length})");
            Debug.Log($"SelfTest: stump tree orchid: {treeSpecies} {treeId} on trunk {trunk} ({tree}), "
                      + $"the stump's seat radius {stumpSeats.Radius:F3} m, height {stumpSeats.Height:F3} m");
            var mount = DecorLooks.LookOf("vanda").Mount;
            // worstSeat tracks the largest seat-to-bark gap and worstDrawn the largest
            // drawn-to-seat distance. seats, readings and poses are totals that the final checks
            // compare.
            var worstSeat = 0f;
            var worstPose = "";
            var worstDrawn = 0f;
            var drawnAt = "";
            var seats = 0;
            var readings = 0;
            var poses = 0;
            foreach (var pose in new[] { HighlightPeriod, FallFrameStepLimit, 2f, 2.4f, 2.8f, TopApproachMeters, 3.6f, 4f })
            {
                // Twenty frames of holding the pose, then 2.2 s of real time, let the tree settle.
                // The pose is held once more right before the bark is read.
                for (var roll = 0; roll < 20; roll++)
                {
                    plant.HoldPose(pose);
                    yield return null;
                }
                plant.HoldPose(pose);
                yield return new WaitForSecondsRealtime(2.2f);
                plant.HoldPose(pose);
                // A false result means no bark shell is drawn. The pose is then not counted, and
                // its orchids are only logged.
                var drawnNow = plant.BarkFootNow(out var footShell, out var footRadius, out var footHeight);
                if (drawnNow) poses++;
                var seat = default(DecorSeat);
                foreach (var orchid in orchids)
                {
                    var slot = (long)orchid["n"];
                    var root = view.Decor.RootOf(cell.index, slot);
                    var label = $"pose {pose:0.0}, vanda {slot} at {(int)orchid["yaw"]} degrees, {(int)orchid["up"]} cm";
                    if (root == null)
                    {
                        Check(false, $"stump tree orchid: every vanda is drawn ({label})");
                        continue;
                    }
                    if (!drawnNow)
                    {
                        Debug.Log($"SelfTest: stump tree orchid: {label}: no bark shell drawn; drawn at {root.position}, the tree's foot {plant.FootNow}");
                        continue;
                    }
                    // The height is turned into metres before the seat search, so 80 cm becomes
                    // 0.8 m. One seat value is reused through ref for every orchid.
                    var seatedTrue = DecorSeats.Find(footShell, (int)orchid["yaw"], (int)orchid["up"] * 0.01f, mount, ref seat, 0f);
                    // A missing seat gives NaN. Every comparison with NaN is false, so such an
                    // orchid never raises worstSeat; only the seat count at the end catches it.
                    var gap = seatedTrue ? DrawnBarkGap(footShell, footHeight, footRadius, seat.Point) : float.NaN;
                    var drawnBy = seatedTrue ? (seat.Position - root.position).magnitude : float.NaN;
                    Debug.Log($"SelfTest: stump tree orchid: {label}: stage height {footHeight:0.00} m, reach {footRadius:0.00} m, "
                              + $"shell top {footShell.TopMeters:0.00} m, seat at stage y {seat.Y:0.00}, "
                              + $"drawn {drawnBy * 100f:0.0} cm from its seat, the seat's bark point {gap * 100f:0.0} cm from the bark as drawn");
                    if (seatedTrue) seats++;
                    if (gap > worstSeat) { worstSeat = gap; worstPose = label; }
                }
                if (drawnNow)
                {
                    // Orchids may be drawn late. The loop re-polls in blocks of
                    // DecorFarMostInOneBin seconds of unscaled time, holding the pose every frame.
                    // It stops when all are drawn within 2 cm or 10 s of blocks have been added to
                    // waited.
                    var farthest = FarthestVanda(footShell, out var drawnCount);
                    var waited = 0f;
                    while ((farthest > 0.02f || drawnCount < orchids.Length) && waited < 10f)
                    {
                        for (var held = 0f; held < DecorFarMostInOneBin; held += Time.unscaledDeltaTime)
                        {
                            plant.HoldPose(pose);
                            yield return null;
                        }
                        waited += DecorFarMostInOneBin;
                        // If the bark shell disappears mid-wait, no orchid counts as drawn for
                        // this pose.
                        if (!plant.BarkFootNow(out footShell, out footRadius, out footHeight))
                        {
                            drawnCount = 0;
                            break;
                        }
                        farthest = FarthestVanda(footShell, out drawnCount);
                    }
                    Debug.Log($"SelfTest: stump tree orchid: pose {pose:0.0}: the farthest vanda is drawn {farthest * 100f:0.0} cm from its seat, "
                              + $"after {waited:0.00} s more ({drawnCount} of {orchids.Length})");
                    // drawnCount is added even after a timeout, so missing orchids show up as a
                    // shortfall in readings.
                    readings += drawnCount;
                    if (farthest > worstDrawn) { worstDrawn = farthest; drawnAt = $"pose {pose:0.0}"; }
                }
                // Screenshots are taken only at poses 2, TopApproachMeters and 4. The approximate
                // comparison guards against float drift.
                if (!(Mathf.Approximately(pose, 2f)
                      || Mathf.Approximately(pose, TopApproachMeters)
                      || Mathf.Approximately(pose, 4f))) continue;
                // The camera looks 0.6 m above the stump top. The two drops differ only in their
                // third argument, and the pose is held again after each drop because drops yield
                // frames.
                var look = stumpSeats.Top + Vector3.up * 0.6f;
                yield return DropShot(look, 3.3f, CloseLookDown, 0f);
                plant.HoldPose(pose);
                yield return Shot($"stump-tree-orchid-pose{pose:0.0}-a");
                yield return DropShot(look, 3.3f, WeatherHoldSeconds, 0f);
                plant.HoldPose(pose);
                yield return Shot($"stump-tree-orchid-pose{pose:0.0}-b");
            }
            // At least six of the eight poses need a bark shell, with three seats per pose. For
            // example, 8 poses need 24 seats.
            Check(poses >= 6 && seats == 3 * poses,
                  $"stump tree orchid: each vanda gave a seat at every pose with a bark shell "
                  + $"({seats} seats, {poses} poses)");
            Check(readings == 3 * poses,
                  $"stump tree orchid: each vanda was drawn at every pose with a bark shell "
                  + $"({readings} readings, {poses} poses)");
            Debug.Log($"SelfTest: stump tree orchid: the largest gap from a seat's bark point to the bark as drawn is "
                      + $"{worstSeat * 100f:0.0} cm ({worstPose})");
            // The limit is 0.02 m, which is 2 cm. NaN gaps never enter worstSeat.
            Check(worstSeat <= 0.02f,
                  $"stump tree orchid: every orchid's seat lies on the bark as drawn, within 2 cm ({worstSeat * 100f:0.0} cm, {worstPose})");
            Check(worstDrawn <= 0.02f,
                  $"stump tree orchid: every orchid is drawn on its seat, within 2 cm, once its tree's bark has come in ({worstDrawn * 100f:0.0} cm, {drawnAt})");

            // The steps' own helpers.
            // Drops the camera onto a look at the point and lets it settle there.
            IEnumerator DropShot(Vector3 at, float distance, float pitch, float yaw)
            {
                cam.Frame(at, distance, pitch, yaw);
                yield return Frames(3);
                yield return WaitFor(() => cam.Settled, 5f);
            }
            // Waits until the authority has answered everything sent and the view has caught up.
            IEnumerator TreesGrow()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(5);
            }
            JToken Hex() => Torlavex.Net.WorldCells.Hex(view.World, cell.index);
            IEnumerable<JObject> FreeTrunks() => FallenTrees.FreeTrunks(Hex(), site.siteId, FallenTrees.RuleTime(view.World));
            // The tree that stands on the stump.
            JObject Tree() => SiteRules.Entries(Hex()).Select(e => e.Plant).FirstOrDefault(p => (string)p["hostTrunk"] == trunk);
            IEnumerable<JObject> VandasOn(SiteData.Cell at) =>
                (Torlavex.Net.WorldCells.Hex(view.World, at.index)?["decor"]?["items"] as JArray)?.OfType<JObject>().Where(o => (string)o["item"] == "vanda")
                ?? Enumerable.Empty<JObject>();
            // How far the farthest drawn vanda stands from its seat on the bark, and how many are drawn.
            float FarthestVanda(BarkSurface bark, out int drawn)
            {
                drawn = 0;
                var farthest = 0f;
                var seat = default(DecorSeat);
                foreach (var orchid in orchids)
                {
                    var root = view.Decor.RootOf(cell.index, (long)orchid["n"]);
                    if (root == null || !DecorSeats.Find(bark, (int)orchid["yaw"], (int)orchid["up"] * 0.01f, mount, ref seat, 0f)) continue;
                    drawn++;
                    farthest = Mathf.Max(farthest, (seat.Position - root.position).magnitude);
                }
                return farthest;
            }
        }

        /// Vandas at or above this height are off the tree's straight trunk.
        const int VandaStraightCentimetres = 150;
    }
}
