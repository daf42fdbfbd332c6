/*
 * Runs a coroutine that places four decor pieces around a given cell, changes their heights and a
 * spotlight's tilt, and saves screenshots after each change. Each placed piece is recorded as its
 * cell plus the "n" value of the saved entry there, and every later adjust and capture step works
 * from that pair. Failures are reported through Check. The run stops early when it cannot capture
 * or when any piece fails to place; otherwise it ends by turning decor mode off and handing
 * lighting back to the world hour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Grass;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator DecorHeightLook(Torlavex.World.SiteData.Cell area, string prefix)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            (Torlavex.World.SiteData.Cell, long) spot = default;
            SiteLighting lighting = bootstrap.Lighting;
            // Screenshots need a window and a capture folder, so batch runs, or runs without a
            // folder, fail the check and stop before the scene is touched.
            if (Application.isBatchMode || CaptureDirectory == null)
            {
                Check(passed: false, "-decorHeightTest look saves pictures: run it with WINDOWED=1 and -selfTestCaptures DIR");
                yield break;
            }
            // A fixed window size keeps captures comparable between runs, and the wait lets the
            // resize take effect before anything is drawn.
            Screen.SetResolution(2560, 1440, FullScreenMode.Windowed);
            yield return WaitForWindow(2560, 1440);
            controller.SetDecorMode(on: true);
            yield return Frames(4);

            var placed = new Dictionary<string, (Torlavex.World.SiteData.Cell, long)>();
            var looks = new (string, float, float)[]
            {
                (WalkInBenchId, 0f, 0f),
                (WalkInBenchId, 3.5f, 0f),
                ("flagstone-patio", -3.5f, 0f),
                ("solar-spotlight", 0f, 3.5f)
            };
            foreach (var (id, launch, offsetZ) in looks)
            {
                // The second use of an id is stored under the id plus "-2" so it does not
                // overwrite the first entry; the far bench is read back later under that kind of
                // key.
                string name = placed.ContainsKey(id) ? id + "-2" : id;
                controller.ChooseDecor(id, 0);
                controller.SetDecorYawForTest(0);
                var nudges = new (float, float)[]
                {
                    (0f, 0f),
                    (0.5f, 0f),
                    (-0.5f, 0f),
                    (0f, 0.5f),
                    (0f, -0.5f)
                };
                // Tries the aim point and then four half-unit shifts until one places. For
                // example, with area at (10, 20), the spotlight tries (10, 23.5), (10.5, 23.5),
                // (9.5, 23.5), (10, 24) and (10, 23).
                foreach (var (nudgeX, nudgeZ) in nudges)
                {
                    controller.AimDecorForTest(new Vector2(area.x + launch + nudgeX, area.z + offsetZ + nudgeZ));
                    var ghost = controller.DecorGhost;
                    // Skips an aim whose ghost is missing or has Item6, Item7 or Item8 set, and
                    // moves on to the next nudge.
                    if (!ghost.HasValue || ghost.Value.Item6 != null || ghost.Value.Item8.HasValue || ghost.Value.Item7.HasValue)
                    {
                        continue;
                    }
                    int decorPlacedForTest = controller.DecorPlacedForTest;
                    controller.PlaceDecor();
                    // The counter must rise by exactly one; otherwise the placement counts as not
                    // made and the next nudge is tried.
                    if (controller.DecorPlacedForTest != decorPlacedForTest + 1)
                    {
                        continue;
                    }
                    yield return SettleDecor();
                    // The loop breaks after the first accepted placement even when no entry with
                    // built-point 1 is found, so the check below then fails for that name.
                    JObject entry = DecorIn(ghost.Value.Item1).OfType<JObject>().LastOrDefault((JObject foot) => (long)foot["built-point"] == 1);
                    if (entry != null)
                    {
                        placed[name] = (ghost.Value.Item1, (long)entry["n"]);
                    }
                    break;
                }
                Check(placed.ContainsKey(name), "the look's " + name + " is placed (" + controller.LastProblem + ")");
            }
            // Every later step indexes placed by all four names, so a missing piece ends the run
            // here.
            if (placed.Count < 4)
            {
                yield break;
            }

            controller.SetDecorTool(DecorTool.Edit);
            var bench = placed[WalkInBenchId];
            var farBench = placed["garden-bench-2"];
            var patio = placed["flagstone-patio"];
            spot = placed["solar-spotlight"];

            yield return AdjustPiece(bench, SwayMaskLayer);
            yield return CaptureLook("bench-raised-3m", PieceCentre(bench), 3f, 0.5f, 0.15f);
            // Eight-metre shots of the benches aim at the midpoint between the two benches.
            yield return CaptureLook("bench-raised-8m", (PieceCentre(bench) + PieceCentre(farBench)) / 2f, 8f, CloseLookDown, 0.15f);
            yield return AdjustPiece(bench, -Decor.Catalog[WalkInBenchId].DeepestCm);
            yield return CaptureLook("bench-sunk-3m", PieceCentre(bench), 3f, 0.5f, 0.15f);
            yield return CaptureLook("bench-sunk-8m", (PieceCentre(bench) + PieceCentre(farBench)) / 2f, 8f, CloseLookDown, 0.15f);
            yield return AdjustPiece(patio, -Decor.Catalog["flagstone-patio"].DeepestCm);
            yield return CaptureLook("patio-sunk-3m", PieceCentre(patio), 3f, 0.5f, 0f);
            yield return CaptureLook("patio-sunk-8m", PieceCentre(patio), 8f, CloseLookDown, 0.15f);
            yield return CapturePitch("down", -30);
            yield return CapturePitch("level", 0);
            yield return CapturePitch("up", 90);

            foreach (int tilt in new[] { -30, 90 })
            {
                yield return AdjustPiece(spot, tilt);
                // Reads the stored tilt from the first entry with built-point 1 at the spotlight's
                // cell. A missing entry or field gives null, which fails the comparison.
                long? measured = (long?)DecorIn(spot.Item1).OfType<JObject>()
                    .FirstOrDefault((JObject foot) => (long?)foot["built-point"] == 1)?["tilt"];
                Check(measured == tilt, $"the look's spotlight takes each end of the tilt ({tilt} degrees)");
                // A tilt of -30 is named "down" and 90 "up", which gives names such as
                // "spot-down-3m".
                string side = tilt < 0 ? "down" : "up";
                yield return CaptureLook("spot-" + side + "-3m", PieceCentre(spot), 3f, 0.5f, 0.1f);
                yield return CaptureLook("spot-" + side + "-3m-side", PieceCentre(spot), 3f, 2f, 0.1f);
                if (lighting != null)
                {
                    // Sets hour 21 for the night shot and waits some frames, then returns to hour
                    // 13 so the next tilt's day shots are taken at the same hour as the first.
                    lighting.SetHour(21f);
                    yield return Frames(RibbonPerfCount);
                    yield return CaptureLook("spot-" + side + "-night-8m", PieceCentre(spot), 8f, CloseLookDown, 0.15f);
                    lighting.SetHour(13f);
                    yield return Frames(SwayMaskLayer);
                }
            }

            // Hands the hour back to the world clock; this is skipped when there is no lighting.
            lighting?.FollowWorldHour();
            controller.SetDecorMode(on: false);

            // Where the piece is drawn: the middle of its bounds.
            Vector3 PieceCentre((Torlavex.World.SiteData.Cell, long) piece) =>
                view.Decor.DrawnBounds(piece.Item1.index, piece.Item2)?.center ?? DrawnPosition(piece);
            // Sets the piece's lift, or its tilt where it tilts, as the Height tool would send it.
            IEnumerator AdjustPiece((Torlavex.World.SiteData.Cell, long) piece, int value)
            {
                controller.SelectDecorForTest(piece.Item1.index, piece.Item2);
                yield return Frames(3);
                var key = controller.DecorHeightOffered == SiteController.DecorHeightKind.Tilt ? "tilt" : "lift";
                controller.Submit(new JObject { ["type"] = "decor.edit", ["cell"] = piece.Item1.index, ["n"] = piece.Item2, [key] = value }, null, true);
                yield return SettleDecor();
                controller.SelectDecorForTest(null, 0L);
                yield return Frames(SwayMaskLayer);
            }
            // A picture of the point from the distance, heading and pitch (radians).
            IEnumerator CaptureLook(string name, Vector3 at, float distance, float yaw, float pitch)
            {
                bootstrap.CameraController.Frame(at, distance, pitch, yaw);
                yield return Frames(SwayMaskLayer);
                yield return SaveWindow("decor-height-look-" + name);
            }
            // The whole look from 8 m at a camera pitch in degrees.
            IEnumerator CapturePitch(string name, int degrees) =>
                CaptureLook("pitch-" + name, GroundPoint(area.x, area.z), 8f, CloseLookDown, degrees * Mathf.Deg2Rad);
        }
    }
}
