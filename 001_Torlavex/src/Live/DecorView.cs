/*
 * Keeps the decoration units of the world record as live scene objects, bringing them up to date
 * cell by cell. ApplyChanges applies the changed cells that fit in a time budget, nearest to the
 * camera first, and queues the rest; ContinueLater works through that queue on later frames until
 * it returns false. Each pass raises stamp, and DropUnseen then removes the units in the cells it
 * covered that were not seen again. Stands and walk bodies live in dictionaries that are mirrored
 * into the WalkObstacles and WalkRoofs lists the caller supplies. Potted plants move up a growth
 * stage every 65 seconds after planting, and ghost plants give tinted previews.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json.Linq;
using static Torlavex.CameraControl.EyeLevel;
using Torlavex.Play;
using static Torlavex.Play.Decor;
using Torlavex.Vegetation;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Live {

/// <summary>
/// Watching the <c>decor</c> part of the world record while it is watched: every unit is a
/// Unity object, and when the record changes the unit is moved, re-scaled, or
/// made and dropped, without the scene being put down and built again.
/// </summary>
public sealed partial class DecorView : IDecorView, SceneScan.IBulk {

	private readonly Transform parent;
	private readonly SiteData site;
	private readonly Func<float, float, float> groundY;
	/// <remarks>The server's clock, in milliseconds.</remarks>
	private readonly Func<double> serverNow;
	private readonly Material lit, ghostMaterial;
	private bool ghostDark;
	private readonly Func<string, IReadOnlyList<string>, (bool standing, Vector3 attachAt, float radius, float size)> treeExtent;
	private readonly Func<string, (bool placed, Vector3 butt, Vector3 top, float size)> treeBark;
	private List<Obstacle> walkObstacles;
	private List<Roof> walkRoofs;
	/// <summary>
	/// Extra margin past the half-size within which a stand's height function still reports its
	/// top.
	/// </summary>
	private const float StandEdge = 0.01f;
	public ApplyCounts LastApply;

	/// <summary>
	/// A change that touches at most this many cells is applied at once through Apply, with no
	/// budget or queue.
	/// </summary>
	public const int NowHexes = 8;
	/// <summary>
	/// laterNext indexes the next entry of laterOrder to try, laterTotal counts the cells queued in
	/// the current run, and laterFrames counts the ContinueLater calls in that run.
	/// </summary>
	private int laterNext, laterTotal, laterFrames;
	/// <summary>The work the later frames did, in milliseconds, over <c>laterTotal</c> cells taking <c>laterFrames</c> frames.</summary>
	private double laterWorkMs;
	/// <summary>
	/// Real time when the current queued run began, used only for the summary log line.
	/// </summary>
	private float laterStarted;
	private int wiltNext;
	private const double WiltBudgetMs = 2.0;

	private const double TimedEveryMs = 250;
	private int timedDueNext;

	private const double ReliveBudgetMs = 2.0;
	private int growCursor;
	/// <summary>
	/// Also the least number of queued cells for which ContinueLater writes its summary log line.
	/// </summary>
	private const int GrowPerFrame = 32;
	private int openCursor;
	private const double OpenBudgetMs = 2.0;

	public const string GrowthPart = "plant-growth";

	/// <summary>
	/// Size share of a plant at age zero; GrowthSize and YoungBox rise from this to 1.
	/// </summary>
	public const float SeedlingShare = 0.15f;

	/// <summary>
	/// Time BloomOpen takes to ease from 0 to 1.
	/// </summary>
	public const double BloomOpenMs = 4000;

	private float unplacedWait;
	private const float RootsRestSeconds = 0.15f;
	private const int RootsPerFrame = 2;
	private long stamp;
	private bool mode;
	private bool hidden;
	private string hovered;
	private GameObject ghost;
	private string ghostId;
	private int ghostVariant;
	private Renderer ghostModel; private Transform ghostJoint;
	private Renderer ghostHead;
	private Mesh ghostGlowMesh;
	private Color ghostGlowColor;
	private SpeciesCatalog catalog;
	private PlantVisual ghostPlant;
	private string ghostSpecies;
	private GhostTrees ghostPlants;
	private DecorLights lights;
	private const float HolderEdgeMeters = 0.02f;
	public const float TrailReach = 0.6f;
	public const float TrailMostSlope = 40f;
	private const float RestClear = 0.05f;
	private int restCursor;

	private readonly Transform container, oldWallChains;
	private const int BucketItems = 500;
	private GameObject bucket;
	private int bucketItems;

	private int buckets;
	private GameObject wakeBucket;
	private List<Item> wakeItems;
	private int wakeNext;
	private Spread spread;
	public const string PotPrefix = "pot-";
	private const int SeatPerFrame = 64;
	private const float SeatStep = 0.01f;
	private int seatCursor;
	public const float StumpOrchidLowest = 0.25f;
	public const float StumpOrchidHighest = 0.5f;
	private const float StumpOrchidNoUp = 0.95f;
	private const float RideEaseMeters = 0.05f;
	private const float StumpLeastReach = 0.12f;
	private const float StumpMiddleShare = 0.5f;
	private bool clearing;
	private List<SiteGardenFeatures.RockWallLine> rockWalls;
	private string rockWallsOf;
	private const float PavedTopWithoutHolds = 0.05f;
	private const float FollowSeconds = 1f;
	private const int FollowPerFrame = 8;
	private const double FollowMilliseconds = 2.0;
	private float followWait;
	private static ModelLibrary models;
	private static bool modelsMissing;
	private static Mesh dotQuad;
	public const int ModelSprays = 4;
	private const float CloseTierEnds = 0.22f;
	private const float PlayTierEnds = 0.015f;
	private const float DotsEnd = 0.0015f;
	private const float SwayReach = 0.35f;
	private const float LeafHz = 1.6f;
	private const float FreeRootHz = 0.7f;
	private Mesh ghostRoots;
	private (string, int, int, float, int, int)? ghostRootsAt;
	public const float GhostGlideSeconds = 0.15f;
	private ((string, int, int, float, int), Vector3, Quaternion)? ghostAsked;
	private ((string, int, int, float, int), Vector3, Quaternion, float)? ghostGlide;
	public float? GhostClockForTest;
	private (string, long, int, Vector3)? ghostCarriedAt;
	private const string MossShellsName = "moss-shells";
	private GameObject ghostFoundation;
	private bool ghostRaised;
	private const float StandStep = 0.4f;
	private const float LeastSink = 0.01f;
	private const float FaceRootsPale = 1.25f;
	private readonly DecorPathWalls ghostWalls;
	private GameObject wallGhost;
	private const string WallGhostKey = "wall ghost";
	private string wallGhostReplaces;

	public DecorPathWalls PathWalls { get; }

	/// <summary>
	/// The list may hold other obstacles, so the setter takes out only this view's stands and body
	/// parts before swapping lists, then adds them to the new one; null detaches them.
	/// </summary>
	public List<Obstacle> WalkObstacles { get => walkObstacles; set {
		if (walkObstacles != null) {
			foreach (Obstacle stand in stands.Values) walkObstacles.Remove(stand);
			foreach (DecorWalk.Parts body in bodies.Values) foreach (Obstacle part in body.Obstacles) walkObstacles.Remove(part);
		}
		walkObstacles = value;
		if (value != null) {
			foreach (Obstacle stand in stands.Values) value.Add(stand);
			foreach (DecorWalk.Parts body in bodies.Values) value.AddRange(body.Obstacles);
		}
	} }
	public List<Roof> WalkRoofs { get => walkRoofs; set {
		if (walkRoofs != null) {
			foreach (DecorWalk.Parts body in bodies.Values) if (body.Roof != null) walkRoofs.Remove(body.Roof);
		}
		walkRoofs = value;
		if (value != null) {
			foreach (DecorWalk.Parts body in bodies.Values) if (body.Roof != null) value.Add(body.Roof);
		}
	} }
	/// <summary>
	/// Null when the unit has no walk body.
	/// </summary>
	public DecorWalk.Parts WalkOf(string cell, long n) => bodies.TryGetValue(Key(cell, n), out var body) ? body : null;
	public int WalkRoofCount => bodies.Values.Count(body => body.Roof != null);

	/// <summary>The material of a placed floor the eye is on, for its steps.</summary>
	public WalkMaterial? FloorMaterialAt(Vector2 point, float feet) {
		// First body whose floor top is within 5 cm of the feet and whose floor outline contains
		// the point, with a 5 cm margin, gives the material.
		foreach (DecorWalk.Parts body in bodies.Values) if (body.Floor != null && Mathf.Abs(feet - body.FloorTop) < 0.05f && DecorWalk.Within(body.Floor, point, 0.05f)) return body.FloorMaterial;
		return null;
	}

	/// <summary>The stand a placed unit holds, or none while it is not standing.</summary>
	public Obstacle StandOf(string cell, long n) => stands.TryGetValue(Key(cell, n), out var stand) ? stand : null;

	private void PutStand(Item item, DecorLooks.Look look, float sx, float sz) {
		// Any earlier stand or body is removed first, so a unit that is placed again never leaves
		// two entries in the walk lists.
		DropStand(item.Key);
		if (item.Root == null) return;
		// Units whose look gives no stand height get a walk body instead.
		if (look.StandOn is not { } over) { PutBody(item, sx, sz); return; }
		Transform t = item.Root.transform;
		// The unit's axes are flattened with z flipped, so they match the sx, sz coordinates the
		// corners are built in.
		var right = new Vector2(t.right.x, -t.right.z).normalized;
		var ahead = new Vector2(t.forward.x, -t.forward.z).normalized;
		float halfX = look.Size.x * 0.5f, halfZ = look.Size.y * 0.5f;
		float fromRight = halfX, fromBehind = halfZ;
		var centre = new Vector2(sx, sz);
		var corners = new[] {
			centre - right * fromRight - ahead * fromBehind,
			centre + right * fromRight - ahead * fromBehind,
			centre + right * fromRight + ahead * fromBehind,
			centre - right * fromRight + ahead * fromBehind,
		};
		// The obstacle reaches from 2 m below the lowest ground under any corner to 2.2 m above
		// the stand top, so it covers sloped ground.
		float lowest = corners.Min(p => groundY(p.x, p.y));
		// The height function reads item.NearY each time it is called, so it follows later changes
		// to it. Points more than half the size plus StandEdge from the centre along either axis
		// get negative infinity; for a 1 by 0.6 m look, 0.505 m to the right still counts as on
		// the stand, and 0.52 m does not.
		var stand = new Obstacle(corners, lowest - 2f, item.NearY + over + 2.2f, float.PositiveInfinity, p => {
			var flat = p - centre;
			return Mathf.Abs(Vector2.Dot(flat, right)) > halfX + StandEdge || Mathf.Abs(Vector2.Dot(flat, ahead)) > halfZ + StandEdge
				? float.NegativeInfinity : item.NearY + over;
		}, false, true);
		stands[item.Key] = stand;
		walkObstacles?.Add(stand);
	}

	private void DropStand(string key) {
		// Both the stand and the body are removed, and the shared lists lose the same objects.
		if (stands.Remove(key, out var stand)) walkObstacles?.Remove(stand);
		if (!bodies.Remove(key, out var body)) return;
		if (walkObstacles != null) foreach (Obstacle part in body.Obstacles) walkObstacles.Remove(part);
		if (body.Roof != null) walkRoofs?.Remove(body.Roof);
	}

	private void PutBody(Item item, float sx, float sz) {
		// Stumps, trees and ids not in the catalog get no body; a null id is looked up as an empty
		// string.
		if (item.Stump != null || item.Tree != null || !Play.Decor.Catalog.TryGetValue(item.Id ?? "", out var entry)) return;
		Transform t = item.Root.transform;
		var right = new Vector2(t.right.x, -t.right.z).normalized;
		var ahead = new Vector2(t.forward.x, -t.forward.z).normalized;
		// A getter rather than a value is passed, so the body parts read the unit's current
		// height.
		float NearY() => item.NearY;
		var parts = DecorWalk.Of(entry, new Vector2(sx, sz), right, ahead, NearY, groundY, item.Floor != null);
		if (parts == null) return;
		bodies[item.Key] = parts;
		walkObstacles?.AddRange(parts.Obstacles);
		if (parts.Roof != null) walkRoofs?.Add(parts.Roof);
	}

	private Dictionary<long, Item> AddToHex(Item item) {
		// A cell's map is made when its first unit arrives; a unit with the same N takes the place
		// of the old one.
		if (!hexItems.TryGetValue(item.Cell, out var inHex)) hexItems[item.Cell] = inHex = new Dictionary<long, Item>();
		inHex[item.N] = item;
		return inHex;
	}

	private void RemoveFromHex(Item item) {
		// Only the very object held is removed, so a newer unit that has taken the slot stays; a
		// cell left empty loses its map.
		if (!hexItems.TryGetValue(item.Cell, out var inHex) || !inHex.TryGetValue(item.N, out var held) || !ReferenceEquals(held, item)) return;
		inHex.Remove(item.N);
		if (inHex.Count == 0) hexItems.Remove(item.Cell);
	}

	/// <remarks>What left this time is found before any of it is freed.</remarks>
	private void DropUnseen() {
		dropped.Clear();
		// Only cells in scope are checked, so units in cells still queued are kept even though
		// their Seen is older than stamp.
		foreach (string hex in scope)
			if (hexItems.TryGetValue(hex, out var inHex))
				foreach (Item item in inHex.Values) if (item.Seen != stamp) dropped.Add(item.Key);
		using (DropMarker.Auto()) {
			foreach (string key in dropped) Drop(key);
		}
	}

	public JObject LaterWorld { get; private set; }
	public int LaterHexes => later.Count;
	private void ClearLater() { later.Clear(); laterOrder.Clear(); laterNext = 0; LaterWorld = null; laterTotal = laterFrames = 0; laterWorkMs = 0; }

	/// <summary>Gives the cells a change is to in a frame's worth until the time is up, the rest for <see cref="ContinueLater"/>, the view's cell and the nearest few first.</summary>
	public void ApplyChanges(JObject world, IEnumerable<string> hexes, Predicate<string> urgent, double budgetMs) {
		// Applies everything at once while a spread is under way or the world has no cell table.
		if (spread != null || WorldCells.Of(world) is not { } cells) { Apply(world, hexes); return; }
		changes.Clear();
		scope.Clear();
		// With no hexes given, every cell in the world is taken, along with every cell that still
		// holds units, so that cells that have left the record get emptied; scope serves here only
		// to drop duplicates.
		foreach (var hex in hexes ?? cells.Ids) if (scope.Add(hex)) changes.Add(hex);
		if (hexes == null) foreach (var hex in hexItems.Keys) if (scope.Add(hex)) changes.Add(hex);
		if (changes.Count <= NowHexes) { Apply(world, changes); return; }
		LaterWorld = world;
		Nearest(changes);
		var started = System.Diagnostics.Stopwatch.StartNew();
		// Raised once per pass; units applied in this pass carry it, and DropUnseen drops the rest
		// in scope.
		stamp++;
		long t = FallenTrees.RuleTime(world);
		// Plant stages are moved on before any cell is applied, using the world's rule time.
		RegrowPlants(t);
		LastApply = default;
		scope.Clear();
		bool notBegun = false;
		// Urgent cells are always applied, and the others only until the budget runs out; once it
		// has, every remaining cell that is not urgent is queued.
		foreach (var hex in changes) if (urgent != null && urgent(hex) || started.Elapsed.TotalMilliseconds < budgetMs) {
			// A cell applied now comes out of the queue, so ContinueLater skips it.
			scope.Add(hex); later.Remove(hex); ApplyHex(world, hex, t);
		}
		else if (later.Add(hex)) { laterOrder.Add(hex); notBegun = true; laterTotal++; }
		DropUnseen();
		if (notBegun) {
			// Timing starts only when no queued run is already under way.
			if (laterFrames == 0 && laterWorkMs == 0) laterStarted = Time.realtimeSinceStartup;
			// Entries already used are cut off and those no longer waiting are removed, then the
			// rest is sorted by distance again; with [a,b,c,d], laterNext 2, and c applied now,
			// this leaves [d] plus the newly queued cells.
			laterOrder.RemoveRange(0, laterNext); laterNext = 0;
			laterOrder.RemoveAll(hex => !later.Contains(hex));
			Nearest(laterOrder);
		}
		if (later.Count == 0) ClearLater();
	}

	/// <remarks>Up to a frame's worth of the waiting cells; true with some left.</remarks>
	public bool ContinueLater(double budgetMs) {
		if (later.Count == 0) return false;
		var started = System.Diagnostics.Stopwatch.StartNew();
		var before = LastApply;
		stamp++;
		var world = LaterWorld;
		long t = FallenTrees.RuleTime(world);
		scope.Clear();
		// The scope.Count check lets at least one cell through each call, even when the budget is
		// already spent, so the queue always moves.
		while (laterNext < laterOrder.Count && (scope.Count == 0 || started.Elapsed.TotalMilliseconds < budgetMs)) {
			var hex = laterOrder[laterNext++];
			// Entries whose cell is no longer waiting are passed over without using up the single
			// cell a call may apply.
			if (later.Remove(hex)) { scope.Add(hex); ApplyHex(world, hex, t); }
		}
		DropUnseen();
		// LastApply keeps the counts from ApplyChanges rather than those of this frame's cells.
		LastApply = before;
		laterFrames++; laterWorkMs += started.Elapsed.TotalMilliseconds;
		if (later.Count > 0 && laterNext < laterOrder.Count) return true;
		// The summary is logged only for runs of at least GrowPerFrame (32) queued cells.
		if (laterTotal >= GrowPerFrame) Debug.Log($"Decorations applied in later frames: {laterTotal} hexes in {laterFrames} frames, {laterWorkMs:0} ms of work, {Time.realtimeSinceStartup - laterStarted:0.0} s (budget {budgetMs:0} ms a frame).");
		laterTotal = laterFrames = 0;
		laterWorkMs = 0;
		ClearLater();
		return false;
	}

	/// <remarks>Nearest to where the view is first.</remarks>
	private void Nearest(List<string> hexes) {
		// With no main camera, the order is left as it is.
		if (hexes.Count < 2 || Camera.main is not { } camera) return;
		var (x, z) = SiteFrame.FromUnity(camera.transform.position);
		float Far(string hex) {
			var about = site.About(hex);
			// Squared distance from the camera in site coordinates; a cell the site does not know
			// is measured as if it were at the origin.
			float dx = (about?.Easting ?? 0) - x, dz = (about?.Northing ?? 0) - z;
			return dx * dx + dz * dz;
		}
		hexes.Sort((a, b) => Far(a).CompareTo(Far(b)));
	}

	private void NoteEntry(JObject world, string hex) {
		var entry = WorldCells.EntryOf(world, hex);
		if (entry != null && appliedEntries.TryGetValue(hex, out var same) && same != null) {
			// Counts a cell whose record entry is the very same object as last time as Same, and
			// one that only shares its Leaf object as SameLeaf.
			if (ReferenceEquals(same, entry)) LastApply.Same++; else if (ReferenceEquals(same.Leaf, entry.Leaf)) LastApply.SameLeaf++;
		}
		appliedEntries[hex] = entry;
	}

	/// <summary>The shares of growth given after <c>-plantGrowthAges</c> on the command line, or none.</summary>
	public static float[] HeldAges(string[] args) {
		// Returns null when the flag is missing, when any value is not a number from 0 to 1, or
		// when none follow it; for "-plantGrowthAges 0.1,0.4" the result is [0.1, 0.4].
		int at = Array.IndexOf(args, "-plantGrowthAges");
		if (at < 0) return null;
		var ages = new List<float>();
		// A flag given last gets an empty list and the error below; a trailing comma gives an
		// empty part, which fails to parse.
		foreach (string part in at + 1 < args.Length ? args[at + 1].Split(',') : new string[0]) {
			if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float age) && age >= 0f && age <= 1f) ages.Add(age);
			else {
				Debug.LogError("-plantGrowthAges: '" + part + "' is not a share of growth from 0 to 1. Give numbers with commas between them, as in -plantGrowthAges 0.1,0.4,0.8. No flower is held.");
				return null;
			}
		}
		if (ages.Count > 0) return ages.ToArray();
		Debug.LogError("-plantGrowthAges needs shares of growth after it, as in -plantGrowthAges 0.1,0.4,0.8. No flower is held.");
		return null;
	}

	/// <summary>
	/// Scales linearly from SeedlingShare to 1 over growMs; with age 5000 and growMs 10000 the
	/// result is 0.575, and a negative age gives 0.15.
	/// </summary>
	public static float GrowthSize(double age, double growMs) =>
		growMs <= 0 || age >= growMs ? 1f : Mathf.Lerp(SeedlingShare, 1f, (float)(Math.Max(0, age) / growMs));

	public static Bounds YoungBox(Bounds grown, Vector3 foot, float share) {
		share = Mathf.Clamp01(share);
		// Width follows the square root of the share and height follows the share itself; at share
		// 0.25, width is 0.575 and height 0.3625 of full size, scaled about the foot so the base
		// stays in place.
		var scale = new Vector3(1f, 0f, 1f) * Mathf.Lerp(SeedlingShare, 1f, Mathf.Sqrt(share)) + Vector3.up * Mathf.Lerp(SeedlingShare, 1f, share);
		return new Bounds(foot + Vector3.Scale(grown.center - foot, scale), Vector3.Scale(grown.size, scale));
	}

	private float GrowthShare(Item item) {
		// NaN means no age is held; any other value wins over the clock.
		if (!float.IsNaN(item.HeldAge)) return item.HeldAge;
		double growMs = item.GrownAt - item.PlantedAt;
		// No growth span or no clock counts as fully grown.
		if (growMs <= 0 || serverNow == null) return 1f;
		return Mathf.Clamp01((float)((serverNow() - item.PlantedAt) / growMs));
	}

	/// <summary>
	/// At 2000 ms the result is 0.5; it eases in and out, and holds at 1 from 4000 ms on.
	/// </summary>
	public static float BloomOpen(double since) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(since / BloomOpenMs)));

	public ModelLibrary Models { get; set; }
	public IPlantInstances PlantCopies { get; set; }

	/// <summary>
	/// Stage 1 is pose 0 and stage 5 or higher is pose 4; stage 0 also gives pose 0.
	/// </summary>
	private static float PlantPose(int stage) => Mathf.Clamp(stage - 1, 0, 4);

	private void TimePlant(Item item) {
		// The next stage is due stage × 65000 ms after planting, so a stage 2 plant moves up
		// 130000 ms after planting. At the cap the plant leaves growingPlants.
		item.PlantNextAt = item.PlantStage < item.PlantCap ? item.PlantedAt + item.PlantStage * 65000L : long.MaxValue;
		if (item.PlantNextAt == long.MaxValue) { growingPlants.Remove(item); return; }
		growingPlants.Add(item);
		// Only lowers plantsNext; RegrowPlants computes it again from scratch.
		if (item.PlantNextAt < plantsNext) plantsNext = item.PlantNextAt;
	}

	private void RegrowPlants(long t) {
		// Returns at once until the earliest due time, so most calls do not scan.
		if (t < plantsNext) return;
		plantsNext = long.MaxValue;
		plantsDue.Clear();
		foreach (Item item in growingPlants) {
			// Due plants are gathered first, so growingPlants is not changed by TimePlant while it
			// is being enumerated.
			if (item.PlantNextAt <= t) plantsDue.Add(item);
			else if (item.PlantNextAt < plantsNext) plantsNext = item.PlantNextAt;
		}
		foreach (Item item in plantsDue) {
			// The stage is one more than the whole 65-second steps since planting, capped; 140000
			// ms after planting gives stage 3.
			item.PlantStage = (int)Math.Min(item.PlantCap, 1L + Math.Max(0L, t - item.PlantedAt) / 65000L);
			TimePlant(item);
			item.Potted?.ShowPose(PlantPose(item.PlantStage));
			// Pick shapes are cleared because the plant's shape has changed.
			item.PickParts = null;
		}
	}

	private void FollowPlant(Item item) {
		// The plant is freed whenever its unit is missing, not placed, or inactive.
		if (item.Root == null || !item.Placed || !item.Root.activeInHierarchy) { FreePlant(item); return; }
		if (item.Potted != null) { item.Potted.ShowPose(PlantPose(item.PlantStage)); return; }
		// A plant is made only from stage 1, when the cell is known and the species can be drawn.
		if (item.PlantStage < 1 || !site.CellsByIndex.TryGetValue(item.Cell, out var cell)) return;
		GameObject prefab = Models != null ? Models.SpeciesPrefab(item.Species) : null;
		if (Models == null || !PlantVisual.CanDraw(item.Species, prefab, PlantCopies)) return;
		item.Potted = NewPlant($"potted {item.Cell} {item.N}", item.Species, prefab, item.Root.transform, PlantCopies, item.PlantStage, cell);
		item.PickParts = null;
	}

	private void FreePlant(Item item) {
		if (item.Potted == null) return;
		item.Potted.Destroy();
		item.Potted = null;
		item.PickParts = null;
	}

	private PlantVisual NewPlant(string id, string species, GameObject prefab, Transform under, IPlantInstances instances, int stage, SiteData.Cell cell) {
		// Applied over flat zero ground, then reset to the unit's local origin, so the plant sits
		// on the unit rather than on the terrain.
		var plant = new PlantVisual(id, species, prefab, Models, under, instances, null, false, null, null, null) { Seated = true };
		plant.Apply(PlantRecord(species, id), cell, (x, z) => 0f, false);
		plant.Root.transform.SetParent(under, false);
		plant.Root.transform.localPosition = Vector3.zero;
		plant.Root.transform.localRotation = Quaternion.identity;
		plant.ShowPose(PlantPose(stage));
		return plant;
	}

	private JObject PlantRecord(string species, string id) {
		var record = new JObject { ["growth"] = 5, ["rotation"] = 0 };
		var entry = catalog?.Get(species);
		// Ground cover gets only growth and rotation, wrapped under a groundCover key; other
		// species also get a height factor and a crown scaling rule.
		if (entry != null && entry.isGroundCover) return (JObject)new JObject { ["groundCover"] = record }["groundCover"];
		record["proportionalScale"] = CrownSpace.TreeHeightFactor(id, species);
		record["crownEnvelope"] = new JObject { ["scalingRule"] = "fixed-young-smoothstep-v1" };
		return record;
	}

	private static float? PlantHit(PlantVisual plant, Ray ray) {
		if (!plant.Extent(out Vector3 foot, out float height, out float radius) || height <= 0f) return null;
		var box = new Bounds(foot + Vector3.up * (height / 2f), new Vector3(2f * radius, height, 2f * radius));
		if (!box.IntersectRay(ray, out float distance)) return null;
		// Reports the entry distance into the plant's box, but never less than the distance along
		// the ray to the box centre.
		return Mathf.Max(distance, Vector3.Dot(box.center - ray.origin, ray.direction));
	}

	private PlantVisual GhostPlant(Transform under, string species) {
		// Any site cell will do, since the ghost is applied over flat ground under the given
		// transform.
		if (Models == null || site.CellsByIndex.Values.FirstOrDefault() is not { } cell) return null;
		GameObject prefab = Models.SpeciesPrefab(species);
		// The tinted instancing group is made once, and only when the species has no prefab and
		// PlantCopies is set.
		if (prefab == null && PlantCopies != null && ghostPlants == null)
			ghostPlants = GhostTrees.Create(parent, "Decor ghost plants", new GhostTrees.Style { TintColor = new Color32(201, 243, 195, 255), Tint = 0.28f, Opacity = 0.48f, Glow = true });
		GhostTrees copies = prefab != null ? null : ghostPlants;
		if (!PlantVisual.CanDraw(species, prefab, copies)) return null;
		var plant = NewPlant("potted ghost " + species, species, prefab, under, copies, 1, cell);
		foreach (Renderer renderer in plant.Root.GetComponentsInChildren<Renderer>(true)) {
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			// Every material slot is given the ghost material, and shadows are turned off.
			renderer.sharedMaterials = Enumerable.Repeat(ghostMaterial, renderer.sharedMaterials.Length).ToArray();
		}
		return plant;
	}

	public DecorLights Lights => lights;
	public SpeciesCatalog Catalog => catalog;

	public void SetCatalog(SpeciesCatalog value, JObject world) {
		if (catalog == value) return;
		catalog = value;
		// During a spread, its counters are reset so the walk starts over with the new catalog
		// instead of applying at once.
		if (spread != null) {
			spread.Hex = spread.Item = spread.Ready = 0;
			spread.Soil = -1;
			RecordsWalked = 0;
			return;
		}
		// Otherwise the whole world is applied again, but only when units already exist.
		if (world != null && items.Count > 0) Apply(world, null);
	}

	public float StandY(float x, float z) => groundY(x, z);

	public (Vector3, Quaternion) StandPose(string id, string cell, float x, float z, int yaw, long? floor, long? on, int liftCm = 0) {
		// A holder counts only when it is placed and has Holds; otherwise the floor height is
		// used, then the ground.
		if (on is { } holderN && items.TryGetValue(Key(cell, holderN), out var holder) && holder.Holds != null && holder.Placed)
			return (SiteFrame.ToUnity(x, TopOrGround(id, x, z, yaw, TopOf(holder, x, z)), z), Quaternion.Euler(0f, yaw, 0f));
		// The floor is given in centimetres, so 120 puts the unit 1.2 m up.
		if (floor is { } floorCm) return (SiteFrame.ToUnity(x, floorCm / 100f, z), Quaternion.Euler(0f, yaw, 0f));
		var (at, turn) = GroundPose(id, x, z, yaw);
		// A lift of 25 cm raises the ground pose by 0.25 m.
		return (at + Vector3.up * (liftCm / 100f), turn);
	}

	private float WallTopAt(Item wall, float x, float z) {
		Vector3 at = SiteFrame.ToUnity(x, 0f, z);
		// Without a path wall top, the height is the ground plus Holds[2] in centimetres, or 0.8 m
		// when the wall has no Holds.
		return PathWalls.TopAt(wall.Wall?.Key ?? wall.Key, at.x, at.z) ?? groundY(x, z) + (wall.Holds != null ? wall.Holds[2] / 100f : 0.8f);
	}

	public float? WallTopForTest(string cell, long n, float x, float z) {
		Vector3 at = SiteFrame.ToUnity(x, 0f, z);
		// Null unless the unit has a path wall or an old wall that is not a preview.
		if (!items.TryGetValue(Key(cell, n), out var wall) || wall.Wall == null && (wall.OldWall == null || wall.OldWallPreview)) return null;
		return PathWalls.TopAt(wall.Wall?.Key ?? wall.Key, at.x, at.z);
	}
}
}
