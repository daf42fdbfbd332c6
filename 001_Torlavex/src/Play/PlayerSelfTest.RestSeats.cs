/*
 * Runs the rest-seat self-test as a chain of coroutines. RestTest first runs RestStart, which sets
 * up simulated input devices and an optional touch layout, then waits for a world snapshot and a
 * connected session. It then picks one of three seat scenarios from the site id and the -restTest
 * argument. Backyard runs use seats already on the lanai; other sites place seats one at a time on
 * cells near the camera and wait for new seat arrays to appear in the decor view. Each scenario
 * frames the camera at a computed standing point, forces a HUD refresh, reads RestSit's nearest
 * seat and the HUD chip flag, and reports through Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Start the client the player scene would, put the input on the keyboard and mouse (and a touchscreen with -touchLayout), and wait for the world.
        /// </summary>
        private IEnumerator RestStart()
        {
            Hud hud = bootstrap.Interface;
            // A null value means -touchLayout was not given; any value other than "tablet" picks
            // the compact layout and the 852-point width.
            string device = LaunchArguments.Value("-touchLayout");
            if (device != null)
            {
                restTouch = true;
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(device == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                float points = device == "tablet" ? 1180f : 852f; // the width the choice was made in
                // -phoneProfile <id>: rebuild the frame at that device's window width before the world starts.
                string profile = LaunchArguments.Value("-phoneProfile");
                if (profile != null)
                {
                    InterfaceLayout.Profile? found = InterfaceLayout.Find(profile);
                    // An unknown profile id is ignored, and the tablet or phone default width
                    // stays.
                    if (found.HasValue)
                    {
                        points = found.Value.Width;
                        // This yield comes before the scale is computed, so Screen.width below is
                        // read after the profile's window is in place.
                        yield return WindowOfDevice(found.Value);
                    }
                }
                // Panel scale is screen pixels per layout point: a 1704-pixel-wide screen with the
                // 852-point phone width gives a scale of 2.
                hud.Panel.scale = Screen.width / points;
                GameDirector director = bootstrap.Director;
                if (director != null)
                {
                    // The director's overlay panels and its main panel take the HUD's scale, so
                    // every UI surface is drawn at the same scale.
                    foreach (PanelSettings panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    {
                        panel.scale = hud.Panel.scale;
                    }
                }
            }
            // Mouse and keyboard are added only the first time and reused afterwards; they are
            // made current after the touchscreen, in both desktop and touch runs.
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
            keyboard.MakeCurrent();
            // Waits up to 30 s for both conditions, but only the world is checked afterwards: a
            // timeout with a world and no session still goes on.
            yield return WaitFor(() => bootstrap.View?.World != null && (bootstrap.Controller.Session?.Connected ?? false), 30f);
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Stops only this coroutine; RestTest repeats the world check before it goes on.
            if (bootstrap.View?.World == null) yield break;
            yield return Frames(30);
        }

        /// <summary>
        /// -decorPlinthTest walk: a plinth placed near the camera is a seat, and a walk up to it lets the rest take it.
        /// </summary>
        private IEnumerator DecorPlinthWalkTest()
        {
            yield return RestStart();
            if (bootstrap.View?.World == null) yield break;
            var rest = (RestSit)bootstrap.Interface.Rest;
            Check(rest != null, "the camera can sit (RestSit)");
            if (rest == null) yield break;
            yield return SetAnimalsFrozen(true, "decor plinth");
            Seat plinth = null;
            yield return PlaceSeat(PlinthId, 20, new HashSet<string>(), found => plinth = found);
            Check(plinth != null, "the placed plinth is a seat");
            if (plinth != null)
            {
                var closest = float.PositiveInfinity;
                CameraWindow walk = null;
                yield return WalkUp(plinth, 380, 7f, (found, window) => { closest = found; walk = window; });
                var verdict = $"a walk reaches the plinth (closest {closest:0.00} m, near {rest.Near?.Id ?? "none"}; {walk})";
                if (!ReferenceEquals(rest.Near, plinth) && (walk?.TooSlow ?? false)) Inconclusive(verdict, walk.Why);
                else Check(ReferenceEquals(rest.Near, plinth), verdict);
            }
            yield return SetAnimalsFrozen(false, "decor plinth");
            restTouch = false;
            if (LaunchArguments.Value("-touchLayout") != null) InterfaceLayout.Force(null);
        }

        /// <summary>
        /// -decorWalkInTest [ids]: each walk-in shell (the gazebo and the hale by default) placed near the camera is
        /// walked into with the forward key, from 4 m out on a side whose straight way in keeps clear of its walls.
        /// </summary>
        private IEnumerator DecorWalkInTest()
        {
            yield return RestStart();
            if (bootstrap.View?.World == null) yield break;
            var controller = bootstrap.Controller;
            var decor = bootstrap.View.Decor;
            SiteCameraController camera = bootstrap.CameraController;
            yield return SetAnimalsFrozen(true, "walk-in");
            var used = new HashSet<string>();
            foreach (var id in LaunchArguments.Value("-decorWalkInTest")?.Split(',') ?? new[] { "gazebo", "hale" })
            {
                (float tx, float tz) = SiteFrame.FromUnity(camera.Target);
                DecorWalk.Parts parts = null;
                // The nearest unused cell that takes it, as PlaceSeat does.
                foreach (var cell in bootstrap.Site.cells.Where(c => !used.Contains(c.index))
                             .OrderBy(c => (c.x - tx) * (c.x - tx) + (c.z - tz) * (c.z - tz)).Take(RibbonPerfCount))
                {
                    var piece = new JObject { ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = id, ["palette"] = 0, ["x"] = 0, ["z"] = 0, ["yaw"] = 0 };
                    if (!controller.Submit(piece, null, true).sent) continue;
                    used.Add(cell.index);
                    yield return Settle(15f);
                    yield return Frames(10);
                    var placed = DecorOn(cell).LastOrDefault(i => (string)i["item"] == id);
                    if (placed != null) parts = decor.WalkOf(cell.index, (long)placed["n"]);
                    break;
                }
                Check(parts?.Floor != null, $"walk-in: the {id} placed near the camera has a floor to walk on");
                if (parts?.Floor == null) continue;
                // The floor's own blocker shares its ring; every other ring is a wall.
                var walls = parts.Obstacles.Where(o => !ReferenceEquals(o.Ring, parts.Floor)).Select(o => o.Ring).ToList();
                var centre = new Vector2(parts.Floor.Average(p => p.x), parts.Floor.Average(p => p.y));
                Vector2? start = null;
                var goal = centre;
                // Lines through the centre and beside it, a quarter metre apart: a post may stand on the centre line.
                for (int k = 0; k < 16 && start == null; k++)
                    for (int side = 0; side < 9 && start == null; side++)
                    {
                        var along = new Vector2(Mathf.Sin(k * Mathf.PI / 8f), Mathf.Cos(k * Mathf.PI / 8f));
                        var to = centre + new Vector2(along.y, -along.x) * ((side + 1) / 2 * (side % 2 == 0 ? 0.25f : -0.25f));
                        var from = to + along * 4f;
                        if (Enumerable.Range(0, 41).All(step => walls.All(w => WalkInGap(w, Vector2.Lerp(from, to, step / 40f)) > 0.3f)))
                            (start, goal) = (from, to);
                    }
                Check(start.HasValue, $"walk-in: the {id} has an open side ({walls.Count} walls)");
                if (!start.HasValue) continue;
                Func<float, float, float> standY = camera.StandY ?? bootstrap.GroundY;
                var s0 = start.Value;
                camera.Frame(SiteFrame.ToUnity(s0.x, standY(s0.x, s0.y), s0.y), 3f, 0.05f, WalkInYaw(goal - s0));
                yield return Frames(6);
                InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(Key.W));
                var inside = false;
                var closest = float.MaxValue;
                for (int frame = 0; frame < 600 && !inside; frame++)
                {
                    yield return null;
                    (float x, float z) = SiteFrame.FromUnity(camera.Target);
                    var at = new Vector2(x, z);
                    if (walls.Count > 0) closest = Mathf.Min(closest, walls.Min(w => WalkInGap(w, at)));
                    inside = EyeLevel.Inside(parts.Floor, at);
                }
                InputSystem.QueueStateEvent(keyboard, default(UnityEngine.InputSystem.LowLevel.KeyboardState));
                yield return Frames(3);
                Check(inside, $"walk-in: a walk from its open side goes into the {id} (closest to a wall {closest:0.00} m)");
                yield return WalkInPicture("walk-in-" + id, 0.05f);
            }
            yield return SetAnimalsFrozen(false, "walk-in");
            restTouch = false;
            if (LaunchArguments.Value("-touchLayout") != null) InterfaceLayout.Force(null);
        }

        /// <summary>
        /// -restTest: walk the site's rest spots — the backyard's lanai seats, or seats placed on the cells nearest the camera — and sit on each.
        /// </summary>
        private IEnumerator RestTest()
        {
            yield return RestStart();
            if (bootstrap.View?.World == null) yield break;
            Hud hud = bootstrap.Interface;
            // A direct cast: a null Rest gives null and is caught below, but a Rest of another
            // type throws here.
            RestSit rest = (RestSit)hud.Rest;
            Check(rest != null, "the camera can sit (RestSit)");
            if (rest == null) yield break;
            Debug.Log($"SelfTest: rest test on {bootstrap.Site.siteId}, {(restTouch ? LaunchArguments.Value("-touchLayout") : "desktop")} layout, {FixedSeats.Current.Count} fixed seats.");
            // The backyard always uses its lanai seats; other sites place seats, unless -restTest
            // is "click".
            if (bootstrap.Site.siteId == "backyard")
            {
                yield return BackyardSeats(hud);
            }
            else if (LaunchArguments.Value("-restTest") == "click") yield return RestClickSeats(hud);
            else yield return PlacedSeats(hud);
            // Clears the touch flag set in RestStart, and undoes the forced layout only when
            // RestStart forced one.
            restTouch = false;
            if (LaunchArguments.Value("-touchLayout") != null) InterfaceLayout.Force(null);
        }

        /// <summary>
        /// The backyard's lanai seats: each is checked from the lawn behind its railing, then walked up to by the steps, turned away from and back to, and sat on.
        /// </summary>
        private IEnumerator BackyardSeats(Hud hud)
        {
            yield return CloseTeachCard("the backyard's lanai", 3f);
            // Goes on after 10 s with however many seats were found; the check below reports fewer
            // than two, and none ends the test.
            yield return WaitFor(() => LanaiSeats().Count >= 2, 10f);
            List<Seat> seats = LanaiSeats();
            RestSit rest = (RestSit)hud.Rest;
            SiteCameraController camera = bootstrap.CameraController;
            Check(seats.Count >= 2, $"the backyard's rocking chair and bench are seats ({seats.Count} lanai seats among the decorations' seats)");
            if (seats.Count == 0) yield break;
            int railed = 0;
            // BehindRailing calls the callback only when the lawn point really lies off the deck,
            // so railed counts seats whose front leads off the floor rather than onto the steps.
            foreach (Seat seat in seats) yield return BehindRailing(seat, () => railed++);
            Check(railed >= 1, $"a lanai seat has the railing in front of it ({railed} of {seats.Count}; the others face the steps)");
            foreach (Seat seat in seats)
            {
                yield return WalkUpSteps(seat);
                Seat near = rest.Near;
                (float x, float z) = SiteFrame.FromUnity(camera.Target);
                // Feet height is StandFeet minus GroundY at the camera target after the walk; both
                // checks use that spot.
                Check(near == seat, $"a walk up the lanai's steps reaches {seat.Id} (near {near?.Id ?? "none"}, feet {camera.StandFeet(x, z) - bootstrap.GroundY(x, z):0.00} m over the ground)");
                Check(camera.StandFeet(x, z) - bootstrap.GroundY(x, z) > 0.45f, $"the walk to {seat.Id} stands on the lanai's floor ({camera.StandFeet(x, z) - bootstrap.GroundY(x, z):0.00} m over the ground)");
                // Turned away from the seat no Sit Down shows; turned back to it, it does.
                if (near == seat)
                {
                    (float sx, float sz) = SiteFrame.FromUnity(seat.Eye);
                    // Target, distance and pitch are kept, so only the facing changes; the two
                    // framings swap the sign of the direction vector, which gives yaws 180° apart.
                    camera.Frame(camera.Target, camera.Distance, camera.Pitch, Mathf.Atan2(sx - x, sz - z));
                    yield return Frames(4);
                    yield return RefreshRest(hud);
                    // Both RestSit's choice and the chip the HUD actually shows must agree that no
                    // seat is offered.
                    Check((rest.Near != seat) && !hud.RestChipShownForTest, $"on the deck with {seat.Id} behind the player ({seat.GroundGap(camera.Target):0.00} m from its footprint): no Sit Down (near {rest.Near?.Id ?? "none"})");
                    camera.Frame(camera.Target, camera.Distance, camera.Pitch, Mathf.Atan2(x - sx, z - sz));
                    yield return Frames(4);
                    yield return RefreshRest(hud);
                    Check(rest.Near == seat && hud.RestChipShownForTest, $"on the deck, turned back to {seat.Id}: Sit Down shows (near {rest.Near?.Id ?? "none"})");
                }
            }
            // Filming runs only in a windowed player with a capture directory.
            if (!Application.isBatchMode && CaptureDirectory != null)
            {
                yield return RestFilm(seats[0]);
            }
            yield return SitAt(seats[0], "rocker", 0.8f);
            for (int i = 1; i < seats.Count; i++)
            {
                // Yaw.Value throws if a lanai seat has no front; the heading is the reverse of the
                // seat's facing.
                float face = seats[i].Yaw.Value + 180f;
                yield return SitBriefly(seats[i], face, $"lanai seat {i}", seats[i].Yaw);
            }
        }

        /// <summary>The lanai's seats: those of the placed rocking chairs and garden benches.</summary>
        private List<Seat> LanaiSeats()
        {
            var found = new List<Seat>();
            DecorView decor = bootstrap.View?.Decor;
            if (decor == null || bootstrap.Controller?.World == null) return found;
            // Each placed item contributes one array, which may hold several seats, so the arrays
            // are flattened before the id match.
            var all = decor.Seats.SelectMany(list => list).ToList();
            // Rocking chairs are gathered before benches, so seats[0] is a rocking chair whenever
            // one is placed; SitAt relies on this when it names it "rocker".
            foreach (string item in new[] { "rocking-chair", WalkInBenchId })
            {
                foreach (SiteData.Cell cell in bootstrap.Site.cells)
                {
                    // A cell with no decor or items yields an empty array, so it is simply
                    // skipped.
                    foreach (JObject placed in (WorldCells.Hex(bootstrap.Controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        // Entries without an "n" cannot be tied to seat ids and are skipped.
                        if ((string)placed["item"] != item || placed["n"] == null) continue;
                        // The trailing "-" keeps item 1 on cell 3 (prefix "3/1-") from matching
                        // seats of item 12 ("3/12-...").
                        string key = $"{cell.index}/{(long)placed["n"]}-";
                        found.AddRange(all.Where(seat => seat.Id.StartsWith(key, StringComparison.Ordinal)));
                    }
                }
            }
            return found;
        }

        private IEnumerator RefreshRest(Hud hud)
        {
            // Four frames after the forced refresh let Near and the chip catch up with the new
            // camera pose before they are read.
            hud.ForceRefresh();
            yield return Frames(4);
        }

        /// <summary>
        /// One seat behind a railing: stand on the lawn just past the lanai floor's edge in front of it and check the seat is in reach, yet the railing stands
        /// between and no Sit Down shows.
        /// </summary>
        private IEnumerator BehindRailing(Seat seat, Action railed)
        {
            Hud hud = bootstrap.Interface;
            RestSit rest = (RestSit)hud.Rest;
            SiteCameraController camera = bootstrap.CameraController;
            (float sx, float sz) = SiteFrame.FromUnity(seat.Eye);
            // Finds the walk-in whose floor polygon, in site x,z, contains the seat's eye; floors
            // with fewer than three corners cannot enclose a point and are skipped.
            SiteProps.PlacedWalkIn porch = SiteProps.WalkIns(bootstrap.Site, bootstrap.GroundY).Find(w =>
                w.Floor.Length >= 3 && EyeLevel.Inside(Array.ConvertAll(w.Floor, c => new Vector2(c.x, c.z)), new Vector2(sx, sz)));
            Check(porch != null, $"{seat.Id} stands on a lanai's floor");
            // A seat with no yaw has no front to approach, so it is skipped without a railing
            // count.
            if (porch == null || seat.Yaw == null) yield break;
            Vector2[] edge = Array.ConvertAll(porch.Floor, c => new Vector2(c.x, c.z));
            // Unit vector of the seat's front in site x,z: yaw 0 gives (0, −1), yaw 90 gives (1,
            // 0).
            Vector2 toward = new Vector2(Mathf.Sin(seat.Yaw.Value * Mathf.Deg2Rad), -Mathf.Cos(seat.Yaw.Value * Mathf.Deg2Rad));
            float edgeGap = 0f;
            while (edgeGap < 8f && EyeLevel.Inside(edge, new Vector2(sx, sz) + toward * edgeGap)) edgeGap += 0.05f;
            // The player stands half a metre past the floor's edge, in the seat's front direction.
            float back = edgeGap + 0.35f + 0.15f;
            // With heading yaw+180, WalkTo's formula works out to seat + toward·back, so the
            // player stands in front of the seat and faces it.
            yield return WalkTo(seat, seat.Yaw.Value + 180f, back, frames: 6);
            yield return RefreshRest(hud);
            (float fx, float fz) = SiteFrame.FromUnity(camera.Target);
            float feet = camera.StandFeet(fx, fz) - bootstrap.GroundY(fx, fz);
            float near = seat.GroundGap(camera.Target);
            float score = rest.NearScoreForTest(seat);
            EyeLevel.Obstacle wire = rest.BlockerForTest(seat);
            Debug.Log($"SelfTest: rest: {seat.Id} from the lawn {back:0.00} m in front of it ({edgeGap:0.00} m to the floor's edge): {near:0.00} m from its footprint, feet {feet:0.00} m over the ground, score {score:0.00}, " +
                $"between {(wire == null ? "nothing" : $"an outline of {wire.Ring.Length} corners, {wire.Bottom:0.0} to {wire.Top:0.0} m")}; near {rest.Near?.Id ?? "none"}.");
            // A standing point still 0.2 m or more above the ground is on the deck, so this seat
            // faces the steps and is not counted as railed.
            if (feet >= 0.2f) yield break; // over the deck, nothing stands between
            railed();
            // An infinite score counts as out of reach or out of view, so it fails the check
            // together with a footprint gap over 4.5 m.
            Check(near <= 4.5f && !float.IsPositiveInfinity(score), $"the lawn in front of {seat.Id}, past the railing, is in its reach across the ground and in front of the view ({near:0.00} m from its footprint, feet {feet:0.00} m up, score {score:0.00})");
            Check(wire != null, $"the railing stands between the lawn and {seat.Id}");
            Check((rest.Near != seat) && !hud.RestChipShownForTest, $"from the lawn, {seat.Id} behind the railing has no Sit Down (near {rest.Near?.Id ?? "none"}, chip {(hud.RestChipShownForTest ? "shown" : "hidden")})");
        }

        private IEnumerator WalkTo(Seat seat, float heading, float back, int frames = 3)
        {
            SiteCameraController camera = bootstrap.CameraController;
            float radians = heading * Mathf.Deg2Rad;
            (float sx, float sz) = SiteFrame.FromUnity(seat.Eye);
            // The player stands `back` metres from the seat's eye, opposite the heading: heading 0
            // and back 2 give (sx, sz + 2).
            float x = sx - Mathf.Sin(radians) * back, z = sz + Mathf.Cos(radians) * back;
            // Falls back to the ground height when the camera has no standing-height function.
            Func<float, float, float> standY = camera.StandY ?? bootstrap.GroundY;
            // Frames from 3 m with a near-level pitch; the yaw is the negated heading.
            camera.Frame(SiteFrame.ToUnity(x, standY(x, z), z), 3f, 0.05f, -radians);
            yield return Frames(frames);
        }

        /// <summary>
        /// Seats placed on the cells nearest the camera: a garden bench (with the decoration-mode checks), an Adirondack chair, a stump, a stone bench and a picnic table,
        /// each sat on.
        /// </summary>
        private IEnumerator PlacedSeats(Hud hud)
        {
            var used = new HashSet<string>();
            Seat bench = null;
            // All placements share `used`, so each item goes on a different cell; without a bench
            // nothing else is placed.
            yield return PlaceSeat(WalkInBenchId, 120, used, found => bench = found);
            if (bench == null) yield break;
            // A missing yaw becomes −1, so a bench with no front fails this check.
            Check(Mathf.Abs(Mathf.DeltaAngle(bench.Yaw ?? -1f, 120f)) < 0.01f, $"a bench's sitter faces its front ({bench.Yaw})");
            yield return WalkTo(bench, 300f, HighlightPeriod, frames: 3);
            yield return WaitFor(() => ((RestSit)hud.Rest).Near == bench, 2f);
            Check(((RestSit)hud.Rest).Near == bench, $"the bench is in reach beside it (near {((RestSit)hud.Rest).Near?.Id ?? "none"})");
            bootstrap.Controller.SetDecorMode(true);
            yield return Frames(5);
            // Entering decoration mode must clear both the nearest seat and the chip within five
            // frames.
            Check(((RestSit)hud.Rest).Near == null && !hud.RestChipShownForTest, "decoration mode has no Sit Down");
            // The T key is pressed only on desktop runs.
            if (!restTouch)
            {
                yield return Press(Key.T);
                Check(!((RestSit)hud.Rest).Active, "T does nothing in decoration mode");
            }
            bootstrap.Controller.SetDecorMode(false);
            yield return Frames(5);
            if (!Application.isBatchMode && CaptureDirectory != null)
            {
                yield return RestFilm(bench);
            }
            yield return SitAt(bench, "bench", HighlightPeriod);
            if (!restTouch) yield return SitDuringViewZoom(bench, 300f);
            Seat chair = null;
            yield return PlaceSeat("adirondack-chair", 200, used, found => chair = found);
            if (chair != null) yield return SitBriefly(chair, 380f, "Adirondack chair", 200f);
            Seat stump = null;
            yield return PlaceSeat("stump-seat", 0, used, found => stump = found);
            if (stump != null)
            {
                // A stump's seat must have no yaw.
                Check(stump.Yaw == null, "a stump has no front");
                yield return SitBriefly(stump, 75f, "stump", 75f);
            }
            Seat stone = null;
            yield return PlaceSeat("stone-bench", SwayMaskLayer, used, found => stone = found);
            if (stone != null)
            {
                yield return SitBriefly(stone, 200f, "stone bench walking toward its back", 210f);
                yield return SitBriefly(stone, SwayPopLimit, "stone bench walking toward its front", 30f);
            }
            Seat table = null;
            yield return PlaceSeat("picnic-table", 0, used, found => table = found);
            if (table != null)
            {
                // The table's seats come as one array, found by reference to the seat PlaceSeat
                // returned.
                Seat[] benches = bootstrap.View.Decor.Seats.First(list => list.Contains(table));
                Check(benches.Length == 2, $"a picnic table has a bench on each side ({benches.Length})");
                // The bench with the larger eye x is east and the smaller is west.
                Seat east = benches.OrderByDescending(seat => seat.Eye.x).First(), west = benches.OrderBy(seat => seat.Eye.x).First();
                // Value throws if either bench lacks a yaw; east must face 270° and west 90°.
                Check(Mathf.Abs(Mathf.DeltaAngle(east.Yaw.Value, 270f)) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(west.Yaw.Value, 90f)) < 0.01f,
                    $"each bench faces the table (east {east.Yaw}, west {west.Yaw})");
                yield return SitBriefly(east, 270f, "picnic table's east bench", 270f);
                yield return SitBriefly(west, 90f, "picnic table's west bench", 90f);
            }
        }

        /// <summary>
        /// Place the item on the nearest unused cell that accepts it, wait for its seats to arrive, and hand back the first of them.
        /// </summary>
        private IEnumerator PlaceSeat(string id, int yaw, HashSet<string> used, Action<Seat> found, Func<string, bool> open = null)
        {
            SiteController controller = bootstrap.Controller;
            DecorView decor = bootstrap.View.Decor;
            (float targetX, float targetZ) = SiteFrame.FromUnity(bootstrap.CameraController.Target);
            // Cells are ordered by squared distance from the camera target, nearest first.
            List<SiteData.Cell> nearby = bootstrap.Site.cells.OrderBy(cell => (cell.x - targetX) * (cell.x - targetX) + (cell.z - targetZ) * (cell.z - targetZ)).ToList();
            // Snapshot of the existing seat arrays by reference; any array not in it counts as the
            // new item's seats.
            HashSet<Seat[]> known = decor.Seats.ToHashSet();
            // With no `open` filter every unused cell is tried; a filter returning false skips the
            // cell.
            foreach (SiteData.Cell cell in nearby.Where(cell => !used.Contains(cell.index) && open?.Invoke(cell.index) != false).Take(RibbonPerfCount))
            {
                var piece = new JObject { ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = id, ["palette"] = 0, ["x"] = 0, ["z"] = 0, ["yaw"] = yaw };
                // A rejected cell is not marked used, and the next nearest cell is tried.
                if (!controller.Submit(piece, null, true).sent) continue; // a blocked cell or an obstacle
                used.Add(cell.index);
                break;
            }
            // The wait runs even when no cell accepted the item; then nothing arrives, the check
            // fails, and the caller's variable stays null.
            yield return WaitFor(() => decor.Seats.Any(list => !known.Contains(list)), 10f);
            Seat[] arrived = decor.Seats.FirstOrDefault(list => !known.Contains(list));
            Check(arrived != null, $"the {id} is placed and is a seat ({decor.Seats.Count} placed seats; last problem \"{controller.LastProblem}\")");
            // Only the first seat of the new array is handed back.
            if (arrived != null) found(arrived[0]);
        }
    }
}
