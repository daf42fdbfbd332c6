/*
 * Checks orchid placement on host trees by driving the live game through virtual keyboard and
 * mouse input, debug actions and submitted commands, then reading back the authority's decor
 * records and the drawn height. OrchidHeightTest waits for the site to load, grows up to three
 * hosts on chosen hexes, and for each tree queries the allowed height band through
 * OrchidBandForTest. It then places orchids inside, above and below that band and steps them with
 * the bracket keys. An OrchidRun holds one host's state, which its StepTo and matcher members read
 * while the keys are tapped. Animals are frozen for the whole run, and growth is frozen too if it
 * was running, and both are thawed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        sealed partial class OrchidRun
        {
            /// <summary>
            /// Per-host state shared between the coroutine and the run's own step and matcher
            /// members, so it is filled in before StepTo is called.
            /// </summary>
            public PlayerSelfTest test;
            public string host;
            public SiteData.Cell cell;
            public string treeId;
            public Vector3 foot;
            public Vector3 along;
            /// <summary>
            /// Facing of the first orchid in whole degrees, 0 to 359, derived from where the camera
            /// stands.
            /// </summary>
            public int yaw;
            public int floor;
            /// <summary>
            /// Record number of the first orchid, used to select it and to tell it apart from the
            /// second placement.
            /// </summary>
            public long n;
            public int under;
            /// <summary>
            /// Drawn heights keyed by the step labels "low", "middle" and "top"; the height check
            /// below runs only when all three are present.
            /// </summary>
            public Dictionary<string, float> drawn;
            /// <summary>
            /// Seeded with the band's ends before stepping; the middle step and the draw check read
            /// them after the top and low steps have run.
            /// </summary>
            public int reachedLow;
            public int reachedTop;
            public string reachedWhy;

            /// <summary>The first orchid placed on the run's tree.</summary>
            internal bool FirstOrchid(JObject item) => (string)item["item"] == "phalaenopsis" && (string)item["tree"] == treeId;
            /// <summary>An orchid on the run's tree other than the first.</summary>
            internal bool SecondOrchid(JObject item) => FirstOrchid(item) && (long?)item["n"] != n;
            /// <summary>The orchid placed under the floor.</summary>
            internal bool UnderOrchid(JObject item) => FirstOrchid(item) && (long?)item["n"] != n && (int?)item["up"] == under;

            /// <summary>
            /// One height case on the first orchid: Height on, the key held for the presses, where the
            /// steps stop and what the status line says, then the commit and the stored record (with
            /// floorThere the wanted height is the band's bottom at the yaw the record reached).
            /// </summary>
            internal IEnumerator StepTo(Key key, int presses, int want, string name, string says, bool floorThere)
            {
                var controller = test.bootstrap.Controller;
                var view = test.bootstrap.View;
                yield return test.Press(Key.H);
                test.Check(controller.DecorHeightOn, name + " on the " + host + ": H turns Height on");
                yield return test.Hold(key, presses);
                int? shown = controller.DecorHeightShown?.Item2;
                if (!floorThere)
                    test.Check(shown == want, name + " on the " + host + ": the steps stop at the " + name + " height (want " + want + " cm, shown " + shown + ")");
                test.Check(test.StatusLine()?.Contains("up the trunk") ?? false,
                    name + " on the " + host + ": the status line gives the height on the trunk (" + test.StatusLine() + ")");
                if (says != null)
                    test.Check(test.StatusLine()?.Contains(says) ?? false, name + " on the " + host + ": the status line says \"" + says + "\" (" + test.StatusLine() + ")");
                yield return test.Press(Key.H);
                yield return test.Press(Key.Enter);
                yield return Frames(HudJobsStopAsksAbove);
                if (floorThere)
                {
                    var after = test.Tree(cell, n);
                    int? reached = (int?)after?["yaw"];
                    want = reached is int g ? controller.OrchidBandForTest(treeId, g, "phalaenopsis", 0, null, 0, 0).Low : -1;
                    reachedLow = want;
                    if (reached is int stoppedAt && after != null)
                    {
                        var band = controller.OrchidBandForTest(treeId, stoppedAt, "phalaenopsis", 0, (int?)after["up"], (int?)after["out"] ?? 0, (int?)after["yawFine"] ?? 0);
                        reachedTop = Mathf.Max(band.Low, band.High);
                        reachedWhy = band.HighWhy;
                    }
                    Debug.Log("SelfTest: " + name + " on the " + host + ": the walk down came to " + reached + " degrees, whose bottom is " + want
                        + " cm (placed at " + yaw + " degrees, whose bottom is " + floor + " cm); the band there goes up to " + reachedTop + " cm (" + reachedWhy + ")");
                    test.Check(shown == want, name + " on the " + host + ": the steps stop at the bottom of the side they reach (want " + want + " cm, shown " + shown + ")");
                }
                var recorded = test.Tree(cell, n)?["up"];
                test.Check(recorded != null && (int)recorded == want,
                    name + " on the " + host + ": the authority's record has the " + name + " height (want " + want + ", record " + recorded + ")");
                if (view.Decor.DrawnAt(cell.index, n) is { } spot)
                    drawn[name] = spot.Item1.y - foot.y;
                if (CaptureDirectory != null && !Application.isBatchMode)
                {
                    var hud = test.bootstrap.Interface;
                    hud.SetInterfaceHiddenForTest(true);
                    if (view.Decor.DrawnAt(cell.index, n) is { } shot)
                        test.AtEye(shot.Item1, along, 3f, foot.y);
                    yield return Frames(20);
                    yield return test.SaveWindow("orchid-height-" + host + "-" + name);
                    hud.SetInterfaceHiddenForTest(false);
                    yield return Frames(3);
                }
            }
        }

        IEnumerator OrchidHeightTest()
        {
            // Waits up to OfflineStartSeconds of real time for the world, interface and
            // controller, yielding one frame at a time.
            var budget = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < budget)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Without a world or interface nothing below can run, so the test stops after
            // recording the failed check.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;

            // Virtual devices made current so Tap and TapRepeatedly feed keys that the game's
            // input handling actually sees.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            var hud = bootstrap.Interface;
            var control = controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var view = bootstrap.View;
            var camera = bootstrap.CameraController.GetComponent<Camera>();

            yield return BatchDesktopScale();
            // Animals stay frozen until the last line, and the early exit at the open-area check
            // unfreezes them as well.
            yield return SetAnimalsFrozen(true, "orchid height");
            yield return StockFlowers(control, 500);
            yield return Frames(30);
            // Hosts come from the -orchidHosts launch argument as a comma list, defaulting to two
            // species; only as many are used as there are chosen cells.
            var hosts = (LaunchArguments.Value("-orchidHosts") ?? "wiliwili,kiawe").Split(',');
            var open = OpenArea();
            Check(open != null, "found an open area");
            if (open == null) { yield return SetAnimalsFrozen(false, "orchid height"); yield break; }

            // Remembers whether this test did the freezing, so growth is thawed at the end only
            // when it was running before.
            var frozeGrowth = false;
            if (!hud.GrowthFrozen)
            {
                control.DevAction(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = true });
                frozeGrowth = true;
                yield return WaitFor(() => hud.GrowthFrozen, 10f);
            }
            Check(hud.GrowthFrozen, "orchid height: growth is frozen (debug.growth.freeze)");
            // Cells at distance 3 but not 2 from the open cell form a ring, sorted by Floor so its
            // first and last give the lowest and highest ground.
            var ring = HexSelection.Brush(open, 3, site)
                .Except(HexSelection.Brush(open, 2, site))
                .OrderBy(c => bootstrap.GroundY(c.x, c.z)).ToList();
            // At most three hosts are tested: the ring's lowest cell, its highest cell, and the
            // open centre.
            var cells = new List<SiteData.Cell> { ring.First(), ring.Last(), open };

            // Six seeds per species are granted so the plant submissions below have stock.
            foreach (var species in hosts)
                control.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 6 });
            yield return Settle();

            for (var i = 0; i < hosts.Length && i < cells.Count; ++i)
            {
                // Each hex is razed before planting so the centered tree is the only host there.
                control.Submit(new JObject { ["type"] = "raze", ["cell"] = cells[i].index, ["target"] = "all" }, null, true);
                yield return Settle();
                control.Submit(new JObject { ["type"] = "plant", ["cell"] = cells[i].index, ["species"] = hosts[i], ["placement"] = "centered" }, null, true);
                yield return Settle();
            }

            // Six rounds of debug growth with a 4 second real-time pause each, followed by one sky
            // day turn, to let the trees reach a size that can carry an orchid.
            for (var sweep = 0; sweep < 6; ++sweep)
            {
                for (var i = 0; i < hosts.Length && i < cells.Count; ++i)
                    control.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cells[i].index });
                yield return Settle();
                yield return new WaitForSecondsRealtime(4f);
            }
            yield return new WaitForSecondsRealtime(SkyDayTurnSeconds);

            var overRuns = 0;
            var shortBands = 0;
            // O is tapped only when decoration mode is off, so an already active mode is not
            // switched back off.
            if (!control.DecorMode) yield return Tap(Key.O);
            Check(control.DecorMode, "O turns decoration mode on");

            for (var h = 0; h < hosts.Length && h < cells.Count; ++h)
            {
                var run = new OrchidRun { test = this, host = hosts[h], cell = cells[h] };
                var tree = TreeOn(run.cell, hosts[h]);
                Check(tree != null, "a " + hosts[h] + " grows on its hex (hex " + run.cell.index + ")");
                if (tree == null) continue;
                run.treeId = (string)tree["id"];
                // The bark surface is read here and its branch and top heights are logged below.
                Check(view.BarkSurfaceOf(run.treeId, out var bark) && bark.Ok, "the " + hosts[h] + " is drawn with a bark shell");

                // Starting height of 120 cm, clamped into the band: for a band of 40 to 100 cm the
                // orchid goes in at 100.
                var up = 120;
                run.foot = SiteFrame.ToUnity(run.cell.x, bootstrap.GroundY(run.cell.x, run.cell.z), run.cell.z);
                bootstrap.CameraController.Frame(run.foot + Vector3.up * 1.4f, 5.5f, 0.12f, 0.6f);
                yield return Frames(20);

                var (camX, camZ) = SiteFrame.FromUnity(camera.transform.position);
                // Yaw faces the camera: with the camera due south (lower z, same x) Atan2(0,
                // positive) gives 0 degrees, due east gives 90; Repeat keeps it in 0 to 360 and
                // the final % 360 turns a rounded 360 back into 0.
                run.yaw = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(camX - run.cell.x, -(camZ - run.cell.z)) * Mathf.Rad2Deg, 360f)) % 360;
                var band = control.OrchidBandForTest(run.treeId, run.yaw, "phalaenopsis", 0, null, 0, 0);
                run.floor = band.Low;
                // A band whose High lies under its Low collapses to the floor, so top is never
                // below floor.
                var top = Mathf.Max(band.Low, band.High);
                // Midpoint on a 5 cm grid by integer division: floor 40 and top 200 give 160 / 10
                // * 5 = 80, so half is 120.
                var half = run.floor + (top - run.floor) / 10 * 5;
                up = Mathf.Clamp(up, run.floor, top);
                Debug.Log(string.Format("SelfTest: orchid height on the {0} (stage {1}): it branches out at {2:0.00} m, its bark reaches {3:0.00} m; the orchid goes from {4} cm ({5}) to {6} cm ({7})",
                    hosts[h], tree["growth"], bark.BranchMeters, bark.TopMeters, run.floor, band.LowWhy, top, band.HighWhy));
                Check(run.floor >= 5 && run.floor <= 90,
                    string.Format("the band's bottom on the {0} is just off the ground ({1} cm: the plant hangs 20 to 35 cm under its point)", hosts[h], run.floor));
                var why = band.HighWhy;
                // Passes when the top is exactly 244 cm, or lower with one of the listed stop
                // reasons.
                Check(top <= 244 && (top == 244
                                     || why == "This stem is too thin here"
                                     || why == "No higher: this tree is too small"
                                     || why == "No higher: this stem ends here"
                                     || why == "No higher: the plant does not fit on the stem above here"),
                    string.Format("the band's top on the {0} is 244 cm, or where the stem is too thin or its bark ends, or just under where the plant still fits ({1} cm: {2})", hosts[h], top, band.HighWhy));
                // Counts bands ending under 224 cm, where top + 20 still fits under 244 and the
                // over-the-limit step below should run.
                if (top < 224) ++shortBands;

                var placed = control.Submit(new JObject { ["type"] = "decor.place", ["cell"] = run.cell.index,
                    ["item"] = "phalaenopsis", ["palette"] = 0, ["tree"] = run.treeId, ["yaw"] = run.yaw, ["up"] = up }, null, true).Item1;
                Check(placed, string.Format("an orchid goes on the {0} under its limit ({1} cm, {2})", hosts[h], up, control.LastProblem));
                if (!placed) continue;
                yield return Settle();

                // LastOrDefault picks the newest matching item in the hex's decor list.
                var first = (WorldCells.Hex(control.World, run.cell.index)?["decor"]?["items"] as JArray)?
                    .OfType<JObject>().LastOrDefault(run.FirstOrchid);
                if (first == null)
                {
                    Check(false, "the authority holds the orchid on the " + hosts[h]);
                    continue;
                }
                run.n = (long)first["n"];
                // Tab is tapped only when decor editing is off, for the same reason as the O key.
                if (!control.DecorEditing) yield return Tap(Key.Tab);
                control.SelectDecorForTest(run.cell.index, run.n);
                yield return Frames(4);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(control.DecorHeightOffered == SiteController.DecorHeightKind.Up,
                    string.Format("Height offers an orchid's height on its tree ({0})", control.DecorHeightOffered));

                run.drawn = new Dictionary<string, float>();
                run.reachedLow = run.floor;
                run.reachedTop = top;
                run.reachedWhy = band.HighWhy;
                // Horizontal direction from the tree's foot toward the camera, falling back to
                // forward when the camera sits almost straight above.
                run.along = camera.transform.position - run.foot;
                run.along.y = 0f;
                run.along = run.along.sqrMagnitude > 0.0001f ? run.along.normalized : Vector3.forward;
                // Expected status when the top is reached: for an empty band, wording that depends
                // on whether the stem is too thin; otherwise "Max height reached".
                var stopped = top <= run.floor
                    ? (band.HighWhy == "This stem is too thin here" ? "too thin for this orchid" : "too small for this orchid")
                    : "Max height reached";

                // Press allowance is the 5 cm steps from up to top plus six spare, at least six:
                // top 200 and up 120 give 16 + 6 = 22.
                yield return run.StepTo(Key.RightBracket, Mathf.Max(6, (top - up) / 5 + 6), top, "top", stopped, false);
                var status = StatusLine();
                Check(status == null || !status.Contains(band.HighWhy),
                    "top on the " + hosts[h] + ": the status line gives no reason (r780; " + StatusLine() + ")");

                yield return run.StepTo(Key.LeftBracket, (top - run.floor) / 5 + 6, run.floor, "low", null, true);
                status = StatusLine();
                Check(status == null || !status.Contains(band.LowWhy),
                    "low on the " + hosts[h] + ": the status line gives no reason (r780; " + StatusLine() + ")");

                // Rungs of 5 cm from floor to half: with half 120 and floor 40 that is 16 presses,
                // aiming at reachedLow + 80 but never past reachedTop.
                var rungs = (half - run.floor) / 5;
                var middle = Mathf.Min(run.reachedLow + rungs * 5, run.reachedTop);
                // A status is expected only if the middle lands on the top; then it matches the
                // top step's wording, or the empty-band wording when the band collapsed.
                yield return run.StepTo(Key.RightBracket, rungs, middle, "middle",
                    middle != run.reachedTop ? null : run.reachedTop <= run.reachedLow ? stopped : "Max height reached", false);

                // Record heights are in cm and drawn heights in metres, so each drawn rise must
                // exceed 0.6 of its record rise: a 160 cm gap needs more than 0.96 m drawn.
                if (run.drawn.TryGetValue("low", out var drawnLow) && run.drawn.TryGetValue("middle", out var drawnMid) && run.drawn.TryGetValue("top", out var drawnTop))
                    Check(top == run.reachedLow
                          || drawnTop - drawnLow > (top - run.reachedLow) * 0.006f
                             && (middle == run.reachedLow || drawnMid - drawnLow > (middle - run.reachedLow) * 0.006f)
                             && (middle == top || drawnTop - drawnMid > (top - middle) * 0.006f),
                        string.Format("the orchid is drawn higher for a higher record on the {0} ({1:0.00}, {2:0.00}, {3:0.00} m over the foot for {4}, {5}, {6} cm)",
                            hosts[h], drawnLow, drawnMid, drawnTop, run.reachedLow, middle, top));
                else
                    Check(false, "the orchid on the " + hosts[h] + " is drawn at each height");

                // A second orchid 20 cm above the band's top, turned 180 degrees; skipped when
                // that would pass 244 cm.
                var over = top + 20;
                if (over <= 244)
                {
                    var second = control.Submit(new JObject { ["type"] = "decor.place", ["cell"] = run.cell.index,
                        ["item"] = "phalaenopsis", ["palette"] = 0, ["tree"] = run.treeId, ["yaw"] = (run.yaw + 180) % 360, ["up"] = over }, null, true).Item1;
                    Check(second, string.Format("an orchid goes on the {0} over its limit ({1} cm, {2})", hosts[h], over, control.LastProblem));
                    yield return Settle();
                    var record = (WorldCells.Hex(control.World, run.cell.index)?["decor"]?["items"] as JArray)?
                        .OfType<JObject>().LastOrDefault(run.SecondOrchid);
                    // The record must carry a new n, so the first orchid is not mistaken for the
                    // second.
                    if (second && record != null && (long)record["n"] != run.n)
                    {
                        var n = (long)record["n"];
                        ++overRuns;
                        control.SelectDecorForTest(run.cell.index, n);
                        yield return Frames(4);
                        hud.ForceRefresh();
                        // With the orchid above its limit, three ] presses must leave the shown
                        // height at over, with a status ending in "Max height reached" that does
                        // not name the band's reason.
                        yield return Tap(Key.H);
                        yield return PressKeyTimes(Key.RightBracket, 3);
                        Check(control.DecorHeightShown?.Item2 == over
                              && StatusLine()?.EndsWith(" - Max height reached") == true
                              && StatusLine()?.Contains(band.HighWhy) != true,
                            string.Format("over the limit on the {0}: ] keeps the orchid where it is and says \"Max height reached\", with no reason (r763, r780; want {1}, shown {2}: {3})",
                                hosts[h], over, control.DecorHeightShown?.Item2, StatusLine()));
                        yield return Tap(Key.H);
                        yield return Settle();
                        Check((long?)DecorRecord((run.cell, n))?["up"] == over,
                            string.Format("over the limit on the {0}: the record keeps its height (want {1}, record {2})", hosts[h], over, DecorRecord((run.cell, n))?["up"]));
                        // One [ press must lower the record by exactly one 5 cm step, to over - 5.
                        yield return Tap(Key.LeftBracket);
                        yield return new WaitForSecondsRealtime(1f);
                        yield return Settle();
                        Check((long?)DecorRecord((run.cell, n))?["up"] == over - 5,
                            string.Format("over the limit on the {0}: [ lowers it one step (want {1}, record {2})", hosts[h], over - 5, DecorRecord((run.cell, n))?["up"]));
                    }
                    else if (second)
                        Check(false, string.Format("over the limit on the {0}: the authority holds the second orchid ({1}, first {2})", hosts[h], record?["n"], run.n));
                }
                else
                    Debug.Log(string.Format("SelfTest: over the limit on the {0}: skipped, as {1} cm is past the rules' {2} cm", hosts[h], over, 244));

                // The third orchid is turned 90 degrees from the first, so its floor is queried
                // for that yaw.
                var sideYaw = (run.yaw + 90) % 360;
                var sideFloor = control.OrchidBandForTest(run.treeId, sideYaw, "phalaenopsis", 0, null, 0, 0).Low;
                // Placed 15 cm under that floor but at least 1 cm: a floor of 40 gives 25, a floor
                // of 10 gives 1.
                run.under = Mathf.Max(1, sideFloor - 15);
                control.Submit(new JObject { ["type"] = "decor.place", ["cell"] = run.cell.index,
                    ["item"] = "phalaenopsis", ["palette"] = 0, ["tree"] = run.treeId, ["yaw"] = sideYaw, ["up"] = run.under }, null, true);
                yield return Settle();
                var low = (WorldCells.Hex(control.World, run.cell.index)?["decor"]?["items"] as JArray)?
                    .OfType<JObject>().LastOrDefault(run.UnderOrchid);
                if (low == null)
                    Check(false, string.Format("under the floor on the {0}: the authority holds an orchid at {1} cm ({2})", hosts[h], run.under, control.LastProblem));
                else
                {
                    var n = (long)low["n"];
                    control.SelectDecorForTest(run.cell.index, n);
                    yield return Frames(4);
                    hud.ForceRefresh();
                    // Three [ presses must leave an orchid already under the floor where it is.
                    yield return PressKeyTimes(Key.LeftBracket, 3);
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Settle();
                    Check((long?)DecorRecord((run.cell, n))?["up"] == run.under,
                        string.Format("under the floor on the {0}: [ leaves the orchid where it is (want {1}, record {2})", hosts[h], run.under, DecorRecord((run.cell, n))?["up"]));
                    yield return Tap(Key.RightBracket);
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Settle();
                    // One ] press must lift it to the floor for the yaw the record holds, falling
                    // back to sideFloor when the record has no yaw.
                    var recordYaw = (int?)(long?)DecorRecord((run.cell, n))?["yaw"];
                    var want = recordYaw.HasValue
                        ? control.OrchidBandForTest(run.treeId, recordYaw.Value, "phalaenopsis", 0, null, 0, 0).Low
                        : sideFloor;
                    Check((long?)DecorRecord((run.cell, n))?["up"] == want,
                        string.Format("under the floor on the {0}: ] takes it up to the floor (want {1} at {2} degrees, {3} at the {4} placed; record {5})",
                            hosts[h], want, recordYaw, sideFloor, sideYaw, DecorRecord((run.cell, n))?["up"]));
                }
                // Clears the selection so the next host starts with nothing selected.
                control.SelectDecorForTest(null, 0L);
                yield return Frames(3);
            }

            // With no short band the over-the-limit step had nothing to run, so this is only
            // logged; otherwise it must have run on at least one host.
            if (shortBands == 0)
                Debug.Log(string.Format("SelfTest: no host's band ends 20 cm or more under {0} cm: no orchid can be over it, so that step had nothing to test", 244));
            else
                Check(overRuns > 0, string.Format("the over-the-limit step ran on a host ({0} of {1} where the band ends under {2} cm)", overRuns, shortBands, 224));

            // Growth is thawed only when this test froze it.
            if (frozeGrowth)
            {
                control.DevAction(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = false });
                yield return WaitFor(() => !hud.GrowthFrozen, 10f);
                Check(!hud.GrowthFrozen, "orchid height: growth thaws at the end (debug.growth.freeze)");
            }
            yield return SetAnimalsFrozen(false, "orchid height");
        }
    
        /// <summary>The hex's living tree of the species, or null.</summary>
        JObject TreeOn(SiteData.Cell cell, string species) =>
            SiteRules.Entries(WorldCells.Hex(bootstrap.Controller.World, cell.index))
                .Where(e => e.Kind == "tree").Select(e => e.Plant).FirstOrDefault(p => (string)p["species"] == species);
    }
}
