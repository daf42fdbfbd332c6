/*
 * Runs a coroutine check that builds a path of places up a tree's bark, turns them into screen
 * pointer positions, drags an orchid along them and confirms the newest entry in the cell's decor
 * list names the expected tree. The path comes from BarkSurface through reflection: on Fine bark
 * with an Along method, each 10 cm step takes its heading and distance out from Along; otherwise
 * every place keeps the starting heading. After placing, it opens Edit, selects the new orchid and
 * turns it 24 times by 15 degrees, recording the pad's gap to the bark at each step. Class fields
 * reset here (clip counters, ups/stops/trees, n, card and the close-camera tallies) carry state
 * between this method and the gesture, clip, close-camera and gap helpers it calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Vegetation;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        System.Text.StringBuilder clipLog;
        System.Collections.Generic.List<int> ups;
        System.Collections.Generic.List<string> stops;
        System.Collections.Generic.HashSet<string> trees;
        Torlavex.Live.MountCard card;
        System.Collections.Generic.List<float> closeShares;
        int closeMissed;
        float closeAcross;
        float closeSide, closeRise;

        // ---- An orchid held as a band on the bark ring ---------------------------------
        // Drags an orchid up a tree's bark along the ring's headings and checks that the
        // release places it on the tree. It then turns the placed orchid step by step with
        // the turn key and checks that the pad stays on the bark. -orchidPlaceClip saves one
        // frame per gesture step, with the pointer positions logged beside them;
        // -orchidDragClose frames each step from a close camera.
        private System.Collections.IEnumerator OrchidDragRing(string entry, string cell,
            string tree, BarkSurface bark, Camera camera, float facing, int lowCm, int topCm,
            string topWhy, int startCm, string item, int variant)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var ui = bootstrap.Interface;
            var boxed = (object)bark;
            var barkType = typeof(BarkSurface);
            var floatType = typeof(float);
            var floatRef = floatType.MakeByRefType();
            var v3Ref = typeof(Vector3).MakeByRefType();
            // Along is looked up only on Fine bark; its six parameters match the args array built
            // below, and the last two are out values read back from args[4] and args[5].
            var bandMethod = bark.Fine ? barkType.GetMethod("Along",
                new[] { floatType, floatType, floatType, floatType, floatRef, floatRef }) : null;
            // Passes when the bark is not Fine, when the type has no RingSpot method at all, or
            // when Along was found, so a missing Along fails only where RingSpot exists.
            Check(!bark.Fine || !barkType.GetMethods().Any(method => method.Name == "RingSpot")
                || bandMethod != null,
                $"orchid drag ring: BarkSurface.Along(yaw, up, out, newUp, out yaw, out out) is not found on the drawn wood");
            var spotOut = barkType.GetMethod("Spot",
                new[] { floatType, floatType, floatType, v3Ref, v3Ref });
            // The bark's live top, where this build has rings.
            var ringTopProperty = barkType.GetProperty("RingTopMeters");
            // The pattern match is false when the property is missing or its value is not a float,
            // which gives the fallback text.
            var barkTopText = ringTopProperty?.GetValue(boxed) is float ringTop ? $"{ringTop:0.00} m" : "none (this build has no rings)";
            // The path's top: 5 cm under the band's top (2.44 m on a limb path), at least 10 cm over the start.
            var topMeters = Mathf.Max(startCm + 10, (bandMethod != null ? 244 : topCm) - 5) / 100f;
            // The first place is the start at the given facing with zero out; each place's Top
            // feeds Along as the distance out when the next place is computed.
            var places = new List<(float Heading, float Meters, float Top)> { (facing, startCm / 100f, 0f) };
            string limbEnd = null;
            // The 5 mm slack stops float rounding from adding a near-zero final step, and the Min
            // below makes the last step land exactly on topMeters.
            while (places[places.Count - 1].Meters < topMeters - 0.005f)
            {
                var (heading, meters, top) = places[places.Count - 1];
                // Each place is the next 10 cm up the path.
                var frame = Mathf.Min(meters + 0.1f, topMeters);
                if (bandMethod != null)
                {
                    // On a limb path, Along gives the heading and the distance out at the next place.
                    var args = new object[] { heading, meters, top, frame, null, null };
                    // A false return ends the path at the last good place rather than failing the
                    // run; the reason goes into the log.
                    if (!(bool)bandMethod.Invoke(boxed, args))
                    {
                        limbEnd = $"its limb ends above {meters:0.00} m";
                        break;
                    }
                    heading = (float)args[4];
                    top = (float)args[5];
                }
                // Without Along, heading and top carry over unchanged, so the path stays a column
                // at one heading.
                places.Add((heading, frame, top));
            }
            var pads = new List<Vector2>();
            var channeled = 0;
            // Places where the Spot lookup fails are counted rather than silently dropped, so pads
            // can be shorter than places.
            foreach (var place in places)
                if (SpotOnBark(boxed, spotOut, place, out var pose)) pads.Add(PointerAt(camera, pose));
                else channeled++;
            Debug.Log("SelfTest: orchid drag ring: " + entry + ": the path " + (bandMethod != null
                ? "goes up each place's own limb (BarkSurface.Along)"
                : "is a column at one heading on the followed stem (no BarkSurface.Along, as on main before tf-mtyf7)") + "; "
                + $"{places.Count} places from {startCm} cm to {places[places.Count - 1].Meters * 100f:0} cm"
                + (limbEnd != null ? $" ({limbEnd})" : "") + $", {channeled} without bark; the drawn bark branches out at {bark.BranchMeters:0.00} m, "
                + $"the followed stem's bark reaches {bark.TopMeters:0.00} m, the rings reach {barkTopText}; the band at {facing:0} degrees: "
                + $"{lowCm} to {topCm} cm ({topWhy}); "
                + "the places (degrees/cm/mm out): "
                + string.Join(" ", places.Select(p => $"{p.Heading:0}/{p.Meters * 100f:0}/{p.Top * 1000f:0}")));
            Check(channeled == 0 && pads.Count > 2, $"orchid drag ring: the bark answers at each of the drag's {places.Count} places ({channeled} without)");
            // Three pads are the fewest that give a press, a release and at least one point
            // between them; fewer ends the check here.
            if (pads.Count < 3) yield break;
            // Both ends on the field, away from the interface.
            foreach (var (name, pad) in new[] { ("press", pads[0]), ("release", pads[pads.Count - 1]) })
                Check(pad.x >= 0f && pad.x < Screen.width && pad.y >= 0f && pad.y < Screen.height
                    && !ui.InterfaceAt(pad), $"orchid drag ring: the {name} is on the field ({pad})");
            // Frames for `-orchidPlaceClip` only; it needs the capture directory.
            var clip = LaunchArguments.Has("-orchidPlaceClip");
            // A missing capture directory records a failure and turns clipping off, so the rest of
            // the check still runs without frames.
            if (clip && CaptureDirectory == null)
            {
                Check(false, "orchid drag ring: -orchidPlaceClip needs -selfTestCaptures to save its frames (none are made)");
                clip = false;
            }
            if (clip) ui.HideGraphicsTestListForTest();
            // The frame counter and pointer log start fresh each run, so frame numbers and the
            // saved pointer table begin at zero.
            clipFrame = 0; clipLog = new StringBuilder();
            // The count before the gesture is the baseline, with a missing list counting as 0; the
            // wait below watches for the list to grow past it for up to 15 seconds.
            var found = DecorListAt(view, cell)?.Count ?? 0;
            ups = new List<int>(); stops = new List<string>(); trees = new HashSet<string>();
            // ups, stops and trees are emptied just before the gesture, so the log after it
            // reports only this drag; the waypoints are every pad after the press, the release's
            // own pad included.
            yield return OrchidGesture(false, pads[0], pads[pads.Count - 1], 3, reach,
                clip ? MushroomClip : null, pads.Skip(1).ToArray());
            yield return WaitFor(() => (DecorListAt(view, cell)?.Count ?? 0) > found, 15f);
            yield return Frames(20);
            // The placed orchid is the newest entry in the cell's list.
            var placedList = DecorListAt(view, cell);
            // Only an entry past the baseline that is a JObject is taken; otherwise last is null
            // and the tree check below fails.
            var last = placedList != null && placedList.Count > found ? placedList[placedList.Count - 1] as JObject : null;
            var up = last?["up"]?.ToObject<int?>();
            var barkLimb = bark.BranchMeters * 100f;
            // Example: BranchMeters 1.8 gives barkLimb 180; up 200 reads "20 cm above the branch
            // point", up 150 reads "30 cm under".
            var planted = up.HasValue ? up.Value > barkLimb
                ? $"{up.Value - barkLimb:0} cm above the branch point"
                : $"{barkLimb - up.Value:0} cm under the branch point" : "at no height";
            Check(last != null && (string)last["tree"] == tree,
                "orchid drag ring: the release placed an orchid on the tree (" + (last?.ToString(Formatting.None) ?? "nothing placed") + ")");
            Debug.Log($"SelfTest: orchid drag ring: the ghost went from {(ups.Count > 0 ? ups.Min() : -1)} to {(ups.Count > 0 ? ups.Max() : -1)} cm; the stops: "
                + $"{string.Join(",", stops.Distinct())}; the press held {string.Join(",", trees)}; "
                + "placed " + (last?.ToString(Formatting.None) ?? "nothing") + ", " + planted);
            // A tree that forks under 2.44 m: the drag goes past the fork.
            if (barkLimb < 244f) Check(up is int saved && saved > barkLimb, $"orchid drag ring: the plant went past the fork at {bark.BranchMeters:0.00} m (placed at {up?.ToString() ?? "no"} cm)");
            else Debug.Log($"SelfTest: orchid drag ring: the tree forks at {bark.BranchMeters:0.00} m, above 8 feet: no fork to pass");
            yield return SaveWindow("orchid-drag-ring-placed");
            // With no placed entry or no decor view there is nothing to turn; the placed window
            // has already been saved.
            if (last == null || view.Decor == null) yield break;
            n = (long)last["n"];
            // The variant comes from the placed entry, falling back to the requested variant when
            // the entry has none.
            card = view.Decor.MountOf(item, (int?)last["variant"] ?? variant);
            controller.ChooseDecor(null, 0);
            // Tab is pressed only when Edit is not already open; the check after it covers both
            // paths.
            if (!controller.DecorEditing)
            {
                yield return Press(Key.Tab);
                yield return Frames(4);
            }
            Check(controller.DecorEditing, "orchid drag ring: Tab opened Edit");
            controller.SelectDecorForTest(cell, n);
            yield return TurnFrames();
            // -orchidDragClose frames each step from a close camera with a 5 cm near plane;
            // -orchidDragCloseSide / -orchidDragCloseRise place that camera.
            var closeFrames = LaunchArguments.Has("-orchidDragClose");
            closeSide = FloatArgument("-orchidDragCloseSide", 35f);
            closeRise = FloatArgument("-orchidDragCloseRise", 10f);
            closeShares = new List<float>();
            // The near plane is saved so it can be put back after the close frames.
            var savedNear = camera.nearClipPlane;
            closeMissed = 0; closeAcross = 0f;
            if (closeFrames)
            {
                // The camera controller stays off for every close frame; it and the near plane are
                // restored only after the turns, on the same close path.
                bootstrap.CameraController.enabled = false;
                camera.nearClipPlane = 0.05f;
                OrchidClose();
                yield return Frames(3);
            }
            // Step 0 records state and gap before any turn, so gaps hold turns + 1 = 25 entries.
            var sums = new List<string> { $"0: {OrchidState()} {PadGap() * 1000f:0} mm" };
            var gaps = new List<float> { PadGap() };
            if (clip) yield return MushroomClip(default(Vector2?), false, 5);
            // Each step turns the placed orchid with the turn key; where the key left it
            // where it was, the call turns it instead, and the step counts against the key.
            const int turns = 24;
            const int turnDegrees = 15;
            var called = 0;
            for (var k = 1; k <= turns; k++)
            {
                var state = OrchidState();
                // The position before the key press is what the check below compares against to
                // tell whether the key moved the orchid.
                var rest = view.Decor.PoseForTest(cell, n)?.Item1;
                yield return Press(Key.Period);
                yield return new WaitForSecondsRealtime(0.5f);
                yield return WaitFor(OrchidTurned, 10f);
                yield return TurnFrames();
                // A step counts as not turned by the key only when the state text is unchanged and
                // the position moved under 0.5 mm; if either pose is missing the key is credited.
                if (OrchidState() == state && view.Decor.PoseForTest(cell, n)?.Item1 is Vector3 now
                    && rest is Vector3 resting && Vector3.Distance(now, resting) < 0.0005f)
                {
                    called++;
                    // The call turns it by the same 15 degrees, so the gap below still measures a
                    // turned orchid, while called makes the key check fail.
                    controller.TurnDecor(turnDegrees);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return WaitFor(OrchidCallTurned, 10f);
                    yield return TurnFrames();
                }
                var gap = PadGap();
                gaps.Add(gap);
                sums.Add($"{k}: {OrchidState()} {gap * 1000f:0} mm");
                if (closeFrames)
                {
                    OrchidClose();
                    yield return Frames(2);
                }
                if (clip) yield return MushroomClip(default(Vector2?), false, 3);
            }
            // NaN gaps are left out of the min and max but stay in gaps, so a step with no
            // measurement fails the count comparison in the gap check.
            var measured = gaps.Where(g => !float.IsNaN(g)).ToList();
            Debug.Log("SelfTest: orchid drag ring: the turns (step: (yaw degrees, up cm, out mm) pad gap): " + string.Join(" | ", sums));
            Debug.Log($"SelfTest: orchid drag ring: {turns} turns of {turnDegrees} degrees, {called} by the call where the key did not turn it; "
                + $"the pad's gap to the bark from {(measured.Count > 0 ? measured.Min() * 1000f : float.NaN):0} to {(measured.Count > 0 ? measured.Max() * 1000f : float.NaN):0} mm in {measured.Count} of {gaps.Count} places");
            Check(called == 0, $"orchid drag ring: the turn key turned the placed orchid at each step ({called} of {turns} needed the call)");
            // Either side of the bark is allowed; example: a gap of 0.012 m (12 mm) at any step
            // fails, 0.008 m passes.
            Check(measured.Count == gaps.Count && measured.All(g => Mathf.Abs(g) <= 0.01f),
                "orchid drag ring: the pad stays within 1 cm of the bark at every turn");
            yield return SaveWindow("orchid-drag-ring-turned");
            if (closeFrames)
            {
                var drawnBounds = view.Decor.DrawnBounds(cell, n, null);
                Debug.Log($"SelfTest: orchid drag ring: the close camera stood {closeSide:0} degrees round the limb and {closeRise:0} degrees above the plant; its model box filled "
                    + $"{(closeShares.Count > 0 ? closeShares.Min() : float.NaN):0.000} to {(closeShares.Count > 0 ? closeShares.Max() : float.NaN):0.000} of the frame in {closeShares.Count} places ({closeMissed} with no model); "
                    + $"the plant's box is {closeAcross:0.00} m across, the model's whole box {(drawnBounds.HasValue ? drawnBounds.Value.size.magnitude : float.NaN):0.00} m");
                camera.nearClipPlane = savedNear;
                bootstrap.CameraController.enabled = true;
            }
            // The pointer table is written only when at least one clip frame was saved.
            if (clip && clipFrame > 0)
            {
                File.WriteAllText(Path.Combine(CaptureDirectory, "orchid-clip-pointer.tsv"), clipLog.ToString());
                Debug.Log($"SelfTest: orchid drag ring: {clipFrame} clip frames");
            }
            // Clears the selection made for the turns; the early exits above come before that
            // selection, so they leave nothing selected.
            controller.SelectDecorForTest(null, 0L);

            // Each step of the gesture: where the ghost stands up the bark (cm), why it stops, and what the press holds.
            void reach(int step)
            {
                if (controller.OrchidHoldNow is { } hold)
                {
                    if (hold.Ghost is Vector3 ghost) ups.Add(Mathf.RoundToInt((ghost.y - bark.Matrix.GetColumn(3).y) * 100f));
                    if (hold.Tree != null) trees.Add(hold.Tree);
                }
                if (controller.OrchidStop != null) stops.Add(controller.OrchidStop);
            }
            // One clip frame per call and count, the pointer logged beside it.
            IEnumerator MushroomClip(Vector2? pointer, bool down, int count)
            {
                for (var i = 0; i < count; i++)
                {
                    yield return SaveWindow($"orchid-clip-{clipFrame:0000}");
                    clipLog.AppendLine($"{clipFrame}\t{pointer?.x:0}\t{pointer?.y:0}\t{(down ? 1 : 0)}");
                    clipFrame++;
                }
            }
            // The placed orchid's record, as (yaw degrees, up cm, out mm).
            string OrchidState()
            {
                var record = DecorListAt(view, cell)?.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
                return $"({record?["yaw"]}, {record?["up"]}, {record?["out"] ?? 0})";
            }
            // How far the drawn pad stands off the bark where the record seats it, along the bark's normal (NaN unmeasured).
            float PadGap()
            {
                var record = DecorListAt(view, cell)?.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n);
                if (record == null || view.Decor.PoseForTest(cell, n) is not { } pose
                    || !bark.Spot((float?)record["yaw"] ?? 0f, ((float?)record["up"] ?? 0f) / 100f, out var spot, out var normal))
                    return float.NaN;
                return Vector3.Dot(pose.Position - spot, normal.normalized);
            }
            // A turn has landed once nothing waits on the authority.
            bool OrchidTurned() => controller.Session.Pending.Count == 0;
            bool OrchidCallTurned() => controller.Session.Pending.Count == 0;
            IEnumerator TurnFrames() => Frames(SwayMaskLayer);
            // The close camera: closeSide degrees round from the drag's facing and closeRise above, near enough to fill the frame.
            void OrchidClose()
            {
                var box = view.Decor.DrawnBounds(cell, n, null);
                if (!box.HasValue) { closeMissed++; return; }
                var b = box.Value;
                closeAcross = b.size.magnitude;
                var look = Quaternion.Euler(closeRise, facing + closeSide + 180f, 0f) * Vector3.forward;
                camera.transform.position = b.center - look * Mathf.Max(0.25f, b.extents.magnitude * 2.5f);
                camera.transform.rotation = Quaternion.LookRotation(look);
                var corners = Enumerable.Range(0, 8).Select(k => camera.WorldToViewportPoint(b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)))).ToList();
                closeShares.Add((corners.Max(c => c.x) - corners.Min(c => c.x)) * (corners.Max(c => c.y) - corners.Min(c => c.y)));
            }
        }

        /// <summary>Drags an orchid up a map tree's bark (-orchidDragHost, kiawe by default) through its band on the first spot's side.</summary>
        IEnumerator OrchidDragTest()
        {
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            yield return SetAnimalsFrozen(true, "orchid drag");
            yield return StockFlowers(controller);
            string item = LaunchArguments.Value("-orchidSpecies")?.Split(',')[0] ?? OrchidIds[0];
            string wood = LaunchArguments.Value("-orchidDragHost") ?? "kiawe";
            var mapTree = MapTreeFor(wood, controller, bootstrap.Site, view);
            BarkSurface bark = default;
            bool barked = mapTree.HasValue && view.BarkSurfaceOf(mapTree.Value.treeId, out bark);
            Check(barked, $"orchid drag: the map holds a {wood} with bark");
            if (barked)
            {
                var (cell, tree) = mapTree.Value;
                int facing = OrchidSpots[0].angle;
                var band = controller.OrchidBandForTest(tree, facing, item);
                Check(!band.Empty, $"orchid drag: the {wood} has a band at {facing} degrees ({band.Low} to {band.High} cm)");
                if (!band.Empty && bark.Spot(facing, band.Low / 100f, out Vector3 low, out _))
                {
                    AimAt(low, 4f, 0.3f, facing * Mathf.Deg2Rad);
                    yield return Frames(10);
                    bootstrap.Interface.SetInterfaceHiddenForTest(false);
                    controller.SetDecorMode(true);
                    controller.ChooseDecor(item);
                    bootstrap.Interface.CloseDecorCatalogueForTest();
                    yield return Frames(10);
                    yield return OrchidDragRing($"{item} on {tree}", cell.index, tree, bark, camera, facing,
                        band.Low, band.High, band.HighWhy, band.Low, item, 0);
                    controller.SetDecorMode(false);
                }
            }
            yield return SetAnimalsFrozen(false, "orchid drag");
        }

        /// <summary>The decor records of a hex in the view's world.</summary>
        static JArray DecorListAt(Torlavex.Live.WorldView view, string cell) =>
            Torlavex.Net.WorldCells.Hex(view.World, cell)?["decor"]?["items"] as JArray;

        /// <summary>A place up the bark, by reflection on the drawn wood's five-argument Spot (heading, height, out).</summary>
        static bool SpotOnBark(object bark, MethodInfo spot, (float Heading, float Meters, float Top) place, out (Vector3 point, Vector3 normal) pose)
        {
            pose = default;
            if (spot == null) return false;
            var args = new object[] { place.Heading, place.Meters, place.Top, Vector3.zero, Vector3.zero };
            if (!(bool)spot.Invoke(bark, args)) return false;
            pose = ((Vector3)args[3], (Vector3)args[4]);
            return true;
        }

        /// <summary>The window point of a place on the bark.</summary>
        static Vector2 PointerAt(Camera camera, (Vector3 point, Vector3 normal) pose)
        {
            Vector3 screen = camera.WorldToScreenPoint(pose.point);
            return new Vector2(screen.x, screen.y);
        }

        static float FloatArgument(string name, float fallback) =>
            float.TryParse(LaunchArguments.Value(name), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }
}
