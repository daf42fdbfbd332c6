/*
 * Keeps dying-tree rendering in step with gameplay calls. SetLogPose validates a log's rig and
 * pose, stores it in a first-fit region of the CPU pose list and queues that span as dirty.
 * WriteDead then repacks the copy's dead record with the pose offset, body count, reach and frond
 * band. UpdateBindings picks one rig per prototype, creates or reuses mesh-to-rig bindings,
 * records compute dispatches into a command buffer and writes each draw's bind offset back to the
 * draw data. UploadPoses pushes dirty spans, rigs and bindings to GPU buffers and sets them as
 * globals, while IssueLeaves draws leaves from the dead records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
	    /// <summary>
	    /// Draws leaves procedurally, with six vertices (two triangles) for each of LeafSlots slots
	    /// per dead record. It returns early until the material and both leaf buffers exist.
	    /// </summary>
	    void IssueLeaves(Camera camera)
	    {
		    // ForceAllDraws relaxes only the checks on dead looks and on a second record. Record 0
		    // is unused, because a dead index of 0 means the copy is alive. An empty deadData, a
		    // null camera or the hidden diagnostics mode always skip the draw.
		    bool show = SiteWarmup.ForceAllDraws;
		    if (!ShowFallingLeaves
			    || (!show && (deadLooks.Count == 0 || deadData.Count < 2))
			    || deadData.Count == 0 || camera == null
			    || Diagnostics == "hidden")
			    return;
		    if (leafMaterial == null)
		    {
			    // The flag keeps a missing shader from being loaded and logged again on every
			    // call.
			    if (leafShaderMissing)
				    return;
			    var shader = Resources.Load<Shader>(LeafShaderResource);
			    if (shader == null)
			    {
				    leafShaderMissing = true;
				    Debug.LogError($"Falling leaves: the shader Resources/{LeafShaderResource}.shader is missing from the build;" +
					    $" dying trees drop no leaves.");
				    return;
			    }
			    leafMaterial = new Material(shader) { name = "Falling leaves" };
			    // The least-pixels value is global and is set once, when the material is first
			    // built.
			    Shader.SetGlobalFloat(LeafLeastId, LeafLeastPixels);
		    }
		    // Forced draws upload the owner buffer here if nothing has uploaded it yet.
		    if (show && deadOwnerBuffer == null) UploadDeadOwners();
		    if (deadOwnerBuffer == null || leafShapeBuffer == null) return;

		    // The bounds are a 200-unit box centred on the camera, so the draw is never culled
		    // around it. Leaves receive shadows but cast none.
		    var parameters = new RenderParams(leafMaterial)
		    {
			    worldBounds = new Bounds(camera.transform.position, Vector3.one * 200f),
			    layer = gameObject.layer,
			    camera = camera,
			    receiveShadows = true,
			    shadowCastingMode = ShadowCastingMode.Off,
		    };
		    // The debug scale is written only when it differs from 1.
		    if (LeafDebugScale != 1f) Shader.SetGlobalFloat(LeafDebugId, LeafDebugScale);
		    // The instance count includes record 0: 5 records with 4 slots give 20 instances of 6
		    // vertices each.
		    Graphics.RenderPrimitives(in parameters, MeshTopology.Triangles, 6,
			    deadData.Count * LeafSlots);
		    LeafDrawsIssued++;
	    }

	    /// <summary>
	    /// Destroy is only valid in play mode, so the editor path uses DestroyImmediate. Nulling
	    /// the fields lets IssueLeaves build the material again later.
	    /// </summary>
	    void ReleaseLeaves()
	    {
		    deadOwnerBuffer?.Release();
		    deadOwnerBuffer = null;
		    leafShapeBuffer?.Release();
		    leafShapeBuffer = null;
		    if (leafMaterial != null)
		    {
			    if (Application.isPlaying) Destroy(leafMaterial);
			    else DestroyImmediate(leafMaterial);
			    leafMaterial = null;
		    }
	    }

	    /// <summary>Poses a log on a rig: the foot and rig offset lead the region, then two float4s per body.
	    /// A null pose clears the log's pose.</summary>
	    public void SetLogPose(int handle, Fallen.FallBindRig rig, Vector4[] pose, Vector3 foot, float reach)
	    {
		    // Out-of-range or empty handles and partner copies are ignored. A partner gets its
		    // pose through its owner's call, in the swap step below.
		    if (handle < 0 || handle >= instanceCount || owner[handle] == null) return;
		    if (partners.Contains(handle)) return;
		    if (pose == null)
		    {
			    ClearPose(handle);
			    return;
		    }
		    if (!ValidPose(handle, rig, pose, foot, reach)) return;

		    // The region is one header float4 (foot xyz plus the rig offset) followed by the pose.
		    // For example, 3 bodies give 6 pose float4s and a length of 7.
		    int length = 1 + pose.Length;
		    // A new entry gets a fresh region. An existing entry keeps its region unless the
		    // length changed, in which case the old span goes back to the free list.
		    bool added = !poses.TryGetValue(handle, out var entry);
		    if (added)
		    {
			    entry = new LogPose { owner = handle, at = AllocatePose(length), length = length };
			    poses[handle] = entry;
		    }
		    bool moved = false;
		    if (entry.length != length)
		    {
			    FreePoseRegion(entry.at, entry.length);
			    entry.at = AllocatePose(length);
			    entry.length = length;
			    moved = true;
		    }
		    // The rig counts as changed on a different key or body count. Only then, or for a new
		    // entry, must bindings be rebuilt.
		    bool rigChanged = entry.rig == null || entry.rig.Key != rig.Key || entry.rig.BodyCount != rig.BodyCount;
		    bool placed = !entry.foot.Equals(foot) || !entry.reach.Equals(reach);
		    entry.rig = rig;
		    entry.foot = foot;
		    entry.reach = reach;
		    int rigOffset = RigOffset(rig);
		    // The rig offset travels as the float whose bit pattern equals the int, not as a
		    // converted number.
		    poseData[entry.at] = new Vector4(foot.x, foot.y, foot.z, BitConverter.Int32BitsToSingle(rigOffset));
		    for (int i = 0; i < pose.Length; i++) poseData[entry.at + 1 + i] = pose[i];
		    // Only this span is queued, so UploadPoses can send it without resending the whole
		    // list.
		    dirtyPoses.Add((entry.at, length));
		    // The dead record holds the pose offset, body count, reach and placement, so it is
		    // rewritten only when one of them may have changed. A pose-only change just updates
		    // poseData.
		    if (added | moved | rigChanged | placed)
		    {
			    WriteDead(handle);
			    PlaceAgain(handle);
			    // The partner maps to the same entry, so its dead record points at the owner's
			    // region.
			    if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0)
			    {
				    poses[swap.partner] = entry;
				    WriteDead(swap.partner);
				    PlaceAgain(swap.partner);
			    }
		    }
		    if (added | rigChanged) bindingsDirty = true;
	    }

	    /// <summary>
	    /// Stops at the first problem, in the order shown. riderPhase and riderBody must match each
	    /// other, and a missing array counts as length zero. Each distinct report is logged once
	    /// through reportedPoses, and false keeps the previous pose.
	    /// </summary>
	    bool ValidPose(int handle, Fallen.FallBindRig rig, Vector4[] pose, Vector3 foot, float reach)
	    {
		    string problem = null;
		    if (rig == null) problem = "no rig";
		    else if (rig.BodyCount < 1 || rig.BodyCount > 2046)
			    problem = $"{rig.BodyCount} bodies (1 to 2046)";
		    else if (rig.end?.Length != rig.BodyCount || rig.radius?.Length != rig.BodyCount
			    || rig.phase?.Length != rig.BodyCount || rig.previous?.Length != rig.BodyCount
			    || rig.next?.Length != rig.BodyCount
			    || (rig.riderPhase?.Length ?? 0) != (rig.riderBody?.Length ?? 0))
			    problem = "arrays of different lengths";
		    else if (pose.Length != rig.BodyCount * 2)
			    problem = $"{pose.Length} float4s for {rig.BodyCount} bodies (give 2 per body)";
		    else if (!(reach > 0f) || float.IsInfinity(reach)
			    || !float.IsFinite(foot.x) || !float.IsFinite(foot.y) || !float.IsFinite(foot.z))
			    problem = $"foot {foot} and reach {reach} (a finite foot and a reach above 0)";
		    else
		    {
			    var prototype = owner[handle];
			    // Copies whose species IsStandIn skip the variant and stage check.
			    if (prototype != null && !IsStandIn(prototype.species)
				    && (rig.variant != prototype.variant || rig.stage != prototype.stageIndex))
				    problem = $"the copy draws variant {prototype.variant} stage {prototype.stageIndex}";
		    }
		    if (problem == null) return true;
		    string report = (rig?.Key ?? "?") + ": " + problem;
		    if (reportedPoses.Add(report))
			    Debug.LogError($"Vegetation: SetLogPose for copy {handle} with rig {report}. The copy keeps its previous pose.");
		    return false;
	    }

	    /// <summary>
	    /// Frees the region only when this handle owns it, since a partner only shares its owner's
	    /// region. It then rewrites the dead record without a pose and drops the partner's shared
	    /// entry too.
	    /// </summary>
	    void ClearPose(int handle)
	    {
		    if (!poses.Remove(handle, out var pose)) return;
		    if (pose.owner == handle) FreePoseRegion(pose.at, pose.length);
		    WriteDead(handle);
		    PlaceAgain(handle);
		    bindingsDirty = true;
		    if (swaps.TryGetValue(handle, out var swap) && swap.partner >= 0 && poses.Remove(swap.partner))
		    {
			    WriteDead(swap.partner);
			    PlaceAgain(swap.partner);
		    }
	    }

	    /// <summary>
	    /// Unlike ClearPose, it neither rewrites the dead record nor touches a partner.
	    /// </summary>
	    void ForgetPose(int handle)
	    {
		    if (!poses.Remove(handle, out var pose)) return;
		    if (pose.owner == handle) FreePoseRegion(pose.at, pose.length);
		    bindingsDirty = true;
	    }

	    /// <summary>
	    /// The region stays owned by handle, so only the owner's removal frees it.
	    /// </summary>
	    void SharePose(int handle, int partner)
	    {
		    if (poses.TryGetValue(handle, out var pose)) poses[partner] = pose;
	    }

	    /// <summary>
	    /// Merging after each add keeps neighbouring spans joined, so a later, longer pose can
	    /// reuse them.
	    /// </summary>
	    void FreePoseRegion(int at, int length)
	    {
		    freePoses.Add((at, length));
		    MergeFree(freePoses);
	    }

	    /// <summary>
	    /// Without a fitting free span, the list grows with zeros at its end. UploadPoses later
	    /// enlarges the GPU buffer to match.
	    /// </summary>
	    int AllocatePose(int length)
	    {
		    int at = Take(freePoses, length);
		    if (at >= 0) return at;
		    at = poseData.Count;
		    for (int i = 0; i < length; i++) poseData.Add(Vector4.zero);
		    return at;
	    }

	    /// <summary>First fit: cuts a region of the given length from the free list, or -1.</summary>
	    static int Take(List<(int at, int length)> free, int length)
	    {
		    for (int i = 0; i < free.Count; i++)
		    {
			    var (at, size) = free[i];
			    if (size < length) continue;
			    // An exact fit drops the entry, and a larger one keeps its tail: taking 3 from
			    // (10, 5) leaves (13, 2).
			    if (size == length) free.RemoveAt(i);
			    else free[i] = (at + length, size - length);
			    return at;
		    }
		    return -1;
	    }

	    /// <summary>
	    /// Does nothing while the layout is dirty or the draw data is missing. The flag stays set
	    /// in that case, so the rebuild runs on a later call.
	    /// </summary>
	    void UpdateBindings()
	    {
		    if (!bindingsDirty || layoutDirty || drawDataArray == null) return;
		    bindingsDirty = false;

		    wantedRigs.Clear();
		    // One rig per prototype: the first pose the enumeration yields wins. A second rig key
		    // for the same prototype is logged once.
		    foreach (var (handle, pose) in poses)
		    {
			    if (handle >= owner.Count) continue;
			    var prototype = owner[handle];
			    if (prototype == null || IsStandIn(prototype.species)) continue;
			    if (!wantedRigs.TryGetValue(prototype, out var seen)) wantedRigs[prototype] = pose.rig;
			    else if (seen.Key != pose.rig.Key && reportedPoses.Add(seen.Key + " and " + pose.rig.Key))
				    Debug.LogError($"Vegetation: copies of {SpeciesGroup(prototype.species)} variant {prototype.variant} stage" +
					    $" {prototype.stageIndex} are posed with two rigs, {seen.Key} and {pose.rig.Key}; they draw with the first.");
		    }
		    // Mark and sweep: every binding starts unused, wanted draws mark theirs, and unmarked
		    // bindings are freed below.
		    foreach (var binding in bindings.Values) binding.used = false;
		    var wanted = new List<(Draw, Binding)>();
		    foreach (var prototype in prototypeList)
		    {
			    if (!wantedRigs.TryGetValue(prototype, out var rig)) continue;
			    foreach (var draw in prototype.draws)
			    {
				    if (draw.lod == null || draw.mesh == null
					    || !FallSkinning.Range(draw.lod, out int first, out int count)) continue;
				    // Draws with the same rig, mesh, index range and fit share one binding, so
				    // each such piece is dispatched once.
				    var key = (rig.Key, draw.mesh.GetInstanceID(), first, count,
					    draw.data.fitScale, draw.data.fitOffset);
				    if (!bindings.TryGetValue(key, out var binding))
					    bindings[key] = binding = new Binding
					    {
						    rig = rig, mesh = draw.mesh, fitScale = draw.data.fitScale,
						    fitOffset = draw.data.fitOffset, first = first, count = count, at = -1,
					    };
				    binding.used = true;
				    wanted.Add((draw, binding));
			    }
		    }
		    foreach (var key in bindings.Where(pair => !pair.Value.used).Select(pair => pair.Key).ToList())
		    {
			    var binding = bindings[key];
			    // A binding that was never placed (at -1) has no span to free.
			    if (binding.at >= 0) freeBindings.Add((binding.at, binding.count));
			    bindings.Remove(key);
		    }
		    MergeFree(freeBindings);
		    foreach (var binding in bindings.Values)
		    {
			    if (binding.at >= 0) continue;
			    binding.at = Take(freeBindings, binding.count);
			    // When no free span fits, the binding is appended at bindingEnd, which only grows.
			    if (binding.at < 0) { binding.at = bindingEnd; bindingEnd += binding.count; }
		    }
		    // Growing swaps in a power-of-two buffer of at least FlowerMeshBit ints, and the old
		    // buffer goes to retired. Because the new buffer holds no data, every binding is
		    // marked for redispatch. With bindingEnd at 700 and FlowerMeshBit below it, the size
		    // is 1024.
		    if (bindingBuffer == null || bindingBuffer.count < bindingEnd)
		    {
			    if (bindingBuffer != null) retired.Add(bindingBuffer);
			    bindingBuffer = null;
			    bindingBuffer = GpuAllocation.Check(
				    new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(bindingEnd, FlowerMeshBit)), sizeof(int))
				    { name = "Vegetation fall bindings" }, "Vegetation fall bindings");
			    foreach (var binding in bindings.Values) binding.dispatched = false;
		    }
		    // Rigs are uploaded before dispatch because the bind records read rigBuffer.
		    UploadRigs();
		    if (bindCommands == null) bindCommands = new CommandBuffer { name = "Vegetation fall bindings" };
		    bindCommands.Clear();
		    var failed = new HashSet<Binding>();
		    // Only undispatched bindings are recorded, and all of them run in one command buffer
		    // executed once.
		    foreach (var binding in bindings.Values)
			    if (!binding.dispatched)
			    {
				    if (Dispatch(binding)) binding.dispatched = true;
				    else failed.Add(binding);
			    }
		    if (bindCommands.sizeInBytes > 0) Graphics.ExecuteCommandBuffer(bindCommands);
		    // Every draw is reset to NotBound. Each wanted draw whose binding succeeded then gets
		    // at - first, so mesh index first+k maps to binding slot at+k.
		    foreach (var prototype in prototypeList)
			    foreach (var draw in prototype.draws) draw.bind = NotBound;
		    foreach (var (draw, binding) in wanted)
			    if (!failed.Contains(binding)) draw.bind = binding.at - binding.first;
		    bool uploaded = false;
		    // Draw data is uploaded once, and only if some bind offset changed.
		    foreach (var prototype in prototypeList)
			    foreach (var draw in prototype.draws)
				    if (draw.data.bindAt != draw.bind)
				    {
					    draw.data.bindAt = draw.bind;
					    drawDataArray[draw.argsIndex] = draw.data;
					    uploaded = true;
				    }
		    if (uploaded) drawDataBuffer.SetData(drawDataArray);
		    // The failed bindings' draws were already left NotBound. Their spans return to the
		    // free list and are merged on the next pass.
		    foreach (var binding in failed)
		    {
			    bindings.Remove(bindings.First(pair => pair.Value == binding).Key);
			    freeBindings.Add((binding.at, binding.count));
		    }
	    }

	    /// <summary>Sorts by offset and joins neighbours, so allocation and reuse stay first-fit.</summary>
	    static void MergeFree(List<(int at, int length)> free)
	    {
		    if (free.Count < 2) return;
		    free.Sort((a, b) => a.at.CompareTo(b.at));
		    // Walking backwards lets RemoveAt run without skipping entries: (0,2), (2,3), (5,1)
		    // become (0,6).
		    for (int i = free.Count - 1; i > 0; i--)
			    if (free[i - 1].at + free[i - 1].length == free[i].at)
			    {
				    free[i - 1] = (free[i - 1].at, free[i - 1].length + free[i].length);
				    free.RemoveAt(i);
			    }
	    }

	    /// <summary>
	    /// Records one bind into bindCommands and hands any returned handles to retired. A failure
	    /// is logged once per rig and mesh name, and the binding stays undispatched.
	    /// </summary>
	    bool Dispatch(Binding binding)
	    {
		    bindHandles.Clear();
		    string failure = FallSkinning.RecordBind(bindCommands, cull, bindKernel,
			    binding.mesh, binding.first, binding.count, binding.fitScale, binding.fitOffset,
			    binding.rig, rigBuffer, RigOffset(binding.rig), bindingBuffer, binding.at, bindHandles);
		    retired.AddRange(bindHandles);
		    if (failure != null)
		    {
			    if (reportedPoses.Add(binding.rig.Key + " " + (binding.mesh != null ? binding.mesh.name : "?")))
				    Debug.LogError($"Vegetation: cannot bind {binding.rig.Key} to {(binding.mesh != null ? binding.mesh.name : "a mesh")}:" +
					    $" {failure}. Its posed logs turn as one piece with their first body.");
			    return false;
		    }
		    BindDispatches++;
		    BoundVertices += binding.count;
		    return true;
	    }

	    /// <summary>Logs posed onto a rig (owner handles).</summary>
	    public int PosedCount { get { return poses.Count(pair => pair.Value.owner == pair.Key); } }

	    /// <summary>Float4s in the pose buffer.</summary>
	    public int PoseFloat4s { get { return poseData.Count; } }

	    /// <summary>Built bound pieces.</summary>
	    public int BindingCount { get { return bindings.Count; } }

	    /// <summary>One float4 of the pose buffer (tests read a layout back from the truth).</summary>
	    public Vector4 PoseValue(int index)
	    {
		    // Out-of-range indices read as zero instead of throwing.
		    return index >= 0 && index < poseData.Count ? poseData[index] : Vector4.zero;
	    }

	    /// <summary>Where a dead copy's pose sits in the pose buffer, its body count and reach.</summary>
	    public bool LogPoseOf(int handle, out int at, out int bodies, out float reach)
	    {
		    // An offset of 0 reads as unposed, matching the 0 that WriteDead writes for copies
		    // without a pose.
		    at = 0; bodies = 0; reach = 0f;
		    if (handle < 0 || handle >= instanceCount || instances[handle].dead == 0) return false;
		    var data = deadData[(int)instances[handle].dead];
		    at = (int)data.poseAt;
		    bodies = (int)data.poseBodies;
		    reach = data.reach;
		    return at != 0;
	    }
	    /// <summary>
	    /// True only for a dead copy with a stored pose whose look is in the Log phase.
	    /// </summary>
	    bool PosedLog(int handle)
	    {
		    return instances[handle].dead != 0 && poses.ContainsKey(handle)
			    && deadLooks.TryGetValue(handle, out var look) && look.Phase == DeadPhase.Log;
	    }
	    /// <summary>
	    /// Caches the packed band per stage. A tabulated FrondBands entry wins; otherwise the band
	    /// is measured from the mesh. Missing stages return 1 without caching.
	    /// </summary>
	    float FrondBandOf(int handle)
	    {
		    int index = (int)instances[handle].prototype;
		    var prototype = index >= 0 && index < prototypeList.Count
			    ? prototypeList[index] : null;
		    var stage = prototype?.stage;
		    if (stage == null) return 1f;
		    if (frondBands.TryGetValue(stage, out var band)) return band;
		    float y0, y1;
		    if (prototype.species != null && FrondBands.TryGet(prototype.species.name, prototype.variant, prototype.stageIndex, out y0, out y1))
			    band = FrondBands.Pack(Fit(stage, y0), Fit(stage, y1));
		    else band = FrondBand(stage);
		    return frondBands[stage] = band;
	    }
	    /// <summary>The crown's own vertical range, gathered from the stage mesh, in the same metres meanBase uses.</summary>
	    public static float FrondBand(VegetationSpecies.Stage stage)
	    {
		    // Picks the last LOD in the list that has index ranges, base vertices and a readable
		    // mesh with a third UV channel.
		    VegetationSpecies.Lod top = null;
		    if (stage?.lods != null)
			    for (int i = stage.lods.Count - 1; i >= 0 && top == null; i--)
			    {
				    var lod = stage.lods[i];
				    if (lod != null && lod.indexStart != null && lod.indexCount != null
					    && lod.baseVertex != null && lod.mesh != null && lod.mesh.isReadable
					    && lod.mesh.HasVertexAttribute(VertexAttribute.TexCoord2)) top = lod;
			    }
		    if (top == null) return 1f;
		    // A vertex counts only when its UV channel 2 xyz is not near zero and its w is at
		    // least 0.6.
		    top.mesh.GetUVs(2, frondPivots);
		    // tallest keeps the minimum y and shortest the maximum. Both start at opposite
		    // extremes, so a single counted pivot leaves them equal.
		    float tallest = float.MaxValue, shortest = float.MinValue;
		    using (var meshArray = Mesh.AcquireReadOnlyMeshData(top.mesh))
		    {
			    var data = meshArray[0];
			    // Indices are read as ushort or int to match the mesh format. Each range is
			    // clipped to the readable indices, and out-of-range vertices are skipped.
			    bool thirtyTwo = data.indexFormat == IndexFormat.UInt32;
			    var narrow = thirtyTwo ? default(NativeArray<ushort>) : data.GetIndexData<ushort>();
			    var wide = thirtyTwo ? data.GetIndexData<int>() : default(NativeArray<int>);
			    int readable = thirtyTwo ? wide.Length : narrow.Length;
			    for (int ranged = 0; ranged < top.indexCount.Length; ranged++)
				    for (int at = Mathf.Max(0, top.indexStart[ranged]), end = Mathf.Min(top.indexStart[ranged] + top.indexCount[ranged], readable);
					    at < end; at++)
				    {
					    int vertex = (thirtyTwo ? wide[at] : narrow[at]) + top.baseVertex[ranged];
					    if (vertex < 0 || vertex >= frondPivots.Count) continue;
					    var pivot = frondPivots[vertex];
					    if (pivot.x * pivot.x + pivot.y * pivot.y + pivot.z * pivot.z <= 1e-8f) continue;
					    if (pivot.w < 0.6f) continue;
					    tallest = Mathf.Min(tallest, pivot.y);
					    shortest = Mathf.Max(shortest, pivot.y);
				    }
		    }
		    frondPivots.Clear();
		    // With no counted pivot, shortest stays below tallest and the result is 1; one pivot
		    // gives a zero-height band. Both ends pass through the stage fit before packing.
		    return !(shortest < tallest) ? FrondBands.Pack(Fit(stage, tallest), Fit(stage, shortest)) : 1f;
	    }
	    /// <summary>The stage's LOD fit applied to a height, when the stage is fitted.</summary>
	    static float Fit(VegetationSpecies.Stage stage, float y)
	    {
		    // Scale 2 and offset 0.5 map a height of 1 to 2.5.
		    return stage.lodFitted ? y * stage.lodFitScale.y + stage.lodFitOffset.y : y;
	    }
	    /// <summary>
	    /// Copies without a dead index or look are skipped. Times are stored as seconds after
	    /// ClockEpoch, not raw milliseconds, and rates become per second: a PerMs of 0.002 gives 2.
	    /// </summary>
	    void WriteDead(int handle)
	    {
		    ref var instance = ref instances[handle];
		    if (instance.dead == 0 || !deadLooks.TryGetValue(handle, out var look)) return;
		    double epoch = ClockEpoch(look.ZeroAtMs);
		    bool posed = poses.TryGetValue(handle, out var pose);
		    // rotten.w flags leaves and stump.y is 0 without dust. hold.x falls back to 1 when
		    // Hold is not positive, and hold.w carries the frond band only when fronds are shown.
		    deadData[(int)instance.dead] = new DeadData
		    {
			    zeroAt = (float)((look.ZeroAtMs - epoch) / 1000.0),
			    rate = (float)(look.PerMs * 1000.0),
			    phase = (uint)look.Phase,
			    stressAtDeath = look.StressAtDeath,
			    levelScale = LevelScaleOf(look),
			    down = look.Down,
			    weathered = look.Weathered,
			    rotten = new Vector4(look.Rotten.r, look.Rotten.g, look.Rotten.b, look.Leaves ? 1f : 0f),
			    /*
				    w: a log's wind start in seconds after the epoch, or the -1e9 sentinel without wind;
				    other phases carry the slump time in seconds.
			    */
			    stump = new Vector4(look.Cut, look.Dusts
				    ? (float)((look.DustAtMs - epoch) / 1000.0) : 0f,
				    (float)(look.DustPerMs * 1000.0),
				    look.Phase == DeadPhase.Log
					    ? (look.WindAtMs > 0 ? (float)((look.WindAtMs - epoch) / 1000.0) : -1e9f)
					    : look.SlumpMs / 1000f),
			    poseAt = (uint)(posed ? pose.at : 0),
			    poseBodies = (uint)(posed ? pose.rig.BodyCount : 0),
			    reach = posed ? pose.reach : 0f,
			    hold = new Vector4(look.Hold > 0 ? look.Hold : 1f, look.Lean.x, look.Lean.y,
				    look.Fronds ? FrondBandOf(handle) : 0f),
		    };
		    // Marks the record list as needing upload.
		    deadDirty = true;
	    }
	    /// <summary>
	    /// Each rig key is appended to rigData once and its offset cached. A new rig flags
	    /// rigsDirty so UploadRigs resends the list.
	    /// </summary>
	    int RigOffset(Fallen.FallBindRig rig)
	    {
		    if (rigAt.TryGetValue(rig.Key, out int at)) return at;
		    at = FallSkinning.AppendRig(rigData, rig);
		    rigAt[rig.Key] = at;
		    rigsDirty = true;
		    return at;
	    }
	    /// <summary>
	    /// When rigs changed or no buffer exists, calls Replace and then sends the whole rig list.
	    /// </summary>
	    void UploadRigs()
	    {
		    if (!rigsDirty && rigBuffer != null) return;
		    Replace(ref rigBuffer, rigData.Count, sizeof(float) * 4, "Vegetation fall rigs");
		    rigBuffer.SetData(rigData);
		    rigsDirty = false;
	    }
	    /// <summary>
	    /// A buffer too small for the list is replaced and filled whole; otherwise only the queued
	    /// spans are sent. Either way the queue empties.
	    /// </summary>
	    void UploadPoses()
	    {
		    if (poseBuffer == null || poseBuffer.count < poseData.Count)
		    {
			    Replace(ref poseBuffer, poseData.Count, sizeof(float) * 4, "Vegetation log poses");
			    poseBuffer.SetData(poseData);
		    }
		    else foreach (var (at, length) in dirtyPoses) poseBuffer.SetData(poseData, at, at, length);
		    dirtyPoses.Clear();

		    UploadRigs();
		    // A one-int binding buffer is made when none exists, so the global binding is always
		    // set.
		    if (bindingBuffer == null) Replace(ref bindingBuffer, 1, sizeof(int), "Vegetation fall bindings");
		    // Setting globals lets every shader read the same pose, rig and binding buffers.
		    Shader.SetGlobalBuffer(PosesId, poseBuffer);
		    Shader.SetGlobalBuffer(FallRigsId, rigBuffer);
		    Shader.SetGlobalBuffer(BindingsId, bindingBuffer);
	    }
    }
}
