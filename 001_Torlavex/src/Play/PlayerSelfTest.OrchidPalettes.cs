/*
 * Runs two in-game checks as coroutines that log each result through Check and save window
 * captures with SaveWindow. OrchidPalettes places each listed species on the first host tree's
 * bark and steps it through its palettes, checking the drawn colours and capturing near, play and
 * far views. OrchidReportPress finds a named stump, moves the camera in front of it, and picks the
 * seat nearest the camera. It then simulates a short pointer gesture there in decor mode and
 * checks that exactly one more item wears on the stump. Both wait on Frames and settled between
 * steps so that the view catches up before anything is checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    /// <summary>
    /// The in-game self tests.  Each one logs its checks and saves captures of the window.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The orchid-palette sweep: each species named in the argument goes on the first host
        /// tree's bark and takes every palette of its own, one after another.  Each palette is
        /// checked (drawn, its own colours, its far dot's colour) and captured near, in the play
        /// view, and at two distances for the far dot.
        ///
        /// Overrides narrow the sweep: <c>-orchidPaletteFrom</c> starts it later in the species's
        /// own palette list, <c>-orchidPaletteList</c> sweeps exactly the listed palette numbers,
        /// and <c>-orchidPaletteYaw</c> sets the bearing on the bark (35 by default).
        /// </summary>
        private IEnumerator OrchidPalettes(
            List<(string, Cell, string)> trees, string[] species, WorldView view,
            SiteController controller, Func<IEnumerator> settled, Func<Cell, JObject[]> items)
        {
            // With no host tree there is nothing to mount on, so the sweep fails once and stops.
            Check(trees.Count > 0, "the palette run has a host tree");
            if (trees.Count == 0) yield break;
            var (stump, cell, barkId) = trees[0];
            // Aim at the bark first at the default bearing, then at the one asked for.
            Vector3 spot = default, aim = default;
            // The first Spot at bearing 35 also proves the tree has bark at all, before any
            // override is read.
            if (!view.BarkSurfaceOf(barkId, out var surface)
                || !surface.Spot(35f, HighlightPeriod, out spot, out aim))
            {
                Check(false, $"the {stump} has bark");
                yield break;
            }
            // A missing or non-numeric -orchidPaletteFrom leaves from at 0, so the sweep starts at
            // the first palette; a value at or past the palette count sweeps nothing.
            int.TryParse(LaunchArguments.Value("-orchidPaletteFrom"), out var from);
            // -orchidPaletteList sweeps exactly these palette numbers.
            var only = LaunchArguments.Value("-orchidPaletteList")?
                .Split(',').Select(int.Parse).ToHashSet();
            // A missing or unparsable -orchidPaletteYaw falls back to 35, the same bearing used
            // above.
            var yaw = int.TryParse(LaunchArguments.Value("-orchidPaletteYaw"), out var d) ? d : 35;
            if (!surface.Spot(yaw, HighlightPeriod, out spot, out aim))
            {
                Check(false, $"the {stump} has bark at bearing {yaw}");
                yield break;
            }
            // Flattening the aim to the ground plane and normalising gives a unit horizontal
            // direction; both camera placements below are built from it.
            var barkHeading = new Vector3(aim.x, 0, aim.z).normalized;
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            // The field of view is read once, before any species, so each near capture can restore
            // it.
            var fieldAtStart = camera.fieldOfView;
            foreach (var species0 in species)
            {
            var count = Decor.Catalog[species0].Palettes;
            var looks = DecorLooks.LookOf(species0);
            Check(looks.Palettes.Count == count,
                $"{species0}: the looks hold the catalog's {count} palettes (they hold {looks.Palettes.Count})");
            // Each species is first placed with palette 0, so palette 0 needs no edit in the loop
            // below.
            var onStump = controller.Submit(new JObject
            {
                ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = species0, ["palette"] = 0,
                ["tree"] = barkId, ["yaw"] = yaw, ["up"] = 120,
            }).Item1;
            Check(onStump, $"{species0} goes on the {stump} ({controller.LastProblem})");
            yield return settled();
            if (!onStump) continue;
            // The last item listed for the cell is taken as the one just placed; its n identifies
            // it for the edit, draw and remove calls.
            var placed = items(cell).LastOrDefault();
            if (placed == null) continue;
            var n = (long)placed["n"];
            yield return Frames(SwayMaskLayer);
            // When -orchidPaletteList is given, palettes not in it are skipped; a list entry that
            // is not an integer makes int.Parse throw.
            for (var p = from; p < count; ++p)
            {
                if (only != null && !only.Contains(p)) continue;
                // Palette 0 is already on the stump from placement; every later palette is applied
                // by an edit and given time to redraw before checking.
                if (p > 0)
                {
                    var edited = controller.Submit(new JObject
                    {
                        ["type"] = "decor.edit", ["cell"] = cell.index, ["n"] = n, ["palette"] = p,
                    }).Item1;
                    Check(edited, $"{species0} takes palette {p} ({controller.LastProblem})");
                    yield return settled();
                    yield return Frames(6);
                }
                var drawn = view.Decor.DrawnAt(cell.index, n);
                // A palette that is not drawn fails its check and skips its captures, but the
                // sweep continues with the next palette.
                if (drawn == null) { Check(false, $"{species0} palette {p} is drawn"); continue; }
                var (cen, _) = drawn.Value;
                // The colours of the palette being shown.
                var palette = looks.Flowers[p];
                // Only the first flower colour is compared, against the _TipColor of any spray
                // material.
                if (palette != null)
                {
                    Check(view.Decor.SprayMaterialsForTest(cell.index, n)
                            .Any(m => m != null && m.GetColor("_TipColor") == palette.Petal?.Base),
                        $"{species0} palette {p} draws its own colours");
                }
                // The far dot takes the palette's first colour.
                Check(view.Decor.DotColourForTest(cell.index, n)
                          is { } dot && dot == looks.Palettes[p].Item2[0],
                    $"{species0} palette {p}'s far dot takes its colour");
                // The centre comes from the mount's bounds when available, otherwise from the
                // drawn centre.
                var centre = view.Decor.MountForTest(cell.index, n)?.Item4.center ?? cen;
                // Turns the bark direction into a heading by subtracting its angle from pi; for
                // example, a bark heading of (0,0,1) has atan2 equal to 0, so the heading is pi.
                var heading = 3.1415927f - Mathf.Atan2(barkHeading.x, barkHeading.z);
                // Near: the camera as close as puts the whole spray in frame, from the bark's side.
                if (view.Decor.SprayBoundsForTest(cell.index, n) is { } bounds)
                {
                    // The eye sits 0.9 units from the spray centre, along the bark direction
                    // tilted slightly upward.
                    var eyeAt = bounds.center + (barkHeading + Vector3.up * 0.15f).normalized * 0.9f;
                    bootstrap.CameraController.enabled = false;
                    camera.transform.SetPositionAndRotation(eyeAt,
                        Quaternion.LookRotation(bounds.center - eyeAt, Vector3.up));
                    // The field of view just fits the bounds' half-diagonal, plus 5%, at the 0.9
                    // distance; for example, an extents magnitude of 0.3 gives 2·atan(0.35), which
                    // is about 38.6 degrees.
                    camera.fieldOfView = 2f * Mathf.Rad2Deg * Mathf.Atan(bounds.extents.magnitude * 1.05f / 0.9f);
                    var nearClipAtStart = camera.nearClipPlane;
                    // At 0.9 units a larger near clip plane could cut into the spray, so it is
                    // lowered for this capture and restored right after.
                    camera.nearClipPlane = 0.05f;
                    yield return Frames(12);
                    yield return SaveWindow($"palette-{species0}-{p:00}-near");
                    camera.nearClipPlane = nearClipAtStart;
                    camera.fieldOfView = fieldAtStart;
                    bootstrap.CameraController.enabled = true;
                }
                else
                {
                    Check(false, $"{species0} palette {p} shows its first spray");
                }
                // The play view a player gets, then further out for the far dot.
                bootstrap.CameraController.Frame(centre, 11f, 0.15f, heading);
                yield return Frames(12);
                yield return SaveWindow($"palette-{species0}-{p:00}-play");
                bootstrap.CameraController.Frame(centre, 45f, 0.15f, heading);
                yield return Frames(12);
                yield return SaveWindow($"palette-{species0}-{p:00}-dotnear");
                bootstrap.CameraController.Frame(centre, 90f, 0.15f, heading);
                yield return Frames(12);
                yield return SaveWindow($"palette-{species0}-{p:00}-dot");
            }
            // The item is removed after its palettes so that the next species is placed on the
            // same bark.
            controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = n });
            yield return settled();
            }
        }

        private IEnumerator OrchidReportPress(string argument, SiteController controller, WorldView view,
            Camera camera, Vector3 eye)
        {
            string pressedStump = null;
            // The argument must split into exactly two parts, stump then item, or the test stops
            // after one failed check.
            var bits = argument.Split(',');
            Check(bits.Length == 2, $"-orchidReportPress has STUMP,ITEM (not so: {argument})");
            if (bits.Length != 2) yield break;
            var (stump, item) = (bits[0], bits[1]);
            var t = FallenTrees.RuleTime(controller.World);
            var site = bootstrap.Site;
            // The cell is the first one whose stumps at the current rule time include the named
            // id.
            var cell = site.CellsByIndex.Values.FirstOrDefault(c =>
                FallenTrees.StumpsOf(WorldCells.Hex(controller.World, c.index), site.siteId, t)
                    .Any(s => s["id"].Value<string>() == stump));
            Check(cell != null, $"orchid report press: {stump} is a stump of the report's world");
            if (cell == null) yield break;
            // This repeats the search predicate on the found cell, so First always has a match.
            var stumpMark = FallenTrees.StumpsOf(WorldCells.Hex(controller.World, cell.index), site.siteId, t)
                .First(s => s["id"].Value<string>() == stump);
            Debug.Log($"SelfTest: orchid report press: {stump} ({stumpMark["species"]}, growth {stumpMark["growth"]}) in {cell.index}, phase {FallenTrees.PhaseName(FallenTrees.PhaseAt(FallenTrees.TimesOf(stumpMark, site.siteId), t))}");
            // Stand in front of the yaw-0 seat, a little above the ground, looking at it.
            var firstSeat = view.Decor.StumpPose(item, stump, 0, 20);
            if (firstSeat != null)
            {
                // The camera is placed 3 units from the yaw-0 seat, in the direction of the given
                // eye and raised by ClickRiseRatio above the ground there. Its pitch is the angle
                // down to the seat plus 0.14 rad; for example, a height 1 above the seat gives
                // atan2(1,3), about 0.32, so about 0.46.
                var (at, _) = firstSeat.Value;
                var (planX, planZ) = Torlavex.World.SiteFrame.FromUnity(at);
                var (eyeX, eyeZ) = Torlavex.World.SiteFrame.FromUnity(eye);
                var away = Mathf.Atan2(eyeX - planX, eyeZ - planZ);
                var behindX = planX + Mathf.Sin(away) * 3f;
                var behindZ = planZ + Mathf.Cos(away) * 3f;
                var groundAt = bootstrap.GroundY(behindX, behindZ) + ClickRiseRatio;
                bootstrap.CameraController.Frame(
                    Torlavex.World.SiteFrame.ToUnity(behindX, groundAt, behindZ), 3f,
                    Mathf.Atan2(groundAt - at.y, 3f) + 0.14f, away);
                yield return Frames(40);
            }
            // The seat nearest the camera, over every yaw.
            eye = camera.transform.position;
            (Vector3, Quaternion)? seat = null;
            // Steps the yaw by SwayMaskLayer and keeps the seat closest to the camera's new
            // position; because the comparison is strict, a tie keeps the earlier yaw.
            for (var yaw = 0; yaw < 360; yaw += SwayMaskLayer)
            {
                var pose = view.Decor.StumpPose(item, stump, yaw, 20);
                if (pose == null) continue;
                if (seat != null
                    && !((pose.Value.Item1 - eye).sqrMagnitude < (seat.Value.Item1 - eye).sqrMagnitude)) continue;
                seat = pose;
            }
            Check(seat != null, $"orchid report press: {stump} draws a stump with a seat for {item}");
            if (seat == null) yield break;
            // The virtual mouse and keyboard are added only once and kept in fields, so later runs
            // reuse the same devices.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                keyboard = InputSystem.AddDevice<Keyboard>();
                mouse.MakeCurrent();
                keyboard.MakeCurrent();
            }
            // Shows the interface, enters decor mode with the item chosen and closes the
            // catalogue, so the gesture lands on the world rather than a menu.
            bootstrap.Interface.SetInterfaceHiddenForTest(false);
            yield return Frames(5);
            controller.SetDecorMode(true);
            controller.ChooseDecor(item);
            bootstrap.Interface.CloseDecorCatalogueForTest();
            yield return Frames(HudJobsStopAsksAbove);
            // What wears on the stump, for the before/after count below.
            int StumpWorn() => view.Decor.NodesOnForTest(stump!).Count();
            var before = StumpWorn();
            // The pointer's ray at the seat, logged next to what the ray meets, so a press that
            // misses its seat reads as a geometry gap there.
            var inPixels = camera.WorldToScreenPoint(seat.Value.Item1); var screen = new Vector2(inPixels.x, inPixels.y);
            pressedStump = null;
            var ray = camera.ScreenPointToRay(FixedCanvas.Pointer(screen));
            var met = view.Decor.StumpHit(stump, ray) is { } mark
                ? $"meets the stump {mark.Item1:0.00} m along, at yaw {mark.Item2}, up {mark.Item3} cm{(mark.Item4 ? ", its middle" : "")}"
                : "misses the stump";
            Debug.Log($"SelfTest: orchid report press: the side stands at {seat.Value.Item1}, on the screen at {screen} of {UnityEngine.Screen.width} x {UnityEngine.Screen.height}; the pointer's ray {met}");
            // A short, barely sideways gesture at the seat.
            yield return OrchidGesture(false, screen, screen + new Vector2(4f, 0f), 2, accumulated => { if (controller.OrchidHoldNow is { Pressed: true, Stump: { } held }) pressedStump = held; });
            Check(pressedStump == stump, $"orchid report press: the press at {screen} holds the stump {stump} (held: {pressedStump ?? "nothing"})");
            // Exactly one more worn node is expected; an extra or missing node fails the check.
            Check(StumpWorn() == before + 1, $"orchid report press: the release leaves {item} on {stump} ({before} before, {StumpWorn()} after; {controller.LastProblem})");
            // Leaves decor mode and hides the interface again before the final capture.
            controller.SetDecorMode(false); bootstrap.Interface.SetInterfaceHiddenForTest(true);
            yield return Frames(SwayMaskLayer);
            yield return SaveWindow("orchid-report-press");
        }
    }
}
