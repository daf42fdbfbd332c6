/*
 * Renders instanced plants from per-instance data uploaded to GPU buffers. It hooks into the
 * render pipeline and queues indirect draws once per frame for one chosen camera. Each draw reads
 * its 5-uint indirect argument block from argsBuffer; consecutive used blocks in a group are
 * merged into one multi-command call. Shadow casts go either through those same queued calls or
 * through DrawShadowCascade, depending on VegetationShadowPass. Static helpers read argsBuffer
 * back to report level, triangle, flower and leaf counts from the most recently queued frame, and
 * diagnostic flags can hide or skip chosen draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Torlavex.Grass;
using Torlavex.Ground;
using static Torlavex.GpuAllocation;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.World;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
	public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
	{
		/// <summary>
		/// Copies the half-open range [first, end) of instances to the same offset in
		/// instanceBuffer. For example, first=10 and end=14 writes 4 instances, and the upload
		/// statistics grow by 4 times the struct size.
		/// </summary>
		void Upload(int first, int end)
		{
			instanceBuffer.SetData(instances, first, first, end - first);
			UploadedBytes += (long)(end - first) * Marshal.SizeOf<Instance>();
			UploadedRuns++;
		}
		void OnEnable()
		{
			// Registers in the shared static active list, which the static reporting and queueing
			// helpers iterate. It also subscribes to the pipeline callbacks that drive per-frame
			// queueing.
			EnsureLeafLightGridDefaults();
			active.Add(this);
			RenderPipelineManager.beginContextRendering += BeforeRender;
			RenderPipelineManager.beginCameraRendering += BeforeCamera;
		}
		void OnDisable()
		{
			// Undoes exactly what OnEnable added. PrepareEditorCapture and FinishEditorCapture
			// also call this pair directly.
			active.Remove(this);
			RenderPipelineManager.beginContextRendering -= BeforeRender;
			RenderPipelineManager.beginCameraRendering -= BeforeCamera;
		}
		void OnDestroy()
		{
			// Releases every GPU buffer this renderer may have created. The null-conditional calls
			// allow for buffers that were never allocated.
			scatter.Dispose();
			instanceBuffer?.Release();
			prototypeBuffer?.Release();
			prototypePartBuffer?.Release();
			impostorBuffer?.Release();
			paletteBuffer?.Release();
			deadBuffer?.Release();
			visibleBuffer?.Release();
			countBuffer?.Release();
			argsSlotBuffer?.Release();
			argsBuffer?.Release();
			drawDataBuffer?.Release();
			occlusionCulled?.Release();
			occlusionFailures?.Release();
			occlusionMeasure?.Release();
			occlusionReport?.Release();
			commands?.Release();
			stateBuffer?.Release();
			resetBuffer?.Release();
			slotTriangleBuffer?.Release();
			ceilingCounts?.Release();
			healthCopies?.Release();
			levelHeirBuffer?.Release();
			slotRouteBuffer?.Release();
			copyLookBuffer?.Release();
			copyLookStartBuffer?.Release();
			ReleaseLeaves();
			laterArgs?.Release();
			shadowStandInArgs?.Release();
			ReleaseClusters();
			poseBuffer?.Release();
			rigBuffer?.Release();
			bindingBuffer?.Release();
			bindCommands?.Release();
			foreach (IDisposable disposable in retired)
			{
				disposable.Dispose();
			}
		}
		void LateUpdate()
		{
			// Objects added to retired stay alive until the next LateUpdate, when they are
			// disposed and the list is emptied.
			foreach (IDisposable disposable in retired)
			{
				disposable.Dispose();
			}
			retired.Clear();
			UpdateStandIns();
			WindField.Tick();
			// One camera's lighting per frame, not one per plant renderer per frame.
			if (active.Count > 0 && ReferenceEquals(active[0], this))
			{
				EyeLevelShadows.Update(Camera.main);
				AmbientOcclusionRange.Update(Camera.main);
				// The ring setting is live data, so a changed value rebuilds once, from
				// every renderer.
				if (VegetationSpecies.NearByNeed && NearLevels.Update())
				{
					foreach (var renderer in active)
					{
						renderer.layoutDirty = true;
					}
				}
				CanopyAboveCheck();
			}
		}
		void BeforeRender(ScriptableRenderContext context, List<Camera> cameras)
		{
			// queuedFrame makes this run at most once per frame, even though the pipeline may
			// raise this callback several times. QueueDraws stamps queuedFrame before doing any
			// work.
			if (queuedFrame == Time.frameCount)
			{
				return;
			}
			Camera shot = null;
			// Picks the first game or scene-view camera that FollowPortrait does not own, and
			// falls back to Camera.main when there is none.
			foreach (var camera in cameras)
			{
				var cameraType = camera.cameraType;
				if (cameraType == CameraType.Game || cameraType == CameraType.SceneView)
				{
					if (FollowPortrait.Owns(camera))
					{
						continue;
					}
					shot = camera;
					break;
				}
			}
			shot ??= Camera.main;
			VegetationHealth.BeginFrame(shot);
			Queue(shot);
		}
		public static void QueueShot(Camera camera)
		{
			// Queues every active renderer for the given camera without checking queuedFrame, so a
			// renderer can be queued twice in one frame.
			foreach (var renderer in active)
			{
				renderer.Queue(camera);
			}
		}
		/// What the last queued frame drew per level, summed over the renderers. A prototype's level
		/// drawn by several groups counts once, at its largest count.
		public static int[] LastLevelCounts()
		{
			// Results are bucketed into eight level slots. Any level from 7 upward is clamped into
			// the last bucket.
			var counts = new int[8];
			foreach (var renderer in active)
			{
				if (renderer.argsBuffer == null || renderer.argsCount == 0)
				{
					continue;
				}

				// This synchronous GetData waits for the GPU to finish. Each argument block is 5
				// uints, and element 1 of a block is its instance count.
				var args = new uint[renderer.argsCount * 5];
				renderer.argsBuffer.GetData(args);
				var finest = new Dictionary<(Prototype, int), uint>();
				foreach (var group in renderer.groups)
				{
					if (group.shadow)
					{
						continue;
					}
					foreach (var draw in group.draws)
					{
						var key = (draw.prototype, draw.level);
						var count = args[draw.argsIndex * 5 + 1];
						// Keeps only the largest count per prototype and level. For example, if
						// level 2 is drawn by two groups with 120 and 80 instances, it adds 120,
						// not 200.
						finest[key] = finest.TryGetValue(key, out var seen) ? Math.Max(seen, count) : count;
					}
				}
				foreach (var entry in finest)
				{
					counts[Mathf.Clamp(entry.Key.Item2, 0, counts.Length - 1)]
						+= (int)entry.Value;
				}
			}
			return counts;
		}
		/// Queues any renderer still waiting on this frame.
		public static void QueueAll(Camera camera = null)
		{
			foreach (var renderer in active)
			{
				if (renderer.queuedFrame != Time.frameCount)
				{
					renderer.Queue(camera != null ? camera : Camera.main);
				}
			}
		}
		public static void PrepareEditorCapture(Camera camera)
		{
			// Applies only in the editor outside play mode. It enables renderers that are not yet
			// active and queues each of them for the capture camera.
			if (Application.isPlaying)
			{
				return;
			}
			var renderers = UnityEngine.Object.FindObjectsByType<VegetationRenderer>(
				FindObjectsSortMode.None);
			foreach (var renderer in renderers)
			{
				if (!active.Contains(renderer))
				{
					renderer.OnEnable();
				}
				renderer.queuedFrame = -1;
				renderer.Queue(camera);
			}
		}
		public static void FinishEditorCapture()
		{
			if (Application.isPlaying)
			{
				return;
			}
			// Iterates a copy because OnDisable removes entries from active during the loop. Every
			// active renderer is disabled, not only those enabled by PrepareEditorCapture.
			foreach (var renderer in active.ToArray())
			{
				renderer.OnDisable();
			}
		}
		public static int ShadowDraws { get; private set; }
		public static (int main, int shadow, int materials) FlowerDraws { get; private set; }
		public static IReadOnlyDictionary<string, (int draws, int materials, int meshes)> FlowerDrawGroups
		{
			get;
			private set;
		}
		/// <summary>
		/// Returns null as soon as any renderer that has instances lacks a ceiling readback or has
		/// one older than minFrame. Otherwise frame is the oldest readback frame among those
		/// summed, and it stays -1 when none is summed.
		/// </summary>
		public static uint[] CeilingTotals(int minFrame, out int frame)
		{
			frame = -1;
			var totals = new uint[CeilingCounters];
			foreach (var renderer in active)
			{
				if (renderer.instanceCount == 0)
				{
					continue;
				}
				if (renderer.lastCeiling == null || renderer.lastCeilingFrame < minFrame)
				{
					return null;
				}
				frame = frame < 0 ? renderer.lastCeilingFrame : Mathf.Min(frame, renderer.lastCeilingFrame);
				// Sums element by element, bounded by both CeilingCounters and the renderer's own
				// array length.
				for (int i = 0; i < CeilingCounters && i < renderer.lastCeiling.Length; i++)
				{
					totals[i] += renderer.lastCeiling[i];
				}
			}
			return totals;
		}
		/// <summary>
		/// Reads argsBuffer synchronously. As side effects it also refreshes ShadowDraws,
		/// FlowerDraws and FlowerDrawGroups.
		/// </summary>
		public static (long main, long shadow, int draws) LastTriangles()
		{
			long main = 0, shadow = 0;
			int draws = 0;
			ShadowDraws = 0;
			int flowerMain = 0, flowerShadow = 0;
			var flowerMaterials = new HashSet<Material>();
			var flowerGroups = new SortedDictionary<string, (int count, HashSet<Material> materials, HashSet<Mesh> meshes)>(
				StringComparer.Ordinal);
			foreach (var renderer in active)
			{
				if (renderer.argsBuffer == null || renderer.argsCount == 0)
				{
					continue;
				}
				var args = new uint[renderer.argsCount * 5];
				renderer.argsBuffer.GetData(args);
				foreach (var prototype in renderer.prototypeList)
				{
					foreach (var draw in prototype.draws)
					{
						// Triangles equal indices per instance divided by 3, times the instance
						// count. For example, 300 indices and 40 instances give 4000. This sum
						// covers every draw, whether or not its slot is used.
						long triangles = args[draw.argsIndex * 5] / 3L * args[draw.argsIndex * 5 + 1];
						if (draw.shadow)
						{
							shadow += triangles;
						}
						else
						{
							main += triangles;
						}
						// Draw counts include only used slots. Shadow draws count only for cascade
						// 0, so each shadow draw is counted once rather than once per cascade.
						int slot = UsedSlot(draw);
						bool used = renderer.slotUsed.Length > slot && renderer.slotUsed[slot];
						if (used && !draw.shadow)
						{
							draws++;
						}
						if (used && draw.shadow && draw.cascade == 0)
						{
							ShadowDraws++;
						}
						if (!used || prototype.species == null || prototype.species.source != "flower-copies")
						{
							continue;
						}
						if (!draw.shadow)
						{
							flowerMain++;
							flowerMaterials.Add(draw.material);
							// Flower draws are grouped by shader name and level. An entry's
							// material and mesh sets count the distinct materials and meshes
							// behind that group's draws.
							var key = string.Format("{0} level {1}",
								draw.material != null && draw.material.shader != null ? draw.material.shader.name : "none",
								draw.level);
							if (!flowerGroups.TryGetValue(key, out var entry))
							{
								entry = (0, new HashSet<Material>(), new HashSet<Mesh>());
							}
							entry.materials.Add(draw.material);
							entry.meshes.Add(draw.mesh);
							flowerGroups[key] = (entry.count + 1, entry.materials, entry.meshes);
						}
						else if (draw.cascade == 0)
						{
							flowerShadow++;
						}
					}
				}
			}
			FlowerDraws = (flowerMain, flowerShadow, flowerMaterials.Count);
			FlowerDrawGroups = flowerGroups.ToDictionary(
				pair => pair.Key,
				pair => (pair.Value.count, pair.Value.materials.Count, pair.Value.meshes.Count));
			return (main, shadow, draws);
		}
		public static void RequestLeafTriangles(Action<long> done)
		{
			// Captures each renderer's buffer and its leaf draw list now, so later changes to the
			// renderer do not alter what is read.
			var reads = new List<(GraphicsBuffer args, (int, long)[] leaves)>();
			foreach (var renderer in active)
			{
				if (renderer.argsBuffer == null || renderer.argsCount <= 0)
				{
					continue;
				}
				var leaves = renderer.LeafDraws();
				if (leaves != null && leaves.Length > 0)
				{
					reads.Add((renderer.argsBuffer, leaves));
				}
			}
			if (reads.Count == 0)
			{
				// Calls done immediately with 0 when no renderer has leaf draws, so the callback
				// always fires exactly once.
				done(0);
				return;
			}
			int pending = reads.Count;
			long total = 0;
			bool failed = false;
			foreach (var (args, leaves) in reads)
			{
				// Readback callbacks run on the main thread, so pending and total need no locking.
				// The last callback to arrive reports -1 if any readback failed.
				AsyncGPUReadback.Request(args, request =>
				{
					if (request.hasError)
					{
						failed = true;
					}
					else
					{
						total += LeafTriangles(request.GetData<uint>(), leaves);
					}
					if (--pending == 0)
					{
						done(failed ? -1 : total);
					}
				});
			}
		}
		public static long LastLeafTriangles()
		{
			long total = 0;
			foreach (var renderer in active)
			{
				if (renderer.argsBuffer == null || renderer.argsCount == 0)
				{
					continue;
				}
				var args = new uint[renderer.argsCount * 5];
				renderer.argsBuffer.GetData(args);
				// The bounds check skips leaf entries whose block lies past the end of the buffer
				// that was read back.
				foreach (var (argsIndex, triangles) in renderer.LeafDraws())
				{
					if (argsIndex * 5 + 1 < args.Length)
					{
						total += args[argsIndex * 5 + 1] * triangles;
					}
				}
			}
			return total;
		}
		static long LeafTriangles(NativeArray<uint> args, (int, long)[] leaves)
		{
			long total = 0;
			foreach (var (argsIndex, triangles) in leaves)
			{
				if (argsIndex * 5 + 1 < args.Length)
				{
					total += args[argsIndex * 5 + 1] * triangles;
				}
			}
			return total;
		}
		// Alpha-clipped draws and their triangle counts, cached per arguments buffer.
		(int, long)[] LeafDraws()
		{
			static bool Clipped(Material material)
				=> material != null && material.IsKeywordEnabled("_ALPHATEST_ON");

			// The cache is keyed on the argsBuffer instance, so it rebuilds whenever that buffer
			// is replaced.
			if (leafDraws != null && leafDrawsFor == argsBuffer)
			{
				return leafDraws;
			}
			var draws = new List<(int, long)>();
			foreach (var prototype in prototypeList)
			{
				foreach (var draw in prototype.draws)
				{
					if (draw.shadow)
					{
						continue;
					}
					long indices = 0;
					if (Clipped(draw.material))
					{
						indices = draw.indexCount;
					}
					else if (draw.lod != null && ReferenceEquals(draw.material, prototype.stage.mergedMaterial))
					{
						for (int i = 0; i < draw.lod.indexCount.Length && i < prototype.stage.materials.Length; i++)
						{
							if (Clipped(prototype.stage.materials[i]))
							{
								indices += draw.lod.indexCount[i];
							}
						}
					}
					if (indices > 0)
					{
						draws.Add((draw.argsIndex, indices / 3));
					}
				}
			}
			leafDrawsFor = argsBuffer;
			return leafDraws = draws.ToArray();
		}
		void Queue(Camera camera)
		{
			try
			{
				QueueDraws(camera);
			}
			catch (AllocationFailedException error)
			{
				// An allocation failure disables this renderer instead of propagating, so the
				// remaining renderers keep drawing.
				TurnOff(error);
			}
		}
		void TurnOff(Exception error)
		{
			Debug.LogError("Trees and plants are off: " + error.Message);
			enabled = false;
			// The callback passed to GpuProblem re-enables the renderer. The null check uses
			// Unity's overloaded comparison, so a destroyed renderer stays off.
			GpuProblem?.Invoke(error.Message, () =>
			{
				if (this != null)
				{
					enabled = true;
				}
			});
		}
		void QueueDraws(Camera camera)
		{
			using var marker = PerfMarkers.VegetationQueue.Auto();
			// Stamped first, so each early return below still counts as this frame's queue.
			queuedFrame = Time.frameCount;
			if (InstanceCount == 0)
			{
				return;
			}
			FollowLevelRows(camera);
			Upload();
			if (argsCount == 0)
			{
				return;
			}
			UpdateBindings();
			// Instance uploads and bindings still happen without a camera. Only slot prediction
			// and drawing need one.
			if (camera == null)
			{
				return;
			}
			PredictSlots(camera);
			UpdateNearLevels();
			// The hidden mode returns after slot and level state has been updated, so only the
			// draws are suppressed.
			if (Diagnostics == "hidden")
			{
				return;
			}
			var shadows = VegetationShadowPass.Enabled;
			foreach (var group in groups)
			{
				// When the shadow pass is enabled, shadow groups are drawn through
				// DrawShadowCascade instead. Otherwise only cascade-0 shadow groups are queued
				// here.
				if (group.shadow && (ShadowsOff || shadows || group.cascade != 0))
				{
					continue;
				}
				if (!group.shadow && SkipMainDraws)
				{
					continue;
				}
				int first = -1, last = -1;
				Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
				var separateLeaves = !group.shadow && MotionByLevel && LeafDetailDraw(group.material);
				var groupIsLevelZero = false;
				foreach (var draw in group.draws)
				{
					var prototype = draw.prototype;
					var used = Used(draw);
					// With leaf detail split by level, level-zero draws never share an issued
					// range with draws of other levels.
					if (used && first >= 0 && draw.argsIndex == last + 1 && Diagnostics != "separate")
					{
						if (!separateLeaves || (draw.level == 0) == groupIsLevelZero)
						{
							last = draw.argsIndex;
							min = Vector3.Min(min, prototype.boundsMin);
							max = Vector3.Max(max, prototype.boundsMax);
							continue;
						}
					}
					// Any break in the run issues the range built so far. An unused draw also
					// clears first, so the next used draw starts a fresh range.
					if (first >= 0)
					{
						Issue(group, first, last, min, max, camera, groupIsLevelZero);
					}
					first = -1;
					if (used)
					{
						first = last = draw.argsIndex;
						groupIsLevelZero = draw.level == 0;
						min = prototype.boundsMin;
						max = prototype.boundsMax;
					}
				}
				if (first >= 0)
				{
					Issue(group, first, last, min, max, camera, groupIsLevelZero);
				}
			}
			if (shadows && !ShadowsOff)
			{
				IssueShadowStandIn(camera);
			}
			IssueLeaves(camera);
			IssueLaterDraws(camera);
		}
		/// <summary>
		/// Shadows are off if any one of these three flags is set.
		/// </summary>
		internal static bool ShadowsOff => Diagnostics == "noshadows"
			|| SiteWarmup.SkipShadowDraws || SkipShadowDraws;

		/// <summary>
		/// All of a prototype's shadow draws share the single slot at slotBase plus levels. Main
		/// draws use slotBase plus their own slot. For example, slotBase 12 with 4 levels puts the
		/// shadow slot at 16.
		/// </summary>
		static int UsedSlot(Draw draw)
			=> draw.prototype.slotBase + (draw.shadow ? draw.prototype.levels : draw.slot);

		bool Used(Draw draw)
		{
			var prototype = draw.prototype;
			int slot = UsedSlot(draw);
			// A draw is used only if its slot is in range, routed to more than zero and marked
			// used. After that come the hide and flower-skip filters.
			if (slot >= slotRouted.Length || slotRouted[slot] <= 0
				|| slot >= slotUsed.Length || !slotUsed[slot])
			{
				return false;
			}
			// Hide names the plant's group.
			if ((HiddenSpecies.Count != 0 && HiddenSpecies.Contains(HideGroup(prototype)))
				|| (SkipFlowerDraws != 0 && SkipsFlower(draw)))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// SkipFlowerDraws is a bit mask. Shadow draws are tested only against FlowerShadowBit, and
		/// a main draw is skipped when bit (1 &lt;&lt; level) is set. For example, a mask of 1
		/// &lt;&lt; 2 hides level-2 flower draws but not their shadows.
		/// </summary>
		static bool SkipsFlower(Draw draw)
		{
			if (draw.prototype.species == null || draw.prototype.species.source != "flower-copies")
			{
				return false;
			}
			if (draw.shadow)
			{
				return (SkipFlowerDraws & FlowerShadowBit) != 0;
			}
			if ((SkipFlowerDraws & (1 << draw.level)) != 0)
			{
				return true;
			}
			// Level 3 is further split by shader. Draws using the FlowerCard shader test
			// FlowerCardBit, and all other level-3 draws test FlowerMeshBit. The shader is looked
			// up once and then cached.
			if (draw.level != 3 || (SkipFlowerDraws & (FlowerCardBit | FlowerMeshBit)) == 0)
			{
				return false;
			}
			if (flowerCardShader == null)
			{
				flowerCardShader = Shader.Find("Torlavex/FlowerCard");
			}
			bool unlit = draw.material != null && draw.material.shader == flowerCardShader;
			return (SkipFlowerDraws & (unlit ? FlowerCardBit : FlowerMeshBit)) != 0;
		}
		string HideGroup(Prototype prototype)
			=> copyLooks.ContainsKey(prototype.species) ? "flower-copies" : SpeciesGroup(prototype.species);
		/// <summary>
		/// Returns the index of the first pass whose LightMode tag equals ShadowCasterTag. It
		/// returns -1 when the material, its shader or such a pass is missing.
		/// </summary>
		static int ShadowCasterPass(Material material)
		{
			if (material == null || material.shader == null)
			{
				return -1;
			}
			for (int i = 0; i < material.passCount; i++)
			{
				if (material.shader.FindPassTagValue(i, LightModeTag) == ShadowCasterTag)
				{
					return i;
				}
			}
			return -1;
		}
		internal static void DrawShadowCascade(RasterCommandBuffer cmd, int cascade,
			MaterialPropertyBlock block)
		{
			// Diagnostics=hidden hides the shadow casts as well as the main draws.
			if (ShadowsOff || Diagnostics == "hidden")
			{
				return;
			}
			foreach (var renderer in active)
			{
				renderer.DrawShadows(cmd, cascade, block);
			}
		}
		/// <summary>
		/// Unlike the queued path, this issues one indirect call per used draw without merging. It
		/// skips groups whose shadowPass is negative.
		/// </summary>
		void DrawShadows(RasterCommandBuffer cmd, int cascade, MaterialPropertyBlock block)
		{
			if (InstanceCount == 0 || argsCount == 0 || argsBuffer == null)
			{
				return;
			}
			foreach (var group in groups)
			{
				if (!group.shadow || group.cascade != cascade || group.shadowPass < 0)
				{
					continue;
				}
				foreach (var draw in group.draws)
				{
					if (!Used(draw))
					{
						continue;
					}
					// OwnCommandId is stored one above argsIndex. The argument offset is in bytes,
					// 20 per block, so argsIndex 3 starts at byte 60.
					block.SetInteger(OwnCommandId, draw.argsIndex + 1);
					cmd.DrawMeshInstancedIndirect(group.mesh, 0, group.material, group.shadowPass,
						argsBuffer, draw.argsIndex * 5 * sizeof(uint), block);
				}
			}
		}
		void IssueShadowStandIn(Camera camera)
		{
			// Uses the first cascade-0 shadow group that has a used draw, with bounds taken from
			// the union of every used cascade-0 shadow draw.
			DrawGroup group = null;
			var min = Vector3.positiveInfinity;
			var max = Vector3.negativeInfinity;
			foreach (var candidate in groups)
			{
				if (!candidate.shadow || candidate.cascade != 0)
				{
					continue;
				}
				foreach (var draw in candidate.draws)
				{
					if (Used(draw))
					{
						group ??= candidate;
						min = Vector3.Min(min, draw.prototype.boundsMin);
						max = Vector3.Max(max, draw.prototype.boundsMax);
					}
				}
			}
			if (group == null)
			{
				return;
			}
			if (shadowStandInArgs == null)
			{
				shadowStandInArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1,
					5 * sizeof(uint)) { name = "Vegetation shadow stand-in" };
				// The buffer is created once and filled with zeroed arguments, so this call draws
				// no instances of its own.
				shadowStandInArgs.SetData(new GraphicsBuffer.IndirectDrawIndexedArgs[1]);
			}
			var bounds = new Bounds();
			bounds.SetMinMax(min, max);
			if (SiteWarmup.ForceAllDraws)
			{
				bounds = SiteWarmup.BoundsAround(camera);
			}
			var renderParams = new RenderParams(group.material)
			{
				worldBounds = bounds,
				layer = gameObject.layer,
				shadowCastingMode = ShadowCastingMode.ShadowsOnly,
			};
			if (ShotCamera.InShotFrame)
			{
				renderParams.camera = camera;
			}
			Graphics.RenderMeshIndirect(renderParams, group.mesh, shadowStandInArgs, 1);
		}
		void IssueLaterDraws(Camera camera)
		{
			// Outside forced-draw warmup, the buffer and list are released, so they exist only
			// during warmup.
			if (!SiteWarmup.ForceAllDraws)
			{
				laterArgs?.Release();
				laterArgs = null;
				later = null;
				return;
			}
			if (laterFrame != Time.frameCount || later == null)
			{
				laterFrame = Time.frameCount;
				later = new List<(Material, Mesh)>(StumpMaterials.Later(VegetationSpecies.LoadedPlants()));
			}
			if (later.Count == 0)
			{
				return;
			}
			if (laterArgs == null)
			{
				laterArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1,
					5 * sizeof(uint)) { name = "Vegetation later draws" };
				laterArgs.SetData(new GraphicsBuffer.IndirectDrawIndexedArgs[1]);
			}
			var castShadows = !ShadowsOff;
			var bounds = SiteWarmup.BoundsAround(camera);
			// Draws only a share of the list, rounded up and capped at its length. For example, 10
			// entries at a share of 0.25 draws ceil(2.5) = 3.
			var queue = Mathf.Min(later.Count, Mathf.CeilToInt(SiteWarmup.ForcedShare * later.Count));
			for (int i = 0; i < queue; i++)
			{
				var (material, mesh) = later[i];
				var renderParams = new RenderParams(material)
				{
					worldBounds = bounds,
					camera = camera,
					layer = gameObject.layer,
					receiveShadows = true,
					shadowCastingMode = ShadowCastingMode.Off,
				};
				// These use the zeroed arguments as well. Each entry is queued without shadows
				// and, unless shadows are off, once more as a shadow-only draw.
				Graphics.RenderMeshIndirect(renderParams, mesh, laterArgs, 1);
				if (castShadows)
				{
					renderParams.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
					Graphics.RenderMeshIndirect(renderParams, mesh, laterArgs, 1);
				}
			}
		}
		void Issue(DrawGroup group, int first, int last, Vector3 min, Vector3 max, Camera camera,
			bool levelZero)
		{
			var bounds = new Bounds();
			bounds.SetMinMax(min, max);
			if (SiteWarmup.ForceAllDraws)
			{
				bounds = SiteWarmup.BoundsAround(camera);
			}
			var renderParams = new RenderParams(group.material)
			{
				worldBounds = bounds,
				layer = gameObject.layer,
				receiveShadows = true,
				shadowCastingMode = group.shadow ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.Off,
				motionVectorMode = !group.shadow && (MotionTest.x != 0f
					|| (MotionByLevel && levelZero && LeafDetailDraw(group.material)))
					? MotionVectorGenerationMode.Object
					: MotionVectorGenerationMode.Camera,
			};
			if (group.matProps != null)
			{
				renderParams.matProps = group.matProps;
			}
			if (ShotCamera.InShotFrame)
			{
				renderParams.camera = camera;
			}
			// Sampled groups set bit 30 on the main draw's layer mask. They then queue two extra
			// copies of the same range, pinned to this camera with camera motion vectors.
			var witnessed = group.probed && VegetationHealth.Sampling(camera);
			if (witnessed)
			{
				renderParams.renderingLayerMask |= 1u << 30;
			}
			Graphics.RenderMeshIndirect(renderParams, group.mesh, argsBuffer, last - first + 1, first);
			if (!witnessed)
			{
				return;
			}
			var props = renderParams;
			// 0x40000000 is the same bit 30, so the copies do not carry the mask bit set on the
			// main draw.
			props.renderingLayerMask &= ~0x40000000u;
			props.layer = 29;
			props.matProps = VegetationHealth.Leafless;
			props.motionVectorMode = MotionVectorGenerationMode.Camera;
			props.camera = camera;
			Graphics.RenderMeshIndirect(props, group.mesh, argsBuffer, last - first + 1, first);
			var dead = props;
			// The dead-only copy replaces the whole mask with bit 29 alone, and it keeps layer 29
			// and the pinned camera from props.
			dead.renderingLayerMask = 1u << 29;
			dead.matProps = VegetationHealth.DeadOnly;
			Graphics.RenderMeshIndirect(dead, group.mesh, argsBuffer, last - first + 1, first);
		}
	}
}
