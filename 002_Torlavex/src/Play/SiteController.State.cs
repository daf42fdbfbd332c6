/*
 * Holds the controller's shared state. Delegate hooks let the interface report whether it holds
 * keys, pointer or focus. Per-item decor edits are kept in maps keyed by cell and number. Caches
 * for orchid limb tops, orchid walks, verb plans and memos are each paired with a version or frame
 * counter, and small nested records describe move steps, fence legs, fence wood, notes and orchid
 * presses. Static helpers turn metres into whole centimetres, read an item's "out" value and
 * choose unit labels. Several switches start from launch arguments when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.Vegetation;
using Torlavex.Live;

namespace Torlavex.Play {
	public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource {
		/// <summary>
		/// Defaults to "koaia", and only the controller itself can set it.
		/// </summary>
		public string Species { get; private set; } = "koaia";
		readonly WorldOverlay overlay = new WorldOverlay { IdleStaleLimit = WorldOverlay.IdleStaleHexes };

		/// <summary>Interface before the world: true while a panel or HUD button should get arrow keys and Enter instead.</summary>
		public System.Func<bool> InterfaceBlocksKeys = () => false;
		/// <summary>Is an overlay dialog open?</summary>
		public System.Func<bool> DialogOpen = () => false;
		/// <summary>Does an overlay dialog let the pointer through at this screen point?</summary>
		public System.Func<Vector2, bool> DialogPassesAt = _ => false;
		/// <summary>Is the pointer over a HUD panel/button rather than the world?</summary>
		public System.Func<bool> PointerOverInterface = () => false;
		/// <summary>Is this screen point over a HUD area?</summary>
		public System.Func<Vector2, bool> InterfaceAt = _ => false;
		/// <summary>
		/// Returns an optional low and high pair; the default gives null, so no band is reported.
		/// </summary>
		public System.Func<(float low, float high)?> PlayBand = () => null;
		/// <summary>Does a button have focus, so space must reach it rather than the world?</summary>
		public System.Func<bool> ButtonFocused = () => false;
		/// <summary>
		/// Like the other hooks here, it answers false until an outside part assigns a delegate, so
		/// by default nothing outside the controller claims keys, pointer or focus.
		/// </summary>
		public System.Func<bool> DevPanelKeyWorks = () => false;
		readonly Dictionary<string, string> pendingMessages = new Dictionary<string, string>();
		readonly PestNews pestNews = new PestNews();
		public long RestartRevision { get; private set; } = -1;
		readonly Dictionary<string, string> actionPlaces = new Dictionary<string, string>();
		public float LastProblemTime { get; private set; } = -100f;
		/// <summary>
		/// Negative infinity means the difference between any finite time and this stamp is
		/// infinite.
		/// </summary>
		float presenceSentAt = float.NegativeInfinity;
		public float HexIdsCopiedAt { get; private set; } = -100f;

		/// <summary>
		/// Decor maps keyed by string compare keys by exact code units, with no case or culture
		/// folding.
		/// </summary>
		readonly Dictionary<string, int> decorPaletteOf = new Dictionary<string, int>(StringComparer.Ordinal);
		readonly Dictionary<string, int> decorVariantOf = new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Created without a seed, so variant picks are not repeatable from one run to the next.
		/// </summary>
		readonly System.Random decorVariantRandom = new System.Random();
		readonly Dictionary<string, IReadOnlyList<int>> decorLightColorsOf = new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
		/// <summary>
		/// A decor item is identified throughout by its cell string together with its number n.
		/// </summary>
		readonly List<(string cell, long n)> decorSelection = new List<(string cell, long n)>();
		float decorLastClickAt = -10f;
		int decorPressBox = -1;
		long decorCollectSecond = long.MinValue;
		readonly List<(string cell, long n)> decorCollectSelection = new List<(string cell, long n)>();
		/// <summary>
		/// Each pending map holds at most one integer per item (cell, n), so a newer value for the
		/// same item replaces the older one when set through the indexer.
		/// </summary>
		readonly Dictionary<(string cell, long n), int> decorLiftPending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorTiltPending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorUpPending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorHeightFrom = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorHeightNow = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorHeightBase = new Dictionary<(string cell, long n), int>();
		int decorHeightDragFrame = -10;
		int decorHeightEndFrame = -10;
		int decorHeightStartFrame = -10;
		/// <summary>
		/// A stored null top is kept apart from an absent key, so lookups must use TryGetValue or
		/// ContainsKey rather than reading a null as a miss.
		/// </summary>
		readonly Dictionary<(string, int, int, int, float, float), float?> orchidLimbTops = new Dictionary<(string, int, int, int, float, float), float?>();
		/// <summary>
		/// Keys appear here while their search is running, which keeps the same key from being
		/// searched twice at once.
		/// </summary>
		readonly HashSet<(string, int, int, int, float, float)> orchidLimbTopsSearching = new HashSet<(string, int, int, int, float, float)>();
		/// <summary>
		/// A concurrent queue can be filled from another thread without a lock; results wait here
		/// as key and top pairs until they are drained into the cache.
		/// </summary>
		readonly ConcurrentQueue<((string, int, int, int, float, float) key, float? top)> orchidLimbTopsFound = new ConcurrentQueue<((string, int, int, int, float, float) key, float? top)>();
		readonly Dictionary<(string, float), float?> orchidLimbTopLast = new Dictionary<(string, float), float?>();
		/// <summary>
		/// Keys include the mesh object and the exact transform matrix, so any change in the matrix
		/// gives a different key rather than reusing an earlier walk.
		/// </summary>
		readonly Dictionary<(BarkMesh, Matrix4x4, int, int, int, int, int), (int, int, int)> orchidWalks = new Dictionary<(BarkMesh, Matrix4x4, int, int, int, int, int), (int, int, int)>();
		readonly Dictionary<(BarkMesh, Matrix4x4, float, float, float, float), (bool, float, float)> orchidFreeWalks = new Dictionary<(BarkMesh, Matrix4x4, float, float, float, float), (bool, float, float)>();
		readonly Dictionary<(string cell, long n), int> decorTurnPending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorOutPending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), int> decorFinePending = new Dictionary<(string cell, long n), int>();
		readonly Dictionary<(string cell, long n), (int, int, int)> decorHeightPlace = new Dictionary<(string cell, long n), (int, int, int)>();
		readonly Dictionary<(string cell, long n), (int, int)> decorHeightAsked = new Dictionary<(string cell, long n), (int, int)>();
		readonly List<DecorMoveStep> decorMovePlan = new List<DecorMoveStep>();
		readonly HashSet<string> treeUnderHexes = new HashSet<string>();
		readonly List<DecorSnap.End> decorFreeEnds = new List<DecorSnap.End>();
		readonly List<DecorSnap.Piece> decorEndsPieces = new List<DecorSnap.Piece>();
		List<DecorSnap.End> decorEndsFound = new List<DecorSnap.End>();
		readonly WallDraft decorWallPlace = new WallDraft();
		readonly WallDraft decorWallEdited = new WallDraft();
		readonly List<WallDraft.WallSegment> decorWallOthers = new List<WallDraft.WallSegment>();
		int fenceLinesVersion = -1;
		List<string> marked = new List<string>();
		readonly List<HexNote> hexNotes = new List<HexNote>();
		/// <summary>
		/// Refusal notices and logged details match codes without regard to case, unlike
		/// InternalJobRefusalCodes, which is case-sensitive.
		/// </summary>
		readonly HashSet<string> openJobRefusalNotices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		readonly HashSet<string> loggedJobRefusalDetails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int overlayJobsVersion = -1;
		string collectFilter = "non-invasive";
		string razeFilter = "invasive";
		readonly HashSet<string> razeAskedFor = new HashSet<string>();
		readonly List<(string cell, long n)> orchidsPlaced = new List<(string cell, long n)>();
		readonly HashSet<string> plantSelection = new HashSet<string>(StringComparer.Ordinal);

		public readonly struct OrchidBand { // truncating into the range, and why a target lost
			public readonly int Low, High; public readonly string LowWhy, HighWhy;
			public OrchidBand(int low, int high, string lowWhy, string highWhy) { Low = low; High = high; LowWhy = lowWhy; HighWhy = highWhy; }
			/// <summary>
			/// A band is empty when its bounds cross, for example Low 60 and High 40.
			/// </summary>
			public bool Empty => High < Low;
			/// <summary>
			/// With Low 20 and High 80, Take(10) gives (20, LowWhy), Take(95) gives (80, HighWhy)
			/// and Take(50) gives (50, null). An empty band always returns Low with HighWhy,
			/// whatever the input.
			/// </summary>
			public (int cm, string? why) Take(int cm) => Empty ? (Low, HighWhy) : cm < Low ? (Low, LowWhy) : cm > High ? (High, HighWhy) : (cm, null);
		}
		sealed class DecorMoveStep { // one logged step of a move plan
			public (string cell, long n) From; public (Vector3 point, Quaternion rotation)? Pose;
			public JObject Edit; public JObject Place;
			public string? ToCell; public long NewN; public float X, Z;
			public long? Floor;
			public (string cell, long n)? PreviewHolder;
			public int Yaw; public int? Up; public int Out; public int YawFine;
			public Vector3? Foot; public string? Tree; public float Height;
			/// <summary>
			/// A null Place or a Place without a "from" key both give false.
			/// </summary>
			public bool IsMove => Place?["from"] != null;
		}
		readonly struct DecorSurface {
			public readonly Vector2 Point; public readonly long? Floor; public readonly (string cell, long n)? Holder;
			/// <summary>
			/// Floor and Holder default to null, so a surface built from a point alone carries
			/// neither.
			/// </summary>
			public DecorSurface(Vector2 point, long? floor = null, (string cell, long n)? holder = null) { Point = point; Floor = floor; Holder = holder; }
		}
		/// <summary>
		/// Read once for the whole run; only the exact value "off" turns surfaces off.
		/// </summary>
		static readonly bool DecorSurfacesOff = LaunchArguments.Value("-decorSurfaces") == "off";
		/// <summary>
		/// Each entry is about 1.5 times the one before: 1, 1.5, 2.25, then 3.4 standing for 3.375.
		/// </summary>
		static readonly float[] DecorNextRings = { 1f, 1.5f, 2.25f, 3.4f };
		readonly struct DecorForm { // the form under the pointer
			public readonly Torlavex.World.SiteData.Cell Cell; public readonly string? Stump; public readonly long? Host, Spot; public readonly int Yaw; public readonly int? Up; public readonly bool Middle;
			public DecorForm(Torlavex.World.SiteData.Cell cell, string? stump, long? host, long? spot, int yaw, int? up, bool middle = false) { Cell = cell; Stump = stump; Host = host; Spot = spot; Yaw = yaw; Up = up; Middle = middle; }
		}
		/// <summary>
		/// Lifts the cell to the ground height that bootstrap reports, converts that to Unity
		/// coordinates and projects it through the camera. x and y fall in 0 to 1 inside the view,
		/// and z is the distance in front of the camera.
		/// </summary>
		Vector3 ViewportOf(Torlavex.World.SiteData.Cell cell) =>
			viewCamera.WorldToViewportPoint(Torlavex.World.SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
		internal static string UnitsLabel(DecorLooks.Look look, long count) {
			// Without a unit, only a count of exactly 1 is singular; 0, negative and larger counts
			// all read "units".
			if (look.Unit == null) return count == 1 ? "unit" : "units";
			return look.Units(count);
		}
		/// <summary>
		/// Rounding rather than casting matters for float error. For example, 0.29f times 100 is
		/// 28.999998, which rounds to 29 but would cast to 28. An exact half rounds to the even
		/// neighbour, so 12.5 becomes 12.
		/// </summary>
		internal static long Centimeters(float meters) => (long)System.Math.Round(meters * 100f); // exact whole centimetres
		/// <summary>
		/// Missing, non-integer, zero or negative values give 0. A positive whole value, as judged
		/// by Decor.IsInt, is returned as an int.
		/// </summary>
		internal static int OutOf(JToken item) => Decor.IsInt(item["out"], out long o) && o > 0 ? (int)o : 0;
		sealed class ShownJob { // what the overlay last drew for the job being hovered
			public Verb Verb; public int Slot; public int Version; public HashSet<string>? Hexes; public string? DoneKey;
			/// <summary>
			/// Done always starts as an empty set, while Hexes and DoneKey stay null until set.
			/// </summary>
			public HashSet<string> Done = new HashSet<string>();
		}
		sealed class FenceLeg { // one route handle that failed, with the posts its undone part would have planted
			/// <summary>
			/// Route and NewPosts start null despite their non-nullable types, so each leg needs
			/// both assigned before it is read.
			/// </summary>
			public JobHandle Job; public List<string> Route = null!; public HashSet<string> NewPosts = null!;
		}
		public sealed class FenceWoodWalk {
			public long Spent;
			public readonly HashSet<string> Building = new HashSet<string>(StringComparer.Ordinal);
			public readonly HashSet<string> Mending = new HashSet<string>(StringComparer.Ordinal);
			public readonly HashSet<string> MendQueued = new HashSet<string>(StringComparer.Ordinal);
			/// <summary>
			/// Unpaid and Pending are keyed by job handle, with one entry per handle.
			/// </summary>
			public readonly Dictionary<JobHandle, HashSet<int>> Unpaid = new Dictionary<JobHandle, HashSet<int>>();
			public readonly Dictionary<JobHandle, int> Pending = new Dictionary<JobHandle, int>();
		}
		public readonly struct TimelapseSpot { // one drag position of a legal spot, in the phase's own terms: cell, digit coordinates, host tree, quarter turns, refusal-or-null
			public readonly Torlavex.World.SiteData.Cell Cell; public readonly long X, Z; public readonly long? Floor, On; public readonly int Yaw; public readonly string? Refusal; public readonly UnityEngine.Vector3 Foot;
			public TimelapseSpot(Torlavex.World.SiteData.Cell cell, long x, long z, long? floor, long? on, int yaw, string? refusal, UnityEngine.Vector3 foot) {
				Cell = cell; X = x; Z = z; Floor = floor; On = on; Yaw = yaw; Refusal = refusal; Foot = foot;
			}
		}
		public sealed class HexNote {
			public double X, Z;
			public string Text; public string Reason;
			/// <summary>
			/// The position is kept in doubles, while At is a float.
			/// </summary>
			public float At;
		}
		sealed class OrchidPress {
			public OrchidHostKind Kind;
			public Torlavex.World.SiteData.Cell Cell;
			public string Tree; public string Stump;
			public Vector3 Foot; public float Height; public float Reach;
			public (string cell, long n) Holder;
			public Vector2 LastOn; public Ray? LastRay; public float? PastStart;
			public (int, int, int, int)? Limb;
			public bool Off; public bool Ok;
			public Vector3? Ghost;
			/// <summary>
			/// Wall starts at -1, outside any index. Every other field starts at its type's
			/// default.
			/// </summary>
			public int Wall = -1;
		}
		public Torlavex.Presentation.SelectionTally Tally { get; } = new Torlavex.Presentation.SelectionTally();
		readonly OrderedHexSet selection = new OrderedHexSet();
		int queueLimitFrame = -1;
		public int PointedSlot { get; private set; } = -1;
		public float LastResultTime { get; private set; } = -100f;
		int similarVersion = -1;
		float lastClickTime = -10f;
		readonly HashSet<string> paintedThisStroke = new HashSet<string>();
		public float SelectionTime { get; private set; } = -100f;
		readonly HashSet<string> stumpPickHexes = new HashSet<string>();
		readonly Dictionary<string, string> strokeSkipped = new Dictionary<string, string>();
		readonly List<Torlavex.World.SiteData.Cell> strokeSkippedCells = new List<Torlavex.World.SiteData.Cell>();
		readonly List<Torlavex.World.SiteData.Cell> strokeJob = new List<Torlavex.World.SiteData.Cell>();
		public float PointedTime { get; private set; } = -100f;
		public int PouchSlotUsed { get; private set; } = -1;
		/// <summary>
		/// The key packs a verb, four ints, a long, a flag and a string, so a change in any of
		/// these misses the cache and never returns a plan built for other inputs.
		/// </summary>
		readonly Dictionary<(Verb, int, int, int, int, long, bool, string), (JObject World, ulong Fences, VerbPlan Plan)> planCache = new Dictionary<(Verb, int, int, int, int, long, bool, string), (JObject World, ulong Fences, VerbPlan Plan)>();
		int planFrame = -1;
		readonly Dictionary<string, string> fertilizeMemo = new Dictionary<string, string>(StringComparer.Ordinal);
		readonly Dictionary<string, (int, int, int)> collectMemo = new Dictionary<string, (int, int, int)>(StringComparer.Ordinal);
		long collectMemoFractionBp = -1;
		readonly Dictionary<string, bool> razeMemo = new Dictionary<string, bool>(StringComparer.Ordinal);
		readonly List<Torlavex.World.SiteData.Cell> logHexes = new List<Torlavex.World.SiteData.Cell>();
		readonly List<string> plantsNearLogs = new List<string>();
		readonly Dictionary<string, (int, int, int, float)> wildCollectMemo = new Dictionary<string, (int, int, int, float)>(StringComparer.Ordinal);
		readonly Dictionary<string, long> plantMemoUntil = new Dictionary<string, long>(StringComparer.Ordinal);
		int fenceTopoVersion = -1;
		readonly List<(string, bool)> fenceTopoInputs = new List<(string, bool)>();
		/// <summary>
		/// On unless the argument is exactly "off". Unlike the readonly switches, it can be changed
		/// while running.
		/// </summary>
		public static bool PredictionsEnabled = LaunchArguments.Value("-prediction") != "off";
		/// <summary>
		/// Static, so every controller instance appends to the same list.
		/// </summary>
		public static readonly List<string> StatusMessagesForTest = new List<string>();
		/// <summary>
		/// These static switches default to true and are shared by all controllers.
		/// </summary>
		public static bool DecorateInApp { get; set; } = true;
		public static bool DecorHeightInApp { get; set; } = true;
		public static bool BonusLightsInApp { get; set; } = true;
		/// <summary>
		/// Angles fan out from 0 in steps of 60 degrees, alternating sides, and end at 180 so each
		/// side is tried once.
		/// </summary>
		static readonly int[] EpiphyteSides = { 0, 60, -60, 120, -120, 180 };
		/// <summary>
		/// One shared empty array, so handing it out allocates nothing.
		/// </summary>
		static readonly DecorSnap.End[] NoEnds = Array.Empty<DecorSnap.End>();
		static readonly bool DecorSnapOff = LaunchArguments.Value("-decorSnap") == "off";
		/// <summary>
		/// Compared with ordinal rules, so a code in a different case does not match.
		/// </summary>
		static readonly HashSet<string> InternalJobRefusalCodes = new HashSet<string>(StringComparer.Ordinal) {
			"gameplay-config-missing", "invalid-job", "duplicate-target", "invalid-placement", "invalid-raze-filter", "invalid-collect-filter", "job-id-in-use", "invalid-action",
		};
		static readonly IReadOnlyList<ActionJobs.PredictedItem> NoItems = Array.Empty<ActionJobs.PredictedItem>();
		public static bool ShiftRazeAsks = false;
		static readonly string[] RetiredHintIds = { "focus", "selection", "brush" };
		public static readonly bool Unattended = LaunchArguments.Unattended;
		/// <summary>
		/// True unless "-verbPlans" is exactly "now".
		/// </summary>
		public static bool SpoolPlans = LaunchArguments.Value("-verbPlans") != "now";
		/// <summary>
		/// Keys use default string equality, which is ordinal and case-sensitive.
		/// </summary>
		public static readonly Dictionary<string, string> HintTexts = new Dictionary<string, string> {
			["camera"] = "Scroll: zoom · W A S D: move · right or middle drag: turn · left drag: select",
			["wall"] = "Click to set points or drag to draw, then press Enter to build",
			["wall-touch"] = "Tap to set points, then tap Done to build",
			["controls-trackpad"] = "Trackpad controls on · change in Settings",
			["controls-mouse"] = "Mouse controls on · change in Settings",
		};
		public static readonly string[] CameraKeyIds = {
			"camera-forward", "camera-back", "camera-left", "camera-right", "camera-turn-left", "camera-turn-right", "camera-tilt-horizon", "camera-tilt-above",
		};
		readonly Dictionary<string, string> postMemo = new Dictionary<string, string>(StringComparer.Ordinal);
		readonly Dictionary<string, Dictionary<string, string>> plantMemo = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
		int selectionCellsVersion = -1;
		int ringVersion = -1;
		/// <summary>
		/// Starts true, not false.
		/// </summary>
		bool addHexesWasOpen = true;
		readonly List<FenceLeg> pathLegs = new List<FenceLeg>();
		public float HintTime { get; private set; } = -100f;
		public bool AccountClickShoo { get; private set; } = true;
		public Func<bool> InterfaceHidden = () => false;
		/// <summary>Is the keyboard held by a control rather than the world?</summary>
		public Func<bool> InterfaceKeysPaused = () => false;
		readonly HashSet<string> accountToolCards = new HashSet<string>(StringComparer.Ordinal);
		readonly HashSet<string> pendingToolCards = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>Site-setting writes, so no earlier save's answer can rule a later one's appearance unchanged.</summary>
		readonly Torlavex.Net.SerialTasks settingsRequests = new Torlavex.Net.SerialTasks();
		readonly Dictionary<string, JobStall> stalls = new Dictionary<string, JobStall>();
		int stallsVersion = -1;
		long stallsSlot = -1;
		readonly Dictionary<string, (JObject spatial, IReadOnlyList<JToken> items)> razeItems = new Dictionary<string, (JObject spatial, IReadOnlyList<JToken> items)>(StringComparer.Ordinal);
		readonly Dictionary<string, int> prefetchedThrough = new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Starts as an empty list rather than null, so callers can read it before anything is
		/// assigned.
		/// </summary>
		public IReadOnlyList<string> GuideShown { get; set; } = Array.Empty<string>();
		float tutorialTipAt = -10f;
		/// <summary>
		/// Negative infinity, like presenceSentAt, so the first elapsed-time comparison sees an
		/// unbounded gap.
		/// </summary>
		float pauseAskedAt = float.NegativeInfinity;
	}
}
