/*
 * Helpers for a scripted check that run as Unity coroutines. They find tree and dead-tree records
 * in a cell's JSON entries and decide whether each tracked kiawe has grown, stands, lies, is still
 * or is gone by comparing the record's times with the server time. Dev actions and plant
 * submissions go through the controller, and each is followed by a polling wait with a real-time
 * timeout. Camera helpers turn off cameraControl, set the camera from an aim point, a distance and
 * a pitch, render, copy target into readback and write numbered PNG or JPG files. trees, seeds,
 * row, mapCell and mapId are only read here, while clipNext and clipFrame advance in
 * CaptureClipFrame.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        private sealed partial class TrunksScene
        {
            public PlayerCapture owner;

            public SiteController controller;
            public WorldView view;
            public SiteData site;
            public Camera camera;
            public CameraControl.SiteCameraController cameraControl;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string outputDir;
            public string clipFolder;
            public float clipNext;
            public int clipFrame;
            public Vector3 toCameraFlat;
            public System.Collections.Generic.List<SiteData.Cell> row;
            public System.Collections.Generic.List<(SiteData.Cell cell, string id)> trees;
            public System.Collections.Generic.List<string> seeds;
            public string watching;
            public SiteData.Cell mapCell;
            public string mapId;
            public Vector3 mapFoot;

            internal JObject TreeOf(SiteData.Cell cell, string speciesId)
            {
                // Returns the first "tree" entry whose species field equals speciesId, or null if
                // there is none. A missing species field casts to a null string, so it never
                // matches a real id.
                return SiteRules.Entries(WorldCells.Hex(controller.World, cell.index))
                    .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == speciesId)
                    .Select(e => e.Item2)
                    .FirstOrDefault();
            }

            internal JObject DeadTreeOf(SiteData.Cell cell, string id)
            {
                // Matches on the id field and returns null when no dead tree in the cell has that
                // id.
                return FallenTrees.DeadTrees(WorldCells.Hex(controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == id);
            }

            internal long ServerSecond()
            {
                // Floors the fractional server time to whole seconds, so 1234.9 becomes 1234.
                // Every phase and class check below therefore compares at one-second resolution.
                return (long)Math.Floor(owner.bootstrap.ServerNow);
            }

            internal IEnumerator WaitFor(Func<bool> done, float seconds, string what)
            {
                // The deadline uses realtimeSinceStartup, so it still runs out when Time.timeScale
                // is changed or zero.
                var until = Time.realtimeSinceStartup + seconds;
                while (!done() && Time.realtimeSinceStartup < until)
                    yield return null;
                // done is checked once more after the loop, so a condition met on the last frame
                // is not reported. A timeout only reports through kvz and never throws, so the
                // calling coroutine carries on either way.
                if (!done())
                    owner.Fail($"after {seconds:0} s, not yet: {what}.");
            }

            internal bool IsKnownSpecies(string id)
            {
                // A missing Catalog makes the species count as unknown instead of throwing.
                return controller.Catalog?.Get(id) != null;
            }

            internal SiteData.Cell FindCell(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal bool IsGoodCell(SiteData.Cell c)
            {
                return c != null && owner.Plantable(c) && !row.Contains(c);
            }

            internal bool RowAdopted()
            {
                // An empty row counts as adopted, because All over no elements returns true.
                return row.All(HasKiawe);
            }

            internal bool HasKiawe(SiteData.Cell cell)
            {
                return TreeOf(cell, "kiawe") != null;
            }

            internal (SiteData.Cell cell, string id) KiaweOf(SiteData.Cell cell)
            {
                // If the cell holds no kiawe entry, the pair still comes back, but with a null id.
                return (cell, (string)TreeOf(cell, "kiawe")?["id"]);
            }

            internal bool IsGrown((SiteData.Cell cell, string id) tree)
            {
                var plant = view.PlantOf(tree.id);
                // A plant that has no view object counts as grown, so trees not yet shown never
                // hold up AllGrown.
                if (plant == null) return true;
                var growth = (int?)TreeOf(tree.cell, "kiawe")?["growth"];
                // growth defaults to 1 when the field is absent. The pose must reach growth minus
                // 1, less 0.001 for float error, so growth 3 needs a CurrentPose of at least
                // 1.999.
                return plant.CurrentPose >= (growth ?? 1) - 1.001f;
            }

            internal bool AllGrown()
            {
                return trees.All(t => IsGrown(t));
            }

            internal void ShootTrunks(string phase, string name)
            {
                // Surroundings and vegetation are queued just before the manual Render, so they
                // are drawn in this one render. Pixels are then read from target into readback
                // over a width by height rectangle.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(outputDir, "trunks-" + phase + "-" + name + ".png"), readback.EncodeToPNG());
            }

            internal IEnumerator ActOnTrees(string type, Func<(SiteData.Cell cell, string id), bool> need,
                Func<(SiteData.Cell cell, string id), bool> done, string what)
            {
                // ToList fixes the set of trees that need the action before any action is sent, so
                // the actions themselves cannot change which trees are chosen during the loop.
                foreach (var (cell, id) in trees.Where(t => need(t)).ToList())
                    controller.DevAction(new JObject { ["type"] = type, ["cell"] = cell.index, ["plantId"] = id });
                yield return owner.Wait(10f);
                // Waits until done holds for every tree, for at most AdoptedChaseField seconds,
                // then reports the action and the expected state if it still does not hold.
                yield return WaitFor(() => trees.All(t => done(t)), AdoptedChaseField, "after " + type + ", every kiawe is " + what);
            }

            internal FallenTrees.Phase? PhaseOf((SiteData.Cell cell, string id) tree)
            {
                var dead = DeadTreeOf(tree.cell, tree.id);
                // Null means the tree has no dead-tree record. A living kiawe is therefore neither
                // standing, lying nor gone, but IsNotLying and IsNotGone are true for it.
                if (dead == null) return null;
                return FallenTrees.PhaseAt(FallenTrees.TimesOf(dead, site.siteId), ServerSecond());
            }

            internal int ClassOf((SiteData.Cell cell, string id) tree)
            {
                var dead = DeadTreeOf(tree.cell, tree.id);
                // A tree with no dead-tree record gets class 0.
                if (dead == null) return 0;
                return FallenTrees.ClassAt(FallenTrees.TimesOf(dead, site.siteId), ServerSecond());
            }

            internal bool IsStanding((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) == FallenTrees.Phase.Snag;
            }

            internal bool IsNotLying((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) != FallenTrees.Phase.Log;
            }

            internal bool IsLying((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) == FallenTrees.Phase.Log;
            }

            internal bool AllStill()
            {
                return trees.All(t => IsStill(t));
            }

            internal bool IsStill((SiteData.Cell cell, string id) tree)
            {
                var fall = view.DeadTrees.FallOf(tree.id);
                // A tree with no fall record counts as still. Only a fall in some state other than
                // Still makes this false.
                return !(fall.HasValue && fall.Value.Item1 != DeadTreeView.Fall.Still);
            }

            internal bool HasFallen((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) == FallenTrees.Phase.Log;
            }

            internal bool IsGone((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) == FallenTrees.Phase.Gone;
            }

            internal bool IsNotGone((SiteData.Cell cell, string id) tree)
            {
                return PhaseOf(tree) != FallenTrees.Phase.Gone;
            }

            internal bool SeedsPlanted()
            {
                // Checks only the first two trees, pairing trees[i] with seeds[i], so both lists
                // need at least two entries.
                return Enumerable.Range(0, 2).All(SeedPlanted);
            }

            internal bool SeedPlanted(int i)
            {
                return TreeOf(trees[i].Item1, seeds[i]) != null;
            }

            internal IEnumerator WatchGrowth(string id, string label)
            {
                // NaN marks that no earlier frame has been seen yet, so the first frame with a
                // plant only records a baseline.
                float foot = float.NaN, top = float.NaN;
                float speed = 0f, fall = 0f, drop = 0f;
                var frames = 0;
                // Runs until watching names another id. Frames with no plant are skipped and keep
                // the old baseline.
                while (watching == id)
                {
                    var plant = view.PlantOf(id);
                    if (plant != null)
                    {
                        var (x, z) = SiteFrame.FromUnity(plant.Position);
                        // floor is the plant's base height above the ground at its own x and z,
                        // less 0.02 m. crown adds the eased height on top of it.
                        var floor = plant.Position.y - owner.bootstrap.GroundY(x, z) - 0.02f;
                        var crown = floor + plant.EasedHeight;
                        if (!float.IsNaN(foot))
                        {
                            // The foot's move is divided by the frame time, clamped to at least
                            // 1/60 s. A 0.05 m move in a 0.005 s frame therefore counts as 0.05 ×
                            // 60 = 3 m/s.
                            var step = Mathf.Abs(floor - foot) / Mathf.Max(Time.unscaledDeltaTime, 1f / 60f);
                            speed = Mathf.Max(speed, step);
                            // Only moves faster than 3 m/s count toward drop, the largest
                            // single-frame jump.
                            if (step > 3f)
                            {
                                drop = Mathf.Max(drop, Mathf.Abs(floor - foot));
                            }
                            // top minus crown is positive only when the crown sits lower than on
                            // the previous frame. Upward growth leaves fall at its starting 0.
                            fall = Mathf.Max(fall, top - crown);
                            frames++;
                        }
                        (foot, top) = (floor, crown);
                    }
                    yield return null;
                }
                owner.Note($"{label} over {frames} frames of growth: its foot moved at most {speed:0.000} m/s, its top fell at most {fall:0.000} m in a frame");
                // A foot jump over 0.15 m, a crown drop over 0.02 m, or no watched frame at all is
                // reported through kvz.
                if (frames == 0) owner.Fail(label + ": no frame of its growth was watched.");
                if (drop > 0.15f) owner.Fail($"{label}: its foot moved {drop:0.000} m in one frame, at {speed:0.000} m/s: a drop.");
                if (fall > 0.02f) owner.Fail($"{label}: its top fell {fall:0.000} m in one frame.");
            }

            internal bool IsTrustedKiaweCell(SiteData.Cell c)
            {
                // Only cells with at least one canopy, no pasture and no exclusion qualify, and
                // then only if their kiawe entry has preExisting true. A missing flag counts as
                // false.
                if (c.canopies != null && c.canopies.Count > 0 && c.pasture == null && !c.excluded)
                {
                    var tree = TreeOf(c, "kiawe");
                    if (tree != null)
                        return (bool?)tree["preExisting"] == true;
                }
                return false;
            }

            internal IEnumerator ShootMap(string phase)
            {
                cameraControl.enabled = false;
                var sun = RenderSettings.sun;
                // The backlit direction is the sun's forward vector flattened onto the ground. The
                // camera then sits down-sun of the aim point and looks back toward the light. With
                // no sun it falls back to the side opposite toCameraFlat.
                var backlit = sun != null
                    ? new Vector3(sun.transform.forward.x, 0f, sun.transform.forward.z).normalized
                    : -toCameraFlat;
                // Each of the two lightings is shot from all eight views, which gives sixteen
                // files named map, the phase, an optional -backlit, and the view name.
                foreach (var (light, flat) in new[] { ("", toCameraFlat), ("-backlit", backlit) })
                {
                    foreach (var (name, distance, pitch) in new[]
                    {
                        ("near", 4.6f, 0.2f), ("wide", 10.3f, 0.46f), ("top", 3.2f, 0.95f), ("play", 32f, 0.6f),
                        ("high", 3.2f, 1.32f), ("eye", 1.9f, 0.6f), ("eye2", 2.8f, 0.5f), ("normal", 3.45f, 0.52f),
                    })
                    {
                        var aim = mapFoot + Vector3.up * AdoptedChaseFit;
                        // pitch is in radians and tilts the flat direction upward: 0.2 is about
                        // 11° for near, and 1.32 looks almost straight down for high. The camera
                        // sits distance along back from aim and looks back along it.
                        var back = flat * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
                        camera.transform.SetPositionAndRotation(aim + back * distance, Quaternion.LookRotation(-back));
                        yield return SettleView(camera);
                        var near = camera.nearClipPlane;
                        // Views closer than 3 m get a 0.2 m near plane. The old value is put back
                        // after the write, so the next view starts from it.
                        if (distance < 3f) camera.nearClipPlane = 0.2f;
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(null);
                        camera.Render();
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        readback.Apply();
                        File.WriteAllBytes(Path.Combine(outputDir, "map-" + phase + light + "-" + name + ".png"), readback.EncodeToPNG());
                        camera.nearClipPlane = near;
                    }
                }
                cameraControl.enabled = true;
            }

            internal string FreeTrunksText()
            {
                // Lists free trunks as species:id pairs joined by commas. They are judged at the
                // controller world's rule time, not at ServerSecond.
                return string.Join(",", FallenTrees.FreeTrunks(WorldCells.Hex(controller.World, mapCell.index), site.siteId, FallenTrees.RuleTime(controller.World))
                    .Select(p => $"{p["species"]}:{p["id"]}"));
            }

            internal IEnumerator ShootRoots(string phase)
            {
                cameraControl.enabled = false;
                foreach (var (name, distance, pitch) in new[]
                {
                    ("close", 3.4f, 0.22f), ("above", 3.2f, 0.95f), ("play", 32f, 0.6f),
                    ("eye", 1.9f, 0.6f), ("eye2", 2.8f, 0.5f), ("normal", 3.45f, 0.52f),
                })
                {
                    // Aims lower than ShootMap, 0.6 m above the foot, and uses only the
                    // toCameraFlat side, which gives six roots files.
                    var aim = mapFoot + Vector3.up * 0.6f;
                    var back = toCameraFlat * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
                    camera.transform.SetPositionAndRotation(aim + back * distance, Quaternion.LookRotation(-back));
                    yield return SettleView(camera);
                    var near = camera.nearClipPlane;
                    if (distance < 3f) camera.nearClipPlane = 0.2f;
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(null);
                    camera.Render();
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    readback.Apply();
                    File.WriteAllBytes(Path.Combine(outputDir, "roots-" + phase + "-" + name + ".png"), readback.EncodeToPNG());
                    camera.nearClipPlane = near;
                }
                cameraControl.enabled = true;
            }

            internal void CaptureClipFrame()
            {
                // Writes at most one frame every 0.33 s of real time, about three per second, and
                // nothing while clipFolder is null.
                if (clipFolder == null || Time.realtimeSinceStartup < clipNext) return;
                clipNext = Time.realtimeSinceStartup + 0.33f;
                var aim = mapFoot + Vector3.up * 0.9f;
                var back = toCameraFlat * Mathf.Cos(0.3f) + Vector3.up * Mathf.Sin(0.3f);
                camera.transform.SetPositionAndRotation(aim + back * 5.2f, Quaternion.LookRotation(-back));
                var near = camera.nearClipPlane;
                camera.nearClipPlane = 0.2f;
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                // clipFrame advances after each write, so files run frame-0000, frame-0001 and so
                // on, at JPG quality 90.
                File.WriteAllBytes(Path.Combine(clipFolder, string.Format("frame-{0:0000}.jpg", clipFrame++)), readback.EncodeToJPG(90));
                camera.nearClipPlane = near;
            }

            internal IEnumerator RecordClip(Func<bool> going, float seconds)
            {
                cameraControl.enabled = false;
                var end = Time.realtimeSinceStartup + seconds;
                while (going() && Time.realtimeSinceStartup < end)
                {
                    // Yields before each capture, so the first frame is taken one frame in. The
                    // loop ends as soon as going returns false or the given seconds of real time
                    // have passed.
                    yield return null;
                    CaptureClipFrame();
                }
                cameraControl.enabled = true;
            }

            internal SiteData.Cell FindMapCell(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal FallenTrees.Phase? MapPhase()
            {
                var dead = DeadTreeOf(mapCell, mapId);
                if (dead == null) return null;
                return FallenTrees.PhaseAt(FallenTrees.TimesOf(dead, site.siteId), ServerSecond());
            }

            internal bool MapLying()
            {
                return MapPhase() == FallenTrees.Phase.Log;
            }

            internal bool MapStill()
            {
                var fall = view.DeadTrees.FallOf(mapId);
                return !(fall.HasValue && fall.Value.Item1 != DeadTreeView.Fall.Still);
            }

            internal bool MapHasDeadTree()
            {
                return DeadTreeOf(mapCell, mapId) != null;
            }

            internal Vector3 KiaweFoot(SiteData.Cell c)
            {
                // Expects the cell to hold a kiawe entry. A missing position, x or z falls back to
                // 0, which puts the foot at c.x, c.z with the ground height sampled there.
                var position = TreeOf(c, "kiawe")["position"] as JObject;
                var at = new Vector2(c.x + ((float?)position?["x"] ?? 0f), c.z + ((float?)position?["z"] ?? 0f));
                return SiteFrame.ToUnity(at.x, owner.bootstrap.GroundY(at.x, at.y), at.y);
            }

            internal IEnumerator FlyToFoot(Vector3 foot)
            {
                cameraControl.enabled = false;
                var back = toCameraFlat * Mathf.Cos(0.35f) + Vector3.up * Mathf.Sin(0.35f);
                // Places the camera 5 m back along a 0.35 rad tilt from a point 0.5 m above the
                // foot. cameraControl stays off for the shots that follow.
                camera.transform.SetPositionAndRotation(foot + Vector3.up * 0.5f + back * 5f, Quaternion.LookRotation(-back));
                yield return SettleView(camera);
            }

            internal IEnumerator ShootPops(string name, int from, int count, float gap)
            {
                // Shoots from the camera's current pose, with gap real seconds between shots. from
                // 5 and count 3 give pop-name-05 to pop-name-07.
                for (var i = from; i < from + count; i++)
                {
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(null);
                    camera.Render();
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    readback.Apply();
                    File.WriteAllBytes(Path.Combine(outputDir, $"pop-{name}-{i:00}.png"), readback.EncodeToPNG());
                    yield return new WaitForSecondsRealtime(gap);
                }
            }

            internal bool MapDeadTreeExists()
            {
                return DeadTreeOf(mapCell, mapId) != null;
            }

            internal bool MapLacksKoaia()
            {
                return TreeOf(mapCell, "koaia") == null;
            }

            internal SiteData.Cell FindNearbyCell(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal bool MapLacksWiliwili()
            {
                return TreeOf(mapCell, "wiliwili") == null;
            }

            internal bool IsOtherCell(SiteData.Cell c)
            {
                // Excludes both the row's cells and the map cell.
                return !row.Contains(c) && c != mapCell;
            }

            internal SiteData.Cell FindSpareCell(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var c) ? c : null;
            }

            internal bool IsFreeCell(SiteData.Cell c)
            {
                return c != null && owner.Plantable(c) && !row.Contains(c);
            }

            internal IEnumerator PlantOnMapTrunk(string seed)
            {
                // Submits a trunk placement with mapId as the host. It then waits up to 10 s for
                // the view to show a plant under mapId, the host's id, and then 2 s more.
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = mapCell.index, ["species"] = seed, ["placement"] = "trunk", ["host"] = mapId }, null, true);
                yield return owner.Wait(10f);
                yield return WaitFor(() => view.PlantOf(mapId) != null, 10f, seed + " planted on the map kiawe's trunk");
                yield return new WaitForSecondsRealtime(2f);
            }
        }
    }
}
