/*
 * Two coroutines of the self-test drive the game through the controller's JSON commands and read
 * the results back from the world records and the view. The first places each ground flower in
 * turn on a soil-4 hex under a held level-colour light, captures its views into a tally and gives
 * one verdict. The second razes a soil-4 and a soil-3 hex, decays their trees, and places every
 * version of each flower in both hexes with bloom states, taking sun views. It then grows a koa,
 * mounts an orchid on it, kills the tree and views the orchid. Every command is followed by the
 * caller's settled coroutine before records are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using JObject = Newtonsoft.Json.Linq.JObject;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        IEnumerator GroundFlowerLevelColour (string[] flowers, Torlavex.World.SiteData.Cell soil4, Func<IEnumerator> settled) {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            // First throws when no row has the family "ground flower", so the table must hold that
            // row.
            var row = LevelColourRows.First(r => r.family == "ground flower");
            var soilHex = new SoilHex { controller = controller, soil4 = soil4, settled = settled, view = view, row = row };
            UnityEngine.Debug.Log("SelfTest: level colour, " +
                $"{row.family}s: {string.Join(", ", flowers)}");
            // The light is held across the whole loop and released only after the last flower,
            // just before the verdict.
            var light = new LevelColourLight();
            yield return HoldLevelColourLight(light);
            var tally = new LevelColourTally();
            foreach (var id in flowers) {
                yield return soilHex.ClearOthers(-1L);
                // Submit returns a tuple whose first item is success; LastProblem is put in the
                // check message so a refusal shows its reason.
                bool placed = controller.Submit(new JObject {
                    ["type"] = "decor.place", ["cell"] = soil4.index, ["item"] = id,
                    ["palette"] = 0, ["x"] = -140, ["z"] = 90, ["yaw"] = 200
                }).Item1;
                Check(placed, id + " goes in the soil-4 hex (" + controller.LastProblem + ")");
                if (!placed) continue;
                yield return settled();
                // The newest record of this item is taken as the one just placed: records of this
                // id numbered 3 and 7 give 7, and none gives -1 through DefaultIfEmpty.
                long n = DecorOn(soil4).Where(item => (string)item["item"] == id)
                    .Select(item => item["n"].ToObject<long>()).DefaultIfEmpty(-1L).Max();
                if (n < 0L) {
                    UnityEngine.Debug.Log("SelfTest: level colour, " +
                        $"the soil-4 hex holds {ItemListText(DecorOn(soil4))}");
                    Check(false, id + " stayed in the soil-4 hex"); continue; }
                // The scene's clear removes the flower and waits for settling only when the
                // removal is accepted, and changed reads the drawn state of the same record.
                var scene = new LevelColourScene {
                    clear = () => controller.Submit(new JObject {
                        ["type"] = "decor.remove", ["cell"] = soil4.index, ["n"] = n
                    }).Item1 ? settled() : Noop(),
                    changed = () => view.Decor.StateOf(soil4.index, n) }
                ;
                yield return WaitFor(() => view.Decor.DrawnBounds(soil4.index, n) != null, LevelColourPlantElevation);
                // The view is read only once the flower has drawn bounds and the light value is no
                // longer zero; the value must then be positive to pass.
                yield return WaitFor(soilHex.HasSwitchSize, 10f);
                float lightSwitch = soilHex.SwitchSize();
                Check(lightSwitch > 0f, $"{id}'s parts have a {row.coarse} switch ({lightSwitch:0.####})");
                // Views are taken only when the flower is drawn and the switch is positive;
                // otherwise a single failing check is recorded.
                if (view.Decor.DrawnBounds(soil4.index, n) is Bounds bounds && lightSwitch > 0f)
                    yield return LevelColourViews(row, id, bounds, lightSwitch,
                        "flower-copies", tally, 0f, null, scene);
                else Check(false, id + " is drawn");
                // Waiting until the drawn bounds are gone, and then some frames, lets the next
                // flower start on a hex that is no longer drawing this one.
                controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = soil4.index, ["n"] = n }); yield return settled();
                yield return WaitFor(() => view.Decor.DrawnBounds(soil4.index, n) == null, LevelColourPlantElevation);
                yield return Frames(HudJobsStopAsksAbove);
            }
            ReleaseLevelColourLight(light);
            LevelColourVerdict(row, tally);
        }

        IEnumerator GroundFlowerSun (string[] flowers, Torlavex.World.SiteData.Cell soil4,
            Torlavex.World.SiteData.Cell soil3, Torlavex.World.SiteData.Cell hostCell, Func<IEnumerator> settled) {
            const int steps = 8;
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            // The direction toward the sun is flattened, rotated about the vertical axis and
            // turned into a bearing in whole degrees: a flattened vector of (1,0,0) gives 90,
            // (0,0,-1) gives 180, and 359.6 rounds to 360 and wraps to 0.
            var sunForward = -RenderSettings.sun.transform.forward;
            var along = (Quaternion.Euler(0f, LevelColourPlantElevation, 0f)
                * new Vector3(sunForward.x, 0f, sunForward.z)).normalized;
            int lit = UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Repeat(UnityEngine.Mathf.Atan2(along.x, along.z) * UnityEngine.Mathf.Rad2Deg, 360f)) % 360;
            UnityEngine.Debug.Log($"SelfTest: sun at {UnityEngine.Mathf.Asin(sunForward.y) * UnityEngine.Mathf.Rad2Deg:0} degrees above the horizon; the camera stands on bearing {lit}");
            // The scale post exists only when wanted and is destroyed at the end through the
            // null-conditional call.
            var post = ScalePost.Wanted ? ScalePost.Create(null) : null;
            // Frames a hex and, with a capture directory, files a picture of it.
            IEnumerator File(Torlavex.World.SiteData.Cell c) {
                Frame(c, 30f);
                yield return Frames(SwayMaskLayer);
                if (CaptureDirectory != null) yield return SaveWindow($"ground-flower-sun-hex-{c.index}");
            }
            // The bark of the first tree on the hex nearest a point that the view gives a bark
            // surface for, or null.
            Torlavex.Vegetation.BarkSurface? BarkSurface(Vector3 point) {
                var (x, z) = Torlavex.World.SiteFrame.FromUnity(point);
                var near = bootstrap.Site.cells.OrderBy(c => (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z)).FirstOrDefault();
                if (near == null) return null;
                foreach (var e in SiteRules.Entries(WorldCells.Hex(controller.World, near.index)).Where(e => e.Item1 == "tree"))
                    if (view.BarkSurfaceOf((string)e.Item2["id"], out var bark)) return bark;
                return null;
            }
            // How far the drawn element's yaw turns from the camera's bearing, in degrees.
            float? ElementLightAngle(string cell, long n) =>
                view.Decor.DrawnAt(cell, n) is { } drawn ? Mathf.DeltaAngle(drawn.yaw, lit) : null;
            // Pictures the subject from the camera's bearing and from the far side, standing back
            // to take in its bounds, and logs the bark it sits on and its light angle.
            IEnumerator SunViews(string model, Bounds? bounds, Vector3 at, Torlavex.Vegetation.BarkSurface? bark, float? angle) {
                float reach = bounds is Bounds b ? Mathf.Max(1f, b.size.magnitude * 2f) : 2f;
                UnityEngine.Debug.Log($"SelfTest: sun views of {model} at {at}" + (bark.HasValue ? ", on bark" : "")
                    + (angle is float a ? $", turned {a:0} degrees from the light" : ""));
                foreach (var (side, yaw) in new[] { ("lit", lit), ("shade", lit + 180) }) {
                    AimAt(at, reach, yaw * Mathf.Deg2Rad);
                    yield return Frames(SwayMaskLayer);
                    if (CaptureDirectory != null) yield return SaveWindow($"ground-flower-sun-{model}-{side}");
                }
            }
            // Every version of a flower in one row along the sun line on the hex, 30 cm apart,
            // pictured together and then taken away.
            IEnumerator VersionSteps(string id, Torlavex.World.SiteData.Cell c, Vector3 line, Func<IEnumerator> settle) {
                var placedNs = new List<long>();
                for (int v = 0; v < view.Decor.FlowerVersions(id); v++) {
                    var arg = new JObject { ["type"] = "decor.place", ["cell"] = c.index, ["item"] = id, ["palette"] = 0,
                        ["x"] = -140 + Mathf.RoundToInt(line.x * 30 * v), ["z"] = 90 - Mathf.RoundToInt(line.z * 30 * v),
                        ["yaw"] = (lit + 180) % 360 };
                    if (v > 0) arg["variant"] = v;
                    bool placed = controller.Submit(arg).Item1;
                    Check(placed, $"{id} version {v} goes in the row ({controller.LastProblem})");
                    if (!placed) continue;
                    yield return settle();
                    placedNs.Add(DecorOn(c).Max(item => item["n"].ToObject<long>()));
                }
                yield return File(c);
                foreach (long n in placedNs)
                    controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = c.index, ["n"] = n });
                yield return settle();
            }
            // ToList reads the tree entries before the raze below, so their ids stay known for the
            // decay steps.
            var mine = new[] { soil4, soil3 }.SelectMany(c =>
                SiteRules.Entries(WorldCells.Hex(controller.World, c.index))
                    .Where(e => e.Item1 == "tree")
                    .Select(e => (c, (string)e.Item2["id"])))
                .ToList();
            foreach (var c in new[] { soil4, soil3 })
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = c.index, ["target"] = "all" });
            yield return settled();
            yield return new WaitForSecondsRealtime(2f);
            // Each listed tree is decayed eight times, with settling after every round.
            for (int step = 0; step < steps; step++) {
                foreach (var (c, kind) in mine)
                    controller.DevAction(new JObject { ["type"] = "debug.tree.decay", ["cell"] = c.index, ["plantId" ] = kind });
                yield return settled();
            }
            // The hex's soil level as the world holds it now.
            int Fate(Torlavex.World.SiteData.Cell c) => SoilValue.Level(controller.World, bootstrap.Site, controller.Catalog, c.index, controller.ServerNowMs);
            yield return File(soil4);
            yield return File(soil3);
            yield return new WaitForSecondsRealtime(SkyDayTurnSeconds);
            // Razing and decaying must leave the soil level of each hex unchanged.
            Check(Fate(soil4) == 4, $"the razed hex keeps soil 4 ({Fate(soil4)})");
            Check(Fate(soil3) == 3, $"the razed hex keeps soil 3 ({Fate(soil3)})");
            foreach (string id in flowers) {
                // A flower missing from VersionsHeld counts as having one version.
                int family = VersionsHeld.TryGetValue(id, out int counted) ? counted : 1;
                if (family > 1)
                    Check(view.Decor.FlowerVersions(id) == family,
                        $"a flower with versions has them all in the model library ({id}: {view.Decor.FlowerVersions(id)} of {family})");
                for (int held = 0; held < family; held++)
                    foreach (var (band, c, state) in new[] {
                        ("super", soil4, "superBloom"), ("bloom", soil3, "bloom") }) {
                        // The flower faces away from the camera bearing: a bearing of 90 gives a
                        // yaw of 270.
                        var arg = new JObject { ["type"] = "decor.place", ["cell"] = c.index, ["item"] = id,
                            ["palette"] = 0, ["x"] = -140, ["z"] = 90, ["yaw"] = (lit + 180) % 360 };
                        // Version 0 is placed without a variant field.
                        if (held > 0) arg["variant"] = held;
                        bool placed = controller.Submit(arg).Item1;
                        Check(placed, $"a flower version goes in the razed hex ({id} version {held}: {controller.LastProblem})");
                        if (!placed) continue;
                        yield return settled();
                        // The highest record number in the hex is taken as the flower just placed.
                        long n = DecorOn(c).Max(item => item["n"].ToObject<long>());
                        Check(view.Decor.StateOf(c.index, n) == state,
                            $"a flower version has its state on the razed hex ({id} version {held}: {view.Decor.StateOf(c.index, n)})");
                        Check(view.Decor.DrawnVersionOf(c.index, n) == held,
                            $"a flower draws the version its record names ({id}: {view.Decor.DrawnVersionOf(c.index, n)}, the record {held})");
                        // For an id x in the bloom band, version 1 of two gives "x-bloom-v1",
                        // while a one-version flower gives "x-bloom".
                        string model = family > 1 ? $"{id}-{band}-v{held}" : $"{id}-{band}";
                        if (view.Decor.DrawnBounds(c.index, n) is Bounds drawn)
                            yield return SunViews(model, drawn, drawn.center,
                                BarkSurface(drawn.center), ElementLightAngle(c.index, n));
                        else Check(false, $"a flower version is drawn on the razed hex ({id} version {held})");
                        controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = c.index, ["n"] = n });
                        yield return settled();
                    }
                if (family > 1) yield return VersionSteps(id, soil4, along, settled);
            }
            yield return File(hostCell);
            // The koa is planted centred and grown six times, with real-time pauses, before a full
            // day turn lets it settle.
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = hostCell.index,
                ["species"] = "acacia-koa", ["placement"] = "centered" });
            yield return settled();
            for (int growth = 0; growth < 6; growth++) {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = hostCell.index });
                yield return settled();
                yield return new WaitForSecondsRealtime(2f);
            }
            yield return new WaitForSecondsRealtime(SkyDayTurnSeconds);
            var koa = SiteRules.Entries(WorldCells.Hex(controller.World, hostCell.index))
                .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == "acacia-koa")
                .Select(e => e.Item2).FirstOrDefault();
            Check(koa != null, "the orchid's koa grows");
            // The orchid is mounted only when the koa exists and the view reports a bark surface
            // for it.
            if (koa != null && view.BarkSurfaceOf((string)koa["id"], out _)) {
                // A launch argument can choose the orchid; without one phalaenopsis is used.
                var orchid = LaunchArguments.Value("-groundFlowerSunOrchid") ?? "phalaenopsis";
                bool mounted = controller.Submit(new JObject { ["type"] = "decor.place", ["cell"] = hostCell.index,
                    ["item"] = orchid, ["palette"] = 0, ["tree"] = (string)koa["id"], ["yaw"] = lit,
                    ["up"] = 160 }).Item1;
                Check(mounted, orchid + " goes on the koa (" + controller.LastProblem + ")");
                yield return settled();
                // The koa is killed after mounting, and the long real-time wait gives the dead
                // tree time to change before the orchid is viewed.
                controller.DevAction(new JObject { ["type"] = "debug.tree.kill", ["cell"] = hostCell.index,
                    ["plantId"] = (string)koa["id"] });
                yield return settled();
                yield return new WaitForSecondsRealtime(185f);
                // The last record in the host hex is taken as the orchid.
                var record = DecorOn(hostCell).LastOrDefault();
                if (record != null) {
                    long n = (long)record["n"];
                    // The view point is the mount bounds' centre, else the drawn position, else
                    // the world origin.
                    var mount = view.Decor.MountForTest(hostCell.index, n);
                    Vector3 at;
                    if (mount.HasValue) at = mount.Value.Item4.center;
                    else {
                        var drawnAt = view.Decor.DrawnAt(hostCell.index, n);
                        at = drawnAt.HasValue ? drawnAt.Value.Item1 : Vector3.zero;
                    }
                    yield return SunViews("orchid-" + orchid, null, at, BarkSurface(at), null);
                }
                else Check(false, orchid + " stands on the dead koa");
            } else Check(false, "the orchid's koa has a bark surface");
            post?.Destroy();
        }

        static IEnumerator Noop() { yield break; }
    }
}
