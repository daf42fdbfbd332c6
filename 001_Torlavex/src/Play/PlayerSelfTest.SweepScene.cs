/*
 * Provides the probes and small actions that a coroutine-driven self-test polls against the live
 * world, HUD and site controller. The SweepScene part answers questions about queued actions,
 * running jobs, seeds, residents, regrowth and the fertilized flag, and it starts fertilize jobs
 * and frames the camera. Small holder classes bundle state with the predicates that read it, and
 * their public fields must be set before their methods run. Most predicates recompute from the
 * current world on every call, so their answers change as server replies arrive. CompostRun keeps
 * the player's raze filter, confirmation, compost and god settings so that Restore can put them
 * back after the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class SweepScene
        {
            public Torlavex.World.SiteData site;

            public PlayerSelfTest owner;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            // The first raze job, the plants and raze times from before the regrowth, and the fertilize sets.
            public JobHandle first;
            public HashSet<string> beforeRaze;
            public Dictionary<string, long> razedAt;
            public HashSet<SiteData.Cell> bigSet;
            public List<SiteData.Cell> tailCells;
            HashSet<string> projectIds;

            // An inner hex: all six neighbours are the project's.
            internal bool IsSweepCandidate(SiteData.Cell c)
            {
                projectIds ??= new HashSet<string>(site.ProjectCells.Select(p => p.index));
                return c.neighbors != null && c.neighbors.Count == 6 && c.neighbors.All(projectIds.Contains);
            }

            internal IEnumerator WaitForQuiet()
            {
                // Passes WaitFor a check that the session has no queued actions, with a 10 second
                // limit; what happens on timeout is up to WaitFor.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            }

            internal void FrameOn(SiteData.Cell cell, float distance)
            {
                // The target sits 4 units above the ground height at the cell's x,z and is
                // converted into Unity space; the last argument, -1.2, is in the place where
                // StandAt passes a yaw.
                owner.bootstrap.CameraController.Frame(
                    SiteFrame.ToUnity(cell.x, owner.bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z),
                    distance, 0.95f, -1.2f);
            }

            internal JobHandle Job(string id)
            {
                return controller.Jobs.Find(id);
            }

            internal string LoopState(Verb verb)
            {
                // Formats a verb's HUD progress loop as text for test reports: a busy loop with 3
                // of 10 done gives "busy 3/10", and a verb with no loop gives "none".
                ProgressLoop loop = hud.LoopOf(verb);
                if (loop == null)
                    return "none";
                return string.Format("{0} {1}/{2}", loop.Busy ? "busy" : "idle", loop.Done, loop.Total);
            }

            internal long ServerNow()
            {
                return controller.ServerNowMs;
            }

            internal bool AnyRunning()
            {
                // Compares against the server clock rather than the local one, so that job timing
                // is read on the same timeline as the server's timestamps.
                return controller.Jobs.Handles.Any(job => job.RunningAt(ServerNow()));
            }

            internal bool IdleAtStart()
            {
                // IdleAtStart, IdleAfterRaze, IdleBeforeRegrowth and IdleAfterFertilizing all just
                // negate AnyRunning; they differ only in name.
                return !AnyRunning();
            }

            internal bool FilterIsAll()
            {
                return controller.CollectFilter == "all";
            }

            internal int SeedsAt(SiteData.Cell cell)
            {
                // Always counts with the "all" filter, whatever the player's current collect
                // filter is; SeededCandidate, HasSeeds, OutsideBigSet and StillHasSeeds each test
                // this count for at least one.
                return SiteRules.CollectByFilter(owner.World, cell, "all", controller.Catalog).Seeds;
            }

            internal bool SeededCandidate(SiteData.Cell c)
            {
                return IsSweepCandidate(c) && SeedsAt(c) >= 1;
            }

            internal bool HasSeeds(SiteData.Cell c)
            {
                return SeedsAt(c) >= 1;
            }

            internal bool OtherRazeJob(JobHandle job)
            {
                // first must already be set, because reading first.Id on a null throws.
                return job.Verb == JobVerb.Raze && job.Id != first.Id;
            }

            internal bool IdleAfterRaze()
            {
                return !AnyRunning();
            }

            internal IEnumerable<JObject> ResidentsOf(SiteData.Cell c)
            {
                return SiteRules.Residents(WorldCells.Hex(owner.World, c.index));
            }

            internal bool IdleBeforeRegrowth()
            {
                return !AnyRunning();
            }

            internal bool RegrewNaturally(SiteData.Cell c, JObject p)
            {
                // A resident counts as regrowth only if its origin is "natural", its id was not
                // present before the raze, and the cell has a recorded raze time; its plantedAt
                // must then be at or after that time. For a raze at 5000 ms, plantedAt 5200 passes
                // and 4800 fails. A missing plantedAt makes the lifted comparison false.
                if ((string)p["establishment"]?["origin"] == "natural" && !beforeRaze.Contains((string)p["id"])
                    && razedAt.TryGetValue(c.index, out long razed))
                    return (long?)p["plantedAt"] >= razed;
                return false;
            }

            internal IEnumerable<(SiteData.Cell, JObject)> ResidentsWithCell(SiteData.Cell c)
            {
                // Pairs each resident with its cell so that checks over many cells can run as one
                // flat sequence.
                return SiteRules.Residents(WorldCells.Hex(owner.World, c.index)).Select(p => (c, p));
            }

            internal bool NotRegrown((SiteData.Cell, JObject) x)
            {
                return !RegrewNaturally(x.Item1, x.Item2);
            }

            internal string DescribeResident((SiteData.Cell, JObject) x)
            {
                object species = x.Item2["species"];
                object id = x.Item2["id"];
                string index = x.Item1.index;
                // A missing origin is reported as "planted".
                string origin = (string)x.Item2["establishment"]?["origin"] ?? "planted";
                long? plantedAt = (long?)x.Item2["plantedAt"];
                // With no recorded raze, the offset is taken from 0, so plantedAt appears
                // unchanged; a missing plantedAt leaves the offset blank, because null minus a
                // long is null.
                long razed = razedAt.TryGetValue(x.Item1.index, out long at) ? at : 0L;
                return string.Format("{0} {1} in {2} ({3}, plantedAt {4} ms from its raze)",
                    species, id, index, origin, plantedAt - razed);
            }

            internal bool NotFertilized(SiteData.Cell c)
            {
                // A missing hex, a missing field or false all count as not fertilized;
                // StillNotFertilized is the same test, and Fertilized is its exact opposite.
                return (bool?)WorldCells.Hex(owner.World, c.index)?["fertilized"] != true;
            }

            internal JobHandle FertilizePart(List<SiteData.Cell> part)
            {
                // Sends one fertilize job that covers every cell of part, in list order.
                return controller.StartJob(JobVerb.Fertilize, part.Select(c => c.index).ToList(), null, false);
            }

            internal bool IdleAfterFertilizing()
            {
                return !AnyRunning();
            }

            internal bool Fertilized(SiteData.Cell c)
            {
                return (bool?)WorldCells.Hex(owner.World, c.index)?["fertilized"] == true;
            }

            internal bool OutsideBigSet(SiteData.Cell c)
            {
                // bigSet must already be filled; a cell qualifies only if it is a sweep candidate,
                // is not in bigSet and yields at least one seed.
                return IsSweepCandidate(c) && !bigSet.Contains(c) && SeedsAt(c) >= 1;
            }

            internal bool StillNotFertilized(SiteData.Cell c)
            {
                return (bool?)WorldCells.Hex(owner.World, c.index)?["fertilized"] != true;
            }

            internal JobHandle FertilizeTail(int i)
            {
                // Sends the i-th batch of 20 from tailCells: i=0 takes cells 0–19 and i=2 takes
                // 40–59. The last batch may be shorter, and an i past the end sends an empty list.
                return controller.StartJob(JobVerb.Fertilize,
                    tailCells.Skip(i * 20).Take(20).Select(c => c.index).ToList(), null, false);
            }

            internal bool CountsFit(out string why)
            {
                why = null;
                // Checks raze and then fertilize, and returns at the first failure with its reason
                // in why.
                foreach (Verb verb in new[] { Verb.Raze, Verb.Fertilize })
                {
                    Button button = hud.VerbButton(verb);
                    ProgressLoop loop = hud.LoopOf(verb);
                    Label count = button != null ? button.Q<Label>(className: "verb-count") : null;
                    // A missing button, loop or count label, or a hidden loop, fails at once.
                    if (button == null || loop == null || !loop.Visible || count == null)
                    {
                        why = string.Format("{0}: no loop or count", verb);
                        return false;
                    }
                    // Measures the text with no size limit, giving the width it needs rather than
                    // the width it was laid out or clipped to.
                    float needed = count.MeasureTextSize(count.text, 0f, VisualElement.MeasureMode.Undefined,
                        0f, VisualElement.MeasureMode.Undefined).x;
                    // The loop must match its button within 3 units in both width and height. Only
                    // when it does is the text tested, so each verb reports a single reason.
                    if (Mathf.Abs(loop.worldBound.width - button.worldBound.width) > 3f
                        || Mathf.Abs(loop.worldBound.height - button.worldBound.height) > 3f)
                    {
                        why = string.Format("{0}: the loop ({1:0}×{2:0}) does not cover its button ({3:0}×{4:0})",
                            verb, loop.worldBound.width, loop.worldBound.height,
                            button.worldBound.width, button.worldBound.height);
                    }
                    else if (needed > button.layout.width - 4f)
                    {
                        why = string.Format("{0}: \"{1}\" needs {2:0} pt in a {3:0} pt button",
                            verb, count.text, needed, button.layout.width);
                    }
                    if (why != null)
                        return false;
                }
                return true;
            }

            internal bool StillHasSeeds(SiteData.Cell c)
            {
                return SeedsAt(c) >= 1;
            }
        }

        private sealed class NearbyGroup
        {
            public SiteData.Cell center;
            public SweepScene scene;

            internal bool NearCentre(List<SiteData.Cell> g)
            {
                // Judges a group by its first cell only, so g must not be empty; that cell counts
                // as near when it lies within 7 hexes of center.
                return H3Path.GridDistance(center.index, g[0].index) < 8;
            }
        }

        private sealed class CellPair
        {
            public SiteData.Cell c;

            internal (SiteData.Cell, JObject) Pair(JObject p)
            {
                // Attaches the stored cell to a resident, for use in a Select.
                return (c, p);
            }
        }

        private sealed class VerbJobMatch
        {
            public Verb verb;
            public SweepScene scene;

            internal bool RunsVerb(JobHandle job)
            {
                // A job matches only while it is running at server time; Raze maps to
                // JobVerb.Raze, and every other verb maps to JobVerb.Fertilize.
                if (job.RunningAt(scene.ServerNow()))
                    return job.Verb == (verb == Verb.Raze ? JobVerb.Raze : JobVerb.Fertilize);
                return false;
            }
        }

        private sealed class FootbridgeWalk
        {
            public float length;
            public SiteGardenFeatures.Footbridge bridge;
            public Vector2 side;
            public Vector2 axis;
            public SiteCameraController camera;
            public PlayerSelfTest owner;

            internal bool IsDeck(EyeLevel.Obstacle o)
            {
                // Picks out the deck as a four-point ring whose first edge is at least the bridge
                // length less 0.1 and whose second edge is under 0.2. For length 6, edges of 5.95
                // and 0.15 match.
                return o.Ring.Length == 4
                    && Vector2.Distance(o.Ring[0], o.Ring[1]) > length - 0.1f
                    && Vector2.Distance(o.Ring[1], o.Ring[2]) < 0.2f;
            }

            internal float Across(Vector2 p)
            {
                // Across and Along project a site-plane point onto side and axis, measured from
                // bridge.From; if those are unit vectors, the results are signed distances, and
                // Along is 0 at From.
                return Vector2.Dot(p - bridge.From, side);
            }

            internal float Along(Vector2 p)
            {
                return Vector2.Dot(p - bridge.From, axis);
            }

            internal Vector2 CameraAt()
            {
                (float x, float z) = SiteFrame.FromUnity(camera.transform.position);
                // Converts the camera position back into site x,z, dropping the height.
                return new Vector2(x, z);
            }

            // The camera's yaw that looks along a direction on the site.
            static float YawToward(Vector2 facing) => Mathf.Atan2(-facing.x, -facing.y);

            internal void StandAt(Vector2 at, Vector2 facing)
            {
                // Puts the camera close in, at distance 3 and 4 units above the ground at the
                // point, turned toward facing.
                camera.Frame(SiteFrame.ToUnity(at.x, owner.bootstrap.GroundY(at.x, at.y) + 4f, at.y),
                    3f, 0.04f, YawToward(facing));
            }
        }

        private sealed class RoomWalk
        {
            public Vector2 centre;
            public SiteCameraController camera;
            public Func<float, float, float> stand;

            internal bool EnclosesCentre(EyeLevel.Obstacle o)
            {
                // Step obstacles never count, even when their ring contains centre.
                return !o.Step && EyeLevel.Inside(o.Ring, centre);
            }

            internal Vector2 CameraAt()
            {
                (float x, float z) = SiteFrame.FromUnity(camera.transform.position);
                return new Vector2(x, z);
            }
        }

        private sealed class FloorSamples
        {
            public CameraTrack track;
            public float closest;
            public int onFloor;
            public float lowest;
            public float highest;
            public RoomWalk room;

            internal void Sample()
            {
                // closest and lowest only shrink through Min and highest only grows through Max,
                // so the caller must start them at suitable extremes. Only samples within
                // HighlightPeriod of centre count as on the floor; for those, the height above
                // stand's value at the camera's x,z widens the low and high range.
                track.Sample();
                Vector2 at = room.CameraAt();
                float distance = Vector2.Distance(at, room.centre);
                closest = Mathf.Min(closest, distance);
                if (distance < HighlightPeriod)
                {
                    onFloor++;
                    float height = room.camera.transform.position.y - room.stand(at.x, at.y);
                    lowest = Mathf.Min(lowest, height);
                    highest = Mathf.Max(highest, height);
                }
            }
        }

        private sealed class TutorialRun
        {
            public SiteController controller;
            public SiteData site;
            public List<string> refusals;
            public List<string> toasts;

            internal bool Connected()
            {
                // A missing world or session counts as not connected.
                if (controller.World is not null)
                    return controller.Session?.Connected ?? false;
                return false;
            }

            internal bool Won()
            {
                // With no tutorial, Won is false.
                return controller.Tutorial?.Won == true;
            }

            internal SiteData.Cell CellAt(string hex)
            {
                return site.CellsByIndex[hex];
            }

            internal bool Settled()
            {
                // Settled and SettledAgain are the same test; unlike Connected, they need Session
                // to be non-null.
                return controller.Session.Pending.Count == 0;
            }

            internal bool SettledAgain()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool ConnectedAndWon()
            {
                if (controller.World is not null && (controller.Session?.Connected ?? false))
                    return controller.Tutorial?.Won == true;
                return false;
            }

            internal bool RazeAsksForAll()
            {
                // True only when the raze filter is "all" and confirmation is not skipped.
                return controller.RazeFilter == "all" && !controller.RazeSkipsConfirmation;
            }

            internal void OnAnswer(JObject action, bool accepted, string reason)
            {
                // Records each refused action as "type: reason" and ignores accepted answers.
                if (!accepted)
                    refusals.Add(string.Format("{0}: {1}", action["type"], reason));
            }

            internal void OnToast(string message)
            {
                toasts.Add(message);
            }

            internal bool Razeable(SiteData.Cell cell)
            {
                // A cell is razeable if it holds any plant or tree and the tutorial does not
                // lock raze there; with no tutorial, the lock check passes.
                return SiteRules.Entries(WorldCells.Hex(controller.World, cell.index)).Count > 0
                    && controller.Tutorial?.Locked(cell.index, "raze") != true;
            }

            internal int YardFirst(SiteData.Cell cell)
            {
                // A sort key that puts tutorial yard cells (0) ahead of the others (1) in
                // ascending order.
                return site.tutorial.yard.Contains(cell.index) ? 0 : 1;
            }
        }

        private sealed class FieldWalk
        {
            public SiteData site;
            public Func<JObject, SiteData.Cell, List<string>> ids;
            public SiteController controller;
            public List<SiteData.Cell> cells;
            public Dictionary<string, List<string>> before;
            public HashSet<string> left;
            public HashSet<string> back;
            public PlayerSelfTest owner;
            public float quietFrom;
            public Dictionary<string, string> leftOut;
            public int answers;

            internal bool Razeable(SiteData.Cell cell)
            {
                // The same as TutorialRun.Razeable, except that cells inside the field are
                // excluded and ids supplies the targets.
                return !site.InField(cell) && ids(controller.World, cell).Count > 0
                    && controller.Tutorial?.Locked(cell.index, "raze") != true;
            }

            internal List<string> IdsAt(SiteData.Cell cell)
            {
                return ids(controller.World, cell);
            }

            internal void Recount()
            {
                // Compares each cell's ids now with its before snapshot: an id that is now absent
                // goes into left, and one present again after being in left goes into back.
                // Repeated calls therefore catch ids that vanish and then return. before must hold
                // every cell's index, or the lookup throws.
                foreach (SiteData.Cell cell in cells)
                {
                    List<string> now = ids(controller.World, cell);
                    foreach (string id in before[cell.index])
                    {
                        if (!now.Contains(id))
                            left.Add(id);
                        else if (left.Contains(id))
                            back.Add(id);
                    }
                }
            }

            internal bool Quiet()
            {
                // Each call restarts the 4 second timer while the win sweep runs. If the sweep
                // ends at 10.0 s, quiet comes at 14.0 s, or sooner once a "tutorial-stay" element
                // appears. quietFrom must be set before the first call.
                if (owner.bootstrap.Interface.WinSweepRunningForTest)
                    quietFrom = Time.unscaledTime;
                return owner.InterfaceElement(e => e.ClassListContains("tutorial-stay")) != null
                    || Time.unscaledTime - quietFrom > 4f;
            }

            internal bool OpeningDone()
            {
                return !owner.bootstrap.Interface.FieldOpeningRunningForTest;
            }

            internal void OnDropped(JobHandle handle, IReadOnlyList<(string, string)> dropped)
            {
                // Keeps the latest reason for each dropped hex and skips null hexes.
                foreach ((string hex, string reason) in dropped)
                {
                    if (hex != null)
                        leftOut[hex] = reason;
                }
            }

            internal void OnAnswered(JobHandle handle, int sent, IReadOnlyList<(string, string)> dropped)
            {
                // Only counts answers; the dropped list is recorded by OnDropped.
                answers++;
            }

            internal bool OutsideField(SiteData.Cell cell)
            {
                return !site.InField(cell);
            }
        }

        private sealed partial class CompostRun
        {
            public WorldView view;
            public SiteController controller;
            public PlayerSelfTest owner;
            public IReadOnlyDictionary<string, long> values;
            public string filterBefore;
            public bool skipBefore;
            public bool compostBefore;
            public bool godBefore;
            public SiteData site;
            public long cap;
            public bool touch;

            internal bool Connected()
            {
                // Tests the world held by view, not by the controller.
                if (view?.World is not null)
                    return controller.Session?.Connected ?? false;
                return false;
            }

            internal bool NotGod()
            {
                return owner.World is not null && !GameplayConfig.God(owner.World);
            }

            internal long CompostNow()
            {
                // Keeps only the first item of the tuple that Materials.CompostNow returns at
                // server time.
                return Materials.CompostNow(owner.World, controller.ServerNowMs, values).Item1;
            }

            internal IEnumerator WaitForPending(float seconds = 15f)
            {
                // Unlike WaitForQuiet, this waits on the real-time clock and simply stops at the
                // deadline without reporting.
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
            }

            internal JToken Hex(SiteData.Cell cell)
            {
                return WorldCells.Hex(owner.World, cell.index);
            }

            internal int Left(SiteData.Cell cell)
            {
                // Counts what remains on a cell as residents plus wild ground cover; Cleared and
                // ClearedAgain treat 0 as cleared.
                return SiteRules.Residents(Hex(cell)).Count() + GroundCoverSlots.WildCover(cell, Hex(cell)).Count;
            }

            internal bool RazeConfirmsAll()
            {
                return !controller.RazeSkipsConfirmation && controller.RazeFilter == "all";
            }

            internal void Restore()
            {
                // The raze filter is always put back, but the other settings are only switched on
                // if they were on before; Restore never switches anything off.
                controller.SetRazeFilter(filterBefore);
                if (skipBefore)
                    controller.SetRazeSkipsConfirmation(true);
                if (compostBefore && !controller.CompostOn)
                    controller.SetCompost(true);
                if (godBefore)
                    ProgressionState.SetGod(true);
            }

            internal bool Restored()
            {
                // Checks only an empty queue and the compost setting, not the other settings that
                // Restore may change.
                return controller.Session.Pending.Count == 0 && controller.CompostOn == compostBefore;
            }

            internal bool CompostOff()
            {
                return !controller.CompostOn;
            }

            internal bool WildOnly(SiteData.Cell c)
            {
                // A null list counts as empty. A cell qualifies only with no pasture,
                // infrastructure, canopies or residents and at least two wild cover items.
                return c.pasture == null
                    && !(c.infrastructure?.Count > 0)
                    && !(c.canopies?.Count > 0)
                    && SiteRules.Residents(Hex(c)).Count() == 0
                    && GroundCoverSlots.WildCover(c, Hex(c)).Count >= 2;
            }

            internal bool CapReached()
            {
                return CompostNow() >= cap;
            }

            internal bool Selected(SiteData.Cell c)
            {
                return controller.Selection.Contains(c.index);
            }

            internal bool RazePending()
            {
                return controller.PendingRaze is not null;
            }

            internal bool Cleared(SiteData.Cell c)
            {
                return Left(c) == 0;
            }

            internal bool ClearedAgain(SiteData.Cell c)
            {
                return Left(c) == 0;
            }

            internal string DescribeLeft(SiteData.Cell c)
            {
                // A cell with 3 things remaining gives its index followed by "3 left".
                return string.Format("{0} {1} left", c.index, Left(c));
            }
        }
    }
} // namespace Torlavex.Play
