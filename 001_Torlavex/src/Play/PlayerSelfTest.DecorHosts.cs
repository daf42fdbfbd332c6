/*
 * Runs the decor-hosts self-test: it adds a virtual mouse and keyboard, waits for the site to
 * load, seeds flowers, and grows a kiawe on an open hex until razing it leaves a stump.
 * Decorations are then clicked into place through the ghost preview, and each step is checked
 * twice: against the placed record read back through LastPlaced or PlacedItems, and against the
 * drawn scene through FootOf and RootOf on view.Decor. In turn, a pot on the stump carries an
 * orchid, a ground pot with a flower is dragged into a neighbouring hex, a rock carries a mounted
 * orchid, and the stump takes a flower and a side orchid before it accepts a planting again. Later
 * steps reuse values from earlier ones, such as the trunk id, the pot's number, the rock's mounted
 * orchid and the neighbour list, so the order of the steps matters. Animals are frozen before
 * stocking and unfrozen at the end and at the end of the surfaces-off branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        long? lookPlaced;
        string lookStumpHex;
        string lookStumpSpecies;

        string[] lookOrchids;

        /// <summary>
        /// A Unity coroutine: each yield hands back a frame or a nested coroutine, so the checks
        /// after a yield see the state after that wait. It writes the mouse and keyboard fields
        /// shared with the rest of the partial class.
        /// </summary>
        private System.Collections.IEnumerator DecorHostsTest()
        {
            // The new devices are stored in the class fields and made current, so Mouse.current
            // and Keyboard.current return them for the rest of the run.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();

            // While the bootstrap is still loading, wait up to the offline start time.
            var giveUp = Time.realtimeSinceStartup + OfflineStartSeconds;

            // Polls once per frame and stops when the view's world, the interface and the
            // controller all exist, or when real time passes giveUp. Real time is used, so a
            // scaled timeScale does not stretch the wait.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                && Time.realtimeSinceStartup < giveUp)
                yield return null;

            // Check records a pass or a fail with its message and does not stop the coroutine, so
            // the test below is what ends the run when loading timed out.
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");

            if (bootstrap.Interface == null || bootstrap.View?.World == null)
                yield break;

            yield return BatchDesktopScale();

            // These references are taken once, after loading. Later steps read controller.World
            // afresh wherever the current world is needed.
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var view = bootstrap.View;

            // Nothing walks while the hexes are stocked for the test.
            yield return SetAnimalsFrozen(true, "decor hosts");

            // The stocking and then thirty frames run before an open area is chosen, so the choice
            // sees the stocked hexes.
            yield return StockFlowers(controller, 500);
            yield return Frames(30);

            // Every later step is built around this hex: its kiawe stump, the items placed in it,
            // and the neighbours taken from it.
            var cell = OpenArea();
            Check(cell != null, "found an open area");
            if (cell == null) yield break;

            // Four seeds of each species named here are added through the dev action. These are
            // the same species that the plant submissions below use.
            foreach (var flower in new[] { "kiawe", "ilima", "pili", "wiliwili" })
                controller.DevAction(new JObject
                {
                    ["type"]    = "debug.seed",
                    ["species"] = flower,
                    ["amount"]  = 4
                });
            yield return Settle();

            // Neighbour indices are resolved through CellsByIndex, and unknown ones are dropped. A
            // hex is kept only if it is bare and plantable, not excluded, without pasture and
            // without infrastructure. At most four are taken. The first two get flowers, [2]
            // receives the dragged pot, [1] holds the big look tree, [0] holds props, and the last
            // one is razed for more props.
            var neighbors = cell.neighbors
                .Select(index => site.CellsByIndex.TryGetValue(index, out var found) ? found : null)
                .Where(c => c != null && SoilValue.BarePlantable(c) && !c.excluded
                    && c.pasture == null && (c.infrastructure == null || c.infrastructure.Count == 0))
                .Take(4)
                .ToList();
            // At least three are needed because neighbors[2] is indexed later. With exactly three,
            // neighbors[neighbors.Count - 1] is that same third hex.
            Check(neighbors.Count >= 3, "hex " + cell.index + " has free hexes next door");

            if (neighbors.Count < 3)
                yield break;

            // Each of the first two neighbours is razed and then gets one ilima and one pili at
            // random spots. None of these submits is awaited on its own; the Settle after the
            // central planting covers them all.
            foreach (var next in neighbors.Take(2))
            {
                controller.Submit(new JObject
                {
                    ["type"] = "raze", ["cell"] = next.index, ["target"] = "all"
                });

                foreach (var flower in new[] { "ilima", "pili" })
                    controller.Submit(new JObject
                    {
                        ["type"]    = "plant",
                        ["cell"]    = next.index,
                        ["species"] = flower,
                        ["placement"] = "random"
                    });
            }

            // One kiawe in the middle, grown until a raze leaves its trunk.
            controller.Submit(new JObject
            {
                ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all"
            });
            controller.Submit(new JObject
            {
                ["type"] = "plant", ["cell"] = cell.index, ["species"] = "kiawe",
                ["placement"] = "centered"
            });

            // One Settle covers the raze and the planting in the middle, as well as the neighbour
            // plantings submitted above.
            yield return Settle();

            // Runs one grow action per stage from 2 to 4, and each waits up to 10 s for the
            // kiawe's growth field to reach that stage. next is a per-iteration copy, so the
            // lambda does not read the shared for-loop variable. If Kiawe returns null, the lifted
            // comparison is false and the wait runs to its timeout.
            for (var stage = 2; stage <= 4; stage++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return Settle();
                var next = stage;
                yield return WaitFor(() => (int?)Kiawe(cell)?["growth"] >= next, 10f);
            }

            // A missing kiawe after growing ends the test with a failed check.
            var tree = Kiawe(cell);

            if (tree == null)
            {
                Check(false, "the kiawe stands");
                yield break;
            }

            // Razing by plantId removes just this tree. Stumps(cell) is evaluated again on each
            // use below, so each read sees the latest world.
            controller.Submit(new JObject
            {
                ["type"] = "raze", ["cell"] = cell.index, ["plantId"] = (string)tree["id"]
            });
            yield return WaitFor(() => Stumps(cell).Count > 0, 15f);

            Check(Stumps(cell).Count > 0, "the raze left a free trunk");
            if (Stumps(cell).Count == 0)
                yield break;

            // The first stump's id becomes the trunk that every stump placement, refusal and
            // planting below names.
            var trunk = (string)Stumps(cell)[0]["id"];

            // The camera is framed over the hex at ground height. After that, the wait polls until
            // StumpSeats has a seat registered for the trunk.
            Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), 6f, CloseLookDown);

            yield return WaitFor(() => StumpSeats.Find(trunk, out _), LevelColourPlantElevation);

            // StumpPose is nullable. Its Item1 is used as the stump's top, the point every click
            // and ghost wait over the stump aims at.
            var stumpPose = view.Decor.StumpPose("terracotta-pot", trunk, 0, null);

            if (!stumpPose.HasValue)
            {
                Check(false, "the stump is drawn, with a seat");
                yield break;
            }

            var top = stumpPose.Value.Item1;

            // seat is only assigned when Find succeeds. Otherwise the radius prints -1, and the
            // height prints empty through the null-conditional.
            Debug.Log($"SelfTest: the stump's seat: radius {(StumpSeats.Find(trunk, out var seat) ? seat.Radius : -1f):F3} m, height {seat?.Height:F3} m, growth {Stumps(cell)[0]["growth"]}, the rule's top {FallenTrees.StumpTopRadiusCm(Stumps(cell)[0], site)} cm");

            Frame(top, 5f, CloseLookDown);
            yield return Frames(20);

            yield return Photograph("decor-hosts-1-stump");

            // Key O is pressed through the virtual keyboard. The check then reads the controller's
            // DecorMode flag after six frames.
            yield return Press(Key.O);
            yield return Frames(6);
            Check(controller.DecorMode, "decoration mode is on");

            // This branch photographs each step before and after its click and checks none of the
            // records. It then clears the chosen decor, unfreezes the animals and ends before any
            // of the surface steps below.
            if (LaunchArguments.Value("-decorSurfaces") == "off")
            {
                // Without surfaces: a pot by the stump, a rock beside it and an orchid on the rock.
                controller.ChooseDecor("terracotta-pot", 0);
                yield return WaitForGhost(top);
                yield return Photograph("decor-hosts-before-1-pot-over-stump");
                yield return Click(ScreenOf(top));
                yield return Settle();
                yield return Photograph("decor-hosts-before-2-pot-after-click", top, 3f, CloseLookDown);

                // The spot is offset along x by FallFrameStepLimit from the hex centre, with its
                // height from StandY. The main path builds rockSpot with the same formula.
                var besideStump = SiteFrame.ToUnity(cell.x - FallFrameStepLimit, view.Decor.StandY(cell.x - FallFrameStepLimit, cell.z), cell.z);
                Frame(besideStump, 6f, CloseLookDown);
                yield return Frames(20);

                controller.ChooseDecor("mossy-rock", 0);
                yield return WaitForGhost(besideStump);
                yield return Click(ScreenOf(besideStump));
                yield return Settle();

                // The target is the first place CarriedPose gives for a vanda on the last placed
                // item, which is the rock. When LastPlaced has no n, 0 is passed, and when no pose
                // comes back the aim falls back to besideStump.
                var overRock = view.Decor.CarriedPose("vanda", cell.index,
                    ((long?)LastPlaced(cell)?["n"]).GetValueOrDefault(), 1, 0, 0)?.Item1 ?? besideStump;
                controller.ChooseDecor("vanda", 0);
                Frame(overRock, 3f, CloseLookDown);
                yield return Frames(20);
                yield return WaitForGhost(overRock);
                yield return Photograph("decor-hosts-before-3-orchid-over-rock");
                yield return Click(ScreenOf(overRock));
                yield return Settle();
                yield return Photograph("decor-hosts-before-4-orchid-after-click", overRock, 2f, CloseLookDown);

                controller.ChooseDecor(null, 0);
                yield return SetAnimalsFrozen(false, "decor hosts");
                yield break;
            }

            // A pot on the stump's top.
            controller.ChooseDecor("terracotta-pot", 0);
            yield return WaitForGhost(top);

            // DecorGhost is a nullable tuple with more than seven items, so its later fields sit
            // under Rest. Over the stump, the check wants Item6 null and Rest.Item2 equal to the
            // trunk id.
            var potGhost = controller.DecorGhost;
            Check(potGhost.HasValue && potGhost.Value.Item6 == null && potGhost.Value.Rest.Item2 == trunk,
                "over the stump the pot's ghost is on the stump (" + controller.DecorGhost?.Rest.Item2 + ", " + controller.DecorGhost?.Item6 + "): a kiawe's stump takes a pot");
            yield return Photograph("decor-hosts-2-pot-ghost");
            yield return Click(ScreenOf(top));
            yield return Settle();

            // LastPlaced reads the newest record of the hex. The pot's record must name the stump
            // and have no x, whereas the ground pot below is checked to have an x.
            var pot = LastPlaced(cell);
            Check((string)pot?["stump"] == trunk && pot?["x"] == null && (string)pot?["item"] == "terracotta-pot",
                $"the record says the pot is on the stump ({pot})");
            // potN falls back to 0 when the record or its n is missing, so the later comparisons
            // fail instead of throwing.
            var potN = ((long?)pot?["n"]).GetValueOrDefault();
            // Compares the pot's drawn foot with the stump top, within 0.02.
            Check(Near(view.Decor.FootOf(cell.index, potN), top, 0.02f), "the pot stands on the stump's top");

            // While it carries the pot, the stump can be neither razed nor planted on.
            yield return ExpectRefused(new JObject
            {
                ["type"] = "raze", ["cell"] = cell.index, ["plantId"] = trunk
            }, "a raze of the stump");
            yield return Photograph("decor-hosts-2b-raze-refused");
            yield return ExpectRefused(new JObject
            {
                ["type"] = "plant", ["cell"] = cell.index, ["species"] = "wiliwili",
                ["placement"] = "trunk", ["host"] = trunk
            }, "planting on the stump");
            // Both submissions must have left the world unchanged, so the trunk id is still among
            // the hex's stumps.
            Check(Stumps(cell).Any(t => (string)t["id"] == trunk), "the stump stays");

            // An orchid in the pot.
            controller.ChooseDecor("phalaenopsis", 0);
            // The aim is raised SwayCalmLevel above the stump top, toward the pot standing there.
            // The ghost must then give potN in Rest.Item3 and place 0 in Rest.Item4.
            var overPot = top + Vector3.up * SwayCalmLevel;
            yield return WaitForGhost(overPot);

            var orchidGhost = controller.DecorGhost;
            Check(orchidGhost.HasValue && orchidGhost.Value.Item6 == null
                  && orchidGhost.Value.Rest.Item3 == potN && orchidGhost.Value.Rest.Item4 == 0,
                $"over the pot the orchid's ghost is on its place ({controller.DecorGhost?.Rest.Item3}, {controller.DecorGhost?.Item6})");
            yield return Click(ScreenOf(overPot));
            yield return Settle();

            var orchid = LastPlaced(cell);
            var orchidN = ((long?)orchid?["n"]).GetValueOrDefault();
            // A carried item is recorded by host and spot and has no x of its own.
            Check((long?)orchid?["host"] == potN && (long?)orchid?["spot"] == 0 && orchid?["x"] == null,
                $"the record says the pot carries the orchid ({orchid})");
            // The scene is checked apart from the record. The orchid's root transform must be
            // parented to the pot's root, and its foot must be 0.38 above the stump top, within
            // 0.03.
            Check(view.Decor.RootOf(cell.index, orchidN) != null
                  && view.Decor.RootOf(cell.index, orchidN).parent == view.Decor.RootOf(cell.index, potN),
                "the orchid's root is a child of the pot's");
            Check(Near(view.Decor.FootOf(cell.index, orchidN), top + Vector3.up * 0.38f, 0.03f),
                $"the orchid sits at the pot's soil level ({view.Decor.FootOf(cell.index, orchidN)} over {top})");
            yield return Photograph("decor-hosts-3-orchid-in-pot-on-stump", top + Vector3.up * SwayCalmLevel, FallFrameStepLimit, CloseLookDown);

            Frame(top, 5f, CloseLookDown);
            yield return Frames(20);

            // A second pot on the ground, with the smallest flower of the catalogue in it.
            var potSpot = SiteFrame.ToUnity(cell.x + 1.3f, view.Decor.StandY(cell.x + 1.3f, cell.z), cell.z);
            controller.ChooseDecor("terracotta-pot", 0);
            Frame(potSpot, 4f, CloseLookDown);
            yield return Frames(20);
            yield return WaitForGhost(potSpot);
            yield return Click(ScreenOf(potSpot));
            yield return Settle();

            var pot2 = LastPlaced(cell);
            var pot2N = ((long?)pot2?["n"]).GetValueOrDefault();
            Check(pot2?["x"] != null, $"the second pot stands on the ground ({pot2})");

            // Picks the flower catalogue entry with the smallest FootprintCm among those not on
            // trees and not retired. First throws if none matches. The id is reused later for the
            // flower placed straight on the stump.
            var flowerId = Decor.Catalog.Values
                .Where(e => e.IsFlower && !e.OnTree && !e.Retired)
                .OrderBy(e => e.FootprintCm)
                .First().Id;
            controller.ChooseDecor(flowerId, 0);
            var overPot2 = potSpot + Vector3.up * SwayCalmLevel;
            yield return WaitForGhost(overPot2);

            var flowerGhost = controller.DecorGhost;
            Check(flowerGhost.HasValue && flowerGhost.Value.Item6 == null && flowerGhost.Value.Rest.Item3 == pot2N,
                $"over the pot the flower's ghost is on its place ({controller.DecorGhost?.Rest.Item3}, {controller.DecorGhost?.Item6})");
            yield return Click(ScreenOf(overPot2));
            yield return Settle();

            var flowerInPot = LastPlaced(cell);
            var flowerN = ((long?)flowerInPot?["n"]).GetValueOrDefault();
            Check((long?)flowerInPot?["host"] == pot2N, $"the record says the second pot carries the flower ({flowerInPot})");
            controller.ChooseDecor(null, 0);
            yield return Frames(2);

            // Dragging the pot within its hex, then into the next one: the flower goes along.
            yield return MoveMode(true);

            // moveTo keeps the x and shifts z by BoulderNear inside the same hex. The check
            // afterwards wants the pot record's z above 50, in the record's own units.
            var moveTo = SiteFrame.ToUnity(cell.x + 1.3f, view.Decor.StandY(cell.x + 1.3f, cell.z + BoulderNear), cell.z + BoulderNear);
            Frame(Vector3.Lerp(potSpot, moveTo, 0.5f), 6f, CloseLookDown);
            yield return Frames(20);
            // The drag starts over the flower, above the pot, and ends at moveTo. The flower's
            // root must then lie within 0.1 of the moved foot raised by 0.38.
            yield return Drag(ScreenOf(overPot2), ScreenOf(moveTo), MouseButton.Left, false, null);
            yield return Settle();

            var moved = PlacedItems(cell).FirstOrDefault(i => (long?)i["n"] == pot2N);
            Check(moved != null && (long?)moved["z"] > 50, $"the pot moved in its hex ({moved})");
            // A missing foot falls back to Vector3.zero, so the next Near check fails instead of
            // throwing.
            var movedFoot = view.Decor.FootOf(cell.index, pot2N) ?? Vector3.zero;
            Check(Near(view.Decor.RootOf(cell.index, flowerN)?.position, movedFoot + Vector3.up * 0.38f, 0.1f), "the flower moved with its pot");

            // neighbors[2] is the third free neighbour, which was neither razed nor planted above.
            var nextHex = neighbors[2];
            var nextSpot = SiteFrame.ToUnity(nextHex.x, view.Decor.StandY(nextHex.x, nextHex.z), nextHex.z);
            // The camera is framed halfway between the moved pot and the target hex, so both ends
            // of the drag are drawn.
            bootstrap.CameraController.Frame(Vector3.Lerp(movedFoot, nextSpot, 0.5f), LevelColourPlantElevation, 0.9f, CloseLookDown);
            yield return Frames(20);

            // When no visible part of the pot is found, the drag starts SwayCalmLevel above the
            // pot's foot.
            var grip = VisiblePartOf(cell, pot2N, movedFoot);
            Check(grip.HasValue, "from above, part of the pot shows past its flower's leaves");
            yield return Drag(ScreenOf(grip ?? movedFoot + Vector3.up * SwayCalmLevel), ScreenOf(nextSpot), MouseButton.Left, false, null);
            yield return Settle();
            yield return Frames(10);

            // In the new hex the pot and the flower are looked up by item, not by pot2N and
            // flowerN. So the host link is compared with the found pot's n, and the old numbers
            // must be gone from the old hex.
            var movedPot = PlacedItems(nextHex).FirstOrDefault(i => (string)i["item"] == "terracotta-pot");
            var movedFlower = PlacedItems(nextHex).FirstOrDefault(i => (string)i["item"] == flowerId);
            Check(movedPot != null && (long?)movedFlower?["host"] == (long?)movedPot["n"],
                $"the pot and its flower moved to the next hex ({movedPot}, {movedFlower})");
            Check(!PlacedItems(cell).Any(i => (long?)i["n"] == pot2N || (long?)i["n"] == flowerN), "neither stays in the old hex");

            // The parenting check runs only when both records were found, because it casts their n
            // values to long.
            if (movedPot != null && movedFlower != null)
                Check(view.Decor.RootOf(nextHex.index, (long)movedFlower["n"]) != null
                      && view.Decor.RootOf(nextHex.index, (long)movedFlower["n"]).parent == view.Decor.RootOf(nextHex.index, (long)movedPot["n"]),
                    "in the next hex the flower is a child of its pot");

            yield return Photograph("decor-hosts-4-moved-pot-with-flower", nextSpot + Vector3.up * 0.5f, 3f, CloseLookDown);
            yield return MoveMode(false);

            // A mossy rock beside the stump, with an orchid mounted on it.
            var rockSpot = SiteFrame.ToUnity(cell.x - FallFrameStepLimit, view.Decor.StandY(cell.x - FallFrameStepLimit, cell.z), cell.z);
            Frame(rockSpot, 6f, CloseLookDown);
            yield return Frames(20);

            controller.ChooseDecor("mossy-rock", 0);
            yield return WaitForGhost(rockSpot);
            yield return Click(ScreenOf(rockSpot));
            yield return Settle();

            // rockN is the number the orchid must name as its host. The 8 m look shot later reads
            // the rock spot back through the orchid's foot.
            var rock = LastPlaced(cell);
            var rockN = ((long?)rock?["n"]).GetValueOrDefault();
            Check((string)rock?["item"] == "mossy-rock", $"the rock stands ({rock})");

            controller.ChooseDecor("vanda", 0);
            // The aim is the first place CarriedPose gives for a vanda on the rock, or the rock's
            // spot when no pose comes back.
            var onRock = view.Decor.CarriedPose("vanda", cell.index, rockN, 1, 0, 0)?.Item1 ?? rockSpot;
            Frame(onRock, 3f, CloseLookDown);
            yield return Frames(20);
            yield return WaitForGhost(onRock);

            var rockGhost = controller.DecorGhost;
            Check(rockGhost.HasValue && rockGhost.Value.Item6 == null && rockGhost.Value.Rest.Item3 == rockN,
                $"over the rock the orchid's ghost is on a place ({controller.DecorGhost?.Rest.Item3}, {controller.DecorGhost?.Item6})");
            yield return Click(ScreenOf(onRock));
            yield return Settle();

            var mounted = LastPlaced(cell);
            var mountedN = ((long?)mounted?["n"]).GetValueOrDefault();
            Check((long?)mounted?["host"] == rockN, $"the rock carries the orchid ({mounted})");
            LogMount("on the rock", cell, mountedN);

            // Both counts from MountForTest must be above zero. The message calls them close and
            // play triangles.
            var mount = view.Decor.MountForTest(cell.index, mountedN);
            Check(mount.HasValue && mount.Value.Item2 > 0 && mount.Value.Item3 > 0,
                $"the orchid on the rock draws clinging roots ({view.Decor.MountForTest(cell.index, mountedN)?.Item2} close, {view.Decor.MountForTest(cell.index, mountedN)?.Item3} play triangles)");
            yield return Photograph("decor-hosts-5-orchid-on-rock", onRock, 2f, CloseLookDown);

            // This 3 m shot runs only with the look flag. The look section at the end reuses
            // mountedN and onRock for an 8 m shot.
            if (LaunchArguments.Has("-decorHostsLook"))
                yield return Photograph("decor-hosts-look-0-orchid-on-mossy-rock-3m", onRock, 3f, CloseLookDown);

            // Turning the mounted orchid takes the rock's next free place.
            controller.ChooseDecor(null, 0);
            yield return MoveMode(true);

            // The orchid is selected directly, without a click. spot comes from the record read
            // before the turn, and after a 45 turn the record must show a different, non-null
            // spot.
            controller.SelectDecorForTest(cell.index, mountedN);
            var spot = (long?)mounted?["spot"];
            controller.TurnDecor(45);
            yield return Settle();

            var turned = PlacedItems(cell).FirstOrDefault(i => (long?)i["n"] == mountedN);
            Check(spot.HasValue && (long?)turned?["spot"] != null && (long?)turned?["spot"] != spot,
                $"a turn takes the next free place ({spot} to {turned?["spot"]})");

            // A redraw keeps the plants in their pot.
            var orchidFoot = view.Decor.FootOf(cell.index, orchidN) ?? Vector3.zero;
            // Clear drops the drawn decorations, and Apply redraws them from the controller's
            // world. So the checks see only what the records rebuild: the orchid's foot must
            // return within 0.02 and its root must sit under the pot's again.
            view.Decor.Clear();
            view.Decor.Apply(controller.World, null);
            yield return Frames(6);
            Check(Near(view.Decor.FootOf(cell.index, orchidN), orchidFoot, 0.02f), "a redraw keeps the orchid in its pot on the stump");
            Check(view.Decor.RootOf(cell.index, orchidN) != null
                  && view.Decor.RootOf(cell.index, orchidN).parent == view.Decor.RootOf(cell.index, potN),
                "a redraw makes the orchid a child of its pot again");

            // The pot and what it carries are removed together.
            controller.SelectDecorForTest(null, 0L);
            // The removal names only the pot's n. Afterwards no record in the hex may still name
            // potN as its host.
            controller.Submit(new JObject
            {
                ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = potN
            });
            yield return Settle();
            Check(!PlacedItems(cell).Any(i => (long?)i["host"] == potN), "the pot's removal takes what it carries");
            yield return MoveMode(false);

            // The flower straight on the stump's top.
            Frame(top, WeatherHoldSeconds, CloseLookDown);
            yield return Frames(20);
            controller.ChooseDecor(flowerId, 0);
            yield return WaitForGhost(top);

            // The flower must take the stump as host just as the pot did, with Item6 null and
            // Rest.Item2 equal to the trunk id.
            var stumpGhost = controller.DecorGhost;
            Check(stumpGhost.HasValue && stumpGhost.Value.Item6 == null && stumpGhost.Value.Rest.Item2 == trunk,
                "over the stump's top the flower's ghost is on the stump (" + controller.DecorGhost?.Rest.Item2 + ", " + controller.DecorGhost?.Item6 + ")");
            yield return Click(ScreenOf(top));
            yield return Settle();

            var flowerOnStump = LastPlaced(cell);
            Check((string)flowerOnStump?["stump"] == trunk && (string)flowerOnStump?["item"] == flowerId,
                $"the record says the flower is on the stump ({flowerOnStump})");
            Check(Near(view.Decor.FootOf(cell.index, ((long?)flowerOnStump?["n"]).GetValueOrDefault()), top, 0.02f), "the flower stands on the stump's top");
            yield return Photograph("decor-hosts-6a-flower-on-stump", top, 2f, CloseLookDown);

            // An orchid on the stump's side, with a height.
            Frame(top, WeatherHoldSeconds, CloseLookDown);
            yield return Frames(20);
            controller.ChooseDecor("cattleya", 0);
            // The aim is lowered SwayCalmLevel below the top, onto the stump's side. The record
            // must then carry an up value, which the placements on top are not checked for.
            var stumpSide = top - Vector3.up * SwayCalmLevel;
            yield return WaitForGhost(stumpSide);

            var sideGhost = controller.DecorGhost;
            Check(sideGhost.HasValue && sideGhost.Value.Item6 == null && sideGhost.Value.Rest.Item2 == trunk,
                "over the stump's side the orchid's ghost is on the stump (" + controller.DecorGhost?.Rest.Item2 + ", " + controller.DecorGhost?.Item6 + ")");
            yield return Click(ScreenOf(stumpSide));
            yield return Settle();

            var orchidOnStump = LastPlaced(cell);
            Check((string)orchidOnStump?["stump"] == trunk && (string)orchidOnStump?["item"] == "cattleya" && orchidOnStump?["up"] != null,
                $"the record says the orchid is on the stump, with a height ({orchidOnStump})");
            LogMount("on the stump's side", cell, ((long?)orchidOnStump?["n"]).GetValueOrDefault());
            yield return Frames(6);

            Debug.Log($"SelfTest: the orchid on the stump's side: up {orchidOnStump?["up"]}, yaw {orchidOnStump?["yaw"]}, the top at {top.y:F2}");
            yield return Photograph("decor-hosts-6b-flower-and-orchid-on-stump", stumpSide, 2f, CloseLookDown);

            // With the items gone, the stump takes a planting again.
            controller.ChooseDecor(null, 0);
            // Both items on the stump are removed before the planting, because the stump refused
            // planting while it carried something.
            controller.Submit(new JObject
            {
                ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = (long)flowerOnStump["n"]
            });
            controller.Submit(new JObject
            {
                ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = (long)orchidOnStump["n"]
            });
            yield return Settle();

            // Submit returns a tuple: Item1 is read as the local prediction's acceptance and Item3
            // is printed as its detail. The server side is checked separately, by a resident whose
            // host is the trunk and an empty pending queue.
            var planted = controller.Submit(new JObject
            {
                ["type"] = "plant", ["cell"] = cell.index, ["species"] = "wiliwili",
                ["placement"] = "trunk", ["host"] = trunk
            });
            yield return Settle();
            Check(planted.Item1, "with the item gone, the prediction takes planting on the stump (" + planted.Item3 + ")");

            var resident = SiteRules.Residents(WorldCells.Hex(controller.World, cell.index))
                .FirstOrDefault(p => (string)p["host"] == trunk);
            Check(resident != null && controller.Session.Pending.Count == 0,
                $"with the item gone, the server took planting on the stump ({resident?["id"]})");

            // An orchid on a rock wall's top.
            var walls = SiteGardenFeatures.LoadRockWalls(site.siteId);

            // Only the first wall is used, at the midpoint of its middle line, and the aim is the
            // ground height there plus the wall's height. Without walls this whole step is skipped
            // without a check.
            if (walls != null && walls.Count > 0)
            {
                var line = walls[0].MiddleLine();
                var wallSpot = Vector2.Lerp(line[0], line[1], 0.5f);
                var overWall = SiteFrame.ToUnity(wallSpot.x, bootstrap.GroundY(wallSpot.x, wallSpot.y) + walls[0].Height, wallSpot.y);
                Frame(overWall, 6f, CloseLookDown);
                yield return Frames(30);

                controller.ChooseDecor("oncidium", 0);
                yield return WaitForGhost(overWall);
                Check(controller.DecorGhost?.Item7 != null,
                    $"over a rock wall the orchid's ghost stands on its top ({controller.DecorGhost?.Item7}, {controller.DecorGhost?.Item6}, {controller.DecorGhost?.Item4})");
                yield return Photograph("decor-hosts-7-orchid-ghost-on-wall");

                // The hex is found from the wall point, and the record is read from it. A null hex
                // leaves onWall null, which fails the check that wants the item, floor and x all
                // present.
                var wallHex = new CellLocator(site).Find(wallSpot.x, wallSpot.y);
                yield return Click(ScreenOf(overWall));
                yield return Settle();

                var onWall = wallHex == null ? null : LastPlaced(wallHex);
                Check((string)onWall?["item"] == "oncidium" && onWall?["floor"] != null && onWall?["x"] != null,
                    $"the record says the orchid is on the wall's top ({onWall})");
                yield return Frames(6);
                yield return Photograph("decor-hosts-8-orchid-on-wall", overWall, 2f, 3.5415928f);
                yield return Photograph("decor-hosts-8b-orchid-on-wall-from-above", overWall, HighlightPeriod, 3.5415928f);
            }

            controller.ChooseDecor(null, 0);

            // A cattleya in the middle of a kiawe's stump, on a free hex further out.
            var gapHex = neighbors.SelectMany(n => n.neighbors).Distinct()
                .Select(index => site.CellsByIndex.TryGetValue(index, out var found) ? found : null)
                .FirstOrDefault(c => c != null && c.index != cell.index && !neighbors.Contains(c)
                    && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                    && (c.infrastructure == null || c.infrastructure.Count == 0));
            Check(gapHex != null, "a free hex for the stump of the cattleya in the middle");

            if (gapHex != null)
            {
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = gapHex.index, ["target"] = "all" });
                // Twelve more kiawe seeds cover the up to ten plantings tried below.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "kiawe", ["amount"] = 12 });
                yield return Settle();
                yield return WaitFor(() => Kiawe(gapHex) == null, LevelColourPlantElevation);

                // A kiawe where the drawn ground leaves the exact ground, so a seat on the exact ground would show.
                for (var attempt = 1; attempt <= 10; attempt++)
                {
                    // Each attempt plants at a random spot. A refused planting leaves Kiawe null
                    // and goes straight to the next attempt.
                    var tried = controller.Submit(new JObject
                    {
                        ["type"] = "plant", ["cell"] = gapHex.index, ["species"] = "kiawe", ["placement"] = "random"
                    });

                    yield return Settle();

                    var kiawe = Kiawe(gapHex);

                    if (kiawe == null)
                    {
                        Debug.Log($"SelfTest: the middle cattleya's kiawe: planting {attempt} refused ({tried.Item3})");
                        continue;
                    }

                    // position x and z are offsets from the hex centre, and a missing one counts
                    // as 0. gup is near minus exact at that point, and it is 0 when there is no
                    // drawn surface or either sample is absent.
                    var gx = gapHex.x + ((float?)kiawe["position"]?["x"] ?? 0f);
                    var gz = gapHex.z + ((float?)kiawe["position"]?["z"] ?? 0f);
                    var gdrawn = DrawnGround.Surface;
                    var gup = gdrawn != null && gdrawn.Sample(gx, gz) is float exact && gdrawn.SampleNear(gx, gz) is float near
                        ? near - exact
                        : 0f;
                    Debug.Log($"SelfTest: the middle cattleya's kiawe: planting {attempt} at {gx:F2}, {gz:F2}, the drawn ground {gup * ShotPanSpeed:+0.0;-0.0} cm off the exact ground");

                    // An offset of 0.02 or more keeps the tree. Otherwise it is razed and the loop
                    // tries again, so after ten misses the grow loop below may find no kiawe.
                    if (Mathf.Abs(gup) >= 0.02f)
                        break;

                    controller.Submit(new JObject
                    {
                        ["type"] = "raze", ["cell"] = gapHex.index, ["plantId"] = (string)kiawe["id"]
                    });
                    yield return Settle();
                    yield return WaitFor(() => Kiawe(gapHex) == null, 15f);
                }

                for (var stage = 2; stage <= 4; stage++)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = gapHex.index });
                    yield return Settle();
                    var next = stage;
                    yield return WaitFor(() => (int?)Kiawe(gapHex)?["growth"] >= next, 10f);
                }

                var grown = Kiawe(gapHex);
                // Growth 4 is the stage the central kiawe was grown to before its raze left a
                // trunk.
                Check((int?)grown?["growth"] >= 4, $"the middle cattleya's kiawe grew to the stage that leaves a trunk ({grown?["growth"]})");

                if (grown != null)
                    controller.Submit(new JObject
                    {
                        ["type"] = "raze", ["cell"] = gapHex.index, ["plantId"] = (string)grown["id"]
                    });

                yield return WaitFor(() => StumpOn(gapHex) != null, 15f);

                var gapTrunk = (string)StumpOn(gapHex)?["id"];
                yield return WaitFor(() => StumpSeats.Find(gapTrunk, out _), LevelColourPlantElevation);

                Check(gapTrunk != null && StumpSeats.Find(gapTrunk, out _),
                    "the middle cattleya's kiawe left a stump, drawn with a seat (" + gapTrunk + ")");

                // gapSeat comes from the same Find. The cattleya is submitted as a direct
                // placement with middle true and variant 1, not by a click.
                if (gapTrunk != null && StumpSeats.Find(gapTrunk, out var gapSeat))
                {
                    Frame(gapSeat.Top, 3f, CloseLookDown);
                    controller.Submit(new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = gapHex.index, ["item"] = "cattleya",
                        ["palette"] = 0, ["variant"] = 1, ["stump"] = gapTrunk, ["middle"] = true, ["yaw"] = 0
                    });
                    yield return Settle();
                    yield return Frames(20);

                    var gapRecord = LastPlaced(gapHex);
                    Check((string)gapRecord?["item"] == "cattleya" && (string)gapRecord?["stump"] == gapTrunk && (bool?)gapRecord?["middle"] == true,
                        "the record says a cattleya stands in the stump's middle (" + gapRecord?.ToString(Formatting.None) + ")");

                    // lowest is the item's lowest point relative to the drawn cut, or null when it
                    // is unmeasured. rest and verdict feed the two checks. rest must be at least
                    // 0.01 in size, and the lowest point must be within 0.01 of the cut.
                    var lowest = StumpItemGap(gapTrunk, gapHex, (long?)gapRecord?["n"] ?? -1, out var rest, out var verdict);
                    Check(Mathf.Abs(rest) >= 0.01f, $"the stump stands where the drawn ground leaves the exact ground ({rest * ShotPanSpeed:+0.0;-0.0} cm, at least 1 cm), so a seat on the exact ground would show");
                    Check(lowest.HasValue && Mathf.Abs(lowest.Value) <= 0.01f,
                        "the cattleya in the stump's middle rests on the cut as drawn: its lowest point "
                        + (lowest.HasValue ? $"{lowest.Value * ShotPanSpeed:+0.0;-0.0} cm" : "unmeasured")
                        + " from it, " + $"at most 1 cm ({verdict})");

                    yield return Photograph("decor-hosts-2-cattleya-in-stump-middle-3m", gapSeat.Top, 3f, CloseLookDown);

                    // The cattleya is removed only when its record has an n to name.
                    if (gapRecord?["n"] != null)
                    {
                        controller.Submit(new JObject
                        {
                            ["type"] = "decor.remove", ["cell"] = gapHex.index, ["n"] = (long)gapRecord["n"]
                        });
                    }

                    yield return Settle();
                }
            }

            // `-decorHostsLook`: the look shots of stumps, orchids and props.
            if (LaunchArguments.Has("-decorHostsLook"))
            {
                // These fields are shared with EnsureTreeOn, LookTree and PlaceForLook.
                // lookStumpSpecies and lookPlaced are read right after those calls to learn the
                // species used and the n of the last placement, or null.
                lookPlaced = null;
                lookOrchids = new[] { "vanda", "cattleya", "oncidium", "phalaenopsis" };
                lookStumpHex = null;
                lookStumpSpecies = null;

                // A thick stump of a big tree.
                var bigHex = neighbors[1];
                // EnsureTreeOn receives the candidate species. The species it used is then read
                // from lookStumpSpecies, and the tree from LookTree.
                yield return EnsureTreeOn(bigHex, new[] { "eucalyptus-robusta", "acacia-koa", "wiliwili" });
                var bigSpecies = lookStumpSpecies;
                var bigTree = LookTree();

                if (bigTree != null)
                {
                    var bigId = (string)bigTree["id"];
                    Frame(SiteFrame.ToUnity(bigHex.x, bootstrap.GroundY(bigHex.x, bigHex.z), bigHex.z), 6f, CloseLookDown);
                    yield return WaitFor(() => StumpSeats.Find(bigId, out _), LevelColourPlantElevation);

                    var bigPose = view.Decor.StumpPose("terracotta-pot", bigId, 0, null);

                    if (bigPose.HasValue)
                    {
                        Debug.Log($"SelfTest: look: the {bigSpecies} stump's seat: radius {(StumpSeats.Find(bigId, out var bigSeat) ? bigSeat.Radius : -1f):F3} m, height {bigSeat?.Height:F3} m");

                        yield return PlaceForLook(bigHex, "terracotta-pot", new JObject { ["stump"] = bigId });

                        // The orchid goes into the pot only when the pot's placement set
                        // lookPlaced.
                        if (lookPlaced.HasValue)
                        {
                            var bigPotN = lookPlaced.Value;
                            yield return PlaceForLook(bigHex, "phalaenopsis", new JObject { ["host"] = bigPotN, ["spot"] = 0 });
                        }

                        yield return PlaceForLook(bigHex, "cattleya", new JObject { ["stump"] = bigId, ["yaw"] = 40, ["up"] = 40 });

                        // shown collects the cattleya, vanda and oncidium for PhotographAround,
                        // when each was placed. The pot and its orchid are not added.
                        var shown = new List<long>();
                        if (lookPlaced.HasValue)
                            shown.Add(lookPlaced.Value);

                        yield return Photograph("decor-hosts-look-1-thick-stump", bigPose.Value.Item1 + Vector3.up * 0.1f, 3f, CloseLookDown);
                        yield return Photograph("decor-hosts-look-1b-thick-stump-near", bigPose.Value.Item1 + Vector3.up * 0.1f, ClickRiseRatio, HighlightPeriod);

                        foreach (var (item, yaw, up) in new[] { ("vanda", 160, 20), ("oncidium", 270, 55) })
                        {
                            yield return PlaceForLook(bigHex, item, new JObject { ["stump"] = bigId, ["yaw"] = yaw, ["up"] = up });

                            if (lookPlaced.HasValue)
                                shown.Add(lookPlaced.Value);
                        }

                        yield return PhotographAround("decor-hosts-look-1c-thick-stump", bigHex, bigPose.Value.Item1, shown);
                    }
                }

                // A kiawe's stump next to it, with a cattleya in its middle.
                var kiaweHex = bigHex.neighbors
                    .Select(index => site.CellsByIndex.TryGetValue(index, out var found) ? found : null)
                    .FirstOrDefault(c => c != null && c.index != cell.index && !neighbors.Contains(c)
                        && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                        && (c.infrastructure == null || c.infrastructure.Count == 0));

                if (kiaweHex == null)
                    Debug.Log("SelfTest: look: no free hex next to hex " + bigHex.index + " for a kiawe's stump");
                else
                    yield return EnsureTreeOn(kiaweHex, new[] { "kiawe" });

                if (kiaweHex != null)
                {
                    var kiaweTree = LookTree();

                    if (kiaweTree != null)
                    {
                        var kiaweId = (string)kiaweTree["id"];
                        Frame(SiteFrame.ToUnity(kiaweHex.x, bootstrap.GroundY(kiaweHex.x, kiaweHex.z), kiaweHex.z), 6f, CloseLookDown);
                        yield return WaitFor(() => StumpSeats.Find(kiaweId, out _), LevelColourPlantElevation);

                        var kiawePose = view.Decor.StumpPose("terracotta-pot", kiaweId, 0, null);

                        if (kiawePose.HasValue)
                        {
                            Debug.Log($"SelfTest: look: the kiawe stump on hex {kiaweHex.index}: radius {(StumpSeats.Find(kiaweId, out var kiaweSeat) ? kiaweSeat.Radius : -1f):F3} m, height {kiaweSeat?.Height:F3} m");

                            yield return PlaceForLook(kiaweHex, "cattleya", new JObject { ["stump"] = kiaweId, ["middle"] = true });

                            var shown = new List<long>();

                            foreach (var (item, yaw, up) in new[] { ("vanda", 120, 25), ("phalaenopsis", 240, 45) })
                            {
                                yield return PlaceForLook(kiaweHex, item, new JObject { ["stump"] = kiaweId, ["yaw"] = yaw, ["up"] = up });

                                if (lookPlaced.HasValue)
                                    shown.Add(lookPlaced.Value);
                            }

                            yield return Photograph("decor-hosts-look-3-kiawe-stump", kiawePose.Value.Item1 + Vector3.up * 0.1f, 3f, CloseLookDown);
                            yield return Photograph("decor-hosts-look-3b-kiawe-stump-middle-near", kiawePose.Value.Item1 + Vector3.up * 0.15f, ClickRiseRatio, CloseLookDown);
                            yield return PhotographAround("decor-hosts-look-3c-kiawe-stump", kiaweHex, kiawePose.Value.Item1, shown);
                        }
                    }
                }

                // The props on their own.
                yield return PhotographProp(neighbors[0], "lava-boulder", -170, 0, 3, CloseLookDown, false);
                yield return PhotographProp(neighbors[0], "bamboo-fence", 170, 0, 3, CloseLookDown, false);
                yield return PhotographProp(neighbors[0], ConnectWallId, 0, 220, 3, 0.1f, false);

                var farHex = neighbors[neighbors.Count - 1];
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = farHex.index, ["target"] = "all" });
                yield return Settle();

                yield return PhotographProp(farHex, "garden-rock", -170, 220, 1, CloseLookDown, true);
                yield return PhotographProp(farHex, "log-edging", 170, 220, 2, CloseLookDown, true);
                yield return PhotographProp(farHex, "sitting-boulder", 0, -220, 2, CloseLookDown, true);

                // The mossy rock from 8 m: the hexes on the line of sight are razed so no grass hides it.
                var rockFoot = view.Decor.FootOf(cell.index, mountedN) ?? onRock;
                var (fromX, fromZ) = SiteFrame.FromUnity(rockFoot);
                var hexStep = Vector2.Distance(new Vector2(cell.x, cell.z), new Vector2(neighbors[0].x, neighbors[0].z));
                var sightFrom = new Vector2(fromX, fromZ);
                var sightTo = sightFrom + new Vector2(Mathf.Sin(CloseLookDown), Mathf.Cos(CloseLookDown)) * 9f;
                var cleared = new List<SiteData.Cell>();

                foreach (var other in site.CellsByIndex.Values)
                {
                    if (other.index == cell.index)
                        continue;

                    var at = new Vector2(other.x, other.z);
                    // along is the projection clamped to 0..1, so the nearest point stays on the
                    // segment. A hex is razed when its centre lies within 0.6 of a hex step from
                    // that point. For example, with a step of 10, a centre 5 away is razed and one
                    // 7 away is kept.
                    var along = Mathf.Clamp01(Vector2.Dot(at - sightFrom, sightTo - sightFrom) / (sightTo - sightFrom).sqrMagnitude);

                    if (Vector2.Distance(at, sightFrom + (sightTo - sightFrom) * along) >= hexStep * 0.6f)
                        continue;

                    var razed = controller.Submit(new JObject { ["type"] = "raze", ["cell"] = other.index, ["target"] = "all" });
                    Debug.Log($"SelfTest: look: razing hex {other.index} on the 8 m line of sight: {razed.Item1} {razed.Item3}");

                    // Only the razes the controller accepted are waited on and counted.
                    if (razed.Item1)
                        cleared.Add(other);
                }

                yield return Settle();
                yield return WaitFor(() => !cleared.Any(HasPlants), OfflineStartSeconds);

                // kept lists the cleared hexes still planted after the wait. Both no accepted raze
                // and plants that remain are logged as errors rather than as failed checks.
                var kept = cleared.Where(HasPlants).Select(c => c.index).ToList();

                if (cleared.Count == 0)
                    Debug.LogError("SelfTest: look: no raze on the 8 m line of sight was accepted: grass may hide the mossy rock in decor-hosts-look-0b.");
                else if (kept.Count > 0)
                    Debug.LogError("SelfTest: look: hexes on the 8 m line of sight kept plants after 60 s: " + string.Join(", ", kept) + ".");
                else
                    Debug.Log($"SelfTest: look: razed {cleared.Count} hexes between the mossy rock and the 8 m view");

                yield return Photograph("decor-hosts-look-0b-orchid-on-mossy-rock-8m", rockFoot, 8f, CloseLookDown);
            }

            // Animals are unfrozen at the end, whether or not the look section ran.
            yield return SetAnimalsFrozen(false, "decor hosts");
        }

        /// <summary>Saves the window as it stands, once the last change has drawn.</summary>
        private System.Collections.IEnumerator Photograph(string name)
        {
            yield return Frames(3);
            yield return SaveWindow(name);
        }

        /// <summary>Frames the camera on the point from the distance and heading, lets it settle, then saves the window.</summary>
        private System.Collections.IEnumerator Photograph(string name, Vector3 aim, float distance, float yaw)
        {
            bootstrap.CameraController.Frame(aim, distance, 0.5f, yaw);
            yield return Frames(30);
            yield return SaveWindow(name);
        }
            /// <summary>The living kiawe on a hex, or null.</summary>
        JObject Kiawe(SiteData.Cell c) =>
            SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, c.index)).FirstOrDefault(p => (string)p["species"] == "kiawe");

        /// <summary>The free trunks of a hex at the world's rule time.</summary>
        List<JObject> Stumps(SiteData.Cell c) =>
            FallenTrees.FreeTrunks(WorldCells.Hex(bootstrap.Controller.World, c.index), bootstrap.Site.siteId,
                FallenTrees.RuleTime(bootstrap.Controller.World)).ToList();

        JObject StumpOn(SiteData.Cell c) => Stumps(c).FirstOrDefault();

        bool HasPlants(SiteData.Cell c) => SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, c.index)).Any();

        /// <summary>The decorations recorded on a hex.</summary>
        IEnumerable<JObject> PlacedItems(SiteData.Cell c) =>
            (WorldCells.Hex(bootstrap.Controller.World, c.index)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>();

        /// <summary>The hex's newest record: the highest n.</summary>
        JObject LastPlaced(SiteData.Cell c) => PlacedItems(c).OrderBy(i => (long?)i["n"] ?? -1).LastOrDefault();

        static bool Near(Vector3? drawn, Vector3 wanted, float within) =>
            drawn.HasValue && Vector3.Distance(drawn.Value, wanted) <= within;

        void Frame(Vector3 aim, float distance, float yaw) => bootstrap.CameraController.Frame(aim, distance, 0.5f, yaw);

        Vector2 ScreenOf(Vector3 world)
        {
            Vector3 screen = bootstrap.CameraController.GetComponent<Camera>().WorldToScreenPoint(world);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>Points at the spot and waits for the chosen decoration's ghost.</summary>
        System.Collections.IEnumerator WaitForGhost(Vector3 aim)
        {
            yield return MoveMouse(ScreenOf(aim));
            yield return WaitFor(() => bootstrap.Controller.DecorGhost.HasValue, 5f);
            yield return Frames(2);
        }

        /// <summary>Tab switches the decor tool; pressed only when the editing state differs.</summary>
        System.Collections.IEnumerator MoveMode(bool on)
        {
            if (bootstrap.Controller.DecorEditing == on)
                yield break;
            yield return Press(Key.Tab);
            yield return Frames(4);
        }

        /// <summary>Submits an action that must be refused because the trunk holds an item.</summary>
        System.Collections.IEnumerator ExpectRefused(JObject action, string what)
        {
            var controller = bootstrap.Controller;
            var before = controller.ProblemSequence;
            controller.Submit(action, null, false);
            yield return WaitFor(() => controller.ProblemSequence != before, 15f);
            Check(controller.LastProblem?.Contains(GameText.Problem("trunk-holds-item")) ?? false,
                what + " is refused in words (“" + controller.LastProblem + "”)");
            yield return Settle();
        }

        void LogMount(string where, SiteData.Cell c, long n)
        {
            var mount = bootstrap.View.Decor.MountForTest(c.index, n);
            Debug.Log($"SelfTest: the orchid {where}: {mount?.Close} close, {mount?.Play} play triangles, leaves {mount?.Leaves}");
        }

        /// <summary>A point on the item that the camera sees past what it carries, or null.</summary>
        Vector3? VisiblePartOf(SiteData.Cell c, long n, Vector3 foot)
        {
            if (bootstrap.View.Decor.RootOf(c.index, n) == null) return null;
            // The window rectangles of the carried items' drawn bounds.
            var covers = PlacedItems(c).Where(i => (long?)i["host"] == n)
                .Select(i => bootstrap.View.Decor.RootOf(c.index, (long)i["n"])).Where(t => t != null)
                .SelectMany(t => t.GetComponentsInChildren<Renderer>()).Select(r =>
                {
                    var b = r.bounds;
                    var corners = Enumerable.Range(0, 8).Select(k => ScreenOf(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)))).ToList();
                    return Rect.MinMaxRect(corners.Min(p => p.x), corners.Min(p => p.y), corners.Max(p => p.x), corners.Max(p => p.y));
                }).ToList();
            for (var up = 0.05f; up <= 0.4f; up += 0.05f)
                for (var turn = 0; turn < 8; turn++)
                {
                    var at = foot + Vector3.up * up + Quaternion.Euler(0f, turn * 45f, 0f) * Vector3.forward * 0.12f;
                    if (!covers.Any(r => r.Contains(ScreenOf(at))))
                        return at;
                }
            return null;
        }

        /// <summary>Razes the hex, plants the first species it takes, grows it to stage 4 and fells it.</summary>
        System.Collections.IEnumerator EnsureTreeOn(SiteData.Cell at, string[] speciesList)
        {
            var controller = bootstrap.Controller;
            JObject planted() => SiteRules.Residents(WorldCells.Hex(controller.World, at.index))
                .FirstOrDefault(p => (string)p["species"] == lookStumpSpecies);

            lookStumpHex = at.index;
            lookStumpSpecies = null;
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = at.index, ["target"] = "all" }, null, true);
            yield return Settle();
            foreach (var species in speciesList)
            {
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 4 });
                yield return Settle();
                var result = controller.Submit(new JObject
                {
                    ["type"] = "plant", ["cell"] = at.index, ["species"] = species, ["placement"] = "centered",
                }, null, true);
                Debug.Log($"SelfTest: look: planting {species}: {result.Item1} {result.Item3}");
                if (result.Item1)
                {
                    lookStumpSpecies = species;
                    break;
                }
            }
            yield return Settle();
            for (var stage = 2; lookStumpSpecies != null && stage <= 4; stage++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = at.index });
                yield return Settle();
                var next = stage;
                yield return WaitFor(() => (int?)planted()?["growth"] >= next, 10f);
            }
            var tree = planted();
            if (tree == null)
                yield break;
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = at.index, ["plantId"] = (string)tree["id"] }, null, true);
            yield return WaitFor(() => LookTree() != null, 15f);
        }

        /// <summary>The free trunk on the look's stump hex, or null.</summary>
        JObject LookTree() =>
            lookStumpHex == null ? null
                : FallenTrees.FreeTrunks(WorldCells.Hex(bootstrap.Controller.World, lookStumpHex), bootstrap.Site.siteId,
                    FallenTrees.RuleTime(bootstrap.Controller.World)).FirstOrDefault();

        /// <summary>Places an item for a look; lookPlaced gets its n once it has landed, else null.</summary>
        System.Collections.IEnumerator PlaceForLook(SiteData.Cell at, string item, JObject fields)
        {
            lookPlaced = null;
            var action = new JObject
            {
                ["type"] = "decor.place", ["cell"] = at.index, ["item"] = item, ["palette"] = 0, ["yaw"] = 0,
            };
            action.Merge(fields);
            var result = bootstrap.Controller.Submit(action, null, true);
            if (!result.Item1)
            {
                Debug.Log("SelfTest: look: " + item + " refused, " + result.Item3 + ": " + action.ToString(Formatting.None));
                yield break;
            }
            yield return Settle();
            var landed = LastPlaced(at);
            if ((string)landed?["item"] != item)
            {
                Debug.Log("SelfTest: look: " + item + " did not land on hex " + at.index + ": " + action.ToString(Formatting.None));
                yield break;
            }
            lookPlaced = (long?)landed["n"];
        }

        /// <summary>Two photographs of every item shown, one facing it from the middle and one from beside.</summary>
        System.Collections.IEnumerator PhotographAround(string name, SiteData.Cell at, Vector3 middle, IEnumerable<long> shown)
        {
            var (middleX, middleZ) = SiteFrame.FromUnity(middle);
            foreach (var n in shown)
            {
                var found = bootstrap.View.Decor.FootOf(at.index, n);
                if (!found.HasValue) continue;
                var (x, z) = SiteFrame.FromUnity(found.Value);
                var heading = Mathf.Atan2(x - middleX, z - middleZ);
                var item = (string)PlacedItems(at).FirstOrDefault(i => (long?)i["n"] == n)?["item"];
                yield return Photograph(name + "-" + item + "-front", found.Value, ClickRiseRatio, heading);
                yield return Photograph(name + "-" + item + "-beside", found.Value, ClickRiseRatio, heading + BoulderNear);
            }
        }

        /// <summary>A prop placed at an offset on the hex, with orchids on it, photographed.</summary>
        System.Collections.IEnumerator PhotographProp(SiteData.Cell bed, string hostItem, int x, int z, int count, float lookYaw, bool near)
        {
            yield return PlaceForLook(bed, hostItem, new JObject { ["x"] = x, ["z"] = z });
            if (!lookPlaced.HasValue)
                yield break;
            var hostN = lookPlaced.Value;
            for (var spot = 0; spot < count; spot++)
                yield return PlaceForLook(bed, lookOrchids[spot], new JObject { ["host"] = hostN, ["spot"] = spot });
            var foot = bootstrap.View.Decor.FootOf(bed.index, hostN)
                ?? SiteFrame.ToUnity(bed.x + x * 0.01f, bootstrap.GroundY(bed.x, bed.z), bed.z + z * 0.01f);
            yield return Photograph("decor-hosts-look-2-orchids-on-" + hostItem, foot + Vector3.up * CloseLookDown, 3f, lookYaw);
            if (near)
                yield return Photograph("decor-hosts-look-2b-orchids-on-" + hostItem + "-near", foot + Vector3.up * SwayCalmLevel, ClickRiseRatio, lookYaw);
        }
    }
}
