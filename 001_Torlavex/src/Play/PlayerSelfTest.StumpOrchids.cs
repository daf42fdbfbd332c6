/*
 * Nested helper classes for the stump-orchid self-test keep shared state and supply the
 * predicates, probes and coroutines that the test steps wait on and log with. That state includes
 * the world view, the cell, koaId, the rim orchid numbers, and their root positions in `before`
 * and `last`. Probes read the decor renderer's root transforms and test hooks by cell index and
 * orchid number, then turn the results into log text or checks. Several small classes capture a
 * target growth in `next` plus a reference to the shared state, and report when a resident's
 * growth in the world JSON reaches it. `before` and `last` must hold every rim orchid before
 * MovesSinceLast, FromSpotLine, WaitForPose or CheckRimStayed run, because those index the
 * dictionaries directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class StumpScope
        {
            // The hex's first plant of a species, the koa itself, and the orchids placed on it.
            internal JObject Resident(string species) => SiteRules.Residents(WorldCells.Hex(controller.World, cell.index)).FirstOrDefault(p => (string)p["species"] == species);
            internal JObject Koa() => SiteRules.Residents(WorldCells.Hex(controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == koaId);
            JObject[] OnKoa() => test.DecorOn(cell).Where(i => (string)i["tree"] == koaId).ToArray();

            /// <summary>
            /// Sweeps every whole-degree yaw from 0 to 359 and is true as soon as ReachFits holds for one
            /// of them at the given span.
            /// </summary>
            internal bool AnyYawFits(int span)
            {
                return Enumerable.Range(0, 360).Any(yaw => ReachFits(yaw, span));
            }

            /// <summary>
            /// Runs the same whole-degree sweep as AnyYawFits.
            /// </summary>
            internal bool AnyYawFitsAgain(int span)
            {
                return Enumerable.Range(0, 360).Any(yaw => ReachFits(yaw, span));
            }

            internal bool FitsKnownReach(int yaw)
            {
                // A reachSpan of zero or below short-circuits to false, so ReachFits is only asked once
                // a positive reach span is known.
                return reachSpan > 0 && ReachFits(yaw, reachSpan);
            }

            internal float HighestSideClearance(int yaw)
            {
                return PlayerSelfTest.ExtremeNearYaw(side, yaw, 1f, true, reachSpan);
            }

            internal bool FarFromFirstAndReach(int yaw)
            {
                // Hands FarFromAll the candidate yaw together with the two yaws already remembered,
                // firstYaw and reachYaw.
                return FarFromAll(yaw, new[] { firstYaw, reachYaw });
            }

            internal float LowestTopClearance(int yaw)
            {
                return PlayerSelfTest.ExtremeNearYaw(top, yaw, 0.049999997f, false, HudJobsStopAsksAbove);
            }

            internal bool IsNotFirst(long n)
            {
                return n != firstN;
            }

            internal bool IsReachOrchid(JObject i)
            {
                // Items must carry "n", since the non-nullable cast needs a value; IsReachOrchid
                // picks the reach orchid and IsOtherOrchid picks those that are neither the first
                // nor the reach orchid.
                return (long)i["n"] == reachN;
            }

            internal bool IsOtherOrchid(JObject i)
            {
                return (long)i["n"] != firstN && ((long)i["n"] != reachN);
            }

            internal void NoteRefusal(int a)
            {
                // Only the first ghost seen is recorded; while no ghost exists refused stays null
                // and the next call tries again.
                if (refused == null)
                {
                    var ghost = controller.DecorGhost;
                    refused = ghost.HasValue ? ghost.Value.Item6 : null;
                }
            }

            internal void ForeseeClearances()
            {
                foreach (JObject i in OnKoa())
                {
                    // Keys each predicted stump-spot clearance by orchid number; with no "up" the
                    // height falls back to 95% of cutCm in integer arithmetic, e.g. cutCm 130
                    // gives 12350 / 100 = 123.
                    foreseen[(long)i["n"]] =
                        view.Decor.StumpSpotClearanceForTest(trunk, koaId, (int)i["yaw"],
                            Below((int?)i["up"] ?? (int)(cutCm * 95L / 100L)));
                }
            }

            internal string ForeseenText(long n)
            {
                // A missing entry and a null clearance both read as "no bark"; otherwise the
                // clearance is printed to three decimals.
                if (foreseen.TryGetValue(n, out var clear) && clear.HasValue)
                {
                    return clear.Value.ToString("F3");
                }
                return "no bark";
            }

            internal string ForeseenLine(long n)
            {
                return $"orchid {n} {ForeseenText(n)} m outside it";
            }

            internal Vector3 RootPosition(long n)
            {
                // Gives the zero vector when the orchid has no root transform, so callers cannot
                // tell that apart from a root at the origin.
                return view.Decor.RootOf(cell.index, n)?.position ?? Vector3.zero;
            }

            internal JObject ItemNumbered(long n)
            {
                // The nullable cast lets items without "n" simply fail to match instead of
                // throwing.
                return test.DecorOn(cell).FirstOrDefault(i =>
                    (long?)i["n"] == n);
            }

            internal float BearingFromSeat(Vector3 v)
            {
                // Horizontal bearing around the seat top in degrees, from -180 to 180; Atan2(dx,
                // dz) makes 0 point along +z and 90 along +x, e.g. an offset of (1, 0, 1) gives
                // 45.
                return Mathf.Atan2(v.x - seat.Top.x, v.z - seat.Top.z)
                       * Mathf.Rad2Deg;
            }

            internal Vector3 RimRootPosition(long n)
            {
                return view.Decor.RootOf(cell.index, n)?.position ?? Vector3.zero;
            }

            internal int RootTriangles(long n)
            {
                var m = view.Decor.MountForTest(cell.index, n);
                // Item2 of the mount is the root triangle count as logged elsewhere; -1 marks no
                // mount, so IsRooted and IsRootedAgain treat both -1 and 0 as not rooted.
                return m.HasValue ? m.Value.Item2 : -1;
            }

            internal float RideShare(long n)
            {
                // A missing ride share reads as 0.
                return view.Decor.RideShareForTest(cell.index, n) ?? 0f;
            }

            internal object RideShell(long n)
            {
                return view.Decor.RideShellForTest(cell.index, n);
            }

            internal string SpotClearanceText(long n)
            {
                return view.Decor.SpotClearanceForTest(cell.index, n)?.ToString("F3") ?? "unknown";
            }

            internal string RideSeatText(long n)
            {
                var s = view.Decor.RideSeatForTest(cell.index, n);
                // The seat's x is printed as degrees and its y as height.
                return !s.HasValue ? "none" : $"{s.Value.x:F1} degrees, {s.Value.y:F3} up";
            }

            internal Dictionary<long, float> MovesSinceLast()
            {
                // Returns how far each rim orchid's root moved since the previous call and
                // advances `last`; an orchid with no root is left out and keeps its old `last`, so
                // its next move is measured from there.
                Dictionary<long, float> moved = new();
                foreach (long n in rim)
                {
                    var root = view.Decor.RootOf(cell.index, n)?.position;
                    if (!root.HasValue)
                    {
                        continue;
                    }
                    moved[n] = (root.Value - last[n]).magnitude;
                    last[n] = root.Value;
                }
                return moved;
            }

            internal string FromSpotLine(long n)
            {
                return
                    $"orchid {n} {(last[n] - before[n]).magnitude:F3} m from its spot, roots {RootTriangles(n)}, the spot {SpotClearanceText(n)} m outside the bark";
            }

            internal IEnumerator HoldPoseUntil(float pose, Func<bool> done,
                float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                // The pose is reapplied every frame and at least once even if done is already
                // true; real time is used so the deadline ignores the game's time scale.
                do
                {
                    view.PlantOf(koaId)?.HoldPose(pose);
                    yield return null;
                } while (
                    !done.Invoke() && Time.realtimeSinceStartup < until);
            }

            internal float SpotDepthInBark(long n)
            {
                // Unary minus lifts over the nullable, so a null clearance becomes 0 and only a
                // spot inside the bark counts, e.g. -0.02 gives 0.02 and 0.05 gives 0.
                return Mathf.Max(0f, -view.Decor.SpotClearanceForTest(cell.index, n) ?? 0f);
            }

            internal bool IsRooted(long n)
            {
                return RootTriangles(n) > 0;
            }

            internal bool IsRootedAgain(long n)
            {
                return RootTriangles(n) > 0;
            }

            internal string TrianglesLine(long n)
            {
                return $"{n}: {RootTriangles(n)} triangles";
            }

            /// <summary>
            /// Waits, a second at a time, for the koa's pose to catch up with the growth the world has it at,
            /// logging how far each rim orchid moved in that second.
            /// </summary>
            internal IEnumerator WaitForPose()
            {
                // A koa with no growth value is treated as stage 0.
                int shown = ((int?)Koa()?["growth"]) ?? 0;
                // The wait is capped at LevelColourPlantElevation seconds of real time.
                float until = Time.realtimeSinceStartup + LevelColourPlantElevation;
                int second = 0;
                while (Time.realtimeSinceStartup < until)
                {
                    var plant = view.PlantOf(koaId);
                    // Stops once the pose is within about one stage of the growth, e.g. growth 4
                    // stops at pose 2.999, or when the plant is gone.
                    if (plant == null || plant.CurrentPose >= shown - 1.001f)
                    {
                        break;
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    // Measured after each second so every log line shows that second's movement.
                    Dictionary<long, float> moves = MovesSinceLast();
                    UnityEngine.Debug.Log(
                        $"SelfTest: stump plant: Dev › Grow to stage {shown}, second {++second}, pose {view.PlantOf(koaId)?.CurrentPose:F3}: " +
                        string.Join(", ", rim.Select(n => $"orchid {n} moved {(moves.TryGetValue(n, out var p) ? p : 0f):F3} m, the spot {SpotClearanceText(n)} m outside the bark, roots {RootTriangles(n)}, seat {RideSeatText(n)}")));
                }
                // After settling, MovesSinceLast runs once more so `last` holds the final positions
                // and later moves are measured from them.
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                MovesSinceLast();
            }

            internal IEnumerator LitShot(string name)
            {
                // Sets the lighting hour and waits frames so the screenshot shows the applied
                // lighting; StumpTreeScope.LitShot does the same.
                test.bootstrap.Lighting.hour = FootstepsWalkSeconds;
                test.bootstrap.Lighting.Apply();
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                yield return test.WindowShot(name);
            }

            internal IEnumerator CheckRimStayed(string when, float most)
            {
                // The real-time pause plus four frames lets the decor settle before positions are
                // read.
                yield return new WaitForSecondsRealtime(1.3f);
                yield return PlayerSelfTest.Frames(4);

                foreach (long n in rim)
                {
                    var root = view.Decor.RootOf(cell.index, n);
                    test.Check(root != null && root.gameObject.activeInHierarchy, $"stump plant: {when}: each rim orchid is drawn (orchid {n})");
                    // A hidden root counts as having no position, so its distance becomes infinity
                    // and fails the distance check.
                    Vector3? now = root != null && root.gameObject.activeInHierarchy ? root.position : (Vector3?)null;
                    float still = now.HasValue ? (now.Value - before[n]).magnitude : float.PositiveInfinity;
                    var mount = view.Decor.MountForTest(cell.index, n);
                    UnityEngine.Debug.Log(
                        $"SelfTest: stump plant: {when}: orchid {n} moved {still:F3} m, roots {mount?.Item2 ?? -1} triangles");
                    // A positive `most` checks plain distance from the starting spot; zero or less
                    // instead checks height and radial direction against the seat top.
                    if (most > 0f)
                    {
                        test.Check(still < most, $"stump plant: {when}: each rim orchid stayed within {most * ShotPanSpeed:F0} cm of where it was on the stump (orchid {n}: {still:F3} m)");
                    }
                    else if (now.HasValue)
                    {
                        Vector3 t = now.Value;
                        // The change in bearing is only logged, never checked.
                        float swung = Mathf.Abs(Mathf.DeltaAngle(BearingFromSeat(t), BearingFromSeat(before[n])));
                        float meters = t.y - before[n].y;
                        float outward =
                            new Vector2(t.x - seat.Top.x, t.z - seat.Top.z).magnitude -
                            new Vector2(before[n].x - seat.Top.x, before[n].z - seat.Top.z).magnitude;
                        // Height must stay within 0.1 m and distance from the seat top axis may
                        // shrink by at most 0.03 m, e.g. 0.40 to 0.38 passes and 0.40 to 0.36
                        // fails.
                        test.Check(
                            Mathf.Abs(meters) < 0.1f && outward > -0.03f,
                            $"stump plant: {when}: each rim orchid kept its height, and went out, not in (orchid {n}: height {meters:F3} m, bearing turned {swung:F0} degrees, out {outward:F3} m)");
                    }
                }
            }
        }

        private sealed class SettledGrowthScope
        {
            public int next;
            public StumpScope stumpScope;

            internal bool KoaGrownAndSettled()
            {
                // A missing growth value makes the lifted comparison false, so the wait continues
                // until the koa is present, at stage `next`, and no requests are pending.
                return stumpScope.controller.Session.Pending.Count == 0 && (int?)stumpScope.Koa()?["growth"] >= next;
            }
        }

        private sealed class OrchidMovesScope
        {
            public Dictionary<long, float> moves;
            public SettledGrowthScope grown;

            internal string MoveLine(long n)
            {
                // Joins the move from the latest MovesSinceLast call with the total distance from
                // the starting spot and the current seat readings.
                return
                    $"orchid {n} moved {(moves.TryGetValue(n, out var p) ? p : 0f):F3} m, {(grown.stumpScope.last[n] - grown.stumpScope.before[n]).magnitude:F3} m from its spot, the spot {grown.stumpScope.SpotClearanceText(n)} m outside the bark, roots {grown.stumpScope.RootTriangles(n)}, seat {grown.stumpScope.RideSeatText(n)}";
            }
        }

        private sealed class KiaweGrowthScope
        {
            public int next;
            public StumpScope stumpScope;

            internal bool KiaweGrown()
            {
                // Targets the "kiawe" resident rather than the koa.
                return (int?)stumpScope.Resident("kiawe")?["growth"] >= next;
            }
        }

        private sealed class KoaGrowthScope
        {
            public int next;
            public StumpScope stumpScope;

            internal bool KoaGrown()
            {
                return (int?)stumpScope.Koa()?["growth"] >= next;
            }
        }

        private sealed class PouchSeedScope
        {
            public Hud hud;
            public string seed;
            public SiteController controller;

            internal int ShownRowIndex(string key)
            {
                // Snapshots the shown rows and returns the index of the first row whose key
                // matches, or -1.
                var rows = hud.PlantRowsShown.ToList();
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Item1 == key)
                    {
                        return i;
                    }
                }
                return -1;
            }

            internal bool IsSeed(PouchSlotView p)
            {
                return p.Species == seed;
            }

            internal bool Idle()
            {
                return controller.Session.Pending.Count == 0;
            }
        }

        private sealed class StumpTreeScope
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public SiteCameraController cam;
            public SiteData site;
            public SiteData.Cell cell;
            public HashSet<string> kiaweBefore;
            public string trunk;
            public string treeSpecies;
            public string treeId;
            public JObject[] orchids;
            public Torlavex.Live.WorldView view;
            public MountCard mount;
            public Func<string, SiteData.Cell> cachedCellById;

            internal IEnumerator SettleRequests()
            {
                // Waits up to 15 seconds for pending requests to drain, then four frames so the
                // view reflects them.
                yield return PlayerSelfTest.WaitFor(() => controller.Session.Pending.Count == 0, 15f);
                yield return PlayerSelfTest.Frames(4);
            }

            internal JToken HexAt(SiteData.Cell c)
            {
                return WorldCells.Hex(controller.World, c.index);
            }

            internal JObject[] DecorItemsAt(SiteData.Cell c)
            {
                // A missing hex, decor or items array yields an empty array, and entries that are
                // not objects are dropped.
                return (HexAt(c)?["decor"]?["items"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .ToArray();
            }

            internal IEnumerator FrameFrom(Vector3 subject, float back, float yaw, float rise = 0f)
            {
                // Places the camera `back` metres from the subject along yaw in radians, in site
                // coordinates, at ground height plus ClickRiseRatio, pitched down toward the
                // subject raised by `rise` plus 0.05 rad; e.g. yaw 0 and back 4 sit 4 m along +z.
                var (x, z) = SiteFrame.FromUnity(subject);
                float dx = x + (Mathf.Sin(yaw) * back);
                float dz = z + (Mathf.Cos(yaw) * back);
                float y1 = test.bootstrap.GroundY(dx, dz) + ClickRiseRatio;
                cam.Frame(SiteFrame.ToUnity(dx, y1, dz), 3f, Mathf.Atan2(y1 - subject.y - rise, back) + 0.05f, yaw);
                yield return PlayerSelfTest.Frames(40);
            }

            internal SiteData.Cell CellById(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal JObject NewResident(string species)
            {
                // Only a resident whose id was absent from kiaweBefore qualifies, so this finds a
                // newly appeared plant of that species.
                return SiteRules.Residents(HexAt(cell))
                    .FirstOrDefault(p => (string)p["species"] == species &&
                                         !kiaweBefore.Contains((string)p["id"]));
            }

            internal List<JObject> FreeTrunks()
            {
                return FallenTrees.FreeTrunks(HexAt(cell), site.siteId, FallenTrees.RuleTime(controller.World)).ToList();
            }

            internal bool HasFreeTrunk()
            {
                return FreeTrunks().Count > 0;
            }

            internal bool SeatFound()
            {
                return StumpSeats.Find(trunk, out _);
            }

            internal JObject TreeOnTrunk()
            {
                // Matches the tree of treeSpecies tied to the trunk either as its current host or
                // as the trunk it superseded.
                return
                    SiteRules.Residents(HexAt(cell)).FirstOrDefault(p =>
                        (string)p["species"] == treeSpecies && ((string)p["hostTrunk"] == trunk ||
                                                                (string)p["supersededTrunk"] == trunk));
            }

            internal bool TreeOnTrunkStands()
            {
                return TreeOnTrunk() != null;
            }

            internal bool OnTree(JObject i)
            {
                return (string)i["tree"] == treeId;
            }

            internal float WorstSeatMiss(BarkSurface on, out int count)
            {
                // Returns the largest gap between where DecorSeats.Find seats each orchid on the
                // given bark and its drawn root; count covers only orchids that are both drawn and
                // seated, and with none the result is 0.
                float miss = 0f;
                count = 0;
                DecorSeat wanted = default;
                foreach (var orchid in orchids)
                {
                    var root = view.Decor.RootOf(cell.index, (long)orchid["n"]);
                    if (root == null)
                    {
                        continue;
                    }

                    // The orchid's "up" value is scaled by 0.01 before seating, and `wanted` is
                    // reused through ref across orchids.
                    if (DecorSeats.Find(on, (int)orchid["yaw"], (int)orchid["up"] * 0.01f, mount,
                            ref wanted, 0f))
                    {
                        count = count + 1;
                        miss = Mathf.Max(miss, (wanted.Position - root.position).magnitude);
                    }
                }
                return miss;
            }

            internal IEnumerator LitShot(string name)
            {
                test.bootstrap.Lighting.hour = FootstepsWalkSeconds;
                test.bootstrap.Lighting.Apply();
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                yield return test.WindowShot(name);
            }
        }

        private sealed class NewKiaweGrowthScope
        {
            public int next;
            public StumpTreeScope stumpTreeScope;

            internal bool KiaweGrown()
            {
                // Same growth wait as SettledGrowthScope, but for the newly appeared kiawe and
                // without checking pending requests.
                return (int?)stumpTreeScope.NewResident("kiawe")?["growth"] >= next;
            }
        }

        private sealed class TrunkTreeGrowthScope
        {
            public int next;
            public StumpTreeScope stumpTreeScope;

            internal bool TreeGrown()
            {
                // Waits on the tree found by TreeOnTrunk for this trunk.
                return (int?)stumpTreeScope.TreeOnTrunk()?["growth"] >= next;
            }
        }

        private sealed class SeenSurfaceScope
        {
            public SeenSurface seen;

            internal bool SameElement(Surface s)
            {
                return s.Element == seen.Element;
            }

            internal bool NamedAny(string[] names)
            {
                // Matches when any given name appears in the seen surface's key or in its
                // element's class list.
                return names.Any(n => seen.Key.Contains(n) || seen.Element.ClassListContains(n));
            }
        }

        private sealed class DogScope
        {
            public PlayerSelfTest test;
            public GameObject dog;
            public Hud hud;

            internal Vector3? DogPosition()
            {
                // Unity's null check also returns null once the dog object has been destroyed.
                return dog != null ? dog.transform.position : (Vector3?)null;
            }

            internal bool GrowthFrozen()
            {
                return hud.GrowthFrozen;
            }

            internal bool ProjectHistoryReady()
            {
                return !hud.ProjectHistoryStarting;
            }

            internal bool ClassShown(string name)
            {
                // True while at least one shown element carries the class name.
                return test.InterfaceElementAny(e => e.ClassListContains(name) && PlayerSelfTest.SurfaceShown(e)) !=
                       null;
            }
        }

        private sealed class ClassNameScope
        {
            public string name;

            internal bool ShownWithClass(VisualElement e)
            {
                return e.ClassListContains(name) && PlayerSelfTest.SurfaceShown(e);
            }
        }

        private sealed class TipScope
        {
            public VisualElement tip;
            public Func<VisualElement> shownTip;

            internal bool TipGone()
            {
                return
                    shownTip.Invoke() == null;
            }

            internal bool TipShown()
            {
                // The assignment stores the shown tip as a side effect, so the caller can use it
                // once this wait succeeds.
                return
                    (tip = shownTip.Invoke()) != null;
            }
        }

        private sealed partial class DirectorScope
        {
            public PlayerSelfTest test;
            public Hud hud;
            public GameDirector director;

            internal bool NameShown(string name)
            {
                // Looks for a shown element by its exact name rather than by class.
                return test.InterfaceElementAny(e => e.name == name && PlayerSelfTest.SurfaceShown(e)) != null;
            }
        }
    }
}
