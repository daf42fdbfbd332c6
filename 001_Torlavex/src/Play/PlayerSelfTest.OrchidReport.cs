/*
 * Runs orchid report shots that launch arguments ask for. It reads comma-separated numbers from
 * the arguments, places orchids on named trees through decor.place commands and waits for the
 * session's pending queue to drain. It then frames the camera, saves screenshots and takes each
 * test plant off again with decor.remove. OrchidReportView takes one shot per place given and logs
 * every tree-mounted item near the eye, while OrchidAtReport cycles every held version of each
 * species on one tree. MapTreeFor, LogShell and TreeAtRest pick a host tree, log its trunk shell
 * and wait for it to stop moving, and a malformed argument records a failed Check and ends the
 * coroutine early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using static Torlavex.World.SiteData;
using static Torlavex.World.SiteFrame;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Needs at least eight numbers, and a ninth sets the hour. For example "1,2,3,4,5,6,90,20"
        /// gives eye (1,2,3), target (4,2,5), distance 6, yaw π/2 and pitch 20° in radians.
        /// </summary>
        IEnumerator OrchidReportView(string argument, SiteController controller, WorldView view,
            Camera camera)
        {
            var numbers = OrchidNumbers("-orchidReportView", argument, 8,
                "camera x, y, z, target x, z, distance, yaw and pitch, and an hour if you like");
            if (numbers == null) yield break;
            var eye = new Vector3(numbers[0], numbers[1], numbers[2]);
            if (numbers.Length > 8) bootstrap.Interface.SetTimeOfDayForTest(numbers[8]);
            // The target starts at the eye's height, and the framing rounds below correct its y.
            var target = new Vector3(numbers[3], eye.y, numbers[4]);
            var distance = numbers[5];
            var yaw = numbers[6] * Mathf.Deg2Rad;
            var pitch = numbers[7] * Mathf.Deg2Rad;
            // Without -orchidReportPlace the list holds one null entry, so one shot still runs
            // with nothing placed and its file name carries no index.
            var places = LaunchArguments.Value("-orchidReportPlace")
                ?.Split(';') ?? new string[1];
            // Null entries are not checked, and a single bad entry stops the whole view before any
            // shot is taken.
            var bad = places.Where(given => given != null && !IsReportPlace(given)).ToArray();
            Check(bad.Length == 0,
                $"-orchidReportPlace has TREE,ITEM,YAW,UPCM for each plant, yaw and up whole numbers, plants separated by ';' (not so: {string.Join("; ", bad)})");
            if (bad.Length > 0) yield break;
            for (var shot = 0; shot < places.Length; shot++)
            {
                long? placed = null;
                Cell placedCell = null;
                if (places[shot] != null)
                {
                    var parts = places[shot].Split(',');
                    // The host is the first cell whose hex holds a tree rule entry with the given
                    // id. If no cell has that tree, this shot is skipped entirely, screenshot
                    // included.
                    var hostCell = bootstrap.Site.CellsByIndex.Values.FirstOrDefault(c =>
                        SiteRules.Entries(WorldCells.Hex(controller.World, c.index)).Any(e =>
                            e.Kind == "tree" && (string)e.Plant["id"] == parts[0]));
                    Check(hostCell != null, $"the tree {parts[0]} stands in the report's world");
                    if (hostCell == null) continue;
                    // The item numbers already on the cell are kept, so the new plant can be found
                    // afterwards as the one n that is not in this set.
                    var held = (WorldCells.Hex(controller.World, hostCell.index)?["decor"]?["items"] as JArray)
                        ?.OfType<JObject>().Select(i => (long)i["n"]).ToHashSet() ?? new HashSet<long>();
                    var accepted = controller.Submit(new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = hostCell.index, ["item"] = parts[1],
                        ["palette"] = 0, ["tree"] = parts[0], ["yaw"] = int.Parse(parts[2]),
                        ["up"] = int.Parse(parts[3])
                    }).sent;
                    Check(accepted, $"{parts[1]} goes on {parts[0]} as the report's record holds it ({controller.LastProblem})");
                    // Waits up to 15 real seconds for the submitted command to leave
                    // Session.Pending, then carries on even if it has not.
                    var until = Time.realtimeSinceStartup + 15f;
                    while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                        yield return null;
                    yield return Frames(SwayMaskLayer);
                    placedCell = hostCell;
                    // Stays null when the place was rejected or no new n appeared, and that skips
                    // both the side shot and the removal below.
                    placed = !accepted ? null
                        : (WorldCells.Hex(controller.World, hostCell.index)?["decor"]?["items"] as JArray)
                            ?.OfType<JObject>().Select(i => (long)i["n"]).Where(n => !held.Contains(n))
                            .Select(n => (long?)n).FirstOrDefault();
                }
                // Each round moves target.y by the gap between the wanted eye height and the
                // camera's actual height, so the camera settles near eye.y. For example, if the
                // camera lands at 2.5 while eye.y is 2, the target drops 0.5.
                for (var round = 0; round < 3; round++)
                {
                    bootstrap.CameraController.Frame(target, distance, pitch, yaw);
                    yield return Frames(20);
                    target.y += eye.y - camera.transform.position.y;
                }
                Debug.Log($"SelfTest: orchid report view: eye {camera.transform.position} (report {eye}), target {target}");
                yield return new WaitForSecondsRealtime(8f);
                // Scans every cell, not only the host, and logs each tree-mounted item drawn
                // within 20 m of the eye.
                foreach (var near in bootstrap.Site.CellsByIndex.Values)
                {
                    var items = WorldCells.Hex(controller.World, near.index)?["decor"]?["items"] as JArray;
                    if (items == null) continue;
                    foreach (var item in items.OfType<JObject>())
                    {
                        var tree = (string)item["tree"];
                        if (tree == null) continue;
                        var drawn = view.Decor.DrawnAt(near.index, (long)item["n"]);
                        if (drawn == null || (drawn.Value.foot - eye).magnitude > 20f) continue;
                        var entry = SiteRules.Entries(WorldCells.Hex(controller.World, near.index))
                            .Where(e => e.Kind == "tree" && (string)e.Plant["id"] == tree)
                            .Select(e => e.Plant).FirstOrDefault();
                        var bound = view.BarkSurfaceOf(tree, out var bark);
                        // Prints "unknown" when no bark is bound or Clearance fails, and otherwise
                        // prints the offset scaled by ShotPanSpeed.
                        var clearance = bound && bark.Clearance(drawn.Value.foot, out var off)
                            ? $"{off * ShotPanSpeed:0.0} cm" : "unknown";
                        var stage = bound ? bark.ToStage(drawn.Value.foot) : Vector3.zero;
                        Debug.Log($"SelfTest: orchid report view: {item["item"]} n {item["n"]} on {tree} ({entry?["species"]}, growth {entry?["growth"]}, map {(entry?["preExisting"] ?? false)}) "
                            + $"at {drawn.Value.foot}, {(drawn.Value.foot - eye).magnitude:0.0} m from the eye; bark {(bound ? "bound" : "none")}, the place lies {clearance} off it, stage point {stage}, per metre {(bound ? bark.PerMeter : 0f):0.000} across {(bound ? bark.PerAcross : 0f):0.000}");
                    }
                }
                // The press only runs on the first shot, before its screenshot is saved.
                if (shot == 0)
                {
                    var press = LaunchArguments.Value("-orchidReportPress");
                    if (press != null)
                        yield return OrchidReportPress(press, controller, view, camera, eye);
                }
                yield return SaveWindow(
                    places.Length > 1 ? $"orchid-report-view-{shot}" : "orchid-report-view");
                if (placed != null && placedCell != null)
                {
                    var seen = view.Decor.DrawnAt(placedCell.index, placed.Value);
                    // For the side shot it finds the trunk middle at the plant's stage height and
                    // takes the level direction from that middle out to the plant.
                    if (seen != null && view.BarkSurfaceOf(places[shot].Split(',')[0], out var surface))
                    {
                        var stage = surface.ToStage(seen.Value.foot);
                        var at = surface.MiddleAt(stage.y);
                        var mount = surface.Matrix.MultiplyPoint3x4(new Vector3(at.x, stage.y, at.y));
                        var side = seen.Value.foot - mount;
                        side.y = 0;
                        side.Normalize();
                        var toward = eye - seen.Value.foot;
                        toward.y = 0;
                        // Turns that direction 55° about the vertical, and the sign of the cross
                        // product chooses the turn toward the eye's side of the plant.
                        var flank = Quaternion.Euler(0, Vector3.Cross(side, toward).y >= 0 ? 55 : -55, 0) * side;
                        var point = seen.Value.foot + Vector3.up * 0.12f;
                        var cell = FromUnity(seen.Value.foot);
                        var ground = bootstrap.GroundY(cell.x, cell.z) + ClickRiseRatio;
                        // The angle down from a point 0.12 above the plant to the ground height
                        // plus ClickRiseRatio, over 0.9 sideways. This matches the 0.9 offset
                        // along the flank used in the framing call below.
                        var tilt = Mathf.Atan2(ground - point.y, 0.9f);
                        bootstrap.CameraController.Frame(point + flank * 0.9f, 3f, tilt,
                            Mathf.PI - Mathf.Atan2(flank.x, flank.z));
                        yield return Frames(SwayMaskLayer);
                        yield return SaveWindow($"orchid-report-side-{shot}");
                    }
                }
                if (placed != null && placedCell != null)
                {
                    // Only the plant this shot placed is removed, and the wait lets the next
                    // shot's set of held numbers start from a settled world.
                    controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = placedCell.index, ["n"] = placed.Value });
                    var until = Time.realtimeSinceStartup + 15f;
                    while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                        yield return null;
                }
                placed = null;
                placedCell = null;
            }
        }

        // Put one orchid of each version onto the tree, in the eye's view of it, shoot it,
        // then take it off again
        IEnumerator OrchidAtReport(string argument, string[] species, Cell cell,
            string treeId, SiteController controller, WorldView view, System.Func<IEnumerator> settled)
        {
            // Needs distance, yaw and pitch, and a fourth number sets the hour.
            var numbers = OrchidNumbers("-orchidReportCamera", argument, 3, "distance, yaw and pitch, and an hour if you like");
            if (numbers == null) yield break;
            var distance = numbers[0];
            var yaw = numbers[1] * Mathf.Deg2Rad;
            var pitch = numbers[2] * Mathf.Deg2Rad;
            if (numbers.Length > 3) bootstrap.Interface.SetTimeOfDayForTest(numbers[3]);
            var bound = view.BarkSurfaceOf(treeId, out var surface);
            Check(bound, $"the tree {treeId} has a bark surface");
            if (!bound) yield break;
            // Column 3 of the surface matrix is its translation, the trunk's base position.
            var center = (Vector3)surface.Matrix.GetColumn(3);
            var rootCell = FromUnity(center);
            // The eye stands 2.2 away from the trunk in world units, on the side that yaw selects.
            // For example, yaw 0 gives facing 0 and facingZ −1, which puts the eye at wz + 2.2.
            var facing = -Mathf.Sin(yaw);
            var facingZ = -Mathf.Cos(yaw);
            var eye = ToUnity(rootCell.x - facing * 2.2f, center.y, rootCell.z - facingZ * 2.2f);
            var look = center - eye;
            look.y = 0;
            look.Normalize();
            var host = (cell, treeId, surface);
            // Perpendicular to the view, and leaned back toward the eye by 0.15 of the look
            // direction so the plant faces partly toward the camera.
            var side = Vector3.Cross(look, Vector3.up) - look * 0.15f;
            // Mathf.Repeat gives degrees in [0, 360), and rounding can give 360, which the % 360
            // turns into 0.
            var plantYaw = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(side.normalized.x, side.normalized.z) * Mathf.Rad2Deg, 360)) % 360;
            // Capped at 1 and sent in hundredths, so 0.45 is sent as 45.
            var up = Mathf.Min(1, host.surface.TopMeters * WallStartMeters);
            var post = ScalePost.Wanted ? ScalePost.Create(null) : null;
            // Expands each species into one tuple per held version. A species with 3 versions
            // gives (id,0,3), (id,1,3) and (id,2,3), and a species missing from OrchidVersionsHeld
            // counts as a single version 0.
            foreach (var (orchid, variant, count) in species.SelectMany(id
                         => Enumerable.Range(0, OrchidVersionsHeld.TryGetValue(id, out var versions) ? versions : 1)
                             .Select(k => (id, k, OrchidVersionsHeld.TryGetValue(id, out var total) ? total : 1))))
            {
                var place = new JObject
                {
                    ["type"] = "decor.place", ["cell"] = host.cell.index, ["item"] = orchid,
                    ["palette"] = 0, ["tree"] = host.treeId,
                    ["yaw"] = plantYaw, ["up"] = Mathf.RoundToInt(up * 100)
                };
                // Version 0 is sent without a variant field.
                if (variant > 0) place["variant"] = variant;
                var accepted = controller.Submit(place).sent;
                var named = count > 1 ? $"{orchid}-v{variant}" : orchid;
                Check(accepted, $"an orchid version goes on the tree in the report's view ({named}: {controller.LastProblem})");
                if (!accepted) continue;
                yield return settled();
                // After settling, the new plant is taken as the last item in the cell's list.
                var item = (WorldCells.Hex(controller.World, host.cell.index)?["decor"]?["items"] as JArray)?
                    .OfType<JObject>().LastOrDefault();
                if (item == null) continue;
                var n = (long)item["n"];
                yield return Frames(SwayMaskLayer);
                CheckMount(view, host.surface, orchid, host.treeId, host.cell.index, n,
                    plantYaw, up, 0, 0);
                // beside each plant a scale post, standing on the ground under it
                var drawnBox = view.Decor.DrawnBounds(host.cell.index, n);
                // A post exists only when ScalePost.Wanted, and each new plant moves it beside the
                // plant's drawn bounds.
                if (post != null && drawnBox != null)
                    post.Beside(drawnBox.Value, -look, GroundUnder);
                bootstrap.CameraController.Frame(eye, distance, pitch, yaw);
                yield return Frames(SwayMaskLayer);
                yield return SaveWindow($"orchid-report-{named}");
                if (drawnBox != null)
                {
                    var box = drawnBox.Value;
                    // The framed shot backs off from the box centre by the report distance plus
                    // the eye's 2.2, using the ground height at that backed-off point.
                    var pull = distance + 2.2f;
                    AtEye(box.center, -look, pull, GroundUnder(box.center - look * pull));
                    yield return Frames(SwayMaskLayer);
                    yield return SaveFullSize($"orchid-report-{named}-framed", 1f);
                }
                var drawn = view.Decor.DrawnAt(host.cell.index, n);
                if (drawn != null)
                {
                    // The near shot frames the drawn point pulled toward the eye by
                    // WallStartMeters, with pitch clamped so it never goes below zero.
                    bootstrap.CameraController.Frame(drawn.Value.foot - look * WallStartMeters, 3f,
                        Mathf.Max(0, pitch), yaw);
                    yield return Frames(SwayMaskLayer);
                    yield return SaveWindow($"orchid-report-{named}-near");
                }
                // The version is removed and settled before the next one, so every version is
                // placed on the same bare tree.
                controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = host.cell.index, ["n"] = n });
                yield return settled();
            }
            post?.Destroy();
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on every locale. It returns
        /// null at the first piece that is not a number or when there are fewer than least numbers,
        /// and it keeps extra numbers. For example "3,90" with least 3 fails the count check.
        /// </summary>
        float[] OrchidNumbers(string flag, string argument, int least, string wants)
        {
            var parts = argument.Split(',');
            var numbers = new float[parts.Length];
            for (var i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out numbers[i]))
                {
                    Check(false, $"{flag} has {wants}, as numbers ('{parts[i]}' is not one: {argument})");
                    return null;
                }
            Check(numbers.Length >= least,
                $"{flag} has {wants} ({numbers.Length} numbers: {argument})");
            return numbers.Length >= least ? numbers : null;
        }

        /// <summary>
        /// Considers trees of the species that have canopyIds and a bark surface with a shell, and
        /// keeps only those where every OrchidSpots spot resolves. It picks the tree whose farthest
        /// spot lies deepest from the trunk base raised to that spot's height. Ties keep the
        /// earlier tree, and a tree whose deepest is 0 is never chosen because best starts at 0.
        /// </summary>
        static (Cell cell, string treeId)? MapTreeFor(string species, SiteController controller,
            SiteData site, WorldView view)
        {
            (Cell cell, string treeId)? found = null;
            var best = 0f;
            foreach (var cell in site.CellsByIndex.Values)
                foreach (var (rule, data) in SiteRules.Entries(WorldCells.Hex(controller.World, cell.index)))
                {
                    if (rule != "tree" || (string)data["species"] != species
                        || data["canopyIds"] == null) continue;
                    if (!view.BarkSurfaceOf((string)data["id"], out var surface)
                        || surface.Shell == null) continue;
                    var deepest = 0f;
                    var fits = true;
                    foreach (var (spot, m) in OrchidSpots)
                    {
                        if (!surface.Spot(spot, m, out var point, out _)) { fits = false; break; }
                        deepest = Mathf.Max(deepest, Vector3.Distance(point,
                            (Vector3)surface.Matrix.GetColumn(3) + Vector3.up * m));
                    }
                    if (!fits || deepest <= best) continue;
                    best = deepest;
                    found = (cell, (string)data["id"]);
                }
            return found;
        }

        /// <summary>
        /// Expects surface.Shell to be set. Each row is sampled at 48 angles 7.5° apart, and the
        /// answered share is printed as a whole percent after integer division.
        /// </summary>
        void LogShell(string host, BarkSurface surface)
        {
            var shell = surface.Shell;
            var fit = 0;
            var seen = 0;
            for (var r = 0; r < shell.Rows; r++)
                for (var i = 0; i < 48; i++, seen++)
                    if (shell.Radius((float)i * 2 * Mathf.PI / 48, r * shell.rowStep, out _)) fit++;
            Debug.Log($"SelfTest: orchid mount shell of the {host}: {shell.Rows} rows to {surface.TopMeters:0.00} m on this copy, {surface.PerMeter:0.00} m per stage meter, {fit * 100 / Mathf.Max(1, seen)}% of its places answer.");
            var movedMax = 0f;
            var movedRow = 0;
            // Finds the largest shift of the shell middle between neighbouring rows and the row
            // where it happens.
            for (var r = 1; r < shell.Rows; r++)
            {
                var moved = (shell.middles[r] - shell.middles[r - 1]).magnitude;
                if (moved > movedMax) { movedMax = moved; movedRow = r; }
            }
            Debug.Log($"SelfTest: orchid mount shell of the {host} moves its middle at most {movedMax * surface.PerMeter * ShotPanSpeed:0} cm in a row of {shell.rowStep * surface.PerMeter * ShotPanSpeed:0} cm, at {movedRow * shell.rowStep * surface.PerMeter:0.00} m");
            // Samples every sixth of the 48 angles, which is every 45°, at stage height equal to
            // metres divided by PerMeter. It prints radii in cm and "-" where Radius gives no
            // answer.
            foreach (var height in new[] { 0.3f, 0.6f, 0.9f, 1.2f, 1.6f, 2f, 2.6f })
            {
                var cells = new List<string>();
                for (var i = 0; i < 48; i += 6)
                    cells.Add(shell.Radius((float)i * 2 * Mathf.PI / 48, height / surface.PerMeter,
                        out var meters) ? $"{meters * surface.PerMeter * 100:0}" : "-");
                Debug.Log($"SelfTest: orchid mount shell of the {host} at {height:0.0} m, cm from the middle every 45°: {string.Join(" ", cells)}");
            }
        }

        /// <summary>
        /// Any frame where the surface is missing, and the first frame, resets the stillness timer.
        /// </summary>
        IEnumerator TreeAtRest(WorldView view, string treeId, string what)
        {
            // done when the trunk has stood still for half a second, or gives up at
            // OfflineStartSeconds having shown what it ended on
            const float restFor = 0.5f;
            var start = Time.realtimeSinceStartup;
            var stillSince = start;
            Matrix4x4? last = null;
            while (Time.realtimeSinceStartup - start < OfflineStartSeconds)
            {
                yield return null;
                Matrix4x4? now = view.BarkSurfaceOf(treeId, out var surface) ? surface.Matrix : null;
                // Compares the matrices for exact equality, so even the smallest movement restarts
                // the half second.
                if (now == null || last == null || !now.Value.Equals(last.Value))
                    stillSince = Time.realtimeSinceStartup;
                last = now;
                if (Time.realtimeSinceStartup - stillSince >= restFor) break;
            }
            var took = Time.realtimeSinceStartup - start;
            Debug.Log($"SelfTest: the {what} came to rest in {took:0.0} s");
            // Fails when the loop ended on the time limit without a half second of stillness.
            Check(Time.realtimeSinceStartup - stillSince >= restFor,
                $"the {what} comes to rest before its orchids ({took:0.0} s)");
        }

        /// <summary>A -orchidReportPlace entry: TREE,ITEM,YAW,UPCM with yaw and up whole numbers.</summary>
        static bool IsReportPlace(string given)
        {
            var parts = given.Split(',');
            return parts.Length == 4 && int.TryParse(parts[2], out _) && int.TryParse(parts[3], out _);
        }

        /// <summary>The ground's height under a world point.</summary>
        float GroundUnder(Vector3 at)
        {
            var site = FromUnity(at);
            return bootstrap.GroundY(site.x, site.z);
        }
    }
}
