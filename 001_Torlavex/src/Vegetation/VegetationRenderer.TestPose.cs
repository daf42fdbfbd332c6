/*
 * Holds the plant renderer's state and poses debug test trees. ApplyTestPose works in four steps:
 * it splits a chosen tree's height into eight stacked bodies, builds a FallBindRig over them, uses
 * the copy's transform to give each body a rotation and a translation, and passes these with the
 * tree's foot and reach to SetLogPose. The fields keep per-copy data in arrays that start with 256
 * slots, prototypes keyed by species, variant and stage, and cells keyed by level, cell
 * coordinates and a shadow flag. Poses and bindings live in pooled ranges. Several lists start
 * with one placeholder entry, so the first real entry gets index 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Torlavex.Ground;
using Torlavex.UI;
using Torlavex.Vegetation.Fallen;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Torlavex.Vegetation
{
	public sealed class UnsupportedGpuException : Exception
	{
		public UnsupportedGpuException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Draws the ground's plants and keeps answering for them.
	/// </summary>
	public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
	{
		/// <summary>
		/// Poses one copy as two bent logs when its species group is among
		/// FallSkinning.TestPoseSpecies. It returns without change for a copy that already has a
		/// pose, is a swap partner, or has no prototype, so a copy gets at most one test pose.
		/// </summary>
		void ApplyTestPose(int handle)
		{
			var selected = FallSkinning.TestPoseSpecies;
			if (selected == null || poses.ContainsKey(handle) || partners.Contains(handle)) return;
			var prototype = owner[handle];
			if (prototype == null) return;
			var group = SpeciesGroup(prototype.species);
			if (Array.IndexOf(selected, group) < 0) return;
			// Clamping to 0.5 keeps the bodies and radii from collapsing for seedlings or
			// zero-height stages.
			var height = Mathf.Max(prototype.stage.height, 0.5f);
			var heads = new Vector3[8];
			var roots = new Vector3[8];
			var radii = new float[8];
			var parents = new ushort[8];
			var prev = new int[8];
			var next = new int[8];
			// Body s spans height*s/8 to height*(s+1)/8 along local up. For height 8, body 2 spans
			// 2 to 3 with radius 0.4. No body has a parent (ushort.MaxValue), and prev/next chain
			// the bodies in order, with -1 at both ends.
			for (var s = 0; s < 8; s++)
			{
				heads[s] = new Vector3(0, height * s / 8f, 0);
				roots[s] = new Vector3(0, height * (s + 1) / 8f, 0);
				radii[s] = 0.05f * height;
				parents[s] = ushort.MaxValue;
				prev[s] = s - 1;
				next[s] = s + 1 < 8 ? s + 1 : -1;
			}
			var rig = new FallBindRig(group, prototype.variant, prototype.stageIndex,
				heads, roots, radii, parents, prev, next, Array.Empty<ushort>(), Array.Empty<int>());
			ref var instance = ref instances[handle];
			// Rebuilds the copy's transform from its three stored rows, so the bottom row stays
			// 0,0,0,1.
			var trs = Matrix4x4.identity;
			trs.SetRow(0, instance.row0);
			trs.SetRow(1, instance.row1);
			trs.SetRow(2, instance.row2);
			// The foot is the world position of the tree's local origin.
			var foot = trs.MultiplyPoint3x4(Vector3.zero);
			var rotations = new Vector4[16];
			var offset = Quaternion.identity;
			var translation = Vector3.zero;
			// Walks the bodies bottom to top, building each body's transform on top of the ones
			// below it.
			for (var s = 0; s < 8; s++)
			{
				var pivot = trs.MultiplyPoint3x4(heads[s]);
				var log = s < 4 ? 0 : 1;
				// Cumulative turns are 0 for body 0, then 5, 10 and 15 degrees for bodies 1 to 3.
				// Body 4 adds TestPoseKink, and bodies 5 to 7 add nothing, so the upper log stays
				// straight at 15 + kink.
				var bend = s == 4 ? TestPoseKink : s == 0 || log != 0 ? 0 : 5;
				var step = Quaternion.AngleAxis(bend, Vector3.up);
				// Turning about the body's world pivot rather than the origin needs this added
				// offset, pivot minus the turned pivot, carried through the earlier turns.
				translation += offset * (pivot - step * pivot);
				offset *= step;
				if (s == 4)
				{
					// At the break the upper log is pushed TestPoseGap sideways, along a direction
					// square to both world up and the tree's up axis.
					var across = Vector3.Cross(Vector3.up, trs.MultiplyVector(Vector3.up)).normalized;
					translation += across * TestPoseGap;
				}
				// Each body takes two entries. The first is the accumulated rotation quaternion.
				// The second is the translation, with the log index (0 or 1) in w.
				rotations[2 * s] = new Vector4(offset.x, offset.y, offset.z, offset.w);
				rotations[2 * s + 1] = new Vector4(translation.x, translation.y, translation.z, log);
			}
			// The largest column length is the transform's greatest scale, so reach covers
			// non-uniform scaling.
			var scale = Mathf.Max(trs.GetColumn(0).magnitude,
				Mathf.Max(trs.GetColumn(1).magnitude, trs.GetColumn(2).magnitude));
			// With height 10, scale 1 and gap 2, reach is 1.25*10*1 + 2 = 14.5.
			var reach = 1.25f * height * scale + TestPoseGap;
			SetLogPose(handle, rig, rotations, foot, reach);
			Debug.Log($"Vegetation: test pose on the {group} log (copy {handle}, stage " +
				$"{prototype.stageIndex}): {8} bodies, bend " +
				5f.ToString(CultureInfo.InvariantCulture) + "° a body, kink " + TestPoseKink.ToString(CultureInfo.InvariantCulture) +
				"° at the break.");
		}
		int checkFrame = -1;
		int lastCeilingFrame = -1;
		readonly List<Vector2Int> levelHeirs = new();
		int stateFrame = -1;
		float[] slotSeen = Array.Empty<float>();
		readonly List<uint> resets = new();
		// A plant's prototypes keyed by species, variant and stage.
		readonly Dictionary<(VegetationSpecies, int, int), Prototype> prototypes = new();
		readonly List<Prototype> prototypeList = new();
		/// <summary>
		/// Per-copy data indexed by handle. It starts with 256 slots, like cellOf and dirtyMark.
		/// </summary>
		Instance[] instances = new Instance[256];
		readonly List<Prototype> owner = new();
		readonly Dictionary<(int level, int x, int z, bool shadow), CellEntry> cells = new();
		readonly List<CellEntry> cellList = new();
		CellEntry[] cellOf = new CellEntry[256];
		readonly Stack<int> freeSlots = new();
		readonly List<(Vector3 center, float radius)> coverCrowns = new();
		readonly List<int> dirtyHandles = new();
		bool[] dirtyMark = new bool[256];
		bool layoutDirty = true;
		int[] slotRouted = Array.Empty<int>();
		int[] slotCapacity = Array.Empty<int>();
		readonly Plane[] planes = new Plane[6];
		readonly Vector4[] planeVectors = new Vector4[6];
		int queuedFrame = -1;
		/// <summary>
		/// Ordinal comparison makes key lookups independent of culture.
		/// </summary>
		readonly Dictionary<string, Prototype> kindPrototypes = new(StringComparer.Ordinal);
		readonly List<CellEntry> dirtyEntries = new();
		/// <summary>
		/// Starts with seven zero vectors, ahead of any species palette entries.
		/// </summary>
		readonly List<Vector4> paletteValues = new(new Vector4[7]);
		readonly Dictionary<VegetationSpecies, int> paletteBase = new();
		bool palettesDirty = true;
		readonly HashSet<string> reportedColors = new();
		readonly Dictionary<VegetationSpecies, int> formBase = new();
		double clockEpochMs = double.NaN;
		readonly HashSet<int> lookOverridden = new();
		/// <summary>
		/// Holds one default entry from the start, so dead records added later begin at index 1.
		/// </summary>
		readonly List<DeadData> deadData = new() { default };
		readonly Stack<uint> freeDead = new();
		readonly Dictionary<int, DeadLook> deadLooks = new();
		bool deadDirty = true;
		readonly Dictionary<int, Asked> standing = new();
		/// <summary>
		/// Describes what was last requested for a standing copy: species, variant, stage,
		/// transform, fade and morph, plus outgoing and seat flags.
		/// </summary>
		struct Asked
		{
			public VegetationSpecies species;
			public int variant, stage;
			public Matrix4x4 matrix;
			public float fade, morph;
			public bool outgoing, seat;
		}
		readonly Dictionary<int, Swap> swaps = new();
		/// <summary>
		/// Swap state for a handle. It names the partner handle and tracks start and progress, with
		/// fade starting at 1.
		/// </summary>
		class Swap
		{
			public int partner;
			public float start, progress, fade = 1;
		}
		readonly HashSet<int> partners = new();
		readonly List<int> swapHandles = new();
		readonly List<KeyValuePair<int, Asked>> standingCopy = new();
		int standRevision = -1;
		readonly Dictionary<VegetationSpecies, Vector4[]> copyLooks = new();
		readonly Dictionary<string, Prototype> drawHeads = new(StringComparer.Ordinal);
		public readonly ShadeView Shade = new();
		readonly Vector4[] shadeTargets = new Vector4[64];
		readonly Vector4[] shadeFades = new Vector4[64];
		readonly List<DrawGroup> groups = new();
		readonly Dictionary<VegetationSpecies, MaterialPropertyBlock> speciesPropertyBlocks = new();
		readonly List<IDisposable> retired = new();
		readonly InstanceScatter<Instance> scatter = new("Plant copies");
		readonly List<(int, int)> runs = new();
		bool[] slotUsed = Array.Empty<bool>();
		int laterFrame = -1;
		int cullCountFrame = -1;
		readonly List<Vector4> shotEyes = new();
		readonly List<Vector4> predictShotEyes = new();
		int[] levelCounts = Array.Empty<int>();
		bool[] checkSlots = Array.Empty<bool>();
		readonly CullCommands recorder = new();
		int clusterKernel = -1;
		int lastClustersFrame = -1;
		/// <summary>
		/// Starts with uint.MaxValue as its first entry.
		/// </summary>
		readonly List<uint> deadOwners = new() { uint.MaxValue };
		/// <summary>
		/// Test and log poses keyed by copy handle. ApplyTestPose checks this first so it never
		/// poses a handle twice.
		/// </summary>
		readonly Dictionary<int, LogPose> poses = new();
		/// <summary>
		/// poseData and rigData each start with one zero vector, so stored ranges begin at index 1.
		/// </summary>
		readonly List<Vector4> poseData = new() { Vector4.zero };
		readonly List<(int at, int length)> freePoses = new();
		readonly List<(int at, int length)> dirtyPoses = new();
		bool rigsDirty = true;
		readonly Dictionary<string, int> rigAt = new(StringComparer.Ordinal);
		readonly List<Vector4> rigData = new() { Vector4.zero };
		readonly Dictionary<(string group, int variant, int stage, int step, Vector4 foot, Vector4 dev), Binding> bindings = new();
		readonly List<(int at, int length)> freeBindings = new();
		int bindKernel = -1;
		readonly Dictionary<Prototype, FallBindRig> wantedRigs = new();
		readonly HashSet<string> reportedPoses = new(StringComparer.Ordinal);
		readonly Dictionary<VegetationSpecies.Stage, float> frondBands = new();
		readonly List<GraphicsBuffer> bindHandles = new();

		/// <summary>
		/// Joins values with "/" at three decimals, always in invariant culture. For example {1,
		/// 0.5} gives "1.000/0.500", and an empty sequence gives an empty string.
		/// </summary>
		internal static string FormatSeries(IEnumerable<float> values) =>
			string.Join("/", values.Select(x => x.ToString("0.000", CultureInfo.InvariantCulture)));

		sealed class Draw
		{
			public int slot, level, argsIndex, cascade;
			public Prototype prototype;
			public uint indexCount, indexStart, baseVertex;
			public DrawData data;
			public bool shadow;
			public Mesh mesh;
			public int submesh;
			public Material material;
			public VegetationSpecies.Lod lod;
			public int bind = int.MinValue;
		}

		sealed class Prototype
		{
			public VegetationSpecies species;
			public VegetationSpecies.Stage stage;
			public int index, variant, stageIndex;
			public int count;
			public int levels, meshLevels, shadowLevels, slotBase;
			public Material impostorArray;
			public float maxRadius;
			public Vector4 sphere;
			public float[] switches, distanceSwitches;
			public Prototype share;
			public int shareFrom;
			public Prototype[] drawers;
			public int[] routes;
			public Prototype[] parts;
			public float nextHeight;
			public bool nearMissing;
			public int nearWants, nearKeeps;
			public float nearAsk;
			public string nearPath;
			public readonly List<Draw> draws = new();
			public Vector3 boundsMin = Vector3.positiveInfinity;
			public Vector3 boundsMax = Vector3.negativeInfinity;
			public float minRadius = float.PositiveInfinity;
			public Prototype[] drawnBy = Array.Empty<Prototype>();
		}

		sealed class CellEntry
		{
			public Prototype prototype;
			public CellEntry[] parts;
			public int count;
			public float maxRadius;
			public Vector3 shadowCenter;
			public float shadowRadius;
			public Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
			public float minRadius = float.PositiveInfinity;
			public readonly List<int> marks = new();
			public int shadowSlot = -1, shadowIndex = -1;
			public bool dirty, wantsNear, keepsNear, dead;
		}

		/// <summary>
		/// Text row describing an impostor. The float fields start as NaN, unlike the zero default.
		/// </summary>
		public sealed class ImpostorRow
		{
			public string species;
			public string text;
			public int stage;
			public float[] shade;
			public float[] coverage;
			public float mobile = float.NaN;
			public float upright = float.NaN;
			public float skyLift = float.NaN;
		}

		sealed class DrawGroup
		{
			public Mesh mesh;
			public Material material;
			public bool shadow;
			public int cascade;
			public bool probed;
			public MaterialPropertyBlock matProps;
			public int shadowPass = -1;
			public readonly List<Draw> draws = new();
		}

		sealed class LogPose
		{
			public FallBindRig rig;
			public int owner;
			public int at, length;
			public Vector3 foot;
			public float reach;
		}

		/// <summary>
		/// Two Vector4 and four uints make 48 bytes. The pad fields carry nothing in the code here.
		/// </summary>
		public struct ClusterData
		{
			public Vector4 sphere, cone;
			public uint triangles, kind, pad0, pad1;
		}

		struct PrototypeData
		{
			public Vector4 sphere, switchSizes;
			public uint levels, shadowLevels, slotBase, meshLevels;
			public uint shareIndex, shareFromLevel, probed;
			public uint partStart, partCount;
			public Vector4 crown;
		}

		struct DrawData
		{
			public uint slot;
			public float stageHeight, nextStageHeight;
			public float windAllowance;
			public float morphs;
			public float level;
			public float crownRadius;
			public int bindAt;
			public Vector4 fitScale, fitOffset;
			public Vector4 windShape;
			public Vector4 crown;
		}

		/// <summary>
		/// Explicit offsets pin every field. Eight four-byte scalars fill bytes 0 to 32, then five
		/// Vector4 blocks run to byte 112, which matches the declared size.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 112)]
		struct DeadData
		{
			[FieldOffset(0)] public float zeroAt;
			[FieldOffset(4)] public float rate;
			[FieldOffset(8)] public uint phase;
			[FieldOffset(12)] public float stressAtDeath;
			[FieldOffset(16)] public float levelScale;
			[FieldOffset(20)] public uint poseAt;
			[FieldOffset(24)] public float reach;
			[FieldOffset(28)] public uint poseBodies;
			[FieldOffset(32)] public Vector4 down;
			[FieldOffset(48)] public Vector4 weathered;
			[FieldOffset(64)] public Vector4 rotten;
			[FieldOffset(80)] public Vector4 stump;
			[FieldOffset(96)] public Vector4 hold;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct Instance
		{
			public Vector4 row0, row1, row2;
			public uint prototype;
			public float seed, fade;
			public uint flags;
			public ushort palette, look;
			public float stressZeroAt, stressRate;
			public uint dead;
		}

		/// <summary>
		/// A rig fitted to a mesh, with fit scale and offset. It holds first, count and at for its
		/// range, plus flags for dispatched and used.
		/// </summary>
		sealed class Binding
		{
			public FallBindRig rig;
			public Mesh mesh;
			public Vector4 fitScale, fitOffset;
			public int first, count, at;
			public bool dispatched, used;
		}
	}
}
