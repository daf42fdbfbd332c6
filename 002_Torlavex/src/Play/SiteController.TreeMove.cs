/*
 * Turns pointer positions into ground hexes, and handles moving planted trees, shooing pests,
 * collecting seeds and planning fence lines, predicting which actions would be refused. A window
 * point becomes a camera ray, and GroundHit caches a march-then-bisect search against the ground
 * height. Moves follow a fixed path: SetMoveHeld records the tree and cell, drags and arrow nudges
 * go through QueueMove to overwrite one pending action, and releasing the hold sends it through
 * FlushMove. Post sets and fence routes are cached per world object or revision. BlockKey changes
 * whenever an input to BlockReason changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.TextCore;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// Yields null when there is no camera or the ray never meets the ground; only the
        /// hex-plane coordinates are kept and the distance is dropped.
        /// </summary>
        public Vector2? GroundPointAt(Vector2 window)
        {
            if (viewCamera == null) return null;
            var hit = GroundHit(viewCamera.ScreenPointToRay(Torlavex.UI.FixedCanvas.Pointer(window)));
            if (hit is not var (p, _)) return null;
            return p;
        }

        /// <summary>
        /// Repeats the last answer, null included, when the ray and the Ground and Site objects are
        /// unchanged; swapping either object by reference forces a new march.
        /// </summary>
        private (Vector2 point, float dist)? GroundHit(Ray ray)
        {
            if (lastHitValid && ReferenceEquals(lastHitGround, bootstrap.Ground) && ReferenceEquals(lastHitSite, bootstrap.Site) && ray.origin.Equals(lastHitRay.origin) && ray.direction.Equals(lastHitRay.direction)) return lastHit;
            lastHit = MarchToGround(ray); lastHitRay = ray; lastHitGround = bootstrap.Ground; lastHitSite = bootstrap.Site; lastHitValid = true;
            return lastHit;
        }

        /// <summary>
        /// Walks the ray from 2 units out, growing each step by 2% up to 20, until a sample lies at
        /// or below the ground. It then bisects 20 times between the last sample above and that
        /// first sample below, so a 20-unit bracket shrinks to about 0.00002. The second element is
        /// the ray distance high, not a height. If nothing is hit within 6000 units, the result is
        /// null.
        /// </summary>
        private (Vector2 point, float dist)? MarchToGround(Ray ray)
        {
            // If the very first sample is already underground, low stays 0 and the bisection runs
            // between the ray origin and 2.
            var low = 0f; var step = 2f;
            for (var distance = step; distance < 6000; distance += step, step = Mathf.Min(step * 1.02f, 20f))
            {
                if (!Below(ray.GetPoint(distance))) { low = distance; continue; }
                var high = distance;
                for (var round = 0; round < 20; round++)
                {
                    var middle = (low + high) / 2;
                    if (Below(ray.GetPoint(middle))) high = middle; else low = middle;
                }
                // Using high instead of middle keeps the returned point on the underground side of
                // the crossing.
                var point = ray.GetPoint(high); var (x, z) = Torlavex.World.SiteFrame.FromUnity(point);
                return (new Vector2(x, z), high);
            }
            return null;
        }

        /// <summary>
        /// Converts the Unity point to the site frame, then compares its height with the ground
        /// height at that x and z.
        /// </summary>
        private bool Below(Vector3 point) { var (x, z) = Torlavex.World.SiteFrame.FromUnity(point); return point.y <= bootstrap.GroundY(x, z); }

        /// <summary>
        /// The view is told which pests to expect to flee before the shot and the server message,
        /// so its state is ready when the submit goes out.
        /// </summary>
        private void Shoo(IEnumerable<string> ids)
        {
            var list = ids.ToList();
            View?.ExpectShoo(list);
            RealisticShooShot(list);
            Submit(new JObject { ["type"] = "shoo", ["ids"] = new JArray(list) }, ShooMessage(list));
        }

        // Fires the realistic shoo shot when that preference is on, aimed at the nearest targeted pest.
        private void RealisticShooShot(IReadOnlyCollection<string> ids)
        {
            // Does nothing when the preference is off or no ids were given; the shot distance
            // stays 40 when there is no camera or view, or when none of the pests has a root.
            if (!RealisticShoo.Preference || ids.Count == 0) return;
            var camera = Camera.main;
            var distance = 40f;
            if (camera != null && View != null)
            {
                var nearest = float.MaxValue;
                foreach (var id in ids)
                {
                    var root = View.PestRoot(id);
                    if (root is not null) nearest = Mathf.Min(nearest, Vector3.Distance(camera.transform.position, root.transform.position));
                }
                if (nearest < float.MaxValue) distance = nearest;
            }
            RealisticShoo.Fire(distance, SoundOn);
        }

        // The web client's shoo notice: one line per pest kind referenced (singular when only one was targeted),
        // but only for kinds actually shooed — a mixed click shoots everything and says everything.
        public static string ShooMessage(IReadOnlyCollection<string> ids)
        {
            // Counts the ids of each kind in PestKind.All order and drops kinds with no hits; ids
            // matching no kind are ignored. For example, two of one kind and one of another become
            // that kind's Count(2) and the other's Count(1), joined with "and".
            var parts = PestKind.All.Select(kind => (kind, n: ids.Count(id => PestKind.OfEntity(id) == kind))).Where(p => p.n > 0).ToList();
            // A single id of a single kind uses the kind's singular title instead of a counted
            // phrase.
            if (parts.Count == 1 && parts[0].n == 1) return parts[0].kind.SingularTitle + " shooed away.";
            var body = string.Join(" and ", parts.Select(p => p.kind.Count(p.n)));
            // The result is null when no id matched any kind; otherwise the first letter of the
            // joined phrase is capitalised.
            return body.Length > 0 ? char.ToUpperInvariant(body[0]) + body[1..] + " shooed away." : null;
        }

        public bool IsPost(string index)
        {
            var world = World;
            // The set is rebuilt only when the World object itself is replaced; a null world or a
            // missing fencePosts array gives an empty set. Indexes are matched ordinally.
            if (postSet == null || !ReferenceEquals(postSetWorld, world))
            {
                postSetWorld = world;
                postSet = new HashSet<string>((world?["fencePosts"] as JArray)?.Select(p => (string)p) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            }
            return postSet.Contains(index);
        }

        public string FenceHint()
        {
            // The route blocker takes priority only while building a line with Shift held over a
            // cell other than the anchor; otherwise the hint depends on the mode and on whether an
            // anchor is chosen.
            if (FenceMode == FenceMode.Connect && FenceAnchor != null && ShiftHeld && HoveredCell != null && HoveredCell != FenceAnchor &&
                FencePreview() is var (_, blocker) && blocker != null) return blocker;
            return FenceMode switch
            {
                FenceMode.RemoveLine => FenceAnchor == null ? "Choose either endpoint of the line to remove." : "Choose the adjacent post at the other end of the line.",
                FenceMode.RemovePost => "Select a post to remove it and every attached line.",
                _ => FenceAnchor == null ? "Choose any empty center or existing post to start a fence line." : "Choose an adjacent center. Existing posts can start branches or repairs."
            };
        }

        public (List<string> route, string blocker)? FencePreview()
        {
            if (Tool != Tool.Fence || FenceAnchor == null || HoveredCell == null || HoveredCell == FenceAnchor) return null;
            // The key combines anchor, hovered cell and world revision, so the route is recomputed
            // only when one of them changes.
            var key = $"{FenceAnchor.index}>{HoveredCell.index}@{World?["revision"]}";
            if (key != cachedRouteKey)
            {
                cachedRouteKey = key;
                cachedRoute = SiteRules.FenceRoute(FenceAnchor, HoveredCell, Site, locator, Torlavex.Net.WorldCells.Of(World), (World?["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet());
            }
            return cachedRoute;
        }

        /// <summary>
        /// Collects the whole selected cell; it does nothing without a selection or when the bank
        /// is unavailable.
        /// </summary>
        public void CollectSelected() { if (SelectedCell != null && BankAvailable) CollectCells(new[] { SelectedCell }); }

        public void CollectPlant(string plantId)
        {
            if (SelectedCell == null || !BankAvailable) return;
            var plant = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, SelectedCell.index)).FirstOrDefault(p => (string)p["id"] == plantId);
            // An id that is not found in the selected hex is ignored silently; a plant whose seeds
            // are missing or zero reports a problem instead of starting a job.
            if (plant == null) { return; }
            if (((int?)plant["seeds"] ?? 0) <= 0) { ReportProblem(GameText.Problem("no-seeds-to-collect")); return; }
            // One chip harvests one plant, leaving its siblings standing.
            StartJob(JobVerb.Collect, new List<string> { SelectedCell.index }, new JobOptions { CollectAll = CollectAll, Picks = new List<string> { plantId } });
        }

        private JObject MovableResident() => SelectedCell == null ? null : SiteRules.MovableTree(Torlavex.Net.WorldCells.Hex(World, SelectedCell.index), SelectedResidentId);
        /// <summary>
        /// Stays true only while the moving cell still holds a tree with the moving id that is not
        /// marked preExisting; UpdateMove ends the move otherwise.
        /// </summary>
        private bool MovingPlantExists() => movingCell != null && SiteRules.Entries(Torlavex.Net.WorldCells.Hex(World, movingCell.index)).Any(e => e.Kind == "tree" && (string)e.Plant["id"] == movingPlantId && (bool?)e.Plant["preExisting"] != true);
        /// <summary>
        /// Moving is allowed when there is no tutorial or when the tutorial does not report Move as
        /// locked.
        /// </summary>
        public bool MoveOpen => Tutorial?.Unlocked(Verb.Move) != false;
        public Torlavex.World.SiteData.Cell MovingCell => MoveHeld ? movingCell : null;
        public int PlantMovesSentForTest { get; private set; }
        public string MovingPlantId => MoveHeld ? movingPlantId : null;
        /// <summary>
        /// Uses a zero nudge to read the tree's current position, pending or stored; it is the
        /// default vector when nothing is moving.
        /// </summary>
        public Vector2 MovingOffset
        {
            get { var nudge = Nudge(0, 0); return nudge is var (from, _) ? from : default; }
        }
        public void SetMoveHeld(bool held, bool commit = true)
        {
            if (!held)
            {
                if (!MoveHeld) return;
                // When commit is true, the queued move is flushed before the state is cleared;
                // otherwise it is discarded. Either way the preview is cleared and listeners are
                // notified.
                if (commit) FlushMove(); pendingMove = null; movingPlantId = null; movingCell = null; MoveHeld = false;
                View?.PreviewMove(null, null, default); Changed?.Invoke();
                return;
            }
            if (MoveHeld || !MoveOpen) return;
            var resident = MovableResident();
            // With no movable tree in the selection, the hovered hex's tree is used and its cell
            // selected, so movingCell below picks up that hex.
            if (resident == null && HoveredCell != null && SiteRules.MovableTree(Torlavex.Net.WorldCells.Hex(World, HoveredCell.index), null) is var hoveredTree && hoveredTree != null)
            {
                SelectCell(HoveredCell);
                resident = hoveredTree;
            }
            if (resident == null) { ReportProblem(MoveProblem()); return; }
            // The tool switches to Inspect because FlushMove sends only while Inspect is active.
            if (Tool != Tool.Inspect) SetTool(Tool.Inspect);
            MoveHeld = true; movingPlantId = (string)resident["id"]; movingCell = SelectedCell; Changed?.Invoke();
        }
        private string MoveProblem()
        {
            var cell = SelectedCell ?? HoveredCell;
            // Gives the reason a hold failed: no tree in the hex, only pre-existing trees, or
            // several trees where none is chosen.
            var trees = cell == null ? new List<(string Kind, JObject Plant)>() : SiteRules.Entries(Torlavex.Net.WorldCells.Hex(World, cell.index)).Where(e => e.Kind == "tree").ToList();
            if (trees.Count == 0) return "Point at a tree you planted, or select its hex, then hold M and use the arrow keys.";
            return trees.All(e => (bool?)e.Plant["preExisting"] == true)
                ? "Only trees you planted can move. This tree was here before."
                : "This hex has several trees. Choose one in the hex's list, then hold M and use the arrow keys.";
        }
        private void UpdateMove()
        {
            // A tree that has disappeared ends the move without sending; dragging queues a move
            // only while the left button is held over the ground.
            if (!MovingPlantExists()) { SetMoveHeld(false, false); return; }
            var mouse = MouseInput.Current;
            if (mouse == null || HoverPoint is not { } point || !mouse.leftButton.isPressed) return;
            // Offsets are relative to the cell's centre, which is the form ClampPlantOffset and
            // the move action take.
            QueueMove(point - new Vector2(movingCell.x, movingCell.z));
        }
        public void ConfirmMove()
        {
            if (!MoveHeld) return;
            SetMoveHeld(false); Answered();
        }
        private void NudgeMove(int horizontal, int vertical) { if (Nudge(horizontal, vertical) is var (_, to)) QueueMove(to); }
        private (Vector2 from, Vector2 to)? Nudge(int horizontal, int vertical)
        {
            if (movingCell == null) return null;
            var plant = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, movingCell.index)).FirstOrDefault(p => (string)p["id"] == movingPlantId);
            // The start point is the pending position if there is one, else the stored position,
            // else the origin for a missing coordinate.
            var from = new Vector2((float?)(pendingMove?["position"] ?? plant?["position"])?["x"] ?? 0, (float?)(pendingMove?["position"] ?? plant?["position"])?["z"] ?? 0);
            var yaw = cameraController.Yaw;
            // Rotates the key direction by the camera yaw so the arrows act relative to the
            // screen. At yaw 0, right gives (1, 0) and up gives (0, -1).
            var displacement = new Vector2(Mathf.Cos(yaw) * horizontal - Mathf.Sin(yaw) * vertical, -Mathf.Sin(yaw) * horizontal - Mathf.Cos(yaw) * vertical);
            // Any non-zero direction becomes a 0.3 step, so a diagonal (1, -1) at yaw 0 becomes
            // about (0.212, -0.212).
            if (displacement.sqrMagnitude > 0) displacement = displacement.normalized * MoveNudgeMeters;
            return (from, from + displacement);
        }
        // How far the next arrow keypress actually reaches once its endpoint is clamped to the rootable radius.
        public float NudgeReach(int horizontal, int vertical)
        {
            if (Nudge(horizontal, vertical) is not var (from, to)) return 0;
            var (x, z) = SiteRules.ClampPlantOffset(movingCell, to.x, to.y);
            return Vector2.Distance(from, new Vector2((float)x, (float)z));
        }
        private void QueueMove(Vector2 offset)
        {
            // Each call replaces the earlier pending move, so only the last clamped position is
            // sent when the hold ends.
            var (x, z) = SiteRules.ClampPlantOffset(movingCell, offset.x, offset.y);
            pendingMove = PlantMoveAction(movingCell, movingPlantId, x, z);
            View?.PreviewMove(movingPlantId, movingCell, new Vector2((float)x, (float)z));
        }
        private static JObject PlantMoveAction(Torlavex.World.SiteData.Cell cell, string plantId, double x, double z) => new JObject { ["type"] = "plant.move", ["cell"] = cell.index, ["plantId"] = plantId, ["position"] = new JObject { ["x"] = x, ["z"] = z } };
        /// <summary>
        /// Sends at once, without a hold, and returns whether the submit went out; false also
        /// covers a null cell, a locked move and a reported tree problem.
        /// </summary>
        public bool MovePlantInHex(Torlavex.World.SiteData.Cell cell, string plantId, Vector2 offset)
        {
            if (cell == null || !MoveOpen) return false;
            // A tree that cannot be moved (such as a pre-existing wild tree) must not reach the engine.
            if (MoveTreeProblem(cell, plantId, null) is var problem && problem != null) { ReportProblem(problem); return false; }
            var (x, z) = SiteRules.ClampPlantOffset(cell, offset.x, offset.y);
            return Submit(PlantMoveAction(cell, plantId, x, z)).sent;
        }
        public void DragTreeTo(Vector2 window)
        {
            // In decor mode, drags go to decor handling even when a tree move is held.
            if (DecorMode) { DragDecorTo(window); return; }
            if (!MoveHeld || !MovingPlantExists()) return;
            if (GroundHit(viewCamera.ScreenPointToRay(Torlavex.UI.FixedCanvas.Pointer(window))) is not var (point, _)) return;
            QueueMove(point - new Vector2(movingCell.x, movingCell.z));
        }
        private void FlushMove()
        {
            // The pending move is cleared before the checks, so a flush refused by tool, interface
            // or a vanished plant drops the move for good.
            var action = pendingMove; pendingMove = null;
            if (action == null || !MovingPlantExists() || Tool != Tool.Inspect || InterfaceBlocksKeys()) return;
            Submit(action);
        }

        public int MissionStep() => SiteRules.MissionStep(World, Site);
        /// <summary>
        /// Counts closed polygons formed by the world's posts and segments; it is 0 without a
        /// world.
        /// </summary>
        public int ClosedFenceLoops() => World == null ? 0 : SiteRules.ClosedFencePolygons((World["fencePosts"] as JArray)?.Select(p => (string)p) ?? Enumerable.Empty<string>(),
            (World["fenceSegments"] as JArray)?.Select(s => (string)s) ?? Enumerable.Empty<string>(), Site.CellsByIndex).Count;

        public IEnumerable<JObject> PendingPlants()
        {
            // Returns queued plant actions that the overlay is not already showing, and nothing
            // without a session.
            return Session?.Pending.Where(a => (string)a["type"] == "plant" && !overlay.ShowsPlant((string)a["id"])) ?? Enumerable.Empty<JObject>();
        }

        public event Action<Torlavex.World.SiteData.Cell, string> ActionBlocked;
        public string HoverBlock { get; private set; }
        /// <summary>
        /// Covers every input that BlockReason reads. RuntimeHelpers.GetHashCode tracks the World
        /// object itself, so a replaced world changes the key even at the same revision.
        /// </summary>
        public string BlockKey() => $"{Tool}|{Species}|{CenteredPlanting}|{FenceMode}|{FenceAnchor?.index}|{FenceLine}|{RuntimeHelpers.GetHashCode(World)}|{World?["revision"]}|{Session?.Pending.Count}|{jobs?.Version}";
        /// <summary>
        /// Null means not blocked. Cells touched by pending actions and cells with goats or cows
        /// while click-shooing are never blocked; tutorial locks apply only to planting,
        /// fertilising and razing outside pastures.
        /// </summary>
        public string BlockReason(Torlavex.World.SiteData.Cell cell)
        {
            var world = World;
            if (cell == null || world == null) return null;
            if (PendingTouches(cell.index)) return null;
            if (ClickShoo && View != null && View.GoatsInCell(cell.index, bootstrap.ServerNow).Count + View.CowsInCell(cell.index, bootstrap.ServerNow).Count > 0) return null; // shooing away is always allowed
            var toolName = Tool switch { Tool.Plant => "plant", Tool.Fertilizer => "fertilize", Tool.Raze => "raze", _ => null };
            if (toolName != null && cell.pasture == null && (Tutorial?.Locked(cell.index, toolName) ?? false)) return "area-locked";
            var hex = Torlavex.Net.WorldCells.Hex(world, cell.index);
            return Tool switch
            {
                Tool.Plant => SiteRules.PlantFeedback(Site, world, cell, Catalog.Get(Species), CenteredPlanting ? "centered" : "random", ServerNowMs),
                Tool.Fertilizer => SiteRules.FertilizeBlocker(cell, hex),
                Tool.Fence => FenceBlock(cell, hex),
                _ => null
            };
        }

        // Predict exactly what the server rejects — including routes whose later lines would block earlier ones — and no more.
        private string FenceBlock(Torlavex.World.SiteData.Cell cell, JToken state)
        {
            // Without an anchor, an existing post is always a valid start, and any other cell must
            // pass the post placement check.
            if (FenceMode != FenceMode.Connect || cell == FenceAnchor) return null;
            var removed = (World?["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet();
            if (FenceAnchor == null)
            {
                return IsPost(cell.index) ? null : SiteRules.PostPlacementProblem(cell, state, removed);
            }
            // With an anchor, non-adjacent cells are checked only in FenceLine mode; a route
            // longer than 500 cells is refused even when it has no blocker.
            if (FenceAnchor.neighbors?.Contains(cell.index) != true && !FenceLine) return null;
            var (route, blocker) = SiteRules.FenceRoute(FenceAnchor, cell, Site, locator, Torlavex.Net.WorldCells.Of(World), removed);
            return blocker ?? (route.Count > 500 ? "fence-route-too-long" : null);
        }

        // The web client plans every intermediate post of a line before any of its messages are sent, so one blocked
        // later segment must stop the whole line rather than arrive after — and rely on earlier — posts were built.
        public Torlavex.World.SiteData.Cell RouteBlocker(IReadOnlyList<string> route)
        {
            if (route == null || World == null) return null;
            var removed = (World["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet();
            foreach (var id in route)
            {
                // Returns the first route cell whose post placement fails. An index missing from
                // the site stops the scan and returns null, so the cells after it are not checked.
                if (Site.CellsByIndex.GetValueOrDefault(id) is not { } c) return null;
                if (SiteRules.PostPlacementProblem(c, Torlavex.Net.WorldCells.Hex(World, id), removed) != null) return c;
            }
            return null;
        }
    }
}
