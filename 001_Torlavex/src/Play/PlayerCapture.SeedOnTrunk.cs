/*
 * Drives one check-and-photograph pass for a single seed species on a dead trunk, plus a row of
 * framed shots from a wide view and from each cell. SeedOnTrunk seeds through dev actions and
 * plants helper species on up to two neighbouring cells. It then grows the seedling one stage at a
 * time, checking after each stage that the plant's foot height and the stump's top height stay
 * within one millimetre of their first recorded values. It photographs every stage and razes the
 * plant at the end. Both coroutines rely on the run's shared controller, view, site, camera and
 * map-cell fields being set before they start.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.World;
using Torlavex.Live;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    /// <summary>
    /// Headless capture + smoke pass for the live Play runtime.
    /// </summary>
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        private sealed partial class CaptureRun
        {
            public PlayerCapture owner;
            public SiteController controller;
            public WorldView view;
            public SiteData site;
            public Camera camera;
            public SiteCameraController cameraControl;
            public string outputDir;
            public string clipFolder;
            public int clipFrame;
            public float yaw;
            public List<SiteData.Cell> row;
            public Vector2 rowMiddle;
            public Vector2 behind;
            public List<string> helpers;
            public SiteData.Cell mapCell;
            public string mapId;
            public Vector3 mapFoot;

            internal IEnumerator SeedOnTrunk(string seed)
            {
                // Frames for a clip go to a per-seed folder only when this argument is given; the
                // folder is cleared again before razing, so later seeds start without one.
                if (Argument("-captureTrunksClip") != null)
                {
                    clipFolder = Path.Combine(outputDir, "clip-" + seed);
                    Directory.CreateDirectory(clipFolder);
                    clipFrame = 0;
                }
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = seed, ["amount"] = 4 });
                yield return owner.Wait(10f);
                yield return AwaitSeedling(seed);

                // A missing plant record for this seed on the map cell means seeding failed, and
                // nothing after this point can run without its id.
                string id = (string)owner.PlantOn(mapCell, seed)?["id"];
                if (id == null)
                {
                    owner.Fail(seed + " did not take on the trunk.");
                    yield break;
                }

                // Takes at most two neighbours that exist in the site's index and are bare,
                // plantable, not excluded, not pasture and free of infrastructure; neighbours
                // missing from the index become null and are filtered out.
                IEnumerable<SiteData.Cell> helperCells = mapCell.neighbors
                    .Select(n => site.CellsByIndex.TryGetValue(n, out SiteData.Cell found) ? found : null)
                    .Where(c => c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                        && (c.infrastructure == null || c.infrastructure.Count == 0))
                    .Take(2);
                foreach (SiteData.Cell cell in helperCells)
                {
                    // Each helper cell is razed first so the helper plantings land on an empty
                    // cell; every helper species is then planted on it.
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" }, null, true);
                    foreach (string helper in helpers)
                    {
                        controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = helper, ["placement"] = "random" }, null, true);
                    }
                }
                yield return owner.Wait(10f);

                // The foot height at stage one is the baseline that every later foot check
                // compares against.
                float foot = view.PlantOf(id)?.Position.y ?? float.NaN;
                owner.Note(string.Format("{0} {1} on trunk {2}: foot {3:0.000} m over the stump's foot, cut {4:0.00} m",
                    seed, id, mapId, foot - mapFoot.y, DeadTreeView.StumpHeight(owner.TrunkRecord(mapCell, mapId), site)));
                yield return Snap(seed + "-size-1");

                bool outgrew = false;
                float? stumpTop = null;
                // At most six grow actions are tried, and stage five ends the loop early.
                for (int grow = 1; grow <= 6; grow++)
                {
                    int before = (int?)owner.PlantOn(mapCell, seed)?["growth"] ?? 0;
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = mapCell.index });
                    yield return owner.Wait(10f);
                    yield return new WaitForSecondsRealtime(1.5f);

                    JObject grown = owner.PlantOn(mapCell, seed);
                    int stage = (int?)grown?["growth"] ?? 0;
                    // When a grow leaves the stage unchanged, the loop keeps trying below stage
                    // five and stops at five or above; for example, a plant stuck at stage 3 uses
                    // the next grow, while one stuck at 5 ends the loop.
                    if (stage == before)
                    {
                        owner.Note(string.Format("{0} stays at stage {1} after grow {2}", seed, stage, grow));
                        if (stage < 5)
                        {
                            continue;
                        }
                        break;
                    }

                    // For clips, this first waits for the visual to start easing, with its pose
                    // below the target, so the frames cover the transition rather than only its
                    // end.
                    if (clipFolder != null)
                    {
                        yield return WaitQuietly(() =>
                        {
                            PlantVisual easing = view.PlantOf(id);
                            return easing != null && easing.CurrentPose < stage - 1.001f;
                        }, 30f);
                    }
                    // The pose is compared against stage minus one with a small tolerance, so
                    // stage 3 counts as reached at a pose of 1.999 or more.
                    yield return owner.WaitUntil(() =>
                    {
                        PlantVisual eased = view.PlantOf(id);
                        return eased == null || eased.CurrentPose >= stage - 1.001f;
                    }, 30f, seed + " eased to its new size");

                    PlantVisual plant = view.PlantOf(id);
                    if (plant != null && Mathf.Abs(plant.Position.y - foot) > 0.001f)
                    {
                        owner.Fail(string.Format("{0}'s foot moved {1:0.000} m at stage {2}.", seed, plant.Position.y - foot, stage));
                    }
                    // A null hostTrunk, or no record at all, counts as the plant being off the
                    // trunk.
                    bool offTrunk = grown?["hostTrunk"] == null;

                    PlantVisual stump = view.DeadTrees.StumpOf(mapId);
                    if (stump == null)
                    {
                        owner.Fail(string.Format("{0}'s stump went at stage {1}.", seed, stage));
                    }
                    else
                    {
                        // The stump's top, its position plus its height, is recorded at the first
                        // stage where the stump is present, and later stages must match it within
                        // one millimetre.
                        if (!stumpTop.HasValue)
                        {
                            stumpTop = stump.Position.y + stump.StumpHeight;
                        }
                        if (Mathf.Abs(stump.Position.y + stump.StumpHeight - stumpTop.Value) > 0.001f)
                        {
                            owner.Fail(string.Format("{0}'s stump's top moved {1:0.000} m at stage {2}.",
                                seed, stump.Position.y + stump.StumpHeight - stumpTop.Value, stage));
                        }
                    }

                    owner.Note(string.Format("{0} stage {1}: stem {2} cm, drawn {3:0.00} m, foot {4:0.000}, hostTrunk {5}, footCm {6}, supersededTrunk {7}",
                        seed,
                        stage,
                        grown != null ? FallenTrees.StemRadiusCm(grown, stage, site) : 0L,
                        plant?.DrawnHeight ?? 0f,
                        plant != null ? plant.Position.y - foot : float.NaN,
                        grown?["hostTrunk"],
                        grown?["footCm"],
                        grown?["supersededTrunk"]));
                    yield return Snap(string.Format("{0}-size-{1}", seed, stage));

                    // Only the first stage found off the trunk gets the extra shots, taken 20 s
                    // and then 42 s after that stage, followed by a recheck of the foot and the
                    // stump's top.
                    if (offTrunk && !outgrew)
                    {
                        outgrew = true;
                        owner.Note(string.Format("{0} outgrew its stump at stage {1}", seed, stage));
                        yield return new WaitForSecondsRealtime(20f);
                        yield return Snap(seed + "-past-20s");
                        yield return new WaitForSecondsRealtime(22f);
                        yield return Snap(seed + "-past-42s");

                        PlantVisual after = view.PlantOf(id);
                        if (after != null && Mathf.Abs(after.Position.y - foot) > 0.001f)
                        {
                            owner.Fail(seed + "'s foot moved after it outgrew the stump.");
                        }
                        PlantVisual stumpAfter = view.DeadTrees.StumpOf(mapId);
                        if (stumpAfter == null)
                        {
                            owner.Fail(seed + "'s stump went after it outgrew it.");
                        }
                        else if (Mathf.Abs(stumpAfter.Position.y + stumpAfter.StumpHeight - stumpTop.Value) > 0.001f)
                        {
                            owner.Fail(seed + "'s stump's top moved after it outgrew it.");
                        }
                    }

                    if (stage >= 5)
                    {
                        break;
                    }
                }

                if (!outgrew)
                {
                    owner.Note(seed + " never superseded the trunk: it stays on it for life.");
                }
                clipFolder = null;
                // Razes only this plant by its id, leaving the helpers on the neighbouring cells
                // in place.
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = mapCell.index, ["plantId"] = id }, null, true);
                yield return owner.Wait(10f);
                yield return owner.WaitUntil(() => owner.PlantOn(mapCell, seed) == null, 10f, seed + " razed");
                yield return new WaitForSecondsRealtime(8f);

                // After razing, a trunk record is looked up under the plant's own id.
                JObject record = owner.TrunkRecord(mapCell, id);
                owner.Note(string.Format("{0} razed: record {1} {2}, footCm {3}, its top {4:0.00} m",
                    seed, record?["species"], record?["id"], record?["footCm"],
                    record != null ? Stumps.Top(record, site) : float.NaN));
                // A plant that never left the trunk ends here without needing a trunk record.
                if (!outgrew)
                {
                    yield break;
                }
                if (record == null)
                {
                    owner.Fail("razing " + seed + " left no trunk.");
                }
                yield return Snap(seed + "-new-trunk");
            }

            IEnumerator AwaitSeedling(string seed) =>
                owner.WaitUntil(() => owner.PlantOn(mapCell, seed) != null, 30f, seed + " seeded on the trunk");

            IEnumerator WaitQuietly(System.Func<bool> done, float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (!done() && Time.realtimeSinceStartup < until)
                    yield return null;
            }

            IEnumerator Snap(string name)
            {
                yield return SettleView(camera);
                owner.RenderTo("trunks-" + name + ".png");
            }

            void ShootPhase(string name, string phase) => owner.RenderTo("trunks-" + phase + "-" + name + ".png");

            internal IEnumerator RowShots(string phase)
            {
                // The wide shot frames the row's middle point 2 m above the ground there, using
                // the arguments 32 and 0.6 and the run's yaw.
                cameraControl.Frame(SiteFrame.ToUnity(rowMiddle.x, owner.bootstrap.GroundY(rowMiddle.x, rowMiddle.y) + 2f, rowMiddle.y), 32f, 0.6f, yaw);
                yield return SettleView(camera);
                ShootPhase("play", phase);

                for (int i = 0; i < row.Count; i++)
                {
                    SiteData.Cell cell = row[i];
                    // Each close shot stands 6 units from the cell against the behind direction;
                    // for example, a cell at (10, 4) with behind (0, 1) puts the camera at (10,
                    // -2).
                    Vector2 stand = new Vector2(cell.x, cell.z) - behind * 6f;
                    Vector2 look = behind;
                    // A distance of 3, a pitch of atan2(0.5, 6) (a 0.5 drop over 6 units) and a
                    // yaw taken from the negated look vector frame the cell from the standing
                    // point on the ground.
                    cameraControl.Frame(SiteFrame.ToUnity(stand.x, owner.bootstrap.GroundY(stand.x, stand.y), stand.y), 3f,
                        Mathf.Atan2(0.5f, 6f), Mathf.Atan2(-look.x, -look.y));
                    yield return SettleView(camera);
                    // Close shots are numbered from one in row order.
                    ShootPhase(string.Format("near-{0}", i + 1), phase);
                }
            }
        }
    }
}
