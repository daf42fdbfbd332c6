/*
 * Drives three coroutine steps of the self-test, each acting through the same input paths a player
 * uses and then checking the HUD, the authoritative world and the world view. OrchardPlaceFlags
 * opens the plan map, picks three well-separated hexes of a zone, and taps or clicks each one to
 * place numbered flags. OrchardPlant plants a species on a hex through a pouch card, or through a
 * direct submit when no card fits. OrchidCost fills barked tree cells with decor, logs frame
 * times, zooms in until the first item draws tier 0, then removes everything; its caller supplies
 * the settle step between submits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using Cell = Torlavex.World.SiteData.Cell;
using PlanZone = Torlavex.World.SiteData.PlanZone;
using Rect = UnityEngine.Rect;
using Time = UnityEngine.Time;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Stops early at each gate (map available, Map button, map open, three corners) so that
        /// later failures are not reported as cascades; once the map is open, every early exit
        /// closes the dialogs first.
        /// </summary>
        private IEnumerator OrchardPlaceFlags(PlanZone zone)
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            hud.ForceRefresh();
            yield return WaitFor(() => hud.PlanMapAvailable, seconds: 5f);
            Check(hud.PlanMapAvailable, "step 10: the plan map is available");
            yield return WaitFor(() => MapButtonFor(hud) != null, seconds: 5f);
            Check(MapButtonFor(hud) != null, $"step 10: the {(playTouch ? "touch" : "desktop")} layout shows the Map button");
            if (MapButtonFor(hud) == null) yield break; // a blank map would read as a wrong cell, not as this bug
            if (playTouch) yield return TapInterface(MapButtonFor(hud), "the Map button");
            else yield return ClickInterface(MapButtonFor(hud));
            yield return WaitFor(() => hud.PlanMapOpen, seconds: 3f);
            Check(hud.PlanMapOpen, "step 10: the Map button opens the plan map");
            if (!hud.PlanMapOpen) yield break;

            // Take the plan's three corner hexes by position, far apart so a touch on
            // the phone is not ambiguous: the one nearest the top, then each time the
            // one farthest from those already taken.
            yield return Frames(HudJobsStopAsksAbove);
            var on = new List<(string h, Vector2 at)>();
            foreach (var h in zone.hexes)
            {
                var p = hud.PlanMapPointForTest(h);
                // Keeps a hex only if its point maps back to the same hex, so a later tap at that
                // point is known to land on it.
                if (p.HasValue && hud.PlanMapHexAtForTest(p.Value) == h) on.Add((h, p.Value));
            }
            var corners = new List<(string h, Vector2 at)>();
            if (on.Count > 0)
            {
                // The first corner has the smallest y, with ties going to the larger x.
                corners.Add(on.OrderBy(c => c.at.y).ThenByDescending(c => c.at.x).First());
                while (corners.Count < 3)
                {
                    // Farthest-point choice: each untaken hex is scored by its hex distance to the
                    // nearest corner already taken, and the highest score wins.
                    var next = on.Where(c => !corners.Any(o => o.h == c.h))
                                 .OrderByDescending(c => corners.Min(o => Torlavex.World.H3Path.GridDistance(o.h, c.h))).FirstOrDefault();
                    // With no hex left, FirstOrDefault returns a default tuple whose h is null; a
                    // zone showing fewer than three usable hexes ends here and fails the check
                    // below.
                    if (next.h == null) break;
                    corners.Add(next);
                }
            }
            // The order after this sort fixes the flag numbers, because corner i is placed as flag
            // i + 1.
            corners.Sort((a, b) => ML(a.at, b.at));
            Check(corners.Count == 3, $"step 10: the plan map shows 3 separated corners ({zone.id}, {corners.Count} of {zone.hexes.Count} hexes)");
            if (corners.Count < 3) { hud.CloseDialogsForTest(); yield break; }

            var view = controller.View as WorldView;
            var expected = new SortedDictionary<int, string>();
            for (var i = 0; i < corners.Count; i++)
            {
                var n = i + 1;
                var cell = corners[i].h;
                var at = hud.PlanMapPointForTest(cell);
                Check(at.HasValue, $"step 10: the plan map gives a point for corner {n} ({cell})");
                if (!at.HasValue) { hud.CloseDialogsForTest(); yield break; }
                // Turns the panel-space point into window coordinates, which the simulated tap or
                // click needs.
                var window = PanelToWindow(hud.PlanMapPictureForTest.panel, at.Value);

                if (playTouch) yield return InterfaceTap(window);
                else yield return MouseClick(window);
                yield return Frames(3);
                var last = hud.PlanMapLastActionForTest;
                // Reads the HUD's last request, so a tap that reached the map but asked for the
                // wrong flag number or cell fails here before the authority is consulted.
                Check(last != null && (string)last["type"] == "flag.place" && (int?)last["n"] == n && (string)last["cell"] == cell,
                    $"step 10: a {(playTouch ? "tap" : "click")} on the plan map asks for flag {n} ({cell}; {last?.ToString(Formatting.None) ?? "nothing"})");
                // Expected flags accumulate, so each wait needs exactly the flags placed so far; a
                // new flag that replaced or moved an earlier one fails it.
                expected[n] = cell;

                yield return WaitFor(() =>
                {
                    var flags = PlanFlags.Of(controller.ConfirmedWorld);
                    return flags.Count == expected.Count && expected.All(e => flags.Any(f => f.n == e.Key && f.cell == e.Value));
                }, seconds: 15f);
                Check(PlanFlags.Of(controller.ConfirmedWorld).Count == expected.Count && expected.All(e => PlanFlags.Of(controller.ConfirmedWorld).Any(f => f.n == e.Key && f.cell == e.Value)),
                    $"step 10: the authority holds flag {n} ({cell}; {string.Join(" ", PlanFlags.Of(controller.ConfirmedWorld).Select(f => $"{f.n}@{f.cell}"))})");
                // A null view or a null flag set fails this check as well.
                Check(view?.PlanFlags?.FlagObject(n) != null, $"step 10: flag {n} stands in the world");
                yield return Frames(3);
            }

            yield return Frames(HudJobsStopAsksAbove);
            yield return SaveTutorialCapture("orchard-step-10-flags");
            // The button counts only if layout has given it a width; otherwise dialogs are closed
            // directly, so the map never stays open.
            var close = InterfaceElement(e => e.name == "plan-map-dialog")?.Q<Button>("dialog-close");
            Check(close != null && close.worldBound.width > 0, "step 10: the plan map shows its close button");
            if (close != null && close.worldBound.width > 0)
            {
                if (playTouch) yield return TapInterface(close, "the plan map's close button");
                else yield return ClickInterface(close);
            }
            else hud.CloseDialogsForTest();
            yield return WaitFor(() => !hud.PlanMapOpen, seconds: 3f);
            Check(!hud.PlanMapOpen, "step 10: the plan map closes");
            yield return Frames(3);
        }

        /// <summary>
        /// Waits until the tutorial's guide marks this hex for planting, and lets the walk end
        /// before any input is sent.
        /// </summary>
        private IEnumerator OrchardPlant(Cell cell, string species, string what)
        {
            var controller = bootstrap.Controller;
            yield return WaitFor(() => controller.Tutorial != null && TutorialGuide.Hexes(controller.Tutorial, controller.World, bootstrap.Site, controller.Catalog).Contains(cell.index), seconds: 5f);
            yield return OrchardEndWalk($"{what}, before planting hex {cell.index}");

            // A click on the hex, then the pouch's card for the species; without
            // such a card, a plant submit at that hex.
            PouchSlotView card() => ViewModelNow().Pouch.FirstOrDefault(d =>
                d.Species == species && d.Seeds > 0 && !d.Unnamed);

            // card() searches again on every call; here it is called once, before any click.
            var slot = card();
            if (slot != null)
            {
                yield return ClickHex(cell, $"hex {cell.index} ({what})");
                // The label numbers cards from 1, while Pouch takes the zero-based index.
                yield return Act(Pouch(slot.Index), $"pouch card {slot.Index + 1} ({species})", worldMayChange: false);
            }
            else
            {
                Log($"no pouch card holds {species} with seeds: a plant submit at {cell.index}");
                controller.Submit(new JObject
                {
                    ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered"
                }, null, quiet: true);
            }
            // Checks the local world, not the confirmed one, and reports the controller's last
            // problem on failure.
            yield return WaitFor(() => TutorialGuide.HoldsPlayerPlant(controller.World, cell.index), seconds: 10f);
            Check(TutorialGuide.HoldsPlayerPlant(controller.World, cell.index), $"{species} is planted at {cell.index} ({what}; problem {controller.LastProblem ?? "none"})");
        }

        // ---- step 10, second lap: a high-density cost run (z4) --------------------

        // Places count orchids on the barked tree cells nearest the first host tree,
        // zooms in until the first of them draws its close tier, and removes them
        // again.
        private IEnumerator OrchidCost(int count, List<(string at, Cell host, string id)> trees, string[] species, WorldView view, SiteController controller, Func<IEnumerator> settled)
        {
            Check(trees.Count > 0, "the cost run has a host tree");
            // Exits without further checks when the first tree has no bark surface or no spot at
            // position 35; the spot's centre and facing anchor the distances and the camera.
            if (trees.Count == 0 || !view.BarkSurfaceOf(trees[0].id, out var barked) || !barked.Spot(yawDegrees: 35, upMeters: HighlightPeriod, out var centre, out var facing)) yield break;
            var site = bootstrap.Site;
            var cells = new List<(Cell host, string tree, float distance)>();
            // Collects every tree on every site cell that has a bark spot, keyed by its distance
            // from the host's spot, so the host itself sorts first at distance zero.
            foreach (var c in site.CellsByIndex.Values)
                foreach (var (kind, entry) in SiteRules.Entries(WorldCells.Hex(controller.World, c.index)))
                {
                    if (kind != "tree" || !view.BarkSurfaceOf((string)entry["id"], out var candidate)) continue;
                    // The cast compares Shell as a plain reference, so any overloaded == on its
                    // type is bypassed.
                    if (candidate.Shell == null || !candidate.Spot(yawDegrees: 35, upMeters: HighlightPeriod, out var point, out _)) continue;
                    cells.Add((c, (string)entry["id"], Vector3.Distance(point, centre)));
                }
            var reach = cells.OrderBy(c => c.distance).Take(count).ToList(); // every orchid's own cell, the host first
            Debug.Log($"SelfTest: orchid cost: {reach.Count} hosts of {cells.Count} with bark, the farthest {(reach.Count > 0 ? reach[reach.Count - 1].distance : 0f):0} m from the first");
            var level = new Vector3(facing.x, 0f, facing.z).normalized;
            // Heading from the flattened facing: facing (0, 0, 1) gives π − 0 = π, and facing (1,
            // 0, 0) gives π − π/2 = π/2.
            var heading = Mathf.PI - Mathf.Atan2(level.x, level.z);
            float closeAt = WeatherHoldSeconds;

            // Reads closeAt when called, so each change the zoom loop makes shows up in the next
            // framing.
            void frame() => Look(heading, closeAt, direction: -1);
            // The camera on the first host's spot from the heading and distance; direction -1 turns it round.
            void Look(float yaw, float distance, int direction = 1) =>
                bootstrap.CameraController.Frame(centre, distance, 0.15f, direction < 0 ? yaw + Mathf.PI : yaw);
            // A clear sky, so each measurement draws the same weather.
            IEnumerator NeutralWeather()
            {
                bootstrap.Seasons?.ChooseWeather(SiteSeasons.SkyChoice.Clear);
                yield return Frames(10);
            }
            // Steadies the weather and waits 20 frames; the stage name is not used inside.
            IEnumerator measure(string stage)
            {
                yield return NeutralWeather();
                yield return Frames(20);
            }

            yield return measure("no orchids");

            var placed = new List<(Cell cell, long n)>();
            for (var k = 0; k < reach.Count; k++)
            {
                // Species and palette cycle by index: with three species, k = 4 takes species[1],
                // and with the flag set, palette is k modulo that item's palette count.
                var item = species[k % species.Length];
                var palette = LaunchArguments.Has("-orchidCostPalettes") ? k % Decor.Catalog[item].Palettes : 0; // the palette run (zr6) cycles every cell through every palette instead
                var submit = new JObject
                {
                    ["type"] = "decor.place", ["cell"] = reach[k].host.index, ["item"] = item, ["palette"] = palette, ["tree"] = reach[k].tree,
                    ["yaw"] = 35, ["up"] = 120
                };
                // Item1 of the submit result reports acceptance; a refused item is logged and
                // skipped, which leaves placed shorter than reach and fails the check after the
                // loop.
                if (!controller.Submit(submit, null, quiet: true).Item1)
                {
                    Debug.Log($"SelfTest: orchid cost: {item} refused on {reach[k].tree}: {controller.LastProblem}");
                    continue;
                }
                var frameMs = 0f;
                // Keeps the longest of 15 unscaled frame times in milliseconds; a 0.02 s frame
                // records 20.
                for (var settle = 0; settle < 15; settle++)
                {
                    yield return null;
                    frameMs = Mathf.Max(frameMs, Time.unscaledDeltaTime * 1000);
                }
                yield return settled();
                // Takes the last decor item on the host's hex as the one just placed and keeps its
                // n, which removal needs later.
                var score = (WorldCells.Hex(controller.World, reach[k].host.index)?["decor"]?["items"] as JArray)?.OfType<JObject>().LastOrDefault();
                if (score != null) placed.Add((reach[k].host, (long)score["n"]));
                // Logs only the first two rounds of species, for example 6 placements with three
                // species.
                if (k < species.Length * 2) Debug.Log($"SelfTest: orchid cost: placing {item} ({k + 1} placed): longest frame {frameMs:0.0} ms");
            }
            Check(placed.Count == reach.Count, $"the cost run placed all {reach.Count} orchids ({placed.Count})");

            // Zoom in until the first orchid draws its close tier.
            var tier = -1;
            // Restarts the zoom from the same distance the run began at.
            closeAt = WeatherHoldSeconds;
            // Each pass scales closeAt by WallStartMeters and reframes; the loop ends once the
            // first orchid draws tier 0 or closeAt is no longer above CloseLookDown.
            while (placed.Count > 0 && closeAt > CloseLookDown)
            {
                frame();
                yield return Frames(20); // a frame to place them, a few to build their meshes
                tier = view.Decor.DrawnTierOf(placed[0].cell.index, placed[0].n);
                if (tier == 0) break;
                closeAt *= WallStartMeters;
            }
            // Tier stays −1 when nothing was placed, so this check fails in that case as well.
            Check(tier == 0,
                $"the cost run's close view draws the first orchid's close tier, at {closeAt:0.0} m (tier {tier}, {(placed.Count > 0 ? view.Decor.StateOf(placed[0].cell.index, placed[0].n) : "none placed")})");
            yield return measure($"{placed.Count} orchids");

            // Removes the items by cell and n, without checking each result; the following
            // measurement shows the cost once they are gone.
            foreach (var (cell, n) in placed)
                controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = n }, null, quiet: true);
            yield return settled();
            yield return measure("none again");
        }
    
        /// <summary>The Map button of the layout in play, while it shows.</summary>
        VisualElement MapButtonFor(Torlavex.UI.Hud hud) => playTouch
            ? (hud.Frame5MapButtonForTest is { } frame && Displayed(frame) ? frame : null)
            : InterfaceElementAny(e => e is Button && e.ClassListContains("land-map") && Displayed(e));

        /// <summary>Plan map points in reading order: left to right, then top to bottom.</summary>
        static int ML(Vector2 a, Vector2 b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);
    }
}
