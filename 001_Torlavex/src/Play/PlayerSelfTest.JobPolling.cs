/*
 * Helper closures for the player self-test coroutines. They snapshot job handles before an action
 * and then poll for new jobs by verb. They check whether those jobs are running or cancelled
 * against the server clock, and pick candidate cells from the confirmed world state. They also
 * move the camera and wait for it to stop. Each object carries fields that the coroutine must fill
 * before any predicate is polled: `before` must be captured before the action, and `from` and
 * `brushed` must be set before `Candidate`. The polled predicates also assign fields such as
 * `jobA`, `planting` and `fertilize`, so one call both waits and records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        private sealed partial class PlantPairRun {
            public CameraControl.SiteCameraController camera;
            public SiteController controller;

            public Torlavex.Play.JobHandle jobA;
            public Torlavex.Play.JobHandle jobB;
            // The two hexes planted, what, the jobs that stood before, and the clearance hex B keeps.
            public PlayerSelfTest test;
            public SiteData.Cell hexA, hexB;
            public string species;
            public HashSet<JobHandle> before;
            public float clear;
            // Which cells a ring may grow into.
            public Func<SiteData.Cell, bool> mayGrowInto;

            /// <summary>
            /// Takes the last handle that is absent from the `before` snapshot, has the Plant verb
            /// and lists this cell's index. It returns null until such a job appears, so callers
            /// can poll it.
            /// </summary>
            internal JobHandle NewPlantJob(SiteData.Cell cell) {
                return controller.Jobs.Handles.LastOrDefault(h => !before.Contains(h) && h.Verb == JobVerb.Plant && h.Items.Contains(cell.index));
            }

            /// <summary>
            /// The assignment inside the test records `jobA` on the same call that ends the wait.
            /// </summary>
            internal bool FoundJobA() {
                return (jobA = NewPlantJob(hexA)) != null;
            }

            internal bool CameraSettled() {
                return ((ISiteCamera)camera).Settled;
            }

            internal bool FoundJobB() {
                return (jobB = NewPlantJob(hexB)) != null;
            }

            /// <summary>
            /// True only when both cells pass the `Planted` check for `species`; one planted
            /// cell is not enough.
            /// </summary>
            internal bool BothPlanted() {
                return test.Planted(hexA, species) && test.Planted(hexB, species);
            }
        }

        private sealed class CellClearance {
            public SiteData.Cell c;
            public PlantPairRun scope;

            /// <summary>
            /// Compares the tuple's point with the cell's x,z in the ground plane. For example,
            /// point (0,0) and a cell at (3,4) are 5 apart, which passes only when `scope.clear` is
            /// 5 or less.
            /// </summary>
            internal bool FarEnough((string, Vector2) a) {
                return Vector2.Distance(a.Item2, new Vector2(c.x, c.z)) >= scope.clear;
            }
        }

        private sealed class NextRing {
            public HashSet<SiteData.Cell> next;
            public PlantPairRun scope;

            /// <summary>
            /// Rejects cells already in `next` before applying `scope.mayGrowInto`, so a cell is never
            /// added to the ring twice.
            /// </summary>
            internal bool Fresh(SiteData.Cell c) {
                return !next.Contains(c) && scope.mayGrowInto(c);
            }
        }

        private sealed class FertilizeRun {
            public SiteController controller;
            public SiteData site;
            public PlayerSelfTest owner;
            public SiteData.Cell from;
            public List<SiteData.Cell> brushed;
            public HashSet<JobHandle> before;
            public JobHandle planting;
            public JobHandle fertilize;
            public List<JobHandle> fertilizes;
            public List<JobHandle> runningAtCancel;

            internal long NowMs() {
                return controller.ServerNowMs;
            }

            internal SiteData.Cell CellById(string id) {
                return site.CellsByIndex.GetValueOrDefault(id);
            }

            internal bool Fertilized(SiteData.Cell c) {
                // A missing hex or a missing flag yields null, and `null == true` is false, so
                // such cells count as not fertilized.
                return (bool?)WorldCells.Hex(owner.World, c.index)?["fertilized"] == true;
            }

            internal List<SiteData.Cell> Brushable(SiteData.Cell c) {
                // Takes the radius-1 brush around `c` and keeps only cells that pass `Clean`.
                return HexSelection.Brush(c, 1, site).Where(Clean).ToList();
            }

            internal bool Clean(SiteData.Cell h) {
                return h.pasture == null && owner.Empty(h) && !Fertilized(h);
            }

            internal bool Candidate(SiteData.Cell c) {
                // A candidate must be bare plantable ground with no infrastructure, canopies or
                // exclusions, hold no plants, and not yet be fertilized.
                if (SoilValue.BarePlantable(c) && c.infrastructure.Count == 0 && c.canopies.Count == 0
                    && (c.exclusions == null || c.exclusions.Count == 0)
                    && owner.Empty(c) && !Fertilized(c)) {
                    float d = MetresApart(c, from);
                    // The distance from `from` must lie between `LevelColourPlantElevation` and 45
                    // m. The cell must also be at least `SkyDayTurnSeconds` from every brushed
                    // cell; when `brushed` is empty, `All` is true.
                    if (d >= LevelColourPlantElevation && d <= 45f) {
                        return brushed.All(b => MetresApart(c, b) >= SkyDayTurnSeconds);
                    }
                }
                return false;
            }

            internal float OffTarget(SiteData.Cell c) {
                // Lower scores are closer to 37.5 m; a cell 40 m from `from` scores 2.5, and one
                // 35 m away also scores 2.5.
                return Mathf.Abs(MetresApart(c, from) - 37.5f);
            }

            internal List<JobHandle> NewJobs(JobVerb verb) {
                // Only handles created after the `before` snapshot count, so the snapshot must be
                // taken before the triggering action.
                return controller.Jobs.Handles.Where(h => !before.Contains(h) && h.Verb == verb).ToList();
            }

            internal bool FoundPlanting() {
                return (planting = NewJobs(JobVerb.Plant).LastOrDefault()) != null;
            }

            internal bool FertilizeRunning() {
                // `fertilize` is assigned even when the job is not yet running, because the
                // running check follows the assignment.
                return (fertilize = NewJobs(JobVerb.Fertilize).FirstOrDefault()) != null && fertilize.RunningAt(NowMs());
            }

            internal bool TwoFertilizes() {
                return NewJobs(JobVerb.Fertilize).Count >= 2;
            }

            internal long MsToLastFertilize() {
                // Takes the last scheduled completion of each uncancelled fertilize job that has
                // times, then subtracts server now. With completions at 12000 and 15000 and now at
                // 10000, the result is 5000. If no job qualifies, the result is -now, and any
                // negative result means the work has already passed.
                return fertilizes
                    .Where(f => !f.CancelledAtMs.HasValue && f.Times.Count > 0)
                    .Select(f => f.Times.CompletesAt(f.Times.Count - 1))
                    .DefaultIfEmpty(0L)
                    .Max() - NowMs();
            }

            internal bool Running(JobHandle f) {
                return f.RunningAt(NowMs());
            }

            internal bool AllCancelled() {
                // Vacuously true when `runningAtCancel` is empty.
                return runningAtCancel.All(f => f.CancelledAtMs.HasValue);
            }
        }

        /// <summary>
        /// Tracks the three outcomes that count as a settled cancel of `run.planting`: the job was
        /// cancelled, the cancel was rejected because the job had finished, or the job had ended
        /// before the click.
        /// </summary>
        private sealed class TouchJobShapeProbe {
            internal bool finishedInFlight, endedBeforeClick;
            public FertilizeRun run;

            internal void OnResult(JObject action, bool accepted, string reason) {
                // Matches only a rejected `job.cancel` aimed at this planting job with reason
                // "job-finished". A rejection for any other reason leaves the flag unset.
                if (!accepted && (string)action["type"] == "job.cancel" && (string)action["job"] == run.planting.Id && reason == "job-finished") {
                    finishedInFlight = true;
                }
            }

            internal void BeforeClick() {
                // Records that the planting was neither cancelled nor still running when the click
                // came, so a later rejected cancel is expected.
                if (!run.planting.CancelledAtMs.HasValue && !run.planting.RunningAt(run.NowMs())) {
                    endedBeforeClick = true;
                }
            }

            internal bool Settled() {
                return run.planting.CancelledAtMs.HasValue || finishedInFlight || endedBeforeClick;
            }
        }

        private sealed class CollectRun {
            public SiteController controller;
            public PlayerSelfTest owner;
            public JobHandle collect;
            public HashSet<JobHandle> before;

            internal long NowMs() {
                return controller.ServerNowMs;
            }

            internal bool Collectable(SiteData.Cell c) {
                // A cell qualifies only if it is not pasture, holds seeds, has no goats, and the
                // current collect filter would yield at least one seed from it.
                return c.pasture == null && owner.SeedsIn(c) > 0 && controller.GoatsInCell(c.index) == 0
                    && SiteRules.CollectByFilter(owner.World, c, controller.CollectFilter, controller.Catalog).Seeds > 0;
            }

            internal bool TwoCollectable() {
                // Rescans every site cell on each poll.
                return owner.bootstrap.Site.cells.Count(Collectable) >= 2;
            }

            internal bool FoundCollect() {
                // Records the newest collect job after the snapshot, and succeeds only once that
                // job is running at server now.
                return (collect = controller.Jobs.Handles.LastOrDefault(IsNewCollect)) != null && collect.RunningAt(NowMs());
            }

            internal bool IsNewCollect(JobHandle h) {
                return !before.Contains(h) && h.Verb == JobVerb.Collect;
            }

            internal long MsToLastCollect() {
                // Unlike the fertilize version, this scans all collect handles, not just new ones,
                // and so also waits on collect jobs from before the snapshot.
                return controller.Jobs.Handles
                    .Where(h => h.Verb == JobVerb.Collect && !h.CancelledAtMs.HasValue && h.Times.Count > 0)
                    .Select(h => h.Times.CompletesAt(h.Times.Count - 1))
                    .DefaultIfEmpty(0L)
                    .Max() - NowMs();
            }
        }

        private sealed partial class PouchPlantScope {
            public int shot;
            public PlayerSelfTest owner;
            public string layout;
            public InterfaceLayout.Profile? device;
            public Hud hud;
            public SiteCameraController camera;
            public SiteController controller;
            public PouchSlotView slot;
            public string species;
            public SpeciesCatalog.Entry entry;
            public List<SiteData.Cell> framed;
            public SiteData.Cell held;
            public SiteData.Cell tapped;
            public List<SiteData.Cell> toolHexes;
            public bool clicked;
            public List<SiteData.Cell> selectHexes;
            /// <summary>
            /// Baseline `SoftNoCount`, which `SoftNoRaised` compares against.
            /// </summary>
            public int softNo;

            internal IEnumerator FrameCells(IReadOnlyList<SiteData.Cell> cells, float distance, float pitch, float nearer = 0f) {
                // Throws on an empty list, because LINQ `Average` has no value for an empty
                // sequence.
                float x = cells.Average(c => c.x);
                float z = cells.Average(c => c.z);
                // Aims 1 m above the ground height at the cells' mean x,z.
                Vector3 target = SiteFrame.ToUnity(x, owner.bootstrap.GroundY(x, z) + 1f, z);
                if (nearer > 0f) {
                    // Shifts the target toward the camera along its horizontal facing by `nearer`
                    // metres.
                    target -= Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized * nearer;
                }
                camera.Frame(target, distance, pitch, 0f);
                // Real time is used, so a changed time scale does not stretch the five-second
                // limit.
                float deadline = Time.realtimeSinceStartup + 5f;
                Vector3 last = camera.transform.position;
                yield return Frames(3);
                // Keeps checking every three frames until the camera moves 0.01 or less between
                // checks, or until the deadline passes. It then gives half a second more before
                // returning.
                while (Time.realtimeSinceStartup < deadline && Vector3.Distance(last, camera.transform.position) > 0.01f) {
                    last = camera.transform.position;
                    yield return Frames(3);
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }

            internal bool PlantingRunning() {
                // Counts any running plant job, not only new ones.
                return controller.Jobs.Handles.Any(h => h.Verb == JobVerb.Plant && h.RunningAt(controller.ServerNowMs));
            }

            internal IEnumerator Quiesce() {
                // Waits up to 20 s for both an empty pending queue and no running planting.
                yield return WaitFor(() => controller.Session.Pending.Count == 0 && !PlantingRunning(), 20f);
            }

            internal string PendingText() {
                return "pending [" + string.Join(", ", controller.Session.Pending.Select(c => (string)c["type"]))
                    + "]; plant jobs [" + owner.PlantJobsText() + "]";
            }

            internal double OffsetFromCentre(SiteData.Cell cell, string id) {
                // Finds the resident with this id in the confirmed hex.
                JToken position = SiteRules.Residents(WorldCells.Hex(controller.ConfirmedWorld, cell.index))
                    .FirstOrDefault(p => (string)p["id"] == id)?["position"];
                // Missing coordinates count as 0; x = 3 and z = 4 give an offset of 5.
                double x = (double?)position?["x"] ?? 0d;
                double z = (double?)position?["z"] ?? 0d;
                return Math.Sqrt(x * x + z * z);
            }

            internal bool Reachable(SiteData.Cell cell) {
                // The cell's screen point must not fall on interface, and the cell picked at that
                // point must be this same cell.
                return !hud.InterfaceAt(owner.ScreenOf(cell))
                    && controller.CellAt(owner.ScreenOf(cell))?.index == cell.index;
            }

            internal bool StockedAndFramed(PouchSlotView p) {
                return p.Seeds >= 8 && owner.FrameCell($"frame-slot-{p.Index}") != null;
            }

            internal bool Framed(PouchSlotView p) {
                return owner.FrameCell($"frame-slot-{p.Index}") != null;
            }

            internal bool Restocked() {
                // Reads a fresh view model on each poll. `First` throws if the slot is no longer
                // in the pouch.
                return controller.Session.Pending.Count == 0
                    && owner.ViewModelNow().Pouch.First(IsSlot).Seeds >= 8;
            }

            internal bool IsSlot(PouchSlotView p) {
                return p.Index == slot.Index;
            }

            internal List<string> PlantedIds(SiteData.Cell cell) {
                // Residents flagged `preExisting` are skipped, so only plants of the test species
                // placed during play count.
                return SiteRules.Residents(WorldCells.Hex(controller.ConfirmedWorld, cell.index))
                    .Where(p => (bool?)p["preExisting"] != true && (string)p["species"] == species)
                    .Select(p => (string)p["id"])
                    .ToList();
            }

            internal bool FreeForPlanting(SiteData.Cell c) {
                // The null check also rejects neighbour ids missing from `CellsByIndex`. Both the
                // centered and the random placement must return no feedback.
                return c != null && c.pasture == null && c.infrastructure.Count == 0
                    && (c.exclusions == null || c.exclusions.Count == 0)
                    && !owner.NearAmbientAnimal(c)
                    && controller.GoatsInCell(c.index) == 0
                    && !controller.IsPost(c.index)
                    && owner.ConfirmedPlantIds(c).Count == 0
                    && SiteRules.PlantFeedback(owner.bootstrap.Site, owner.World, c, entry, "centered", controller.ServerNowMs) == null
                    && SiteRules.PlantFeedback(owner.bootstrap.Site, owner.World, c, entry, "random", controller.ServerNowMs) == null;
            }

            internal List<SiteData.Cell> GroupAround(SiteData.Cell cell, int count) {
                // The given cell always comes first even if it is not free. The result can be
                // shorter than `count`: asking for 3 with one free neighbour gives 2 cells.
                return new[] { cell }
                    .Concat(cell.neighbors
                        .Select(n => owner.bootstrap.Site.CellsByIndex.GetValueOrDefault(n))
                        .Where(FreeForPlanting))
                    .Take(count)
                    .ToList();
            }

            internal List<SiteData.Cell> Pair(SiteData.Cell c) {
                return GroupAround(c, 2);
            }

            internal List<SiteData.Cell> Trio(SiteData.Cell c) {
                return GroupAround(c, 3);
            }

            internal string ReachText(SiteData.Cell c) {
                return $"{c.index}: {Reachable(c)}";
            }

            internal bool HeldPlanted() {
                return PlantedIds(held).Count > 0;
            }

            internal bool TappedPlanted() {
                return PlantedIds(tapped).Count > 0;
            }

            internal float TallestSeedling(SiteData.Cell cell) {
                // Returns 0 when the cell has no touch shapes.
                return controller.TouchPlantShapes(cell).Select(t => t.Item4).DefaultIfEmpty(0f).Max();
            }

            internal bool ClearOfTools(List<SiteData.Cell> g) {
                return !g.Intersect(toolHexes).Any();
            }

            internal void OnClick() {
                clicked = true;
            }

            internal bool SelectDoneOrBusy() {
                // Any pending command, running planting or planted selected cell means the select
                // action has taken effect.
                return controller.Session.Pending.Count > 0 || PlantingRunning() || selectHexes.Any(HasPlants);
            }

            internal bool HasPlants(SiteData.Cell c) {
                return PlantedIds(c).Count > 0;
            }

            internal bool AllSelectedPlanted() {
                return selectHexes.All(HasPlants);
            }

            internal int PlantCount(SiteData.Cell c) {
                return PlantedIds(c).Count;
            }

            internal bool SoftNoRaised() {
                // True once `SoftNoCount` passes the value stored in `softNo`.
                return controller.SoftNoCount > softNo;
            }
        }
    }
}
