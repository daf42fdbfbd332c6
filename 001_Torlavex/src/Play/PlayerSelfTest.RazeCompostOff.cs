/*
 * Drives a raze scenario with composting off through the live site controller and checks its
 * results. Walk turns composting off and picks wild-grass hexes nearest an open starting hex. It
 * sets the closest eight aside and razes the rest one at a time until GreenWaste() reaches cap. It
 * then plants ʻilima and kiawe on two of the kept hexes and runs RazeFullCase on four selections.
 * RazeFullCase selects the hexes, opens and confirms the raze question, waits for clearing, and
 * checks the plants left, the cap and the last problem line. The second nested class holds state
 * shared by handlers and waits that record raze items, count outline flashes and let the camera
 * settle.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class RazeFullRun
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public bool touch;
            public SiteData site;

            bool CompostIsOff() => !controller.CompostOn;
            // The authority's hex record for a cell.
            JToken ConfirmedHex(SiteData.Cell c) => Torlavex.Net.WorldCells.Hex(controller.ConfirmedWorld, c.index);
            // Open ground holding only wild grass.
            bool OnlyWildGrass(SiteData.Cell c) => IsOpen(c) && SiteRules.Residents(ConfirmedHex(c)).Count == 0 && GroundCoverSlots.WildCover(c, ConfirmedHex(c)).Count > 0;
            // Plants on a cell, wild grass included.
            int PlantsOn(SiteData.Cell c) => SiteRules.Residents(ConfirmedHex(c)).Count + GroundCoverSlots.WildCover(c, ConfirmedHex(c)).Count;
            bool HasNoPlants(SiteData.Cell c) => PlantsOn(c) == 0;
            // Green waste held now, and what the store holds at most, in tenths.
            long GreenWaste() => GameplayConfig.WorldValues(controller.ConfirmedWorld) is { } values
                ? Materials.CompostNow(controller.ConfirmedWorld, controller.ServerNowMs, values).clippings : 0;
            long cap => GameplayConfig.WorldValues(controller.ConfirmedWorld) is { } values && values.TryGetValue("clippings.capTenths", out var most) ? most : 0;
            bool NothingPending() => controller.Session.Pending.Count == 0;
            // Waits until no session work is pending, or the time runs out.
            IEnumerator WaitUntilIdle(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (!NothingPending() && Time.realtimeSinceStartup < until) yield return null;
            }

            internal IEnumerator Walk()
            {
                // The checks below expect the waste to stay once razing starts, so the switch is
                // confirmed first; WaitFor gives it up to 10 seconds.
                controller.SetCompost(false);
                yield return WaitFor(CompostIsOff, 10f);
                test.Check(!controller.CompostOn, "raze full: the compost bin is off, so the green waste stays");

                // The start hex is the first cell passing Predicates.Shared.IsFreeBareCellForRaze after
                // ordering by Predicates.Shared.RazeCellDistanceSquared; if none exists, the check fails and
                // the run stops.
                SiteData.Cell centre = site.cells.Where(Predicates.Shared.IsFreeBareCellForRaze).OrderBy<SiteData.Cell, float>(Predicates.Shared.RazeCellDistanceSquared).FirstOrDefault();
                test.Check(centre != null, "raze full: found an open hex to start from");
                if (centre == null)
                {
                    yield break;
                }

                // Squared distance orders the cells without a square root: a cell 3 across and 4
                // along from centre sorts at 25, ahead of one 5 across and 1 along at 26.
                List<SiteData.Cell> grass = site.cells
                    .Where(OnlyWildGrass)
                    .OrderBy<SiteData.Cell, float>(c => (c.x - centre.x) * (c.x - centre.x) + (c.z - centre.z) * (c.z - centre.z))
                    .ToList();
                // Eight hexes are set aside and the rest fill the store, so the run stops when
                // fewer than 80 are found.
                test.Check(grass.Count >= 80, $"raze full: wild grass hexes to fill the green waste and raze ({grass.Count})");
                if (grass.Count < 80)
                {
                    yield break;
                }

                // The nearest eight are never razed in the filling loop: kept[0] is plain grass,
                // kept[1] to kept[5] form the five-hex job, kept[6] and kept[7] get plantings.
                List<SiteData.Cell> kept = grass.Take(8).ToList();
                foreach (SiteData.Cell cell in grass.Skip(8))
                {
                    // The test runs before each submit, so filling stops once GreenWaste() reaches cap;
                    // if the remaining hexes never get there, the loop simply ends and the check
                    // after it fails.
                    if (GreenWaste() >= cap)
                    {
                        break;
                    }
                    controller.Submit(new JObject
                    {
                        ["type"] = "raze",
                        ["cell"] = cell.index,
                        ["target"] = "all"
                    }, null, true);
                    // Waiting on WaitUntilIdle after each submit keeps the razes one at a time.
                    yield return WaitUntilIdle(15f);
                }

                yield return WaitFor(NothingPending, 10f);
                // The equality expects the store to settle exactly at cap, not above it.
                test.Check(GreenWaste() == cap, "raze full: the green waste is at its cap (" + Materials.Tenths(GreenWaste()) + " of " + Materials.Tenths(cap) + ")");

                SiteData.Cell lone = kept[6];
                SiteData.Cell mixed = kept[7];
                // Both species are seeded through DevAction before the plant submits that use
                // them.
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed",
                    ["species"] = "ilima",
                    ["amount"] = 10
                });
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed",
                    ["species"] = "kiawe",
                    ["amount"] = 10
                });
                yield return WaitUntilIdle(15f);

                // Each hex is razed, then given an ʻilima at a random spot; only mixed also gets a
                // centred kiawe, which gives the 1 and 2 residents expected below.
                foreach (SiteData.Cell cell in new[] { lone, mixed })
                {
                    controller.Submit(new JObject
                    {
                        ["type"] = "raze",
                        ["cell"] = cell.index,
                        ["target"] = "all"
                    }, null, true);
                    controller.Submit(new JObject
                    {
                        ["type"] = "plant",
                        ["cell"] = cell.index,
                        ["species"] = "ilima",
                        ["placement"] = "random"
                    }, null, true);
                }
                controller.Submit(new JObject
                {
                    ["type"] = "plant",
                    ["cell"] = mixed.index,
                    ["species"] = "kiawe",
                    ["placement"] = "centered"
                }, null, true);
                yield return WaitUntilIdle(15f);

                // The Check repeats the condition after WaitFor, so running out the 10 seconds is
                // recorded as a failure.
                yield return WaitFor(() => SiteRules.Residents(ConfirmedHex(lone)).Count() == 1 && SiteRules.Residents(ConfirmedHex(mixed)).Count() == 2, 10f);
                test.Check(SiteRules.Residents(ConfirmedHex(lone)).Count() == 1 && SiteRules.Residents(ConfirmedHex(mixed)).Count() == 2, $"raze full: an ʻilima stands alone and an ʻilima with a kiawe ({SiteRules.Residents(ConfirmedHex(lone)).Count()}, {SiteRules.Residents(ConfirmedHex(mixed)).Count()} plants)");
                // Planting on and razing these two hexes must leave the store at cap.
                test.Check(GreenWaste() == cap, "raze full: the green waste is still at its cap (" + Materials.Tenths(GreenWaste()) + ")");

                // The cases run in this order on kept hexes; only the mixed case captures its open
                // question, and rfull-2-after is taken once that case has finished.
                yield return RazeFullCase("a hex of wild grass", new[] { kept[0] }, null);
                yield return RazeFullCase("a native ʻilima ground cover", new[] { lone }, null);
                yield return RazeFullCase("an ʻilima with a kiawe", new[] { mixed }, "rfull-1-question");
                yield return test.Snapshot("rfull-2-after");
                yield return RazeFullCase("five hexes of wild grass as one job", kept.Skip(1).Take(5).ToList(), null);
            }

            /// <summary>
            /// Runs one raze through the player's input path and checks its outcome; cells must
            /// hold at least one hex because cells[0] is read, and capture names a snapshot of the
            /// open question when not null.
            /// </summary>
            internal IEnumerator RazeFullCase(string name, IReadOnlyList<SiteData.Cell> cells, string capture)
            {
                // PlantsOn gives the plants on a cell; a zero sum fails the check, but the case still
                // runs.
                int plants = cells.Sum(PlantsOn);
                test.Check(plants > 0, $"raze full: {name}: plants to raze ({plants})");
                SiteData.Cell first = cells[0];
                test.bootstrap.CameraController.Frame(SiteFrame.ToUnity(first.x, test.bootstrap.GroundY(first.x, first.z) + 2f, first.z), LevelColourPlantElevation, 0.6f, CloseLookDown);
                // A realtime wait is not slowed or stopped by Time.timeScale.
                yield return new WaitForSecondsRealtime(ClickRiseRatio);

                // Taken before any input, so the last check can tell whether this case raised a
                // new problem.
                int problems = controller.ProblemSequence;
                // The mission panel is checked on touch both here and after selecting, since it
                // can cover the tap targets at either point.
                if (touch && test.bootstrap.Interface.NewMissionShown)
                {
                    test.bootstrap.Interface.CloseNewMissionForTest();
                    yield return Frames(4);
                }

                // Several hexes are selected directly; a single hex goes through a tap or click at
                // its screen position.
                if (cells.Count > 1)
                {
                    controller.ApplySelection(cells.Select(c => c.index).ToList(), SiteController.SelectOp.Replace, true);
                }
                else if (touch)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return test.Tap(test.NextInterfaceTouch(), test.ScreenOf(first));
                }
                else
                {
                    yield return test.Click(test.ScreenOf(first));
                }
                yield return new WaitForSecondsRealtime(0.5f);

                // Every cell must be selected; the message lists the actual selection for
                // comparison.
                test.Check(cells.All(c => controller.Selection.Contains(c.index)), "raze full: " + name + ": the hexes are selected (" + string.Join(", ", controller.Selection) + ")");
                if (touch && test.bootstrap.Interface.NewMissionShown)
                {
                    test.bootstrap.Interface.CloseNewMissionForTest();
                    yield return Frames(4);
                }

                // On keyboard the same key opens the question here and confirms it below; on touch
                // the frame-raze element is tapped.
                if (touch)
                {
                    yield return test.TapInterface(test.InterfaceElementAny(e => e.name == "frame-raze"), "Raze", false, true);
                }
                else
                {
                    yield return test.PressKey((Key)PhotoGridWide);
                    yield return Frames(4);
                }

                // A non-null PendingRaze marks the question as open, and only then is the view
                // model built from the controller.
                yield return WaitFor(() => controller.PendingRaze != null, 5f);
                RazeConfirmationView razeConfirmation = SiteViewModel.Build(controller).RazeConfirmation;
                test.Check(razeConfirmation != null && razeConfirmation.CanApply, "raze full: " + name + ": the raze question offers the raze (\"" + razeConfirmation?.RazedLine + "\")");
                // Passes when there is no view or when GainText mentions neither "full" nor "adds
                // none"; a null GainText also passes, because comparing the null result with true
                // gives false.
                test.Check(razeConfirmation == null || (razeConfirmation.GainText?.Contains("full") != true && razeConfirmation.GainText?.Contains("adds none") != true), "raze full: " + name + ": the question says nothing about the full green waste (\"" + razeConfirmation?.GainText + "\")");
                if (capture != null)
                {
                    yield return test.Snapshot(capture);
                }

                if (touch)
                {
                    // With Hud.Frame5 the confirm control is the frame-raze Button itself;
                    // otherwise it is the element with the fr-raze-ok class.
                    yield return test.TapInterface(Torlavex.UI.Hud.Frame5
                        ? test.InterfaceElementAny(e => e is Button && e.name == "frame-raze")
                        : test.InterfaceElementAny(e => e.ClassListContains("fr-raze-ok")), "Yes, Raze", true, true);
                }
                else
                {
                    yield return test.PressKey((Key)PhotoGridWide);
                    yield return Frames(4);
                }

                // The timeout grows with the hex count: 18 seconds for one hex, 30 for five.
                yield return WaitFor(() => cells.All(HasNoPlants), 15f + 3f * cells.Count);
                test.Check(cells.All(c => PlantsOn(c) == 0), "raze full: " + name + ": every plant and its wild grass is razed (" + string.Join(", ", cells.Select(c => $"{c.index} {PlantsOn(c)} left")) + ")");
                test.Check(GreenWaste() == cap, "raze full: " + name + ": the green waste stays at its cap; the excess is discarded (" + Materials.Tenths(GreenWaste()) + ")");
                // Passes when no new problem was raised, or when the latest problem line does not
                // mention "full"; a null LastProblem counts as not mentioning it.
                test.Check(controller.ProblemSequence == problems || !(controller.LastProblem?.Contains("full") ?? false), $"raze full: {name}: no line says a store is full (\"{controller.LastProblem}\")");
                // An empty Set clears the selection so the next case starts with nothing selected.
                controller.ApplySelection(new List<string>(), SiteController.SelectOp.Replace, true);
                yield return Frames(4);
            }
        }

        private sealed partial class RazeKindsRun
        {
            public SiteData site;

            public SiteController controller;

            /// <summary>
            /// One tuple per completed raze item: job id, item index, cell index or null, and the
            /// CellContents result or null.
            /// </summary>
            public List<(string job, int item, string hex, List<string> residents)> sounds;

            /// <summary>
            /// Incremented once per outline flash by CountFlash, whatever cells flashed.
            /// </summary>
            public int flashes;

            public PlayerSelfTest checks;

            public int cases;

            public Torlavex.Live.WorldView view;

            public List<string> silent;

            public List<SiteData.Cell> ring;

            public HashSet<string> taken;

            public List<(SiteData.Cell, string, int)> plan;

            public SiteData.Cell area;

            public SiteData.Cell mixed;

            public string koaInMixed;

            public string mixedQuestion;

            public string mixedRazes;

            public SiteData.Cell mixed2;

            public string kiawe2;

            public List<SiteData.Cell> mass;

            /// <summary>
            /// Non-raze jobs are ignored; an index past Items still records an entry, with a null
            /// cell index and a null list.
            /// </summary>
            internal void RecordRazeItem(JobHandle handle, int index)
            {
                if (handle.Verb != JobVerb.Raze)
                {
                    return;
                }
                IReadOnlyList<string> items = handle.Items;
                string cellIndex = index < items.Count ? items[index] : null;
                List<string> found = cellIndex != null && site.CellsByIndex.TryGetValue(cellIndex, out SiteData.Cell cell)
                    ? CellContents(controller.ConfirmedWorld, cell)
                    : null;
                sounds.Add((handle.Id, index, cellIndex, found));
            }

            internal void CountFlash(IReadOnlyList<SiteData.Cell> flashed)
            {
                flashes++;
            }

            /// <summary>
            /// Detaches both handlers; removing a delegate that is not subscribed leaves the event
            /// unchanged.
            /// </summary>
            internal void StopListening()
            {
                controller.OutlineFlash -= CountFlash;
                controller.Jobs.ItemCompleted -= RecordRazeItem;
            }

            /// <summary>
            /// Returns as soon as no session work is pending or the time runs out, without telling
            /// which happened.
            /// </summary>
            internal IEnumerator WaitUntilIdle(float seconds = 15f)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
            }

            internal void LookAtCell(SiteData.Cell cell)
            {
                checks.bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, checks.bootstrap.GroundY(cell.x, cell.z) + 2f, cell.z), LevelColourPlantElevation, 0.6f, CloseLookDown);
            }

            /// <summary>
            /// Samples the camera every five frames and stops once it moves less than 0.001 units
            /// between samples (squared 1e-6), or after 8 seconds.
            /// </summary>
            internal IEnumerator WaitForSettledCamera()
            {
                Transform cam = checks.bootstrap.CameraController.transform;
                Vector3 last = cam.position;
                float until = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < until)
                {
                    yield return Frames(5);
                    if ((cam.position - last).sqrMagnitude < 1e-06f)
                    {
                        break;
                    }
                    last = cam.position;
                }
            }

            /// <summary>
            /// Looks up the same CellContents result that RecordRazeItem records, but for a cell given directly.
            /// </summary>
            internal List<string> ConfirmedResidents(SiteData.Cell c)
            {
                return CellContents(controller.ConfirmedWorld, c);
            }
        }
    }
}
