/*
 * Runs two self-test coroutines in the test class. FlightLevel holds a key, optionally with Left
 * Shift, on the shared virtual keyboard for a timed window and samples the eye height, the ground
 * under it and the tracked position each frame. It then releases the key, waits for the camera to
 * come to rest, and checks that the camera flew level without losing distance or pitch.
 * FlowerPotsTest waits for the site to load and freezes the animals. It places every catalog pot
 * once for each catalog flower, each pair in its own hex, through controller submissions, and
 * checks the drawn bounds of each pair. It can also save pictures of each pair to
 * CaptureDirectory.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Reads a flying camera against the ground, for FlightLevel.</summary>
        private static class CameraRig
        {
            /// <summary>The eye's height, the ground under it, and the orbit target on the ground
            /// plane (site x, z).</summary>
            internal static void GroundAt(SiteCameraController camera, out float eye, out float ground, out Vector2 track)
            {
                Vector3 at = camera.transform.position;
                var (x, z) = SiteFrame.FromUnity(at);
                eye = at.y;
                ground = camera.GroundY(x, z);
                var (tx, tz) = SiteFrame.FromUnity(camera.Target);
                track = new Vector2(tx, tz);
            }

            /// <summary>The ground this many metres ahead of the eye, along its flattened facing.</summary>
            internal static float GroundAt(SiteCameraController camera, float ahead)
            {
                Vector3 facing = camera.transform.forward;
                Vector3 at = camera.transform.position + new Vector3(facing.x, 0f, facing.z).normalized * ahead;
                var (x, z) = SiteFrame.FromUnity(at);
                return camera.GroundY(x, z);
            }

            /// <summary>How fast, in metres a second, the lift may lag behind rising land: the
            /// drift along the azimuth per metre of focus height, at the speed camera time runs.</summary>
            internal static float ClearanceRate(float azimuth, float focusHeight, float speed, Vector2 moved) =>
                speed * Mathf.Abs(Vector2.Dot(moved, new Vector2(Mathf.Sin(azimuth), Mathf.Cos(azimuth))))
                / Mathf.Max(1f, Mathf.Abs(focusHeight));

            /// <summary>The closest approach to the land so far, forgiving a dip of up to step
            /// while the lift catches up.</summary>
            internal static void TightenLand(ref float tight, float height, float step) =>
                tight = Mathf.Min(tight, height + step);
        }

        /// <summary>
        /// Yields until the flight and the check are done, and reports either one Check or one
        /// Inconclusive. When trace is given and CaptureDirectory is set, it also writes the
        /// per-frame samples as a CSV file.
        /// </summary>
        private IEnumerator FlightLevel(SiteCameraController camera, string view, Key key, float seconds,
            bool shift = false, string trace = null)
        {
            // The starting distance and pitch are kept so the end can require that distance moved
            // less than 1% and pitch less than DecorFarMostChanged.
            var distance0 = camera.Distance;
            var pitch0 = camera.Pitch;
            CameraRig.GroundAt(camera, out var eye0, out var ground0, out var track0);
            // The clearance is capped at 5 m. For example, an eye at 12 over ground at 4 gives 8,
            // which is capped to 5, so the closest approach must stay above 4.5 m.
            var clearance = Mathf.Min(5f, eye0 - ground0);
            var last = eye0;
            var sink = 0f;
            // tight starts at the starting height above ground and is passed by reference to
            // TightenLand every frame, together with the current height and a rate-scaled step.
            var tight = eye0 - ground0;
            var landLow = ground0;
            var landHigh = ground0;
            var landAhead = ground0;
            var before = track0;
            var time = 0f;
            // A CSV header and a row at time zero. The rows are only written out when a trace name
            // and a capture directory exist.
            var lines = new List<string>
            {
                "seconds,eye_y,ground_under_eye,height_above_ground",
                SampleCsv(0f, eye0, ground0)
            };
            var window = new CameraWindow(seconds);
            // The queued state stays held until the empty KeyboardState below releases everything.
            InputSystem.QueueStateEvent(keyboard,
                shift ? new KeyboardState(key, Key.LeftShift) : new KeyboardState(key));
            yield return During(window, () =>
            {
                time += Time.deltaTime;
                CameraRig.GroundAt(camera, out var eye, out var ground, out var track);
                // before is never reassigned, so track - before is the displacement since the
                // start of the flight, not the movement in this frame.
                var rate = CameraRig.ClearanceRate(camera.Yaw, camera.Target.y, window.Speed, track - before);
                CameraRig.TightenLand(ref tight, eye - ground, rate * Time.deltaTime);
                // sink is the largest single-frame drop, not the total drop. For example, eye
                // 10.00 then 9.97 gives 0.03, which must stay under 0.05.
                sink = Mathf.Max(sink, last - eye);
                last = eye;
                lines.Add(SampleCsv(time, eye, ground));
                landLow = Mathf.Min(landLow, ground);
                landHigh = Mathf.Max(landHigh, ground);
                // Keeps the lowest value that the two-argument GroundAt returns during the flight.
                // It feeds the settled test below.
                landAhead = Mathf.Min(landAhead, CameraRig.GroundAt(camera, 2f));
            });
            // Release both keys at once: releasing them one frame apart would let the other
            // direction run on its own and turn this into something else entirely.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // The half-second window after release lets the camera come to rest before the final
            // sample is taken.
            yield return During(new CameraWindow(0.5f));

            CameraRig.GroundAt(camera, out var eye1, out var ground1, out var track1);
            // The capture directory is created first, and the file is named after trace.
            if (trace != null && CaptureDirectory is { } captures)
            {
                Directory.CreateDirectory(captures);
                File.WriteAllLines(Path.Combine(captures, $"{trace}.csv"), lines);
            }

            // The tracked position is compared from start to end, so the flight only counts if
            // that straight-line distance exceeds 3.
            var flown = Vector2.Distance(track1, before);
            var rose = eye1 - eye0;
            var reason = $"with the view {view} {(shift ? "Shift + " : "")}{key} flies {Num(flown, "0.0")} m at one height: " +
                         $"the eye sank by at most {Num(sink, "0.00")} m and rose by {Num(rose, "0.00")} m " +
                         $"over land that rose and fell by {Num(landHigh - landLow, "0.0")} m and came within " +
                         $"{Num(tight, "0.0")} m of it (clearance {Num(clearance, "0.0")} m; " +
                         $"distance {Num(distance0, "0.0")} → {Num(camera.Distance, "0.0")} m, " +
                         $"pitch {Num(pitch0, "0.00")} → {Num(camera.Pitch, "0.00")})";
            // A rise of 0.05 or more is still accepted when the land ahead stayed above the
            // clearance band. For example, with eye0 10 and clearance 5, landAhead must exceed
            // 4.5.
            var settled = rose < 0.05f || landAhead > eye0 - clearance - 0.5f;
            // A window that ran too slowly gives no verdict. The measurements still go into the
            // report with the window's reason.
            if (window.TooSlow)
            {
                Inconclusive(reason, window.Why);
                yield break;
            }
            Check(flown > 3 && sink < 0.05f && tight > clearance - 0.5f &&
                  settled &&
                  Mathf.Abs(camera.Distance - distance0) < 0.01f * distance0 &&
                  Mathf.Abs(camera.Pitch - pitch0) < DecorFarMostChanged, reason);
        }

        /// <summary>
        /// The pots and flowers come from the live catalog, so the number of cases grows with it.
        /// </summary>
        private IEnumerator FlowerPotsTest()
        {
            // The wait is measured in real time, up to OfflineStartSeconds.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null ||
                    bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // This exit comes before the animals are frozen, so nothing needs undoing here.
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                yield break;
            }

            var hud = bootstrap.Interface;
            controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var world = bootstrap.View;
            // The animals stay frozen until the end. Every later exit unfreezes them first.
            yield return SetAnimalsFrozen(true, "flower pots");
            yield return Frames(SwayMaskLayer);

            var oak = OpenArea();
            Check(oak != null, "found an open area");
            if (oak == null)
            {
                yield return SetAnimalsFrozen(false, "flower pots");
                yield break;
            }

            // One pot per pot decor there is.
            var bases = Decor.Entries
                .Where(entry => entry.Kind == "decoration" && !entry.Retired && entry.Hosts?[0] > 0 &&
                                entry.SoilCm == 0)
                .Select(entry => entry.Id).ToArray();
            // A missing named pot fails the check, but the test still runs with whatever pots were
            // found.
            Check(bases.Contains("terracotta-pot") && bases.Contains("low-bowl-pot"),
                $"the catalog's pots ({string.Join(", ", bases)})");
            // The live catalog's flowers and orchids, the grounded ones first and those on a tree after.
            var flowerCases = Decor.Entries
                .Where(entry => entry.Kind == "flower" && !entry.Retired)
                .OrderBy(entry => entry.OnTree)
                .Select(entry => entry.Id).ToArray();
            // OrderBy puts false before true, so the grounded flowers come before the ones on a
            // tree. The count needs at least 7 grounded and 5 on a tree.
            Check(flowerCases.Count(id => !Decor.Entries.First(entry => entry.Id == id).OnTree) >= 7 &&
                  flowerCases.Count(id => Decor.Entries.First(entry => entry.Id == id).OnTree) >= 5,
                $"the catalog's flowers and orchids ({string.Join(", ", flowerCases)})");

            // Open cells for the whole product, outside the first ring.
            var ring = 3;
            // Rings 1 to ring around the centre hold 3·ring·(ring+1) hexes, and dropping the first
            // ring's 6 leaves 3·ring·(ring+1) - 6. For example, 2 pots × 12 flowers = 24 fits at
            // ring 3 (30), while 40 needs ring 4 (54).
            while (3 * ring * (ring + 1) - 6 < bases.Length * flowerCases.Length)
            {
                ring++;
            }

            // The centre and the first ring are removed. Sorting by x and then z fixes which pair
            // lands in which hex.
            var cells = HexSelection.Brush(oak, ring, site).Except(HexSelection.Brush(oak, 1, site))
                .OrderBy(c => c.x).ThenBy(c => c.z).ToList();
            // Brush may give fewer hexes than the formula, so the real count is checked. Any pairs
            // beyond it are skipped by the break below.
            Check(cells.Count >= bases.Length * flowerCases.Length,
                $"{bases.Length * flowerCases.Length} open hexes for the pots ({cells.Count})");
            // at advances once per pair, even when the pot fails, so each pair keeps its own hex.
            var at = 0;
            foreach (var pot in bases)
            {
                foreach (var flower in flowerCases)
                {
                    if (at >= cells.Count)
                    {
                        // This leaves only the inner loop, but every later pot breaks at once too.
                        break;
                    }

                    var cell = cells[at++];
                    controller.Submit(new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = pot, ["palette"] = 0,
                        ["x"] = 0, ["z"] = 0, ["yaw"] = 0
                    }, null, true);
                    yield return Settle();
                    // The pot's n is read as a long so the flower can name the pot as its host.
                    var placed = DecorIn(cell).FirstOrDefault(d => (string)d["item"] == pot);
                    if (placed == null || !Decor.IsInt(placed["n"], out long potN))
                    {
                        Check(false, $"the {pot} stands in hex {cell.index} ({controller.LastProblem})");
                        continue;
                    }

                    // The flower commits once the pot is in, hosted on the pot's first spot.
                    var problems = controller.ProblemSequence;
                    controller.Submit(new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = flower, ["palette"] = 0,
                        ["yaw"] = 200, ["host"] = potN, ["spot"] = 0
                    }, null, true);
                    yield return Settle();

                    var entry = DecorIn(cell).FirstOrDefault(d => (string)d["item"] == flower);
                    Check(entry != null && controller.ProblemSequence == problems,
                        $"the authority holds {flower} in the {pot} ({(controller.ProblemSequence == problems ? "no refusal" : controller.LastProblem)})");
                    if (entry == null || !Decor.IsInt(entry["n"], out long flowerN))
                    {
                        continue;
                    }

                    // The scene is given 20 frames to draw the pair before its bounds are read.
                    yield return Frames(20);
                    // With a null frame these bounds are in world space and are compared with the
                    // anchor's world height. The bounds taken relative to root below share the
                    // frame of anchorRise.
                    var pair = world.Decor.DrawnBounds(cell.index, potN, null);
                    var flowerAt = world.Decor.DrawnBounds(cell.index, flowerN, null);
                    Check(pair != null && flowerAt != null, $"{flower} and the {pot} are drawn");
                    if (pair == null || flowerAt == null)
                    {
                        continue;
                    }

                    var drawPair = pair.Value;
                    var drawFlower = flowerAt.Value;
                    // This is spot 0, the same spot the flower was hosted on.
                    var look = DecorLooks.LookOf(pot).Spots[0];
                    var ground = bootstrap.GroundY(cell.x, cell.z);
                    var root = world.Decor.RootOf(cell.index, potN);
                    var anchor = world.Decor.RootOf(cell.index, flowerN).position;
                    var boundsHere = world.Decor.DrawnBounds(cell.index, potN, root);
                    if (boundsHere == null)
                    {
                        continue;
                    }

                    var pairHere = boundsHere.Value;
                    boundsHere = world.Decor.DrawnBounds(cell.index, flowerN, root);
                    if (boundsHere == null)
                    {
                        continue;
                    }

                    var flowerHere = boundsHere.Value;
                    // foot is the pot's lowest point in the pot's frame. Every height below is
                    // measured from it.
                    var foot = pairHere.min.y;
                    // anchorRise is the height of the flower's root along the pot's up axis.
                    var anchorRise = Vector3.Dot(anchor - root.position, root.up);
                    if (DecorLooks.LookOf(flower).Trails)
                    {
                        // Trailing flowers must hang more than 0.1 below the rim, stay above foot
                        // - 0.03, and top the rim by 0.03.
                        Check(look.Drapes, $"the {pot}'s soil place has its full soil and hang profile (hosts.json)");
                        Check(flowerHere.min.y < pairHere.max.y - 0.1f,
                            $"{flower}'s runners hang over the {pot}'s rim (lowest {(flowerHere.min.y - foot):F2} m over the pot's foot, rim {(pairHere.max.y - foot):F2} m)");
                        Check(flowerHere.min.y > foot - 0.03f,
                            $"{flower} stops at the ground the {pot} stands on (lowest {(flowerHere.min.y - foot):F2} m over the pot's foot)");
                        Check(flowerHere.max.y > pairHere.max.y + 0.03f,
                            $"{flower} shows over the {pot}'s rim (top {(flowerHere.max.y - pairHere.max.y):F2} m over it)");
                    }
                    else if (Decor.Entries.First(e => e.Id == flower).OnTree)
                    {
                        // On a tree, the root must sit within 0.02 of the soil height look.At.y
                        // over the foot, and the flower's top must rise above its anchor.
                        Check(Mathf.Abs(anchorRise - (foot + look.At.y)) < 0.02f,
                            $"{flower}'s foot is on the {pot}'s soil (its foot {(anchorRise - foot):F2} m, the soil {look.At.y:F2} m over the pot's foot)");
                        Check(drawFlower.max.y > anchor.y + 0.03f,
                            $"{flower} shows over the {pot}'s soil (lowest {(drawFlower.min.y - anchor.y):F2} m, top {(drawFlower.max.y - anchor.y):F2} m over its foot on the soil)");
                    }
                    else
                    {
                        // On the soil place a grounded flower's foot sits on the pot's soil...
                        Check(Mathf.Abs(anchorRise - (foot + look.At.y)) < 0.02f,
                            $"{flower}'s foot stands on the {pot}'s soil (its foot {(anchorRise - foot):F2} m, the soil {look.At.y:F2} m over the pot's foot)");
                        // ...and it stands on the soil rather than floating over the pot's rim or sinking into it.
                        Check(drawFlower.min.y < anchor.y + 0.04f && drawFlower.min.y > drawPair.min.y - 0.03f,
                            $"{flower} does not float over the {pot}'s soil or sink through its foot (lowest {(drawFlower.min.y - anchor.y):F2} m from its foot on the soil, {(drawFlower.min.y - drawPair.min.y):F2} m over the pot's lowest point)");
                        // The flower's top must clear the pot's top by 0.03 in world space.
                        Check(drawFlower.max.y > drawPair.max.y + 0.03f,
                            $"{flower} shows over the {pot}'s rim (top {(drawFlower.max.y - drawPair.max.y):F2} m over it)");
                    }

                    // And filmed from outside: the pair is saved as a picture from two distances.
                    if (CaptureDirectory is null || Application.isBatchMode)
                    {
                        continue;
                    }

                    // The interface is hidden for both shots and shown again after them.
                    hud.SetInterfaceHiddenForTest(true);
                    var centre = new Vector3(drawPair.center.x, drawPair.max.y, drawPair.center.z);
                    // The camera looks along the back vector turned 35° about the vertical axis.
                    var sight = Quaternion.Euler(0, 35, 0) * Vector3.back;
                    // The two distances appear in the file names as "1m" and "3m".
                    float[] edges = { 1, 3 };
                    foreach (var edge in edges)
                    {
                        AtEye(centre, sight, edge, ground);
                        yield return Frames(RibbonPerfCount);
                        yield return SaveWindow($"flower-pots-{pot}-{flower}-{edge:F0}m");
                    }

                    hud.SetInterfaceHiddenForTest(false);
                    yield return Frames(3);
                }
            }

            // Unfreezes the animals that were frozen before any pot was placed.
            yield return SetAnimalsFrozen(false, "flower pots");
        }
    
        /// <summary>One row of the flight trace: seconds, eye, ground under it and the height between.</summary>
        static string SampleCsv(float seconds, float eye, float ground) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000},{1:0.000},{2:0.000},{3:0.000}", seconds, eye, ground, eye - ground);
    }
}
