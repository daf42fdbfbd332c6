/*
 * Runs an in-game coroutine that tests decor foundations. It first checks that FoundationItems
 * covers every live catalogue item whose look has a foundation, then waits for the site to load.
 * Next it ranks the site's hexes by how far the ground falls under a gazebo footprint, which gives
 * the flat, sloped and steepest candidates. Each item is placed through the controller on each
 * kind of ground, its saved record is read back from the world, and its stand is checked. Optional
 * screenshot passes run through FoundationViews, SaveFoundationFrame and CheckGhostFoundation. The
 * shared hiddenOnFlat counter is zeroed before the placements and read after them, and decor mode
 * and frozen animals are undone on every exit once loading has succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
    /// <summary>The decor arm: the ground foundation, walked onto a real site and on a hex of a known slope.</summary>
    public sealed partial class PlayerSelfTest
    {
        int hiddenOnFlat;

        /// <summary>Every catalogue item with a foundation is placed on flat, sloped and
        /// steepest ground, and each one is checked where it stands.</summary>
        private IEnumerator DecorFoundationTest()
        {
            // afterEndpoints gates every check that only holds when foundations are on, and it is
            // passed down to CheckStand, FoundationViews and CheckGhostFoundation.
            var afterEndpoints = DecorView.Foundations;
            // Retired items and looks without a foundation are ignored, and the rest missing from
            // FoundationItems are sorted ordinally so the failure message reads the same from run
            // to run.
            var uncovered = Decor.Catalog.Values
                .Where(e => !e.Retired
                            && DecorLooks.LookOf(e.Id)?.Foundation != null
                            && Array.IndexOf(FoundationItems, e.Id) < 0)
                .Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            Check(uncovered.Count == 0,
                "every catalog item with a foundation is in FoundationItems (" +
                string.Join(", ", uncovered) + ")");

            // Polls once per frame until the world, interface and controller exist or
            // OfflineStartSeconds of real time pass; realtimeSinceStartup is not affected by time
            // scale.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Stops before touching the controller or the view, so nothing has been switched on
            // yet and nothing needs restoring.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;

            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var view = bootstrap.View;
            var decor = view.Decor;
            // Animals are frozen and decor mode is entered before any placement, and both are
            // undone at the early exit below and at the end.
            yield return SetAnimalsFrozen(true, "decor foundation");
            controller.SetDecorMode(true);
            yield return Frames(10);

            // How far the ground falls under a gazebo on each hex of the site.
            var gazebo = DecorLooks.LookOf(WalkInGazeboId);
            // A hex's fall is the spread between the lowest and highest ground under a gazebo
            // footprint turned to heading 20, sampled through decor.StandY.
            var score = site.ProjectCells
                .Select(cell => (cell, fall: Fall(gazebo, cell, decor.StandY))).ToList();
            var tops = site.DecorTopsTable;
            // Flat candidates fall more than 0.02 m, least fall first, and have no decor top at
            // any of 121 points on a 3-unit grid from -15 to +15 around the hex. Positions are
            // truncated to hundredths, so 12.345 becomes 1234. When tops is null the inner loop
            // never runs, and every hex is kept.
            var flat = score.Where(m => m.fall > 0.02f).OrderBy(m => m.fall).Select(m => m.cell)
                .Where(c =>
                {
                    for (var dx = -15; dx <= 15 && tops != null; dx += 3)
                        for (var dz = -15; dz <= 15; dz += 3)
                            if (tops.At((long)((c.x + dx) * 100f), (long)((c.z + dz) * 100f)).Count > 0) return false;
                    return true;
                }).ToList();
            // Slope candidates fall at least 0.5 m and are ordered by distance from a 1 m fall, so
            // a hex falling 1.1 m (off by 0.1) comes before one falling 0.7 m (off by 0.3).
            var steep = score.Where(m => m.fall >= 0.5f)
                .OrderBy(m => Mathf.Abs(m.fall - 1f)).Select(m => m.cell).ToList();
            // Steepest has no threshold: every hex, greatest fall first.
            var steepest = score.OrderByDescending(m => m.fall).Select(m => m.cell).ToList();
            // Percentiles are read by index from the sorted falls: with 200 hexes the log shows
            // falls[100], falls[180], falls[198] and falls[199].
            var falls = score.Select(m => m.fall).OrderBy(f => f).ToList();
            Debug.Log($"SelfTest: foundation on {site.siteId}: {falls.Count} hexes, fall under a " +
                      $"gazebo median {falls[falls.Count / 2]:0.00} m, 90% {falls[falls.Count * 9 / 10]:0.00} m, " +
                      $"99% {falls[falls.Count * 99 / 100]:0.00} m, most {falls[falls.Count - 1]:0.00} m.");
            Check(steep.Count > 0, "the site has a slope to test on");
            Check(flat.Count > 0, "the site has flat land to test on");
            // Without both kinds of ground the test restores decor mode and the animals before it
            // stops.
            if (steep.Count == 0 || flat.Count == 0)
            {
                controller.SetDecorMode(false);
                yield return SetAnimalsFrozen(false, "decor foundation");
                yield break;
            }

            var stopwatch = Stopwatch.StartNew();
            // Times 100 ground poses of the gazebo, stepping 0.031 in x and -0.017 in z per call
            // from the first flat hex so that each call samples a new spot; the log divides the
            // total by 100.
            for (var i = 0; i < 100; i++) decor.GroundPose(WalkInGazeboId, flat[0].x + i * 0.031f, flat[0].z - i * 0.017f, 20);
            stopwatch.Stop();
            Debug.Log($"SelfTest: foundation: a gazebo's stand takes " +
                      $"{stopwatch.Elapsed.TotalMilliseconds / 100:0.000} ms.");

            // Holds the hex indexes already taken across all three ground kinds, so no two items
            // share a hex and later free-hex lookups skip them.
            var used = new HashSet<string>();
            hiddenOnFlat = 0;
            // With -decorMoundOnly the placement loop gets no ground kinds, and both the
            // hidden-on-flat check and the move check are skipped.
            var moundOnly = LaunchArguments.Has("-decorMoundOnly");
            foreach (var where in moundOnly ? Array.Empty<string>() : new[] { "flat", "slope", "steepest" })
            {
                var pool = where == "flat" ? flat : where == "slope" ? steep : steepest;
                foreach (var id in FoundationItems)
                {
                    var look = DecorLooks.LookOf(id);
                    // On the steepest ground only items that pass Capped are placed.
                    if (where == "steepest" && !Capped(look)) continue;
                    // Heading 20 matches the heading used by Fall, so the ranked fall describes
                    // the placed item.
                    controller.ChooseDecor(id, 0);
                    controller.SetDecorYawForTest(20);
                    string at = null;
                    SiteData.Cell home = null;
                    // Tries at most 40 unused hexes in ranking order, skipping one when the ghost
                    // has a reason, aims at another hex, or the placed count does not rise by
                    // exactly one.
                    foreach (var cell in pool.Where(c => !used.Contains(c.index)).Take(40))
                    {
                        controller.AimDecorForTest(new Vector2(cell.x, cell.z));
                        if (controller.DecorGhost is not { } g || g.problem != null || g.cell.index != cell.index) continue;
                        var before = controller.DecorPlacedForTest;
                        controller.PlaceDecor();
                        if (controller.DecorPlacedForTest != before + 1) continue;
                        at = cell.index;
                        home = cell;
                        break;
                    }
                    Check(at != null, id + " placed on the " + where);
                    if (at == null) continue;
                    used.Add(at);
                    // Waits up to 15 s of real time for the session's pending queue to empty, then
                    // six more frames, before reading the world back.
                    var end = Time.realtimeSinceStartup + 15f;
                    while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < end)
                        yield return null;
                    yield return Frames(6);

                    // Reads the hex's stored decor items and takes the last record with this item
                    // id; a missing hex or list yields a failed check.
                    var items = WorldCells.Hex(controller.World, at)?["decor"]?["items"] as JArray;
                    var record = items == null ? null
                        : items.OfType<JObject>().LastOrDefault(i => (string)i["item"] == id);
                    if (record == null) { Check(false, id + " has its record"); continue; }
                    // When old walls are joined, the connecting wall is only checked for drawing
                    // as a path wall within 10 s, and its stand checks are skipped.
                    if (id == ConnectWallId && DecorPathWalls.JoinOldWalls)
                    {
                        var pieceN = (long)record["n"];
                        end = Time.realtimeSinceStartup + 10f;
                        while (!decor.PathWallDrawnForTest(at, pieceN) && Time.realtimeSinceStartup < end)
                            yield return null;
                        Check(decor.PathWallDrawnForTest(at, pieceN), id + " on " + where +
                            " draws as a joined wall, with no foundation of its own");
                        continue;
                    }
                    var root = decor.RootOf(at, (long)record["n"]);
                    // Record offsets are hundredths from the hex centre, so an x of 150 gives
                    // home.x + 1.5.
                    var x = home.x + (long)record["x"] / 100f;
                    var z = home.z + (long)record["z"] / 100f;
                    CheckStand(id, where, at, look, root, x, z, decor, afterEndpoints);
                    // The cleared foot must have an outline of at least four points and at least
                    // one circle.
                    if (afterEndpoints && look.ClearFoot && DecorRest.On)
                    {
                        var foot = decor.ClearedFootForTest(at, (long)record["n"]);
                        Check(foot.HasValue && foot.Value.Item1.Count >= 4 && foot.Value.Item2.Count >= 1,
                            $"{id} on {where} hands the grass its foot: an outline of " +
                            $"{(foot.HasValue ? foot.Value.Item1.Count : 0)} points, " +
                            $"{(foot.HasValue ? foot.Value.Item2.Count : 0)} circles");
                    }
                    // With a capture directory the framed views run, and they include the ghost
                    // check for the first two slope items; otherwise only the first item on the
                    // slope gets the ghost check, on the next unused hex.
                    if (CaptureDirectory != null)
                        yield return FoundationViews(id, where, look, root, x, z,
                            pool.FirstOrDefault(c => !used.Contains(c.index)), afterEndpoints);
                    else if (where == "slope" && Array.IndexOf(FoundationItems, id) == 0)
                    {
                        var free = pool.FirstOrDefault(c => !used.Contains(c.index));
                        if (free != null) yield return CheckGhostFoundation(id, free, afterEndpoints);
                    }

                    // FoundationViews turns decor mode off before its shots, so it must be turned
                    // back on before the next item.
                    controller.SetDecorMode(true);   // back in place mode after the settling pan
                    yield return Frames(4);
                    // A seat on a slope behind an item whose foundation lifts it rides the
                    // lifted models rather than standing still at the hex's ground.
                    if (afterEndpoints && where == "slope" && look.Foundation != null && look.Seats.Count > 0)
                        yield return SeatFollowsLift(id, at, (long)record["n"], decor);
                    at = null;
                    home = null;
                }
            }

            // The count only means something when foundations are on and placements actually ran.
            Check(!afterEndpoints || moundOnly || hiddenOnFlat > 0,
                $"an item on flat ground hid its foundation ({hiddenOnFlat})");
            if (site.siteId == "pacific-flight")
                yield return OperatorMound(controller, decor, afterEndpoints);

            // A move onto a slope shows an item's hidden foundation, and the move's end
            // hides it again.
            if (afterEndpoints && !moundOnly && steep.Count > 0)
            {
                // Takes the first foundation whose model is inactive; when there is none, the
                // default tuple leaves model0 null.
                var (hex0, n0, model0) = decor.FoundationsForTest()
                    .FirstOrDefault(f => !f.Item3.gameObject.activeSelf);
                Check(model0 != null, "an item with a hidden foundation to move");
                if (model0 != null)
                {
                    var foothold = steep[0];
                    // The check that the foundation shows must come after PreviewAt and before
                    // EndPreview, which should hide it again.
                    decor.PreviewAt(hex0, n0, foothold.x, foothold.z, 20, true, null, null);
                    Check(model0.gameObject.activeSelf, "a move onto a slope shows the foundation");
                    decor.EndPreview(hex0, n0);
                    Check(!model0.gameObject.activeSelf, "the move's end hides it again");
                }
            }

            controller.SetDecorMode(false);
            yield return SetAnimalsFrozen(false, "decor foundation");
        }

        /// <summary>Frames a placed item from a ring, play, low and far view, with the
        /// interface hidden, and saves each frame.</summary>
        private IEnumerator FoundationViews(string id, string where, DecorLooks.Look look, Transform root,
            float x, float z, SiteData.Cell free, bool afterEndpoints)
        {
            var controller = bootstrap.Controller;
            var decor = bootstrap.View.Decor;
            // The shots look along the heading from LowSideHeading, and their distance scales with
            // the larger of the look's x and y size.
            var heading = LowSideHeading(x, z, decor.StandY);
            var reach = Mathf.Max(look.Size.x, look.Size.y);
            // The focus is raised by 30% of the item's height, capped at 0.6: a 1 m item gives
            // 0.3, and a 3 m item gives 0.6.
            var focus = root.position + Vector3.up * Mathf.Min(0.6f, look.Size.z * 0.3f);
            // The first two items on a slope also get the ghost check and a ring frame.
            var glides = where == "slope" && Array.IndexOf(FoundationItems, id) < 2;
            // Every UI document's display is remembered and then hidden so the frames show no
            // interface; it is restored by index after the close views.
            var documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d.rootVisualElement != null).ToList();
            var displays = documents.Select(d => d.rootVisualElement.style.display).ToList();
            foreach (var document in documents) document.rootVisualElement.style.display = DisplayStyle.None;
            if (glides)
            {
                if (free != null) yield return CheckGhostFoundation(id, free, afterEndpoints);
                // The ring shot frames from reach × 2 + 5 at height 0.45.
                bootstrap.CameraController.Frame(focus, reach * 2f + 5f, 0.45f, heading);
                yield return Frames(45);
                yield return SaveFoundationFrame(id, where, "ring", root);
            }
            // Decor mode stays off for the play, low and far shots; the caller switches it back
            // on.
            controller.SetDecorMode(false);
            // Each tuple is a shot name, distance and height for Frame; the far shot uses a fixed
            // distance of 70.
            foreach (var (name, distance, height) in new[]
                     {
                         ("play", reach * 2f + 12f, 0.75f),
                         ("low", reach * 2f + 7f, 0.16f),
                         ("far", 70f, 0.7f),
                     })
            {
                bootstrap.CameraController.Frame(focus, distance, height, heading);
                // Forty-five frames let the camera settle before the save.
                yield return Frames(45);
                yield return SaveFoundationFrame(id, where, name, root);
            }
            yield return CloseViews(id, where, look, root, heading);
            for (var i = 0; i < documents.Count; i++) documents[i].rootVisualElement.style.display = displays[i];
        }

        /// <summary>Place mode's ghost on a slope: its foundation shows and reaches below
        /// the lowest ground under the item.</summary>
        private IEnumerator CheckGhostFoundation(string id, SiteData.Cell cell, bool afterEndpoints)
        {
            var controller = bootstrap.Controller;
            var decor = bootstrap.View.Decor;
            var look = DecorLooks.LookOf(id);
            controller.ChooseDecor(id, 0);
            controller.SetDecorYawForTest(20);
            // Aim is held from here until the end, where it is released and the ghost is hidden.
            controller.DecorAimHeldForTest = true;
            controller.AimDecorForTest(new Vector2(cell.x, cell.z));
            yield return Frames(2);
            // Read after two frames so the ghost has been aimed at the cell.
            var mound = decor.GhostFoundationForTest;
            if (afterEndpoints)
            {
                Check(mound != null && mound.gameObject.activeInHierarchy,
                    "the ghost of " + id + " on a slope shows its foundation");
                if (mound != null)
                {
                    // The foundation's parent gives the item's spot, which is converted to site
                    // coordinates to find the lowest ground under the footprint at the same
                    // heading 20.
                    var folder = mound.parent;
                    var (spotX, spotZ) = SiteFrame.FromUnity(folder.position);
                    const int heading = 20;
                    var lowest = DecorView.GroundUnder(look, spotX, spotZ,
                        Quaternion.Euler(0f, heading, 0f), decor.StandY).Item1;
                    // Bottom is the parent's height plus the mesh's lowest local y times the
                    // vertical scale: an origin of 10, a min y of -2 and a scale of 1.5 give 7,
                    // which must be at or below the lowest ground.
                    var depth = folder.position.y + mound.GetComponent<MeshFilter>().sharedMesh.bounds.min.y
                              * mound.localScale.y;
                    Debug.Log($"SelfTest: foundation ghost of {id} at {cell.index}: origin " +
                              $"{folder.position.y:0.00}, lowest ground {lowest:0.00}, foundation's bottom {depth:0.00}.");
                    Check(depth <= lowest, $"the ghost's foundation reaches below the lowest ground " +
                                           $"({depth:0.00} under {lowest:0.00})");
                }
            }
            if (CaptureDirectory != null)
            {
                // Frames the ghost from 0.6 above its ground pose along the low-side heading
                // before saving.
                var focus = decor.GroundPose(id, cell.x, cell.z, 20).Item1 + Vector3.up * 0.6f;
                bootstrap.CameraController.Frame(focus, Mathf.Max(look.Size.x, look.Size.y) * 2f + 5f,
                    0.3f, LowSideHeading(cell.x, cell.z, decor.StandY));
                yield return Frames(45);
                yield return SaveWindow("foundation-" + id + "-slope-ghost");
            }
            controller.DecorAimHeldForTest = false;
            decor.HideGhost();
        }

        /// <summary>Logs the screen box of one view of one shown item, its foundation left
        /// out, and saves the frame.</summary>
        private IEnumerator SaveFoundationFrame(string id, string where, string view, Transform root)
        {
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            var left = float.MaxValue;
            var right = float.MinValue;
            var bottom = float.MaxValue;
            var top = float.MinValue;
            // Renderers whose parent is named "foundation" are left out, so the box covers the
            // item alone.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>()
                     .Where(r => r.transform.parent == null || r.transform.parent.name != "foundation"))
            {
                // Bits 0, 1 and 2 of the corner pick -1 or +1 on x, y and z, so corner 5 (binary
                // 101) is (+1, -1, +1) times the extents.
                for (var corner = 0; corner < 8; corner++)
                {
                    var bounds = renderer.bounds;
                    var point = camera.WorldToScreenPoint(bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) * 2 - 1, ((corner >> 1) & 1) * 2 - 1, ((corner >> 2) & 1) * 2 - 1)));
                    // Corners behind the camera are skipped; if none are visible, the box keeps
                    // its starting extremes.
                    if (point.z <= 0) continue;
                    left = Mathf.Min(left, point.x);
                    right = Mathf.Max(right, point.x);
                    // Screen y is flipped so values are measured down from the top edge; the log
                    // gives left, bottom, width and height.
                    bottom = Mathf.Min(bottom, Screen.height - point.y);
                    top = Mathf.Max(top, Screen.height - point.y);
                }
            }
            Debug.Log($"SelfTest: foundation frame foundation-{id}-{where}-{view} " +
                      $"{left:0} {bottom:0} {right - left:0} {top - bottom:0}");
            yield return SaveWindow("foundation-" + id + "-" + where + "-" + view);
        }

        /// <summary>An item whose own foundation tuning paces the slope under it.</summary>
        private static bool Capped(DecorLooks.Look look) => look.Foundation != null
            && (look.Lean > 0 || look.Rise < float.PositiveInfinity);

        /// <summary>The spread between the lowest and highest ground under the item at
        /// heading 20.</summary>
        private static float Fall(DecorLooks.Look look, SiteData.Cell cell, Func<float, float, float> ground)
        {
            // Uses the caller's ground function, so Fall can be scored with any height source.
            var (low, high) = DecorView.GroundUnder(look, cell.x, cell.z, Quaternion.Euler(0f, 20f, 0f), ground);
            return high - low;
        }

        /// <summary>The downhill heading across one hex, for the capture's shots.</summary>
        private static float LowSideHeading(float x, float z, Func<float, float, float> ground)
        {
            // Central differences over 4 units in each site axis give the ground's change, and the
            // offset from the spot by that change is mapped to Unity space.
            var rise = ground(x + 2, z) - ground(x - 2, z);
            var along = ground(x, z + 2) - ground(x, z - 2);
            var forward = SiteFrame.ToUnity(x + rise, 0f, z + along) - SiteFrame.ToUnity(x, 0f, z);
            // Atan2 gives radians, so equal x and z components give about 0.785; flat ground falls
            // back to 0.6.
            return forward.sqrMagnitude < 1e-6f ? 0.6f : Mathf.Atan2(forward.x, forward.z);
        }
    }
}
