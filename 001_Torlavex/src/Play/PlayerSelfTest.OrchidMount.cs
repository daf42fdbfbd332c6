/*
 * Drives the orchid mount self-test as a coroutine. It waits for the site, freezes animals and
 * hides the interface, then builds a list of host trees, either by planting and growing species
 * beside an open hex or by finding trees on the map. Launch arguments can switch the run into one
 * of several report or cost modes, each of which restores the interface and animals and then
 * stops. Otherwise each orchid version is placed at every bark spot of every host, checked against
 * its drawn model, photographed, and removed before the next placement. A final pass kills and
 * fells each host with one orchid on it and checks the orchid's state after each step; every
 * controller command is followed by WaitFlushedAsync so that the next read sees its result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using Torlavex.Vegetation;
using Torlavex.UI;
using Torlavex.Live;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    /// <summary>
    /// Mounts orchids on the bark of host trees and photographs each mount, then lets every
    /// host die and fall to check that its orchid follows the tree.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Grows the planted hosts around an open area (hosts named "map-…" are found among the
        /// map's own trees), places every version of every orchid at each bark spot of each host,
        /// checks the drawn mount and saves views of it, then kills and fells each host. Fails when
        /// a placement is refused, a mount is drawn wrong, the orchid stops blooming on the dying
        /// tree, or it outlives the fallen one.
        /// </summary>
        IEnumerator OrchidMountTest()
        {
            // The game and its interface must load before anything is driven.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // Checks once per frame until the world, interface and controller all exist, or until
            // OfflineStartSeconds of real time have passed; realtimeSinceStartup is not affected
            // by Time.timeScale, so a paused game clock cannot stretch this wait.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // The check above only records the outcome; this exit stops the run before any member
            // of a missing bootstrap part is used.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            var iface = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var view = bootstrap.View;
            Camera cam = bootstrap.CameraController.GetComponent<Camera>();
            // Animals stay frozen for the whole run, and every exit path below unfreezes them
            // under the same label.
            yield return SetAnimalsFrozen(true, "orchid mount");
            yield return StockFlowers(controller, 500);
            iface.SetInterfaceHiddenForTest(true);
            // TableOnly is static and is shared by all bark surfaces; only the end of the full run
            // sets it back to false.
            BarkSurface.TableOnly = LaunchArguments.Has("-orchidTableOnly");
            yield return Frames(30);
            if (LaunchArguments.Value("-orchidReportView") is string reportView)
            {
                yield return OrchidReportView(reportView, controller, view, cam);
                iface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid mount");
                yield break;
            }
            // Without -orchidSpecies, every id in OrchidIds is used; they are joined and split
            // again so both sources go through the same path, and an empty argument yields a
            // single empty id.
            string[] species = (LaunchArguments.Value("-orchidSpecies")
                                ?? string.Join(",", OrchidIds)).Split(',');
            string[] hosts = (LaunchArguments.Value("-orchidHosts") ?? "kiawe,acacia-koa").Split(',');
            Cell open = OpenArea();
            Check(open != null, "found an open area");
            if (open == null)
            {
                iface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid mount");
                yield break;
            }
            // Takes the ring of hexes that are in the radius-3 brush but not the radius-2 brush
            // around the open hex, sorted by distance from the post; the ring's nearest and
            // farthest hexes plus the open hex itself give at most three tree sites.
            var areaHexes = HexSelection.Brush(open, 3, site).Except(HexSelection.Brush(open, 2, site))
                                        .OrderBy(c => new Vector2(c.x, c.z).magnitude).ToList();
            var trees = new List<Cell> { areaHexes.First(), areaHexes.Last(), open };
            // Hosts named "map-…" are the map's own trees; the others are seeded and planted here.
            string[] planted = hosts.Where(h => !h.StartsWith("map-")).ToArray();
            // Seeds six of each planted species through a debug action before the plant orders
            // below are submitted.
            foreach (string host in planted)
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = host, ["amount"] = 6 });
            yield return Settle();
            var hosts2 = new List<(string host, Cell cell, string id)>();
            // Planted hosts are matched to tree sites by index, so at most three are planted; with
            // hosts "kiawe,acacia-koa", kiawe goes on the ring hex nearest the post and acacia-koa
            // on the farthest one. Each plant order is flushed before the next is submitted.
            for (int i = 0; i < planted.Length && i < trees.Count; i++)
            {
                controller.Submit(new JObject
                {
                    ["type"] = "plant", ["cell"] = trees[i].index, ["species"] = planted[i],
                    ["placement"] = "centered"
                });
                yield return Settle();
            }
            // Runs six rounds of growth on each planted site, each flushed and then followed by
            // four real seconds, so this takes at least 24 seconds; the loop is skipped when
            // nothing was planted.
            for (int round = 0; round < 6 && planted.Length != 0; round++)
            {
                for (int i = 0; i < planted.Length && i < trees.Count; i++) controller.DevAction(new JObject
                { ["type"] = "debug.grow", ["all"] = false, ["cell"] = trees[i].index });
                yield return Settle();
                yield return new WaitForSecondsRealtime(4f);
            }
            for (int i = 0; i < planted.Length && i < trees.Count; i++)
            {
                // A site where no tree of that species is found fails its check and is left out of
                // the host list, so every later phase works only with hosts that exist.
                var tree = TreeOn(trees[i], planted[i]);
                Check(tree != null, $"a {planted[i]} grows in hex {trees[i].index}");
                if (tree != null)
                {
                    hosts2.Add((planted[i], trees[i], (string)tree["id"]));
                    UnityEngine.Debug.Log($"SelfTest: orchid mount host {planted[i]} stage {tree["growth"]}");
                }
            }
            if (planted.Length != 0) yield return new WaitForSecondsRealtime(SkyDayTurnSeconds);
            foreach (var host in hosts.Where(h => h.StartsWith("map-")))
            {
                // The "map-" prefix is cut off, so "map-kiawe" looks for a map tree by "kiawe".
                var spot = MapTreeFor(host.Substring(4), controller, site, view);
                Check(spot != null, $"the map holds a {host} with bark at all three spots");
                if (spot != null)
                {
                    var (cell, id) = spot.Value;
                    hosts2.Add((host, cell, id));
                    UnityEngine.Debug.Log($"SelfTest: orchid mount host {host} is {id} in hex {cell.index}");
                }
            }
            // This branch and the two after it are alternative modes: each runs one routine over
            // the gathered hosts, restores the interface and animals, and ends the test without
            // the mount or fall passes.
            if (LaunchArguments.Value("-orchidReportCamera") is string report)
            {
                Check(hosts2.Count > 0, "the report's view has a host tree");
                if (hosts2.Count > 0)
                    yield return OrchidAtReport(report, species, hosts2[0].cell, hosts2[0].id, controller, view,
                                                () => Settle());
                iface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid mount");
                yield break;
            }
            if (int.TryParse(LaunchArguments.Value("-orchidCost"), out int placements))
            {
                yield return OrchidCost(placements, hosts2, species, view, controller, () => Settle());
                iface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid mount");
                yield break;
            }
            if (LaunchArguments.Has("-orchidPalettes"))
            {
                yield return OrchidPalettes(hosts2, species, view, controller, () => Settle(),
                                            c => DecorOn(c, controller));
                iface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid mount");
                yield break;
            }
            // The scale post exists only when ScalePost.Wanted is set; it is moved beside the
            // orchid for each close view and destroyed after the mount pass.
            var post = ScalePost.Wanted ? ScalePost.Create(null) : null;
            foreach (var (host, treeCell, treeId) in hosts2)
            {
                // A host without a bark surface fails one check and is skipped for every orchid.
                if (!view.BarkSurfaceOf(treeId, out BarkSurface bark)) { Check(false, $"the {host} has a bark surface"); continue; }
                LogShell(host, bark);
                foreach (string orchid in species)
                {
                    // An orchid missing from OrchidVersionsHeld counts as one version; only
                    // orchids with several versions are checked against the model library's count.
                    int versions = PlayerSelfTest.OrchidVersionsHeld.TryGetValue(orchid, out int exhibited) ? exhibited : 1;
                    if (versions > 1)
                        Check(view.Decor.FlowerVersions(orchid) == versions,
                              $"an orchid with versions has them all in the model library ({orchid}: {view.Decor.FlowerVersions(orchid)} of {versions})");
                    // first is reset for each version, so the first spot photographed in each
                    // version also gets the second play distance.
                    for (int body = 0; body < versions; body++) { bool first = true;
                    string version = versions > 1 ? $"{orchid}-v{body}" : orchid;
                    foreach (var (yaw, up) in OrchidSpots)
                    {
                    var placed = new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = treeCell.index, ["item"] = orchid, ["palette"] = 0,
                        ["tree"] = treeId, ["yaw"] = yaw, ["up"] = Mathf.RoundToInt(up * ShotPanSpeed)
                    };
                    // Version 0 is placed without a variant field; only the higher versions name
                    // one.
                    if (body > 0) placed["variant"] = body;
                    var (accepted, _, _) = controller.Submit(placed);
                    Check(accepted, $"an orchid version goes on a real trunk ({version} on the {host} at {yaw}°, {up} m: {controller.LastProblem})");
                    yield return Settle();
                    // A refused placement has nothing to inspect or remove, so the next spot is
                    // tried.
                    if (!accepted) continue;
                    // The newest decor record on the hex is the one just placed.
                    JObject record = DecorOn(treeCell, controller).LastOrDefault();
                    if (record == null) continue;
                    // n identifies this record; every later query, and the removal, addresses it
                    // by the hex index and n together.
                    long n = (long)record["n"];
                    yield return Frames(30);
                    string shot = $"{version}-{host}-{yaw}";
                    Check(view.Decor.DrawnVersionOf(treeCell.index, n) == body,
                          $"the trunk draws the version the record names ({version}: {view.Decor.DrawnVersionOf(treeCell.index, n)})");
                    CheckMount(view, bark, orchid, host, treeCell.index, n, yaw, up, 0, 0);
                    var drawn = view.Decor.DrawnAt(treeCell.index, n);
                    Vector3 spot = default, normal = default;
                    // Views are taken only when the decor is drawn and the bark yields a spot and
                    // a normal for this yaw and height; in every other case the orchid is still
                    // removed below.
                    if (drawn.HasValue && bark.Spot(yaw, up, out spot, out normal))
                    {
                        // The normal is flattened onto the horizontal plane, so each view turns
                        // only around the vertical axis; the camera's pitch comes from climb
                        // instead.
                        Vector3 outward = new Vector3(normal.x, 0f, normal.z).normalized;
                        var (groundX, groundZ) = SiteFrame.FromUnity(drawn.Value.Item1);
                        float ground = bootstrap.GroundY(groundX, groundZ);
                        var mount = view.Decor.MountForTest(treeCell.index, n);
                        // The aim point is the center of the mount's bounds (Item4); with no
                        // mount, the drawn base is used.
                        Vector3 middle = mount.HasValue ? mount.Value.Item4.center : drawn.Value.Item1;
                        // Each view: its name, how far it turns away from the bark's outward
                        // direction, and how far out it stands.
                        var views = new (string name, float turn, float distance)[]
                        {
                            ("front", 0f, 0.9f), ("side", 80f, 0.6f), ("lean", 80f, 2.6f)
                        };
                        foreach (var (name, turn, distance) in views)
                        {
                            Vector3 facing = Quaternion.Euler(0f, turn, 0f) * outward;
                            if (post != null)
                            {
                                Bounds? epiphyte = view.Decor.DrawnBounds(treeCell.index, n);
                                if (epiphyte != null)
                                    post.Beside(epiphyte.Value, facing, v =>
                                    {
                                        var (x, z) = SiteFrame.FromUnity(v);
                                        return bootstrap.GroundY(x, z);
                                    });
                            }
                            // The side view aims at the drawn base, while the front and lean views
                            // aim at the middle.
                            Vector3 target = name == "side" ? drawn.Value.Item1 : middle;
                            Vector3 at = target + facing * distance;
                            // The starting pitch is the angle from the target up to ClickRiseRatio
                            // above the ground, taken over the horizontal distance; a target 1 m
                            // below that height at 0.9 m gives atan2(1, 0.9), about 0.84 radians.
                            float climb = Mathf.Atan2(ground + ClickRiseRatio - target.y, distance);
                            // Tilt the camera until the target sits at the frame's vertical middle.
                            for (int step = 0; step < 4; step++)
                            {
                                bootstrap.CameraController.Frame(at, 3f, climb, Mathf.PI - Mathf.Atan2(facing.x, facing.z));
                                yield return Frames(step == 3 ? 20 : 4);
                                Vector3 onScreen = cam.WorldToViewportPoint(target);
                                // Stops after four tries, when the target falls behind the camera
                                // (z not positive), or when it lies within 0.03 of the frame's
                                // vertical middle.
                                if (step == 3 || onScreen.z <= 0f || Mathf.Abs(onScreen.y - 0.5f) < 0.03f) break;
                                // The vertical offset in viewport units is scaled by the vertical
                                // field of view in radians; a target at 0.6 with a 60° view adds
                                // −0.1 × 1.047, about −0.105 radians, to climb.
                                climb += (0.5f - onScreen.y) * cam.fieldOfView * Mathf.Deg2Rad;
                            }
                            yield return Frames(16);
                            // Logs where the base lands in the viewport, and its depth in meters,
                            // to be read alongside the saved image.
                            Vector3 seen = cam.WorldToViewportPoint(drawn.Value.Item1);
                            UnityEngine.Debug.Log($"SelfTest: orchid mount view {shot}-{name}: the base shows at ({seen.x:0.00}, {seen.y:0.00}) of the frame, {seen.z:0.00} m from the eye");
                            yield return SaveWindow($"orchid-{shot}-{name}");
                        }
                        // The player's views from further out; the first spot also gets a second distance.
                        float[] playDistances = first ? new[] { 11f, SkyDayTurnSeconds } : new[] { 11f };
                        foreach (float playDistance in playDistances)
                        {
                            // The play views use a fixed pitch of 0.15 radians and face the middle
                            // from the unturned outward direction.
                            bootstrap.CameraController.Frame(middle, playDistance, 0.15f, Mathf.PI - Mathf.Atan2(outward.x, outward.z));
                            yield return Frames(30);
                            yield return SaveWindow($"orchid-{shot}-play{playDistance:0}");
                        }
                        // first is cleared only after a spot has produced views, so spots without
                        // views do not use up the extra distance.
                        first = false;
                    }
                    // Each placement is removed before the next one, which keeps the newest record
                    // on the hex the one just placed.
                    controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = treeCell.index, ["n"] = n });
                    yield return Settle();
                    }
                    }
                }
            }
            post?.Destroy();
            // Each host gets one more bloom, then dies and falls: the orchid must bloom on the
            // dying tree and go with the fallen one.
            foreach (var (host, treeCell, treeId) in hosts2)
            {
                // The fall pass uses only the first spot and the first species for each host.
                var (yaw, up) = OrchidSpots[0];
                var bloom = new JObject
                {
                    ["type"] = "decor.place", ["cell"] = treeCell.index, ["item"] = species[0], ["palette"] = 0,
                    ["tree"] = treeId, ["yaw"] = yaw, ["up"] = Mathf.RoundToInt(up * ShotPanSpeed)
                };
                var (accepted, _, _) = controller.Submit(bloom);
                Check(accepted, $"{species[0]} goes on the {host} before it dies ({controller.LastProblem})");
                if (!accepted) continue;
                yield return Settle();
                // The highest n on the hex is taken to be the bloom just placed.
                long n = DecorOn(treeCell, controller).Max(d => (long)d["n"]);
                controller.DevAction(new JObject { ["type"] = "debug.tree.kill", ["cell"] = treeCell.index, ["plantId"] = treeId });
                yield return Settle();
                // Both the kill here and the fall below are followed by a real-time wait before
                // the orchid's state is read.
                yield return new WaitForSecondsRealtime(2f);
                string state = view.Decor.StateOf(treeCell.index, n);
                Check(state == "bloom" || state == "superBloom",
                      $"the orchid still blooms on the dying {host} ({view.Decor.StateOf(treeCell.index, n)})");
                bool dyingHasBark = view.BarkSurfaceOf(treeId, out BarkSurface dyingBark);
                Check(dyingHasBark, $"the dying {host} has a bark surface");
                if (dyingHasBark)
                    CheckMount(view, dyingBark, species[0], $"dying {host}", treeCell.index, n, yaw, up, 0, 0);
                controller.DevAction(new JObject { ["type"] = "debug.tree.fell", ["cell"] = treeCell.index, ["plantId"] = treeId });
                yield return Settle();
                yield return new WaitForSecondsRealtime(3f);
                state = view.Decor.StateOf(treeCell.index, n);
                // After the fall, the record must be gone (null) or marked "fallen"; any other
                // state means the orchid stayed after its tree fell.
                Check(state == null || state == "fallen", $"the orchid goes when the {host} falls ({view.Decor.StateOf(treeCell.index, n)})");
            }
            iface.SetInterfaceHiddenForTest(false);
            yield return SetAnimalsFrozen(false, "orchid mount");
            // Returns the static TableOnly flag to false so later tests do not inherit it.
            BarkSurface.TableOnly = false;
        }
    }
}
