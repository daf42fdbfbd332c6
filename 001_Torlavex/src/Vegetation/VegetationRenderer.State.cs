/*
 * The plant renderer's GPU state and settings: the cull compute shader and its kernels, the
 * buffers the cull and the draws read, the counters the benchmarks read back, the shader property
 * IDs, and the launch-option settings the diagnostics and captures switch (forced level, hidden
 * species, skipped draws, motion test, test pose). Awake loads the cull shader and finds its
 * kernels; a device that cannot run it leaves the reason in Unavailable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
	public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
	{
		// ---- limits and constants ----

		/// <summary>The most plant copies one renderer holds.</summary>
		public const int Ceiling = 1 << 20;
		/// <summary>The most parts one kind (KindFor) holds.</summary>
		const int MaxKindParts = 8;
		/// <summary>The side of a draw cell, in metres.</summary>
		const float CellMeters = 32f;
		/// <summary>Flag bits a new placement keeps: shadow only (2), removed (4) and selected (8).</summary>
		const uint KeptFlags = 2u | 4u | 8u;
		/// <summary>A draw not bound to a fall rig.</summary>
		const int NotBound = -1;
		/// <summary>Falling-leaf slots per dead record.</summary>
		const int LeafSlots = 4;
		const string LeafShaderResource = "Vegetation/FallingLeaves";
		/// <summary>Ten counters for each of five level bins (LOD0-3, impostor), then unknown and off-screen copies.</summary>
		const int CeilingCounters = 52;
		/// <summary>Five counters each for single- and two-sided clusters, then LOD0 copies, LOD0 clusters, uncut copies and uncut triangles.</summary>
		const int ClusterCounters = 14;
		/// <summary>Skip bits of SkipFlowerDraws past the four levels.</summary>
		public const int FlowerShadowBit = 1 << 4, FlowerCardBit = 1 << 5, FlowerMeshBit = 1 << 6;
		static readonly ShaderTagId LightModeTag = new ShaderTagId("LightMode");
		static readonly ShaderTagId ShadowCasterTag = new ShaderTagId("ShadowCaster");
		/// <summary>The hysteresis band around a level switch, and the switch size of a species without one.</summary>
		const float Band = 0.2f;
		/// <summary>Each copy's switches are jittered by a factor between JitterMin and JitterMax.</summary>
		const float JitterMin = 0.9f, JitterMax = 1.1f;
		/// <summary>The share of a copy's height its switch may drop by, against popping in rows.</summary>
		const float SwitchJitter = 0.1f;
		/// <summary>The largest switch size of the near level.</summary>
		const float NearSwitch = 0.6f;
		/// <summary>How long a stand-in swap fades, in seconds.</summary>
		const float StandInFadeSeconds = 1.5f;
		/// <summary>The shade stand-in materials draw with.</summary>
		const float StandInShade = 0.85f;
		/// <summary>The smallest impostor switch factor ImpostorSwitchScale gives.</summary>
		const float ImpostorSwitchFloor = 0.35f;
		/// <summary>The leaf-detail reach (near, far) on desktop tiers.</summary>
		static readonly Vector2 DesktopLeafDetailReach = new Vector2(2f, 4f);
		/// <summary>The shading terms -vegDebug can leave out, one bit each.</summary>
		static readonly string[] DebugTerms = { "shade", "ao", "sss", "specular", "wind", "stress", "growth", "dead" };
		/// <summary>The turn at the break of a test pose, in degrees, and the upper log's sideways gap, in metres.</summary>
		const float TestPoseKink = 25f;
		const float TestPoseGap = 0.45f;

		// ---- launch-option settings ----

		/// <summary>-vegDiagnostics: hidden, separate or sharevariants; null without it.</summary>
		static readonly string Diagnostics = LaunchArguments.Value("-vegDiagnostics");
		/// <summary>The level every copy draws at, or -1 for each copy's own (SetForcedLevel).</summary>
		static int ForcedLevel = -1;
		/// <summary>Species groups not drawn (captures isolate one group).</summary>
		public static readonly HashSet<string> HiddenSpecies = new(StringComparer.Ordinal);
		/// <summary>Skips the main (non-shadow) draws while set.</summary>
		public static bool SkipMainDraws;
		/// <summary>Skips the vegetation shadow draws while set.</summary>
		public static bool SkipShadowDraws;
		/// <summary>Bits of flower draws skipped: a bit per level, FlowerShadowBit, FlowerCardBit, FlowerMeshBit.</summary>
		public static int SkipFlowerDraws;
		/// <summary>Draws the falling leaves of dead trees.</summary>
		public static bool ShowFallingLeaves = LaunchArguments.Value("-fallingLeaves") != "off";
		/// <summary>Parks the cull for the cull feature's own pass instead of running it before the camera.</summary>
		public static bool SeparateCullPasses = LaunchArguments.Value("-vegSeparateCull") != "off";
		/// <summary>Uploads only the dirty runs of instances instead of the whole table.</summary>
		public static bool UploadRuns = LaunchArguments.Value("-vegUpload") != "all";
		/// <summary>Instance bytes and upload calls sent to the device so far.</summary>
		public static long UploadedBytes;
		public static long UploadedRuns;
		/// <summary>Fall-binding dispatches and vertices bound so far.</summary>
		public static long BindDispatches;
		public static long BoundVertices;
		/// <summary>Checks the incremental slot prediction against a whole prediction every frame (-vegCheckPrediction).</summary>
		static readonly bool CheckPrediction = LaunchArguments.Has("-vegCheckPrediction");
		static int PredictionChecks;
		static int PredictionMismatches;
		static int PredictRebuilds;
		/// <summary>Scales the impostor switch by the impostor's frame size (-impostorSwitch off turns it off).</summary>
		static readonly bool ImpostorSwitchByFrame = LaunchArguments.Value("-impostorSwitch") != "off";
		/// <summary>Draws every shadow with this mesh level instead of the stage's own (-vegShadowMesh).</summary>
		static readonly int ShadowMeshOverride =
			int.TryParse(LaunchArguments.Value("-vegShadowMesh"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var shadowMesh)
				? shadowMesh : -1;
		/// <summary>Near-leaf detail on the mobile tier (-leafDetailMobile on).</summary>
		static readonly bool LeafDetailMobile = LaunchArguments.Value("-leafDetailMobile") == "on";
		/// <summary>-vegMotion x,y,z,w: the motion-vector test; zero when absent.</summary>
		static readonly Vector4 MotionTest = ReadMotionTest();
		static readonly float MotionReach = Number("-vegMotionReach") ?? 60f;
		static readonly Vector2 LeafDetailReach = ReadLeafDetailReach();
		static readonly Vector4 SsaoReach = ReadSsaoReach();
		static readonly Vector4 VeinPale = ReadVeinPale();
		static readonly float DetailRelief = Number("-leafDetailRelief") ?? 1f;
		static readonly Vector4 StressShown = ReadStressShown();
		static readonly Vector4 StressLook = ReadStressLook();
		static readonly Vector4 DebugLook = ReadDebugLook();
		static readonly Vector4 GrowthLookTune = ReadGrowthLookTune();
		static readonly Vector4[] DeadTreeLook = ReadDeadTreeLook();
		static readonly float LeafDebugScale = Number("-leafDebugScale") ?? 1f;
		/// <summary>Leaves under this many pixels are not drawn.</summary>
		static readonly float LeafLeastPixels = Number("-leafLeastPixels") ?? 1.5f;
		static float? standInShade;

		/// <summary>Why the renderer cannot draw on this device; null while it can.</summary>
		public static string Unavailable { get; private set; }
		/// <summary>Raised when a renderer turns off after a GPU failure, with the detail and a retry.</summary>
		public static Action<string, Action> GpuProblem;

		/// <summary>The time step fades move by: the frame's, capped so a hitch does not jump a fade.</summary>
		static float FadeDelta => Mathf.Min(Time.deltaTime, 0.1f);

		static Vector4 ReadMotionTest()
		{
			var parts = LaunchArguments.Value("-vegMotion")?.Split(',');
			if (parts == null) return Vector4.zero;
			var values = new float[4];
			for (var i = 0; i < 4 && i < parts.Length; i++)
				float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
			return new Vector4(values[0], values[1], values[2], values[3]);
		}

		static string Argument(string name) => LaunchArguments.Value(name);

		// ---- shader property IDs ----

		static readonly int InstancesId = Shader.PropertyToID("_VegInstances");
		static readonly int VisibleId = Shader.PropertyToID("_VegVisible");
		static readonly int DrawsId = Shader.PropertyToID("_VegDraws");
		static readonly int ImpostorsId = Shader.PropertyToID("_VegImpostors");
		static readonly int PalettesId = Shader.PropertyToID("_VegPalettes");
		static readonly int DeadId = Shader.PropertyToID("_VegDead");
		static readonly int DeadOwnersId = Shader.PropertyToID("_VegDeadOwners");
		static readonly int CopyLooksId = Shader.PropertyToID("_VegCopyLooks");
		static readonly int CopyLookStartId = Shader.PropertyToID("_VegCopyLookStart");
		static readonly int CameraId = Shader.PropertyToID("_VegCamera");
		static readonly int ClockId = Shader.PropertyToID("_VegClock");
		static readonly int FrameId = Shader.PropertyToID("_VegFrame");
		static readonly int StressShownId = Shader.PropertyToID("_VegStressShown");
		static readonly int StressLookId = Shader.PropertyToID("_VegStressLook");
		static readonly int GrowthShownId = Shader.PropertyToID("_VegGrowthShown");
		static readonly int GrowthLookId = Shader.PropertyToID("_VegGrowthLook");
		static readonly int UnevenId = Shader.PropertyToID("_VegUneven");
		static readonly int UnevenLevelsId = Shader.PropertyToID("_VegUnevenLevels");
		static readonly int LookOverrideId = Shader.PropertyToID("_VegLookOverride");
		static readonly int DebugLookId = Shader.PropertyToID("_VegDebugLook");
		static readonly int DeadLookId = Shader.PropertyToID("_VegDeadLook");
		static readonly int LogDetailId = Shader.PropertyToID("_VegLogDetail");
		static readonly int NearGroundId = Shader.PropertyToID("_NearGround");
		static readonly int ShadeOnId = Shader.PropertyToID("_ShadeOn");
		static readonly int ShadeRateId = Shader.PropertyToID("_ShadeRate");
		static readonly int ShadeCountId = Shader.PropertyToID("_ShadeCount");
		static readonly int ShadeReachId = Shader.PropertyToID("_ShadeReach");
		static readonly int ShadeTargetsId = Shader.PropertyToID("_ShadeTargets");
		static readonly int ShadeFadesId = Shader.PropertyToID("_ShadeFades");
		static readonly int CascadeSpheresId = Shader.PropertyToID("_CascadeSpheres");
		static readonly int HealthOnId = Shader.PropertyToID("_HealthOn");
		static readonly int HealthCopiesId = Shader.PropertyToID("_HealthCopies");
		static readonly int HealthBandsId = Shader.PropertyToID("_HealthBands");
		static readonly int HealthForwardId = Shader.PropertyToID("_HealthForward");
		static readonly int OwnCommandId = Shader.PropertyToID("_VegOwnCommand");
		static readonly int LeafShapesId = Shader.PropertyToID("_VegLeafShapes");
		static readonly int LeafLeastId = Shader.PropertyToID("_VegLeafLeast");
		static readonly int LeafDebugId = Shader.PropertyToID("_VegLeafDebug");
		static readonly int PosesId = Shader.PropertyToID("_VegPoses");
		static readonly int FallRigsId = Shader.PropertyToID("_VegFallRigs");
		static readonly int BindingsId = Shader.PropertyToID("_VegBindings");
		static readonly int LeafDetailOnId = Shader.PropertyToID("_LeafDetailOn");
		static readonly int MobileLeafOpticsOffId = Shader.PropertyToID("_MobileLeafOpticsOff");
		static readonly int LeafLightGridId = Shader.PropertyToID("_LeafLightGrid");
		static readonly int LeafLightGridMinId = Shader.PropertyToID("_LeafLightGridMin");
		static readonly int LeafLightGridInvSizeId = Shader.PropertyToID("_LeafLightGridInvSize");
		static readonly int VegLeafGridDisableId = Shader.PropertyToID("_VegLeafGridDisable");
		static readonly int CanopyAboveShareId = Shader.PropertyToID("_CanopyAboveShare");
		static readonly int ImpShadeAngleId = Shader.PropertyToID("_ImpShadeAngle");
		static readonly int ImpCoverageAngleId = Shader.PropertyToID("_ImpCoverageAngle");
		static readonly int ImpMobileShadeId = Shader.PropertyToID("_ImpMobileShade");
		static readonly int ImpLeafUprightId = Shader.PropertyToID("_ImpLeafUpright");
		static readonly int ImpSkyLiftId = Shader.PropertyToID("_ImpSkyLift");

		// ---- zeroed uploads ----

		static readonly uint[] ZeroFailures = new uint[64];
		static readonly uint[] ZeroCeiling = new uint[CeilingCounters];
		static readonly uint[] HealthZeros = new uint[3];
		static readonly uint[] ClusterZeros = new uint[ClusterCounters];

		// ---- shared state ----

		static readonly List<VegetationRenderer> active = new();
		static readonly Dictionary<VegetationSpecies, VegetationSpecies> standInOf = new();
		static readonly Dictionary<Material, Material> nearDetailMaterials = new();
		static readonly Dictionary<Material, Material> standInMaterials = new();
		static Dictionary<string, float> canopyAboveShares;
		static readonly HashSet<string> canopyAboveMatched = new(StringComparer.Ordinal);
		static readonly HashSet<VegetationSpecies> canopyAboveLogged = new();
		static float canopyAboveFirst;
		static bool canopyAboveChecked;
		static List<ImpostorRow> impostorRows;
		static readonly HashSet<(string, int)> impostorRowsReplaced = new();
		static readonly HashSet<Material> impostorRowsLogged = new();
		static CullCommands pendingCull;
		static Camera pendingCamera;
		static Texture3D emptyLeafLightGrid;
		static MaterialPropertyBlock groundCoverMobileOff;
		static Shader flowerCardShader;
		static Mesh quad;

		// ---- this renderer's state ----

		/// <summary>Copies handed out so far (the high-water mark of handles); freed handles wait in freeSlots.</summary>
		int instanceCount;
		/// <summary>Draw slots of the current layout.</summary>
		int slotCount;
		/// <summary>Indirect argument regions of the current layout.</summary>
		int argsCount;
		int layoutVersion;
		bool uploadAll = true;
		bool bindingsDirty;
		bool reportedFull;
		bool snapLevels;
		float standClock;
		float fadeClock;
		int bindingEnd;
		uint checkStamp;
		int cullCount;
		int loggedDoubleCulls;
		int clusterLogs;
		bool leafShaderMissing;

		ComputeShader cull;
		int clearKernel = -1, cullKernel = -1, resetKernel = -1, takeLevelKernel = -1,
			validateKernel = -1, ceilingKernel = -1, finalizeKernel = -1;

		ComputeBuffer instanceBuffer, stateBuffer, resetBuffer, levelHeirBuffer;
		ComputeBuffer prototypeBuffer, prototypePartBuffer, slotRouteBuffer, slotTriangleBuffer;
		ComputeBuffer impostorBuffer, paletteBuffer, deadBuffer, deadOwnerBuffer, leafShapeBuffer;
		ComputeBuffer copyLookBuffer, copyLookStartBuffer;
		ComputeBuffer visibleBuffer, countBuffer, argsSlotBuffer, drawDataBuffer;
		ComputeBuffer occlusionCulled, occlusionFailures, occlusionMeasure, occlusionReport;
		ComputeBuffer ceilingCounts, healthCopies;
		ComputeBuffer clusterBuffer, clusterRangeBuffer, clusterCounts;
		ComputeBuffer poseBuffer, rigBuffer, bindingBuffer;
		GraphicsBuffer argsBuffer, laterArgs, shadowStandInArgs;
		readonly CommandBuffer commands = new CommandBuffer { name = "Vegetation cull" };
		CommandBuffer bindCommands;
		DrawData[] drawDataArray;
		Material leafMaterial;
		(int, long)[] leafDraws;
		GraphicsBuffer leafDrawsFor;
		List<(Material, Mesh)> later;
		static readonly List<Vector4> frondPivots = new();

		Vector4[] lastReport;
		uint[] lastCeiling;
		uint[] lastClusters;
		Vector4[] ceilingPlanes;
		Vector3 lastCheckEye;

		Vector3 lastEye;
		Quaternion lastRotation = Quaternion.identity;
		float lastViewDistance;
		bool hasLastView;

		bool predictValid;
		int predictVersion;
		int predictSlotCount;
		Vector3 predictEye;
		Matrix4x4 predictView;
		Matrix4x4 predictProjection;
		float predictShadowDistance;
		float predictInverseTan;

		/// <summary>Copies in use: handles handed out minus those freed.</summary>
		public int InstanceCount => instanceCount - freeSlots.Count;
		public int PrototypeCount => prototypeList.Count;

		void Awake()
		{
			if (!SystemInfo.supportsComputeShaders)
			{
				Unavailable = "this device's graphics have no compute shaders";
				throw new UnsupportedGpuException(Unavailable);
			}
			cull = Resources.Load<ComputeShader>("Vegetation/VegetationCull");
			if (cull == null)
			{
				Unavailable = "the plant cull shader Resources/Vegetation/VegetationCull is missing from the build";
				Debug.LogError("Vegetation: " + Unavailable + "; trees and plants are not drawn.");
				enabled = false;
				return;
			}
			clearKernel = cull.FindKernel("Clear");
			cullKernel = cull.FindKernel("Cull");
			resetKernel = cull.FindKernel("Reset");
			takeLevelKernel = cull.FindKernel("TakeLevel");
			validateKernel = cull.FindKernel("Validate");
			ceilingKernel = cull.FindKernel("Ceiling");
			finalizeKernel = cull.FindKernel("Finalize");
			bindKernel = cull.FindKernel("Bind");
			if (PlantClusters.Counting) clusterKernel = cull.FindKernel("Clusters");
			if (quad == null) quad = Primitives.Mesh(PrimitiveType.Quad);
		}

		/// <summary>
		/// Draws every copy at one level (clamped to each prototype's levels), or each at its own
		/// with null. The next cull of every renderer snaps to it.
		/// </summary>
		public static void SetForcedLevel(int? level)
		{
			ForcedLevel = level.HasValue ? Mathf.Max(0, level.Value) : -1;
			foreach (var renderer in active) renderer.snapLevels = true;
		}

		/// <summary>
		/// The near levels have changed (they arrived, or the ring moved): every renderer lays out
		/// its draws again, so prototypes take their new near meshes.
		/// </summary>
		public static void NearLevelsChanged()
		{
			foreach (var renderer in active) renderer.layoutDirty = true;
		}

		/// <summary>
		/// The near levels the drawn copies ask for, keyed by their path under Vegetation/, each
		/// with its largest ask across the active renderers.
		/// </summary>
		public static IReadOnlyDictionary<string, float> NearAsks()
		{
			const string prefix = "Vegetation/";
			var asks = new Dictionary<string, float>(StringComparer.Ordinal);
			foreach (var renderer in active)
				foreach (var prototype in renderer.prototypeList)
				{
					if (prototype.nearPath == null || prototype.nearAsk <= 0f) continue;
					var key = prototype.nearPath.StartsWith(prefix, StringComparison.Ordinal)
						? prototype.nearPath.Substring(prefix.Length) : prototype.nearPath;
					asks[key] = asks.TryGetValue(key, out var ask) ? Mathf.Max(ask, prototype.nearAsk) : prototype.nearAsk;
				}
			return asks;
		}

		/// <summary>
		/// A copy of the species' first variant and stage, seated on the drawn ground at the matrix.
		/// </summary>
		public int AddSeated(VegetationSpecies species, Matrix4x4 matrix, float seed) =>
			Add(species, 0, 0, matrix, seed);

		/// <summary>Moves a copy AddSeated made, seated again at the matrix.</summary>
		public void SetSeated(int handle, VegetationSpecies species, Matrix4x4 matrix) =>
			Set(handle, species, 0, 0, matrix);

		/// <summary>
		/// -vegLevelRows=N: level switches keep their pixel size on screens of other heights than
		/// N rows (a 2160-row screen switches at half the screen share of a 1080-row one). Without
		/// it the switches keep their screen share, as scaled when the prototype was made.
		/// </summary>
		static readonly int LevelRows =
			int.TryParse(LaunchArguments.Value("-vegLevelRows"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows) && rows > 0
				? rows : 0;
		int followedRows;
		readonly HashSet<string> reportedEmptyLevels = new(StringComparer.Ordinal);

		/// <summary>Sets the prototype's switches from its distance switches for the rows last followed.</summary>
		void ApplyLevelRule(Prototype prototype)
		{
			if (LevelRows <= 0 || followedRows <= 0 || prototype.distanceSwitches == null) return;
			var share = (float)LevelRows / followedRows;
			for (var i = 0; i < prototype.switches.Length && i < prototype.distanceSwitches.Length; i++)
				prototype.switches[i] = prototype.distanceSwitches[i] * share;
		}

		/// <summary>
		/// Follows the camera's pixel rows: when they change, every prototype takes the level rule
		/// again and the layout, which carries the switch sizes, is rebuilt.
		/// </summary>
		void FollowLevelRows(Camera camera)
		{
			if (LevelRows <= 0 || camera == null || camera.pixelHeight <= 0 || camera.pixelHeight == followedRows) return;
			followedRows = camera.pixelHeight;
			foreach (var prototype in prototypeList)
				if (prototype.parts == null) ApplyLevelRule(prototype);
			layoutDirty = true;
			snapLevels = true;
		}

		/// <summary>Warns once per species, stage, level and pass that a level has no mesh to draw.</summary>
		void ReportEmptyLevel(Prototype prototype, int level, bool shadow, VegetationSpecies.Lod lod)
		{
			var key = $"{prototype.species?.key}:{prototype.stageIndex}:{level}:{shadow}";
			if (!reportedEmptyLevels.Add(key)) return;
			Debug.LogWarning($"Vegetation: {prototype.species?.key} stage {prototype.stageIndex} has no " +
				$"{(shadow ? "shadow" : "level " + level)} mesh{(lod?.nearKey is { Length: > 0 } near ? " (" + near + " not here)" : "")}; that level draws nothing.");
		}

		/// <summary>The switch size into the level after this one; 0 past the last.</summary>
		static float SwitchAt(Prototype prototype, int level) =>
			prototype.switches != null && level >= 0 && level < prototype.switches.Length ? prototype.switches[level] : 0f;
	}
}
