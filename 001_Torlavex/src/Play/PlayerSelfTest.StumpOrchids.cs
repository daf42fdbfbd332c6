/*
 * Nested helper classes for the stump-orchid self-test keep shared state and supply the
 * predicates, probes and coroutines that the test steps wait on and log with. That state includes
 * the world view, the cell, koaId, the rim orchid numbers, and their root positions in `before`
 * and `last`. Probes read the decor renderer's root transforms and test hooks by cell index and
 * orchid number, then turn the results into log text or checks. Several small classes capture a
 * target growth in `next` plus a reference to the shared state, and report when a resident's
 * growth in the world JSON reaches it. `before` and `last` must hold every rim orchid before vux,
 * vuz, vuy or vup run, because those index the dictionaries directly.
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
            internal bool vua(int span)
            {
                return Enumerable.Range(0, 360).Any(yaw => ReachFits(yaw, span));
            }

            /// <summary>
            /// Runs the same whole-degree sweep as vua.
            /// </summary>
            internal bool vub(int span)
            {
                return Enumerable.Range(0, 360).Any(yaw => ReachFits(yaw, span));
            }

            internal bool vuc(int yaw)
            {
                // A reachSpan of zero or below short-circuits to false, so ReachFits is only asked once
                // a positive reach span is known.
                return reachSpan > 0 && ReachFits(yaw, reachSpan);
            }

            internal float vud(int yaw)
            {
                return PlayerSelfTest.ExtremeNearYaw(side, yaw, 1f, true, reachSpan);
            }

            internal bool vue(int yaw)
            {
                // Hands FarFromAll the candidate yaw together with the two yaws already remembered,
                // firstYaw and reachYaw.
                return FarFromAll(yaw, new[] { firstYaw, reachYaw });
            }

            internal float vuf(int yaw)
            {
                return PlayerSelfTest.ExtremeNearYaw(top, yaw, 0.049999997f, false, HudJobsStopAsksAbove);
            }

            internal bool vug(long n)
            {
                return n != firstN;
            }

            internal bool vuh(JObject i)
            {
                // Items must carry "n", since the non-nullable cast needs a value; vuh picks the
                // reach orchid and vui picks those that are neither the first nor the reach
                // orchid.
                return (long)i["n"] == reachN;
            }

            internal bool vui(JObject i)
            {
                return (long)i["n"] != firstN && ((long)i["n"] != reachN);
            }

            internal void vuj(int a)
            {
                // Only the first ghost seen is recorded; while no ghost exists refused stays null
                // and the next call tries again.
                if (refused == null)
                {
                    var ghost = controller.DecorGhost;
                    refused = ghost.HasValue ? ghost.Value.Item6 : null;
                }
            }

            internal void vuk()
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

            internal string vul(long n)
            {
                // A missing entry and a null clearance both read as "no bark"; otherwise the
                // clearance is printed to three decimals.
                if (foreseen.TryGetValue(n, out var clear) && clear.HasValue)
                {
                    return clear.Value.ToString("F3");
                }
                return "no bark";
            }

            internal string vum(long n)
            {
                return $"orchid {n} {vul(n)} m outside it";
            }

            internal Vector3 vun(long n)
            {
                // Gives the zero vector when the orchid has no root transform, so callers cannot
                // tell that apart from a root at the origin.
                return view.Decor.RootOf(cell.index, n)?.position ?? Vector3.zero;
            }

            internal JObject vuo(long n)
            {
                // The nullable cast lets items without "n" simply fail to match instead of
                // throwing.
                return test.DecorOn(cell).FirstOrDefault(i =>
                    (long?)i["n"] == n);
            }

            internal float vuq(Vector3 v)
            {
                // Horizontal bearing around the seat top in degrees, from -180 to 180; Atan2(dx,
                // dz) makes 0 point along +z and 90 along +x, e.g. an offset of (1, 0, 1) gives
                // 45.
                return Mathf.Atan2(v.x - seat.Top.x, v.z - seat.Top.z)
                       * Mathf.Rad2Deg;
            }

            internal Vector3 vur(long n)
            {
                return view.Decor.RootOf(cell.index, n)?.position ?? Vector3.zero;
            }

            internal int vus(long n)
            {
                var m = view.Decor.MountForTest(cell.index, n);
                // Item2 of the mount is the root triangle count as logged elsewhere; -1 marks no
                // mount, so vvc and vvd treat both -1 and 0 as not rooted.
                return m.HasValue ? m.Value.Item2 : -1;
            }

            internal float vut(long n)
            {
                // A missing ride share reads as 0.
                return view.Decor.RideShareForTest(cell.index, n) ?? 0f;
            }

            internal object vuu(long n)
            {
                return view.Decor.RideShellForTest(cell.index, n);
            }

            internal string vuv(long n)
            {
                return view.Decor.SpotClearanceForTest(cell.index, n)?.ToString("F3") ?? "unknown";
            }

            internal string vuw(long n)
            {
                var s = view.Decor.RideSeatForTest(cell.index, n);
                // The seat's x is printed as degrees and its y as height.
                return !s.HasValue ? "none" : $"{s.Value.x:F1} degrees, {s.Value.y:F3} up";
            }

            internal Dictionary<long, float> vux()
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

            internal string vuz(long n)
            {
                return
                    $"orchid {n} {(last[n] - before[n]).magnitude:F3} m from its spot, roots {vus(n)}, the spot {vuv(n)} m outside the bark";
            }

            internal IEnumerator vva(float pose, Func<bool> done,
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

            internal float vvb(long n)
            {
                // Unary minus lifts over the nullable, so a null clearance becomes 0 and only a
                // spot inside the bark counts, e.g. -0.02 gives 0.02 and 0.05 gives 0.
                return Mathf.Max(0f, -view.Decor.SpotClearanceForTest(cell.index, n) ?? 0f);
            }

            internal bool vvc(long n)
            {
                return vus(n) > 0;
            }

            internal bool vvd(long n)
            {
                return vus(n) > 0;
            }

            internal string vve(long n)
            {
                return $"{n}: {vus(n)} triangles";
            }

            /// <summary>
            /// Waits, a second at a time, for the koa's pose to catch up with the growth the world has it at,
            /// logging how far each rim orchid moved in that second.
            /// </summary>
            internal IEnumerator vuy()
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
                    Dictionary<long, float> moves = vux();
                    UnityEngine.Debug.Log(
                        $"SelfTest: stump plant: Dev › Grow to stage {shown}, second {++second}, pose {view.PlantOf(koaId)?.CurrentPose:F3}: " +
                        string.Join(", ", rim.Select(n => $"orchid {n} moved {(moves.TryGetValue(n, out var p) ? p : 0f):F3} m, the spot {vuv(n)} m outside the bark, roots {vus(n)}, seat {vuw(n)}")));
                }
                // After settling, vux runs once more so `last` holds the final positions and later
                // moves are measured from them.
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                vux();
            }

            internal IEnumerator vsv(string name)
            {
                // Sets the lighting hour and waits frames so the screenshot shows the applied
                // lighting; aqs.vwz does the same.
                test.bootstrap.Lighting.hour = FootstepsWalkSeconds;
                test.bootstrap.Lighting.Apply();
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                yield return test.WindowShot(name);
            }

            internal IEnumerator vup(string when, float most)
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
                        float swung = Mathf.Abs(Mathf.DeltaAngle(vuq(t), vuq(before[n])));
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

        private sealed class aqf
        {
            public int next;
            public StumpScope vvj;

            internal bool vvk()
            {
                // A missing growth value makes the lifted comparison false, so the wait continues
                // until the koa is present, at stage `next`, and no requests are pending.
                return vvj.controller.Session.Pending.Count == 0 && (int?)vvj.Koa()?["growth"] >= next;
            }
        }

        private sealed class aqg
        {
            public Dictionary<long, float> moves;
            public aqf vvl;

            internal string vvm(long n)
            {
                // Joins the move from the latest vux call with the total distance from the
                // starting spot and the current seat readings.
                return
                    $"orchid {n} moved {(moves.TryGetValue(n, out var p) ? p : 0f):F3} m, {(vvl.vvj.last[n] - vvl.vvj.before[n]).magnitude:F3} m from its spot, the spot {vvl.vvj.vuv(n)} m outside the bark, roots {vvl.vvj.vus(n)}, seat {vvl.vvj.vuw(n)}";
            }
        }

        private sealed class aqh
        {
            public int next;
            public StumpScope vvn;

            internal bool vvo()
            {
                // Targets the "kiawe" resident rather than the koa.
                return (int?)vvn.Resident("kiawe")?["growth"] >= next;
            }
        }

        private sealed class aqn
        {
            public int next;
            public StumpScope vvy;

            internal bool vvz()
            {
                return (int?)vvy.Koa()?["growth"] >= next;
            }
        }

        private sealed class aqp
        {
            public Hud hud;
            public string seed;
            public SiteController controller;

            internal int vwb(string key)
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

            internal bool vwc(PouchSlotView p)
            {
                return p.Species == seed;
            }

            internal bool vwd()
            {
                return controller.Session.Pending.Count == 0;
            }
        }

        private sealed class aqs
        {
            public SiteController controller;
            public PlayerSelfTest vws;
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
            public Func<string, SiteData.Cell> vwt;

            internal IEnumerator vwu()
            {
                // Waits up to 15 seconds for pending requests to drain, then four frames so the
                // view reflects them.
                yield return PlayerSelfTest.WaitFor(() => controller.Session.Pending.Count == 0, 15f);
                yield return PlayerSelfTest.Frames(4);
            }

            internal JToken vww(SiteData.Cell c)
            {
                return WorldCells.Hex(controller.World, c.index);
            }

            internal JObject[] vwx(SiteData.Cell c)
            {
                // A missing hex, decor or items array yields an empty array, and entries that are
                // not objects are dropped.
                return (vww(c)?["decor"]?["items"] as JArray ?? new JArray())
                    .OfType<JObject>()
                    .ToArray();
            }

            internal IEnumerator vwy(Vector3 subject, float back, float yaw, float rise = 0f)
            {
                // Places the camera `back` metres from the subject along yaw in radians, in site
                // coordinates, at ground height plus ClickRiseRatio, pitched down toward the
                // subject raised by `rise` plus 0.05 rad; e.g. yaw 0 and back 4 sit 4 m along +z.
                var (x, z) = SiteFrame.FromUnity(subject);
                float dx = x + (Mathf.Sin(yaw) * back);
                float dz = z + (Mathf.Cos(yaw) * back);
                float y1 = vws.bootstrap.GroundY(dx, dz) + ClickRiseRatio;
                cam.Frame(SiteFrame.ToUnity(dx, y1, dz), 3f, Mathf.Atan2(y1 - subject.y - rise, back) + 0.05f, yaw);
                yield return PlayerSelfTest.Frames(40);
            }

            internal SiteData.Cell vxa(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal JObject vxb(string species)
            {
                // Only a resident whose id was absent from kiaweBefore qualifies, so this finds a
                // newly appeared plant of that species.
                return SiteRules.Residents(vww(cell))
                    .FirstOrDefault(p => (string)p["species"] == species &&
                                         !kiaweBefore.Contains((string)p["id"]));
            }

            internal List<JObject> vxc()
            {
                return FallenTrees.FreeTrunks(vww(cell), site.siteId, FallenTrees.RuleTime(controller.World)).ToList();
            }

            internal bool vxd()
            {
                return vxc().Count > 0;
            }

            internal bool vxe()
            {
                return StumpSeats.Find(trunk, out _);
            }

            internal JObject vxf()
            {
                // Matches the tree of treeSpecies tied to the trunk either as its current host or
                // as the trunk it superseded.
                return
                    SiteRules.Residents(vww(cell)).FirstOrDefault(p =>
                        (string)p["species"] == treeSpecies && ((string)p["hostTrunk"] == trunk ||
                                                                (string)p["supersededTrunk"] == trunk));
            }

            internal bool vxh()
            {
                return vxf() != null;
            }

            internal bool vxi(JObject i)
            {
                return (string)i["tree"] == treeId;
            }

            internal float vxj(BarkSurface on, out int count)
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

            internal IEnumerator vwz(string name)
            {
                vws.bootstrap.Lighting.hour = FootstepsWalkSeconds;
                vws.bootstrap.Lighting.Apply();
                yield return PlayerSelfTest.Frames(SwayMaskLayer);
                yield return vws.WindowShot(name);
            }
        }

        private sealed class aqu
        {
            public int next;
            public aqs vxm;

            internal bool vxn()
            {
                // Same growth wait as aqf, but for the newly appeared kiawe and without checking
                // pending requests.
                return (int?)vxm.vxb("kiawe")?["growth"] >= next;
            }
        }

        private sealed class aqv
        {
            public int next;
            public aqs vxo;

            internal bool vxp()
            {
                // Waits on the tree found by vxf for this trunk.
                return (int?)vxo.vxf()?["growth"] >= next;
            }
        }

        private sealed class aqz
        {
            public SeenSurface seen;

            internal bool vxt(Surface s)
            {
                return s.Element == seen.Element;
            }

            internal bool vxu(string[] names)
            {
                // Matches when any given name appears in the seen surface's key or in its
                // element's class list.
                return names.Any(n => seen.Key.Contains(n) || seen.Element.ClassListContains(n));
            }
        }

        private sealed class arh
        {
            public PlayerSelfTest vyg;
            public GameObject dog;
            public Hud hud;

            internal Vector3? vyh()
            {
                // Unity's null check also returns null once the dog object has been destroyed.
                return dog != null ? dog.transform.position : (Vector3?)null;
            }

            internal bool vyi()
            {
                return hud.GrowthFrozen;
            }

            internal bool vyj()
            {
                return !hud.ProjectHistoryStarting;
            }

            internal bool vyk(string name)
            {
                // True while at least one shown element carries the class name.
                return vyg.InterfaceElementAny(e => e.ClassListContains(name) && PlayerSelfTest.SurfaceShown(e)) !=
                       null;
            }
        }

        private sealed class ari
        {
            public string name;

            internal bool vyl(VisualElement e)
            {
                return e.ClassListContains(name) && PlayerSelfTest.SurfaceShown(e);
            }
        }

        private sealed class arl
        {
            public VisualElement tip;
            public Func<VisualElement> shownTip;

            internal bool vyo()
            {
                return
                    shownTip.Invoke() == null;
            }

            internal bool vyp()
            {
                // The assignment stores the shown tip as a side effect, so the caller can use it
                // once this wait succeeds.
                return
                    (tip = shownTip.Invoke()) != null;
            }
        }

        private sealed partial class aro
        {
            public PlayerSelfTest vyr;
            public Hud hud;
            public GameDirector director;

            internal bool vys(string name)
            {
                // Looks for a shown element by its exact name rather than by class.
                return vyr.InterfaceElementAny(e => e.name == name && PlayerSelfTest.SurfaceShown(e)) != null;
            }
        }
    }
}
