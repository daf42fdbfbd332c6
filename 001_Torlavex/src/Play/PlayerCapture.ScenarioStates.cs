/*
 * Nested helper classes hold the shared state for scripted capture scenarios. Each keeps a camera,
 * render texture, readback texture and output folder, and writes a PNG by queuing surroundings and
 * vegetation, rendering the camera, reading the pixels back and encoding them. Framing methods aim
 * the site camera controller at a ground point, then yield to PlayerCapture.SettleView so the view
 * is steady before a shot. Query helpers read world JSON (dead trees, fence lists, hex residents)
 * and cell fields to decide when a scenario has reached a state worth recording. Fence shots also
 * append a JSON frame record, and growth shots add a second image with the growth display off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        private sealed partial class FellCapture
        {
            public PlayerCapture owner;

            public Camera camera;
            public SiteController controller;
            public Torlavex.Live.WorldView view;
            public RenderTexture target;
            public Texture2D readback;
            public int width, height;
            public string outputDir;
            public CameraControl.SiteCameraController cameraControl;

            /// <summary>
            /// Order matters here: both render queues are filled before camera.Render, and target
            /// must be the active render texture before ReadPixels, because ReadPixels copies from
            /// the active texture. Apply commits the copied pixels before encoding. An existing PNG
            /// with the same name is overwritten, and target is left active afterwards.
            /// </summary>
            internal void Capture(string name)
            {
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(outputDir, name + ".png"), readback.EncodeToPNG());
            }

            /// <summary>
            /// The focus point is the ground height at look plus lift. look.x is the site x and
            /// look.y the site z. This is a coroutine, so the camera only settles if the caller
            /// yields it.
            /// </summary>
            internal IEnumerator Frame(Vector2 look, float lift, float distance, float pitch, float facing)
            {
                cameraControl.Frame(
                    SiteFrame.ToUnity(look.x, owner.bootstrap.GroundY(look.x, look.y) + lift, look.y),
                    distance,
                    pitch,
                    facing);
                yield return PlayerCapture.SettleView(camera);
            }

            /// <summary>
            /// The camera stands at ground level at stand, at distance 3, with the facing taken
            /// from the negated direction. Normalizing does not change that angle: toward (3,4) and
            /// its unit form (0.6,0.8) both give Atan2(-0.6,-0.8), about -2.50 rad.
            /// </summary>
            internal IEnumerator Stand(Vector2 stand, Vector2 toward, float pitch)
            {
                toward.Normalize();
                cameraControl.Frame(
                    SiteFrame.ToUnity(stand.x, owner.bootstrap.GroundY(stand.x, stand.y), stand.y),
                    3f,
                    pitch,
                    Mathf.Atan2(-toward.x, -toward.y));
                yield return PlayerCapture.SettleView(camera);
            }

            /// <summary>
            /// Returns the dead-tree entry in the hex whose id matches, or null when there is none;
            /// IsGone reads that null as the tree having left the world.
            /// </summary>
            internal JObject DeadTree(string hex, string id)
            {
                return FallenTrees.DeadTrees(WorldCells.Hex(controller.World, hex))
                    .FirstOrDefault(p => (string)p["id"] == id);
            }

            /// <summary>
            /// In the tuple, Item1 is the cell and Item2 the tree id; the remaining items are not
            /// read here.
            /// </summary>
            internal bool IsGone((SiteData.Cell, string, string, float, float, float) t)
            {
                return DeadTree(t.Item1.index, t.Item2) == null;
            }

            /// <summary>
            /// Only the Wait, Play and Hinge phases (toppling, falling, on its hinge) count as falling. A tree with no recorded
            /// fall, or in any other phase, returns false.
            /// </summary>
            internal bool IsFalling((SiteData.Cell, string, string, float, float, float) t)
            {
                var fall = view.DeadTrees.FallOf(t.Item2);
                if (!fall.HasValue)
                {
                    return false;
                }

                DeadTreeView.Fall phase = fall.Value.Item1;
                return phase == DeadTreeView.Fall.Wait
                    || phase == DeadTreeView.Fall.Play
                    || phase == DeadTreeView.Fall.Hinge;
            }
        }

        /// <summary>
        /// Captures fence segments as they wear. Every shot adds a record to frames, and
        /// WriteResult saves those records next to the images. IsNewWear treats the keys in before
        /// as already broken.
        /// </summary>
        private sealed class FenceWearCapture
        {
            public WorldView view;
            public Camera camera;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string output;
            public JArray frames;
            public PlayerCapture capture;
            public HashSet<string> before;

            /// <summary>
            /// A missing world, a missing key or a non-array value all yield an empty JArray, so
            /// callers can count and enumerate without null checks.
            /// </summary>
            internal JArray List(string name)
            {
                return view.World?[name] as JArray ?? new JArray();
            }

            /// <summary>
            /// fenceSegments holds plain string keys, matched by exact string value.
            /// </summary>
            internal bool IsStanding(string key)
            {
                return List("fenceSegments").Any(segment => (string)segment == key);
            }

            /// <summary>
            /// brokenFenceSegments holds objects with a key field. Entries that are not objects are
            /// skipped, and null means no match.
            /// </summary>
            internal JObject BrokenEntry(string key)
            {
                return List("brokenFenceSegments")
                    .OfType<JObject>()
                    .FirstOrDefault(entry => (string)entry["key"] == key);
            }

            internal void Render()
            {
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
            }

            /// <summary>
            /// Settles first, then captures. The frame record truncates the server time to a long
            /// and stores a deep clone of the broken list, so later world changes do not rewrite
            /// frames already logged.
            /// </summary>
            internal IEnumerator Shoot(string name)
            {
                yield return PlayerCapture.SettleView(camera);
                Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), readback.EncodeToPNG());
                frames.Add(new JObject
                {
                    ["name"] = name,
                    ["serverNow"] = (long)capture.bootstrap.ServerNow,
                    ["settled"] = NearGround.Settled,
                    ["standing"] = List("fenceSegments").Count,
                    ["broken"] = List("brokenFenceSegments").DeepClone()
                });
                Debug.Log("Captured " + name);
            }

            /// <summary>
            /// Rewrites fence-wear.json with every frame gathered so far. A later call replaces the
            /// earlier file rather than appending to it.
            /// </summary>
            internal void WriteResult(string key, string result)
            {
                File.WriteAllText(
                    Path.Combine(output, "fence-wear.json"),
                    new JObject
                    {
                        ["key"] = key,
                        ["result"] = result,
                        ["frames"] = frames
                    }.ToString());
            }

            /// <summary>
            /// The cause must be exactly "wear", and the key must not be in before.
            /// </summary>
            internal bool IsNewWear(JObject entry)
            {
                return (string)entry["cause"] == "wear" && !before.Contains((string)entry["key"]);
            }
        }

        /// <summary>
        /// Finds an isolated patch of open ground and shoots the species growing there. row holds
        /// the cells already chosen, behind is the direction RowBehind measures along, and yaw is
        /// the fixed heading used by Frame.
        /// </summary>
        private sealed class GrowthLookCapture
        {
            public List<string> notes;
            public SiteController controller;
            public SiteData site;
            public string species;
            public List<SiteData.Cell> row;
            public Vector2 behind;
            public WorldView view;
            public Camera camera;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string outputDir;
            public SiteCameraController cameraControl;
            public PlayerCapture capture;
            public float yaw;

            internal void Note(string line)
            {
                notes.Add(line);
                Debug.Log("Growth-look capture: " + line);
            }

            /// <summary>
            /// Null infrastructure or canopy lists count as empty. Any JObject recorded for the hex
            /// in the world disqualifies the cell.
            /// </summary>
            internal bool IsOpenGround(SiteData.Cell cell)
            {
                return SoilValue.BarePlantable(cell)
                    && !cell.excluded
                    && cell.pasture == null
                    && (cell.infrastructure == null || cell.infrastructure.Count == 0)
                    && (cell.canopies == null || cell.canopies.Count == 0)
                    && !(WorldCells.Hex(controller.World, cell.index) is JObject);
            }

            /// <summary>
            /// Every cell within 10 units (squared distance 100) must be open ground, or else both
            /// unplantable and canopy-free. A neighbour at dx 6, dz 8 has a squared distance of
            /// exactly 100, so it is still checked. The cell itself is always checked (distance 0)
            /// and passes because it is open ground. Each call scans all site cells.
            /// </summary>
            internal bool IsIsolated(SiteData.Cell cell)
            {
                return IsOpenGround(cell)
                    && site.cells.All(other =>
                        (other.x - cell.x) * (other.x - cell.x) + (other.z - cell.z) * (other.z - cell.z) > 100f
                        || IsOpenGround(other)
                        || (!SoilValue.BarePlantable(other)
                            && (other.canopies == null || other.canopies.Count == 0)));
            }

            /// <summary>
            /// A grass factor below 1 marks the cell as slowed for this species at the current
            /// world step time.
            /// </summary>
            internal bool IsSlowed(SiteData.Cell cell)
            {
                return IsIsolated(cell)
                    && GrassSlowing.Factor(
                        species,
                        cell,
                        null,
                        controller.Catalog,
                        site.Region,
                        WorldAnchors.StepTime(controller.World)) < 1d;
            }

            /// <summary>
            /// The radius test is on squared distance and includes the edge. Candidates are ordered
            /// nearest first, and the first slowed cell is returned, or null.
            /// </summary>
            internal SiteData.Cell NearestSlowed(float x, float z, float within)
            {
                return ActionJobs.OrderByDistance(
                        site.cells.Where(c => (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z) <= within * within),
                        x,
                        z)
                    .FirstOrDefault(IsSlowed);
            }

            /// <summary>
            /// Ends when the session's pending queue is empty or after the given seconds of real
            /// time, whichever comes first. It does not report which, so callers must check the
            /// state again. realtimeSinceStartup ignores time scale.
            /// </summary>
            internal IEnumerator WaitForPending(float seconds = 10f)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
            }

            /// <summary>
            /// Returns the first tree entry of the chosen species on the hex, or null.
            /// </summary>
            internal JObject TreeOn(string hex)
            {
                return SiteRules.Entries(WorldCells.Hex(controller.World, hex))
                    .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == species)
                    .Select(e => e.Item2)
                    .FirstOrDefault();
            }

            /// <summary>
            /// A rejected action is logged as an error with its reason and not thrown, so the
            /// scenario carries on.
            /// </summary>
            internal void Submit(JObject action, string what)
            {
                var (queued, _, reason) = controller.Submit(action, null, true);
                if (!queued)
                {
                    Debug.LogError("Growth-look capture: " + what + " was not queued: " + reason + ".");
                }
            }

            /// <summary>
            /// A null catalog counts as unknown.
            /// </summary>
            internal bool IsKnown(string id)
            {
                return controller.Catalog?.Get(id) != null;
            }

            internal SiteData.Cell CellAt(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out SiteData.Cell cell) ? cell : null;
            }

            /// <summary>
            /// Cells already in row are excluded, so each cell is used at most once.
            /// </summary>
            internal bool IsRowCandidate(SiteData.Cell c)
            {
                return c != null && IsOpenGround(c) && !row.Contains(c);
            }

            internal bool HasNoTree(SiteData.Cell c)
            {
                return TreeOn(c.index) == null;
            }

            /// <summary>
            /// The id is null when the cell has no tree of the species.
            /// </summary>
            internal (SiteData.Cell, string) WithTree(SiteData.Cell c)
            {
                return (c, (string)TreeOn(c.index)?["id"]);
            }

            /// <summary>
            /// A plant with no visual counts as grown, so waits do not hang on undrawn plants.
            /// Otherwise the pose must reach growth minus 1, with a 0.001 tolerance. For example,
            /// growth 3 needs a pose of at least 1.999, and a missing growth value is taken as 1,
            /// which needs about 0.
            /// </summary>
            internal bool IsGrown((SiteData.Cell, string) t)
            {
                PlantVisual plant = view.PlantOf(t.Item2);
                if (plant == null)
                {
                    return true;
                }

                float pose = plant.CurrentPose;
                int? growth = (int?)TreeOn(t.Item1.index)?["growth"];
                return pose >= (growth ?? 1) - 1.001f;
            }

            /// <summary>
            /// Writes two images per call: growth-&lt;name&gt; with the current GrowthShown, and
            /// growth-&lt;name&gt;-off with (2,0,0,0). The original value is restored afterwards.
            /// </summary>
            internal void Shoot(string name)
            {
                Vector4 shown = VegetationRenderer.GrowthShown;
                foreach (var (suffix, growth) in new[] { ("", shown), ("-off", new Vector4(2f, 0f, 0f, 0f)) })
                {
                    VegetationRenderer.GrowthShown = growth;
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(null);
                    camera.Render();
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    readback.Apply();
                    File.WriteAllBytes(
                        Path.Combine(outputDir, "growth-" + name + suffix + ".png"),
                        readback.EncodeToPNG());
                }
                VegetationRenderer.GrowthShown = shown;
            }

            /// <summary>
            /// Works like the other framing helpers, but always uses the stored yaw as the facing.
            /// </summary>
            internal IEnumerator Frame(Vector2 look, float lift, float distance, float pitch)
            {
                cameraControl.Frame(
                    SiteFrame.ToUnity(look.x, capture.bootstrap.GroundY(look.x, look.y) + lift, look.y),
                    distance,
                    pitch,
                    yaw);
                yield return PlayerCapture.SettleView(camera);
            }

            /// <summary>
            /// Returns (lift, distance) for framing a plant. With no visual or no extent, it
            /// returns (1.2, least). Height 4, reach 1 and least 5 give (2, 7.4): the lift is half
            /// the height but at least 0.5, and the distance is 1.6×height+reach but at least
            /// least.
            /// </summary>
            internal (float, float) Extent(string id, float least)
            {
                PlantVisual plant = view.PlantOf(id);
                if (plant == null || !plant.Extent(out Vector3 _, out float plantHeight, out float reach))
                {
                    return (1.2f, least);
                }
                return (Mathf.Max(0.5f, plantHeight * 0.5f), Mathf.Max(least, plantHeight * 1.6f + reach));
            }
        }

        /// <summary>
        /// Behind is the dot product of a cell's offset from cell with growth.behind. For example,
        /// offset (2,0) and behind (0.6,0.8) give 1.2, and larger values lie further along that
        /// direction.
        /// </summary>
        private sealed class RowBehind
        {
            public SiteData.Cell cell;
            public GrowthLookCapture growth;

            internal float Behind(SiteData.Cell c)
            {
                return (c.x - cell.x) * growth.behind.x + (c.z - cell.z) * growth.behind.y;
            }
        }

        private sealed class RazeClipCapture
        {
            /// <summary>
            /// A null only means every clip is wanted.
            /// </summary>
            public HashSet<string> only;
            public List<string> notes;
            public SiteController controller;
            public Camera camera;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string outputDir;
            public WorldView view;
            public SiteData site;
            public SiteCameraController cameraControl;
            public PlayerCapture capture;

            internal bool Wanted(string name)
            {
                return only == null || only.Contains(name);
            }

            internal void Note(string line)
            {
                notes.Add(line);
                Debug.Log("Raze clip: " + line);
            }

            /// <summary>
            /// Same wait as the growth helper, with a 15-second default.
            /// </summary>
            internal IEnumerator WaitForPending(float seconds = 15f)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
            }

            /// <summary>
            /// Reads the confirmed world, so actions that are still pending do not affect the
            /// clearing checks.
            /// </summary>
            internal JToken ConfirmedHex(SiteData.Cell cell)
            {
                return WorldCells.Hex(controller.ConfirmedWorld, cell.index);
            }

            internal void Shoot(string name)
            {
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(outputDir, name + ".png"), readback.EncodeToPNG());
            }

            /// <summary>
            /// Holds dead-tree falls while four frames are rendered and yielded, then shoots. The
            /// finally block releases the hold after the shot, and also when an exception ends the
            /// loop.
            /// </summary>
            internal IEnumerator ShootHeld(string name)
            {
                view.DeadTrees.HoldFalls = true;
                try
                {
                    for (int settle = 0; settle < 4; settle++)
                    {
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(null);
                        camera.Render();
                        yield return null;
                    }
                    Shoot(name);
                }
                finally
                {
                    view.DeadTrees.HoldFalls = false;
                }
            }

            /// <summary>
            /// Unlike the null-tolerant checks elsewhere, infrastructure and canopies must be
            /// non-null lists here. The confirmed hex must also have no residents, and the cell
            /// must not be a post.
            /// </summary>
            internal bool IsClear(SiteData.Cell c)
            {
                return SoilValue.BarePlantable(c)
                    && c.pasture == null
                    && c.infrastructure.Count == 0
                    && c.canopies.Count == 0
                    && SiteRules.Residents(ConfirmedHex(c)).Count == 0
                    && !controller.IsPost(c.index);
            }

            /// <summary>
            /// A radius-3 brush has 37 cells (1+6+12+18). A null brush or any other count fails, as
            /// does any cell that is not clear.
            /// </summary>
            internal bool HasClearBrush(SiteData.Cell c)
            {
                List<SiteData.Cell> brush = HexSelection.Brush(c, 3, site);
                return brush != null && brush.Count == 37 && brush.All(IsClear);
            }

            internal SiteData.Cell CellAt(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out SiteData.Cell cell) ? cell : null;
            }

            /// <summary>
            /// Applies the same test as HasClearBrush.
            /// </summary>
            internal bool IsClearArea(SiteData.Cell c)
            {
                List<SiteData.Cell> brush = HexSelection.Brush(c, 3, site);
                return brush != null && brush.Count == 37 && brush.All(IsClear);
            }

            /// <summary>
            /// Skips pre-existing residents and returns the id of the first planted one of the
            /// species, or null.
            /// </summary>
            internal string PlantedId(SiteData.Cell cell, string species)
            {
                return (string)SiteRules.Residents(ConfirmedHex(cell))
                    .FirstOrDefault(p => (string)p["species"] == species && (bool?)p["preExisting"] != true)
                    ?["id"];
            }

            /// <summary>
            /// Item2 is the cell and Item3 the species. A plant with no id or no visual counts as
            /// not moving.
            /// </summary>
            internal bool IsMoving((string, SiteData.Cell, string, int) p)
            {
                string id = PlantedId(p.Item2, p.Item3);
                if (id == null)
                {
                    return false;
                }

                PlantVisual plant = view.PlantOf(id);
                return plant != null && plant.Moving;
            }

            /// <summary>
            /// Takes the larger of each resident's drawn height and its HeightCm converted to
            /// metres (320 cm gives 3.2). An empty cell returns the 0.5 floor.
            /// </summary>
            internal float TallestOn(SiteData.Cell cell)
            {
                float tallest = 0f;
                foreach (JObject plant in SiteRules.Residents(ConfirmedHex(cell)))
                {
                    tallest = Mathf.Max(
                        tallest,
                        view.PlantOf((string)plant["id"])?.DrawnHeight ?? 0f,
                        FallenTrees.HeightCm(plant, (int?)plant["growth"] ?? 1, site) / 100f);
                }
                return Mathf.Max(0.5f, tallest);
            }

            internal IEnumerable<string> ResidentIds(SiteData.Cell c)
            {
                return SiteRules.Residents(ConfirmedHex(c)).Select(p => (string)p["id"]);
            }

            /// <summary>
            /// The phase text is "not drawn" when no phase is known for the id.
            /// </summary>
            internal string Describe(string id)
            {
                return id + " " + (view.DeadTrees.PhaseOf(id)?.ToString() ?? "not drawn");
            }
        }

        private sealed partial class RazeClipCells
        {
            /// <summary>
            /// taken holds cell indexes that the free-cell and matching checks skip. area is the
            /// centre for all distance tests.
            /// </summary>
            public HashSet<string> taken;
            public SiteData.Cell area;
            public List<SiteData.Cell> wild;
            public TimberEffects timber;
            public RazeClipCapture raze;

            /// <summary>
            /// A null cell is never free. Null infrastructure or canopy lists count as empty.
            /// </summary>
            internal bool IsFree(SiteData.Cell c)
            {
                return c != null
                    && SoilValue.BarePlantable(c)
                    && c.pasture == null
                    && (c.infrastructure == null || c.infrastructure.Count == 0)
                    && (c.canopies == null || c.canopies.Count == 0)
                    && !taken.Contains(c.index);
            }

            /// <summary>
            /// Uses the planar distance to area against AdoptedChasePitch, strictly greater.
            /// </summary>
            internal bool IsBeyondChase(SiteData.Cell c)
            {
                return Vector2.Distance(new Vector2(c.x, c.z), new Vector2(area.x, area.z)) > AdoptedChasePitch;
            }

            /// <summary>
            /// Returns the squared distance without a square root, which is enough for ordering:
            /// offset (3,4) gives 25.
            /// </summary>
            internal float DistanceSquared(SiteData.Cell c)
            {
                return (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z);
            }

            /// <summary>
            /// Only project cells without pasture and not taken are kept. match receives each
            /// cell's confirmed hex, and the results are sorted nearest to area first.
            /// </summary>
            internal List<SiteData.Cell> Matching(Func<SiteData.Cell, JToken, bool> match)
            {
                return raze.site.ProjectCells
                    .Where(c => c.pasture == null && !taken.Contains(c.index) && match(c, raze.ConfirmedHex(c)))
                    .OrderBy(c => (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z))
                    .ToList();
            }

            /// <summary>
            /// Uses a fixed 40-unit planar distance, strictly greater.
            /// </summary>
            internal bool IsFarFromArea(SiteData.Cell c)
            {
                return Vector2.Distance(new Vector2(c.x, c.z), new Vector2(area.x, area.z)) > 40f;
            }

            /// <summary>
            /// List.Contains compares references here, so only the same cell objects match.
            /// </summary>
            internal bool IsWild(SiteData.Cell c)
            {
                return wild.Contains(c);
            }
        }
    }
}
