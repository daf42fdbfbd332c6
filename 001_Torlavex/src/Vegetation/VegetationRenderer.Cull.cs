/*
 * Records one GPU cull per camera. The cull binds the shared instance, palette, dead-tree and pose
 * buffers and the tuning values as shader globals. It then records a counter clear, optional reset
 * and level-handoff passes, optional occlusion and ceiling checks, the main cull and a finalize
 * pass into the reused CullCommands recorder. That recorder is either parked for a caller to take
 * through PendingCull or TakePendingCull, or replayed and executed at once. Only the first cull of
 * the main game camera each frame advances GPU level state, and check results return through async
 * readbacks tagged with their frame. UploadClusters builds per-prototype cluster tables that
 * RecordClusterCount dispatches and ClusterTotals sums across active renderers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torlavex.CameraControl;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Torlavex.Vegetation.Fallen;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        /// <summary>
        /// Records and submits the whole cull for one camera. The early returns below leave the
        /// buffers, counters and last-view fields untouched, so a skipped camera neither uploads
        /// instances nor advances level state.
        /// </summary>
        private void Cull(Camera camera)
        {
            // The profiler scope also covers the early returns, so skipped cameras still show a
            // short marker.
            using (var scope = PerfMarkers.VegetationCull.Auto())
        {
            // Only scene-view and game cameras are culled. With no instances or no indirect
            // argument entries, there is nothing to dispatch.
            if ((camera.cameraType != CameraType.SceneView && camera.cameraType != CameraType.Game)
                || InstanceCount == 0
                || argsCount == 0
                // A chrome presenter renders UI rectified in the world after the main pass.
                || FixedCanvas.IsPresenter(camera))
            {
                return;
            }

            // A field-portrait calibration owns this camera; its own redraw handles the buffers.
            if (Live.FollowPortrait.Owns(camera))
            {
                return;
            }

            // One cull is one chain: a second cull for the same camera on the same frame is logged.
            if (VegetationOcclusion.Check)
            {
                // cullCount resets whenever the frame changes, so it counts every cull that
                // reaches this point in a frame, whatever the camera. At most five of these double
                // culls are ever logged.
                if (cullCountFrame != Time.frameCount) { cullCountFrame = Time.frameCount; cullCount = 0; }
                cullCount++;
                if (cullCount > 1 && loggedDoubleCulls < 5)
                {
                    loggedDoubleCulls++;
                    Debug.Log($"Occlusion check: cull {cullCount} in frame {Time.frameCount} for {camera.name} "
                        + $"(main {camera == Camera.main}, target "
                        + $"{(camera.targetTexture != null ? $"{camera.targetTexture.width}x{camera.targetTexture.height}" : "screen")}, "
                        + $"pyramid frame {VegetationOcclusion.BuiltFrame}).");
                }
            }

            // The first cull of a frame owns the writing.
            if (queuedFrame != Time.frameCount)
            {
                // Later cameras in the same frame skip Queue once queuedFrame holds this frame,
                // while UploadInstances runs for every culled camera.
                Queue(camera);
            }
            UploadInstances();

            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            // Packs each plane as (normal, distance) so the kernel receives six float4s through
            // _Planes. Unity's frustum planes face inward, so dot(normal, p) + distance is
            // non-negative inside.
            for (int p = 0; p < 6; p++)
            {
                planeVectors[p] = new Vector4(planes[p].normal.x, planes[p].normal.y,
                    planes[p].normal.z, planes[p].distance);
            }

            // The eye and yscale travel together as one float4, to the shaders through CameraId
            // and to the kernel through _CameraPosition. A 60 degree vertical field of view gives
            // yscale = 1/tan(30°) ≈ 1.732. shadowDistance is 0 when the active pipeline is not
            // URP.
            Vector3 eye = camera.transform.position;
            // y00 of the perspective projection: the screen half-height in focal lengths.
            float yscale = 1f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The sun's near plane follows the shadow distance.
            float shadowDistance = GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset
                ? asset.shadowDistance : 0f;

            // The parked recorder is this same object, so any caller must take a parked cull
            // before the next Cull clears it.
            recorder.Clear();
            // Everything is bound globally once per cull.
            Shader.SetGlobalBuffer(InstancesId, instanceBuffer);
            // Shader globals are set immediately rather than recorded, so they hold whether the
            // recorder is replayed now or later by the cull feature.
            Shader.SetGlobalBuffer(VisibleId, visibleBuffer);
            Shader.SetGlobalBuffer(DrawsId, drawDataBuffer);
            Shader.SetGlobalBuffer(ImpostorsId, impostorBuffer);
            // Each upload runs before its buffer is bound, so the binding names whatever buffer
            // the upload leaves in the field.
            UploadPalettes();
            Shader.SetGlobalBuffer(PalettesId, paletteBuffer);
            UploadDead();
            Shader.SetGlobalBuffer(DeadId, deadBuffer);
            Shader.SetGlobalBuffer(CopyLooksId, copyLookBuffer);
            Shader.SetGlobalBuffer(CopyLookStartId, copyLookStartBuffer);
            UploadPoses();
            Shader.SetGlobalVector(CameraId,
                new Vector4(eye.x, eye.y, eye.z, yscale));
            Shader.SetGlobalFloat(ClockId, ClockSeconds());
            Shader.SetGlobalVector(StressShownId, StressShown);
            Shader.SetGlobalVector(StressLookId, StressLook);
            // Growth rides beside stress.
            Shader.SetGlobalVector(GrowthShownId, GrowthShown);
            Shader.SetGlobalVector(GrowthLookId, GrowthLookTune);
            Shader.SetGlobalVector(UnevenId, CrownHabit.Gaps);
            Shader.SetGlobalVector(UnevenLevelsId, CrownHabit.GapLevels);
            Shader.SetGlobalVector(LookOverrideId, LookOverride);
            Shader.SetGlobalVector(DebugLookId, DebugLook);
            // Unconditional uploads, exactly like the stress globals beside them.
            Shader.SetGlobalVector("_VegMotion", MotionTest);
            Shader.SetGlobalFloat("_VegMotionReach", MotionReach);
            Shader.SetGlobalVector("_LeafDetailReach", LeafDetailReach);
            Shader.SetGlobalVector("_VegSsaoReach", SsaoReach);
            Shader.SetGlobalVector("_LeafVeinPale", VeinPale);
            Shader.SetGlobalFloat("_LeafDetailRelief", DetailRelief);
            // Always bound like the tables above.
            Shader.SetGlobalVectorArray(DeadLookId, DeadTreeLook);
            Shader.SetGlobalTexture(LogDetailId, FallenMaterials.Detail());
            recorder.SetComputeIntParam(cull, "_SlotCount", slotCount);
            recorder.SetComputeBufferParam(cull, clearKernel, "_Counts", countBuffer);
            // One counter per slot with 64 threads per group: 100 slots give (100 + 63) / 64 = 2
            // groups. The clear is recorded ahead of the cull, so the cull's counts start from
            // zero.
            recorder.DispatchCompute(cull, clearKernel, (slotCount + 63) / 64);

            recorder.SetComputeIntParam(cull, "_InstanceCount", instanceCount);
            recorder.SetComputeVectorArrayParam(cull, "_Planes", planeVectors);
            recorder.SetComputeVectorParam(cull, "_CameraPosition",
                new Vector4(eye.x, eye.y, eye.z, yscale));
            // Copies the near-ground vector as currently set globally, so the kernel sees whatever
            // was set before this cull.
            recorder.SetComputeVectorParam(cull, NearGroundId, Shader.GetGlobalVector(NearGroundId));
            EnsureState();

            // Only the first cull of the main game camera in a frame advances the level state.
            bool writesState = camera.cameraType == CameraType.Game && camera == Camera.main
                && stateFrame != Time.frameCount;
            // The hysteresis position follows the main game camera.
            float cameraDistance = camera.TryGetComponent(out SiteCameraController orbit) ? orbit.Distance : 0f;
            // Example: with orbit distances of 40 now and 60 before, the eye must move more than
            // max(25, 0.5 × 40) = 25 units to re-snap, and at 100 and 120 more than 50. A camera
            // without SiteCameraController reports distance 0, so for it any move over 25 counts.
            // The first view always resets.
            float eyeMoved = Vector3.Distance(eye, lastEye);
            // A jump of the eye or a sharp turn re-snaps the levels instead of fading them.
            bool armReset = !hasLastView || (eyeMoved > 25f && eyeMoved > 0.5f * Mathf.Min(cameraDistance, lastViewDistance))
                || Quaternion.Angle(camera.transform.rotation, lastRotation) > 20f;
            if (writesState)
            {
                // stateFrame keeps the write to once per frame even if Camera.main is culled
                // twice. The last-view fields are stored only here, so the jump test always
                // compares against the last state-writing cull.
                stateFrame = Time.frameCount;
                fadeClock += FadeDelta;
                // Masks the frame count to 0..63, so frame 130 uploads 2.
                Shader.SetGlobalFloat(FrameId, Time.frameCount & 63);
                lastEye = eye;
                lastRotation = camera.transform.rotation;
                hasLastView = true;
                lastViewDistance = cameraDistance;
            }
            recorder.SetComputeFloatParam(cull, "_Hysteresis", Band);
            // The rate reaches 1 once the smaller of FadeDelta and Band is 0.6. For example,
            // FadeDelta 0.03 with Band 0.2 gives 0.03 / 0.6 = 0.05.
            recorder.SetComputeFloatParam(cull, "_FadeRate",
                Mathf.Clamp01(Mathf.Min(FadeDelta, Band) / 0.6f));
            recorder.SetComputeIntParam(cull, "_UpdateState", writesState ? 1 : 0);
            // Shot cameras always snap. Otherwise only a state-writing cull snaps, and it does so
            // on a jump, a forced level or a pending snapLevels request.
            recorder.SetComputeIntParam(cull, "_Snap",
                (ShotCamera.IsShot(camera) || (writesState && (armReset || ForcedLevel >= 0 || snapLevels))) ? 1 : 0);
            // snapLevels is consumed only by a state-writing cull, so a request raised while
            // another camera culls waits for the main camera.
            if (writesState) snapLevels = false;
            // Scene-view explorers force their level in the cull itself.
            recorder.SetComputeIntParam(cull, "_ForceLevel", ForcedLevel);
            // Shading runs on the GPU off the same retained state, for the main game camera only.
            bool shadeCamera = camera.cameraType == CameraType.Game && camera == Camera.main;
            // Other cameras skip Shade.Fill and send a count of zero.
            int shadeCount = shadeCamera ? Shade.Fill(shadeTargets, shadeFades) : 0;
            recorder.SetComputeIntParam(cull, ShadeOnId, shadeCamera ? 1 : 0);
            // The per-frame rate comes from the camera's own clock, uploaded unconditionally.
            recorder.SetComputeFloatParam(cull, ShadeRateId,
                Mathf.Clamp01(ShadeView.FrameSeconds / 0.25f));
            recorder.SetComputeIntParam(cull, ShadeCountId, shadeCount);
            // The reach and arrays are uploaded only when at least one target exists.
            if (shadeCount > 0)
            {
                recorder.SetComputeVectorParam(cull, ShadeReachId, ShadeView.Reach);
                recorder.SetComputeVectorArrayParam(cull, ShadeTargetsId, shadeTargets);
                recorder.SetComputeVectorArrayParam(cull, ShadeFadesId, shadeFades);
            }
            // Pending resets are applied by resetKernel ahead of the main cull, then cleared, so
            // each runs once. The buffer grows to the next power of two (70 resets get 128
            // entries) and keeps that size for smaller lists, so _ResetCount, not the buffer
            // length, bounds the kernel. The old buffer is handed to retired rather than released
            // here.
            if (resets.Count > 0)
            {
                if (resetBuffer == null || resetBuffer.count < resets.Count)
                {
                    if (resetBuffer != null) retired.Add(resetBuffer);
                    resetBuffer = null; // Null if it throws mid-allocation, so a retry allocates.
                    resetBuffer = GpuAllocation.Check(new ComputeBuffer(
                        Mathf.NextPowerOfTwo(resets.Count), sizeof(uint)) { name = "Vegetation level resets" }, "Vegetation level resets");
                }
                resetBuffer.SetData(resets);
                recorder.SetComputeIntParam(cull, "_ResetCount", resets.Count);
                recorder.SetComputeBufferParam(cull, resetKernel, "_ResetList", resetBuffer);
                recorder.SetComputeBufferParam(cull, resetKernel, "_State", stateBuffer);
                recorder.DispatchCompute(cull, resetKernel, (resets.Count + 63) / 64);
                resets.Clear();
            }
            // Handoffs use the same growth rule with two uints per entry. The pass is recorded
            // after the reset pass, so it runs on state the resets have already written.
            if (levelHeirs.Count > 0)
            {
                if (levelHeirBuffer == null || levelHeirBuffer.count < levelHeirs.Count)
                {
                    if (levelHeirBuffer != null) retired.Add(levelHeirBuffer);
                    levelHeirBuffer = null; // Null if it throws mid-allocation, so a retry allocates.
                    levelHeirBuffer = GpuAllocation.Check(new ComputeBuffer(
                        Mathf.NextPowerOfTwo(levelHeirs.Count), sizeof(uint) * 2)
                        { name = "Vegetation level heirs" }, "Vegetation level heirs");
                }
                levelHeirBuffer.SetData(levelHeirs);
                recorder.SetComputeIntParam(cull, "_LevelHeirCount", levelHeirs.Count);
                recorder.SetComputeBufferParam(cull, takeLevelKernel, "_LevelHeirs", levelHeirBuffer);
                recorder.SetComputeBufferParam(cull, takeLevelKernel, "_State", stateBuffer);
                recorder.DispatchCompute(cull, takeLevelKernel, (levelHeirs.Count + 63) / 64);
                levelHeirs.Clear();
            }
            // Both occlusion buffers are sized to instances.Length rather than instanceCount, so
            // they are rebuilt together only when that array grows. occlusionCulled starts from a
            // fresh all-zero array, while occlusionMeasure gets no initial data.
            if (occlusionCulled == null || occlusionCulled.count < instances.Length)
            {
                if (occlusionCulled != null) retired.Add(occlusionCulled);
                occlusionCulled = null; // Null if it throws mid-allocation, so a retry allocates.
                occlusionCulled = GpuAllocation.Check(new ComputeBuffer(instances.Length, sizeof(uint))
                    { name = "Vegetation occlusion culled" }, "Vegetation occlusion culled");
                occlusionCulled.SetData(new uint[instances.Length]);
                if (occlusionMeasure != null) retired.Add(occlusionMeasure);
                occlusionMeasure = null; // Null if it throws mid-allocation, so a retry allocates.
                occlusionMeasure = GpuAllocation.Check(new ComputeBuffer(instances.Length, sizeof(uint) * 4)
                    { name = "Vegetation occlusion measure" }, "Vegetation occlusion measure");
            }
            // The report and failure buffers have fixed sizes of 32 four-word entries and 64
            // words, and are created once.
            if (occlusionReport == null)
            {
                occlusionReport = GpuAllocation.Check(new ComputeBuffer(32, sizeof(uint) * 4)
                    { name = "Vegetation occlusion report" }, "Vegetation occlusion report");
            }
            if (occlusionFailures == null)
            {
                occlusionFailures = GpuAllocation.Check(new ComputeBuffer(64, sizeof(uint))
                    { name = "Vegetation occlusion failures" }, "Vegetation occlusion failures");
            }
            // True only for the state-writing cull of the main camera, which happens at most once
            // per frame.
            bool checkCamera = camera == Camera.main && writesState;
            // The exact check runs one cull behind: it needs checkFrame from an earlier
            // check-camera cull, so the first such cull never runs it. It uses the stamp before
            // the increment below, matching the flags the previous main cull wrote.
            if (VegetationOcclusion.Check && checkCamera && checkFrame >= 0
                && VegetationOcclusion.BindExact(recorder, cull, validateKernel, camera, checkFrame))
            {
                // Failures are zeroed in the recorded stream right before the kernel, so each
                // readback holds only this dispatch's failures.
                recorder.SetBufferData(occlusionFailures, ZeroFailures);
                recorder.SetComputeIntParam(cull, "_CheckStamp", (int)checkStamp);
                recorder.SetComputeBufferParam(cull, validateKernel, "_Instances", instanceBuffer);
                recorder.SetComputeBufferParam(cull, validateKernel, "_Prototypes", prototypeBuffer);
                recorder.SetComputeBufferParam(cull, validateKernel, "_OcclusionCulled", occlusionCulled);
                recorder.SetComputeBufferParam(cull, validateKernel, "_OcclusionFailures", occlusionFailures);
                recorder.SetComputeBufferParam(cull, validateKernel, "_OcclusionMeasure", occlusionMeasure);
                recorder.SetComputeBufferParam(cull, validateKernel, "_OcclusionReport", occlusionReport);
                recorder.DispatchCompute(cull, validateKernel, (instanceCount + 63) / 64);

                // Locals are captured for the callbacks because checkFrame and lastCheckEye are
                // overwritten below, before the readback completes. cameraPosition is therefore
                // the previous check cull's eye.
                int frame = checkFrame;
                Vector3 cameraPosition = lastCheckEye;
                Vector4 clip = new Vector4(camera.nearClipPlane, camera.farClipPlane,
                    VegetationOcclusion.CheckNearLimits.x, VegetationOcclusion.CheckNearLimits.y);
                // The screenshot motion frame, shifted to the frame the check belongs to.
                int motionFrame = WindowScreenshot.MotionFrame >= 0
                    ? WindowScreenshot.MotionFrame - (Time.frameCount - frame) : -1;
                recorder.RequestAsyncReadback(occlusionReport, request =>
                {
                    // A failed readback leaves lastReport as it was.
                    if (!request.hasError) lastReport = request.GetData<Vector4>().ToArray();
                });
                recorder.RequestAsyncReadback(occlusionFailures, request =>
                    ReadFailures(request, frame, cameraPosition, clip, motionFrame));
            }
            // The ceiling count uses the main camera's planes and HZB, so it is one counter for
            // all lanes.
            if (VegetationOcclusion.CeilingCount && checkCamera && checkFrame >= 0
                && ceilingPlanes != null && slotTriangleBuffer != null
                && VegetationOcclusion.BindExact(recorder, cull, ceilingKernel, camera, checkFrame))
            {
                // The ceiling count also reads ceilingPlanes stored by the previous check-camera
                // cull, not this cull's planes. It runs only after such a cull has cloned them.
                if (ceilingCounts == null)
                {
                    ceilingCounts = GpuAllocation.Check(new ComputeBuffer(CeilingCounters, sizeof(uint))
                        { name = "Vegetation occlusion ceiling" }, "Vegetation occlusion ceiling");
                }
                recorder.SetBufferData(ceilingCounts, ZeroCeiling);
                recorder.SetComputeIntParam(cull, "_CheckStamp", (int)checkStamp);
                recorder.SetComputeVectorArrayParam(cull, "_CeilingPlanes", ceilingPlanes);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_Instances", instanceBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_Prototypes", prototypeBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_PrototypeParts", prototypePartBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_SlotRoutes", slotRouteBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_State", stateBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_OcclusionCulled", occlusionCulled);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_SlotTriangles", slotTriangleBuffer);
                recorder.SetComputeBufferParam(cull, ceilingKernel, "_CeilingCounts", ceilingCounts);
                recorder.DispatchCompute(cull, ceilingKernel, (instanceCount + 63) / 64);

                int ceilingFrame = checkFrame;
                recorder.RequestAsyncReadback(ceilingCounts, request =>
                {
                    // A result for a frame older than the one already stored is dropped, so a late
                    // readback never overwrites a newer total.
                    if (request.hasError || ceilingFrame < lastCeilingFrame) return;
                    lastCeiling = request.GetData<uint>().ToArray();
                    lastCeilingFrame = ceilingFrame;
                });
            }
            if (checkCamera)
            {
                // The stamp and frame move on after the check dispatches. The main cull below then
                // writes culled flags under the new stamp, which the next check cull validates.
                checkStamp++;
                checkFrame = Time.frameCount;
                // The stamped position is this cull's camera, checked on the next cull.
                lastCheckEye = eye;
                // Stored only when the ceiling counter will read them.
                if (VegetationOcclusion.CeilingCount)
                {
                    // Cloned because planeVectors is reused and rewritten by every cull.
                    ceilingPlanes = (Vector4[])planeVectors.Clone();
                }
            }
            // Occlusion bookkeeping in the main cull is on only for the check camera, and only
            // while either check is enabled.
            recorder.SetComputeIntParam(cull, "_CheckOcclusion",
                (VegetationOcclusion.Check || VegetationOcclusion.CeilingCount) && checkCamera ? 1 : 0);
            recorder.SetComputeIntParam(cull, "_CheckStamp", (int)checkStamp);
            recorder.SetComputeBufferParam(cull, cullKernel, "_OcclusionCulled", occlusionCulled);
            recorder.SetComputeBufferParam(cull, cullKernel, "_OcclusionMeasure", occlusionMeasure);
            VegetationOcclusion.Bind(recorder, cull, cullKernel, camera, false);
            recorder.SetComputeBufferParam(cull, cullKernel, "_State", stateBuffer);
            recorder.SetComputeFloatParam(cull, "_ShadowDistance", shadowDistance);
            recorder.SetComputeFloatParam(cull, "_SwitchJitter", SwitchJitter);
            (Vector4 shadowFar, Vector4 forward) = ShadowPlanes(camera, shadowDistance);
            recorder.SetComputeVectorParam(cull, "_ShadowFar", shadowFar);
            recorder.SetComputeVectorParam(cull, "_LightForward", forward);
            recorder.SetComputeVectorArrayParam(cull, CascadeSpheresId,
                VegetationShadowPass.Spheres);

            recorder.SetComputeBufferParam(cull, cullKernel, "_Instances", instanceBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_Prototypes", prototypeBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_PrototypeParts", prototypePartBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_SlotRoutes", slotRouteBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_VegDead", deadBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_Visible", visibleBuffer);
            recorder.SetComputeBufferParam(cull, cullKernel, "_Counts", countBuffer);
            // Three word copies.
            if (healthCopies == null) healthCopies = GpuAllocation.Check(
                new ComputeBuffer(3, sizeof(uint)) { name = "Vegetation health copies" }, "Vegetation health copies");
            // Health sampling is limited to the check camera.
            bool sampled = checkCamera && VegetationHealth.Sampling(camera);
            recorder.SetComputeIntParam(cull, HealthOnId, sampled ? 1 : 0);
            recorder.SetComputeBufferParam(cull, cullKernel, HealthCopiesId, healthCopies);
            if (sampled)
            {
                recorder.SetComputeVectorParam(cull, HealthBandsId, VegetationHealth.BandEnds);
                recorder.SetComputeVectorParam(cull, HealthForwardId, camera.transform.forward);
                // Zero first so an empty bin reads as zeros instead of the previous sweep's counts.
                recorder.SetBufferData(healthCopies, HealthZeros);
            }
            recorder.DispatchCompute(cull, cullKernel, (instanceCount + 63) / 64);
            if (sampled)
            {
                int sampleFrame = Time.frameCount;
                // ExpectCopies is called before the readback is requested, and the callback
                // carries this cull's frame.
                VegetationHealth.ExpectCopies();
                recorder.RequestAsyncReadback(healthCopies, request =>
                    VegetationHealth.CopiesCounted(sampleFrame, request));
            }
            if (checkCamera)
            {
                // Recorded after the main cull, so the cluster kernel reads the level state this
                // cull has just written.
                RecordClusterCount(camera);
            }
            recorder.SetComputeIntParam(cull, "_ArgsCount", argsCount);
            recorder.SetComputeBufferParam(cull, finalizeKernel, "_Counts", countBuffer);
            recorder.SetComputeBufferParam(cull, finalizeKernel, "_ArgsSlot", argsSlotBuffer);
            recorder.SetComputeBufferParam(cull, finalizeKernel, "_Args", argsBuffer);
            // One thread per indirect argument entry, reading the counts the main cull wrote, so
            // this dispatch must stay last.
            recorder.DispatchCompute(cull, finalizeKernel, (argsCount + 63) / 64);

            // With a separate cull feature present, the recording is parked for this camera and
            // nothing executes here. Only the latest parked cull is kept, and the shadow spheres
            // are not cleared on this path.
            if (SeparateCullPasses && VegetationCullFeature.Present)
            {
                pendingCull = recorder;
                pendingCamera = camera;
                return;
            }

            // The immediate path clears the park slot, so a stale parked cull for an earlier
            // camera cannot be taken later.
            pendingCull = null;
            pendingCamera = null;
            commands.Clear();
            VegetationShadowPass.ClearSpheres();
            recorder.Replay(commands);
            Graphics.ExecuteCommandBuffer(commands);
        }
        }

        /// <summary>
        /// Returns the parked recorder only for the camera it was recorded for. A null or different
        /// camera gets null and leaves it parked.
        /// </summary>
        public static CullCommands PendingCull(Camera camera) =>
            camera != null && camera == pendingCamera ? pendingCull : null;

        /// <summary>
        /// Taking clears both fields, so a parked cull is handed out once.
        /// </summary>
        public static CullCommands TakePendingCull(Camera camera)
        {
            CullCommands recorder = PendingCull(camera);
            if (recorder != null) (pendingCull, pendingCamera) = (null, null);
            return recorder;
        }

        /// <summary>
        /// Builds the cluster table from each prototype's level-0, non-shadow draws within its mesh
        /// levels. Every prototype gets four words at prototype.index × 4: first cluster, cluster
        /// count, triangle count and wind allowance as float bits. The index must therefore be
        /// below prototypeList.Count, or at least 1 when the list is empty.
        /// </summary>
        private void UploadClusters()
        {
            if (!PlantClusters.Counting || clusterKernel < 0) return;
            uint[] ranges = new uint[Mathf.Max(1, prototypeList.Count) * 4];
            List<ClusterData> data = new List<ClusterData>();
            int unknown = 0;
            int heroes = 0;
            int flipped = 0;
            int checkedFaces = 0;
            int measured = 0;
            int capped = 0;
            foreach (Prototype prototype in prototypeList)
            {
                int start = data.Count;
                uint indices = 0;
                // Without a set wind allowance, a prototype gets 4% of its stage height, floored
                // at 0.01. Height 5 gives 0.2 and height 0 gives 0.0004.
                float allowance = prototype.stage.windAllowance > 0f
                    ? prototype.stage.windAllowance : 0.04f * Mathf.Max(prototype.stage.height, 0.01f);
                bool cones = !prototype.species.morphTargets;
                // Morph-target species never get clusters but still count their triangles; heroes
                // counts those with a drawable level-0 mesh.
                if (!cones && prototype.draws.Exists(d => d.level == 0 && !d.shadow && d.lod != null)) heroes++;
                foreach (Draw draw in prototype.draws)
                {
                    if (draw.shadow || draw.level != 0 || draw.lod == null
                        || draw.slot >= prototype.meshLevels)
                        continue;
                    // Three indices per triangle, so 3000 indices add 1000. This is summed before
                    // the cone checks, so prototypes without clusters still report triangles.
                    indices += draw.indexCount / 3;
                    if (!cones) continue;
                    PlantClusters.Table table = PlantClusters.TableOf(draw.lod);
                    // One missing table turns clusters off for the rest of the prototype, and
                    // those already added are removed after the loop.
                    if (table == null)
                    {
                        unknown++;
                        cones = false;
                        continue;
                    }
                    flipped += table.flippedFaces;
                    checkedFaces += table.checkedFaces;
                    // A lod-fitted LOD draws its mesh scaled and offset, so centers move with the
                    // fit and radii take the largest component; cones only survive a uniform scale.
                    bool fit = prototype.stage.lodFitted && draw.lod != prototype.stage.shadowLod;
                    Vector4 scale = fit ? prototype.stage.lodFitScale : Vector4.one;
                    Vector3 shift = fit ? prototype.stage.lodFitOffset : Vector3.zero;
                    // baseScale is the largest component, which inflates radii under a non-uniform
                    // fit. A scale counts as uniform when its smallest component exceeds 99% of
                    // the largest: (1, 1, 0.995) does, (1, 1, 0.9) does not.
                    float baseScale = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
                    bool uniform = Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z)) > baseScale * 0.99f;
                    for (int sm = 0; sm < table.submeshes.Length; sm++)
                    {
                        // Only submeshes whose first index lies inside this draw's index range
                        // belong to it; submeshes with no cluster list are skipped.
                        uint first = (uint)draw.lod.indexStart[sm];
                        if (table.submeshes[sm] == null || first < draw.indexStart
                            || first >= draw.indexStart + draw.indexCount) continue;
                        // Back-face culled materials (_Cull == 2) get cones; all others count as points.
                        Material material = sm < prototype.stage.materials.Length
                            ? prototype.stage.materials[sm] : null;
                        uint kind = material != null && material.HasProperty("_Cull")
                            && Mathf.RoundToInt(material.GetFloat("_Cull")) == 2 ? 0u : 1u; // 0 cone, 1 point
                        foreach (PlantClusters.Cluster built in table.submeshes[sm])
                        {
                            PlantClusters.Cluster cluster = built;
                            Vector3 center = Vector3.Scale(cluster.center, scale) + shift;
                            // Point clusters and clusters under a non-uniform fit store 2 instead
                            // of the cluster's sine.
                            float cone = uniform && kind == 0 ? cluster.coneSine : 2f;
                            if (kind == 0)
                            {
                                // measured counts single-sided clusters; capped counts those whose
                                // sine is below 1.
                                measured++;
                                if (cluster.coneSine < 1f) capped++;
                            }
                            data.Add(new ClusterData
                            {
                                sphere = new Vector4(center.x, center.y, center.z, cluster.radius * baseScale),
                                cone = new Vector4(cluster.axis.x, cluster.axis.y, cluster.axis.z, cone),
                                triangles = (uint)cluster.triangles,
                                kind = kind
                            });
                        }
                    }
                }
                // All-or-nothing: a prototype with any unbuilt table keeps indices only.
                if (!cones) data.RemoveRange(start, data.Count - start);
                // Written for every prototype, including those left with a cluster count of 0.
                ranges[prototype.index * 4] = (uint)start;
                ranges[prototype.index * 4 + 1] = (uint)(data.Count - start);
                ranges[prototype.index * 4 + 2] = indices;
                ranges[prototype.index * 4 + 3] = (uint)BitConverter.SingleToInt32Bits(allowance);
            }

            // An empty table still gets one zeroed entry, because a ComputeBuffer cannot have zero
            // elements; the range counts of 0 leave it unread.
            if (data.Count == 0) data.Add(new ClusterData());
            Replace(ref clusterBuffer, data.Count, Marshal.SizeOf<ClusterData>(), "Vegetation clusters");
            clusterBuffer.SetData(data);
            Replace(ref clusterRangeBuffer, ranges.Length / 4, sizeof(uint) * 4, "Vegetation cluster ranges");
            clusterRangeBuffer.SetData(ranges);
            clusterCounts ??= GpuAllocation.Check(new ComputeBuffer(ClusterCounters, sizeof(uint))
                { name = "Vegetation cluster counts" }, "Vegetation cluster counts");
            // Logs on the first eight calls only.
            if (clusterLogs++ < 8)
            {
                Debug.Log($"PlantClusters: {data.Count} clusters of {64} triangles "
                    + $"({(PlantClusters.Sorted ? "sorted" : "index")} order) for {prototypeList.Count} prototypes; "
                    + $"{capped} of {measured} single-sided clusters have a normal cone; "
                    + $"{unknown} LOD0 draws without a CPU copy of their mesh (run the player with -keepMeshCopies), "
                    + $"{heroes} morphing prototypes uncut; "
                    + $"{flipped} of {checkedFaces} faces wind against their vertex normals.");
            }
            // Escalates when more than half of the checked faces wind against their normals, for
            // example 60 of 100.
            if (checkedFaces > 0 && flipped * 2 > checkedFaces)
            {
                Debug.LogError($"PlantClusters: {flipped} of {checkedFaces} faces wind against their vertex normals: "
                    + "the back-face count would cull front faces.");
            }
        }

        private void RecordClusterCount(Camera camera)
        {
            // Returns without recording when counting is off or UploadClusters has not yet
            // produced the buffers.
            if (!PlantClusters.Counting || clusterKernel < 0 || clusterBuffer == null || clusterCounts == null) return;
            // Counters are zeroed in the recorded stream so each readback holds only this
            // dispatch.
            recorder.SetBufferData(clusterCounts, ClusterZeros);
            VegetationOcclusion.Bind(recorder, cull, clusterKernel, camera, false);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_Instances", instanceBuffer);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_Prototypes", prototypeBuffer);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_State", stateBuffer);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_Clusters", clusterBuffer);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_ClusterRanges", clusterRangeBuffer);
            recorder.SetComputeBufferParam(cull, clusterKernel, "_ClusterCounts", clusterCounts);
            recorder.DispatchCompute(cull, clusterKernel, (instanceCount + 63) / 64);

            int frame = Time.frameCount;
            recorder.RequestAsyncReadback(clusterCounts, request =>
            {
                // Same stale-frame rule as the ceiling readback.
                if (request.hasError || frame < lastClustersFrame) return;
                lastClusters = request.GetData<uint>().ToArray();
                lastClustersFrame = frame;
            });
        }

        /// <summary>
        /// Sums the last counters of every active renderer that has instances. It returns null if
        /// any of them has no counts yet or counts older than minFrame, so callers never get a
        /// partial total. Example: frames 120 and 118 with minFrame 115 give frame 118, while
        /// minFrame 119 gives null. With no contributors, frame stays -1 and the total is all
        /// zeros.
        /// </summary>
        public static uint[] ClusterTotals(int minFrame, out int frame)
        {
            frame = -1;
            uint[] total = new uint[ClusterCounters];
            foreach (VegetationRenderer renderer in active)
            {
                if (renderer.instanceCount == 0) continue;
                if (renderer.lastClusters == null || renderer.lastClustersFrame < minFrame) return null;
                frame = frame < 0 ? renderer.lastClustersFrame :
                    Mathf.Min(frame, renderer.lastClustersFrame);
                // Reads at most ClusterCounters entries; a shorter array leaves the rest of the
                // total as it is.
                for (int i = 0; i < ClusterCounters && i < renderer.lastClusters.Length; i++) total[i] += renderer.lastClusters[i];
            }
            return total;
        }

        private void ReleaseClusters()
        {
            clusterBuffer?.Release();
            clusterRangeBuffer?.Release();
            clusterCounts?.Release();
            // Nulling makes RecordClusterCount return early until UploadClusters runs again, and
            // the ??= there then recreates clusterCounts.
            clusterBuffer = clusterRangeBuffer = null; clusterCounts = null;
        }

        public int LeafDrawsIssued { get; private set; }
        /// <summary>
        /// Zero until the dead table holds at least two entries. With 10 entries and a LeafSlots of
        /// 8, it would report 80.
        /// </summary>
        public int LeafQuadsDrawn => deadData.Count >= 2 ? deadData.Count * LeafSlots : 0;
        public static IReadOnlyList<VegetationRenderer> Active => active;

        /// <summary>
        /// Pads with uint.MaxValue up to the entry: entry 5 on an empty list adds six words, the
        /// first five being MaxValue.
        /// </summary>
        private void SetDeadOwner(uint entry, uint handle)
        {
            while (deadOwners.Count <= entry) deadOwners.Add(uint.MaxValue);
            deadOwners[(int)entry] = handle;
            deadDirty = true; // The owner word rides the next table upload with the data words.
        }

        /// <summary>
        /// Pads owners to the length of deadData so every dead entry has an owner word. The list
        /// never shrinks when deadData does, and the global is rebound after each upload so it
        /// names the current buffer.
        /// </summary>
        private void UploadDeadOwners()
        {
            while (deadOwners.Count < deadData.Count) deadOwners.Add(uint.MaxValue);
            Replace(ref deadOwnerBuffer, deadOwners.Count, sizeof(uint), "Vegetation dead owners");
            deadOwnerBuffer.SetData(deadOwners);
            Shader.SetGlobalBuffer(DeadOwnersId, deadOwnerBuffer);
        }

        private void UploadLeafShapes(Vector4[] shapes)
        {
            // The buffer holds at least two elements, so an empty or single-shape array still gets
            // a two-element buffer.
            Replace(ref leafShapeBuffer, Mathf.Max(2, shapes.Length), sizeof(float) * 4, "Vegetation leaf shapes");
            leafShapeBuffer.SetData(shapes);
            Shader.SetGlobalBuffer(LeafShapesId, leafShapeBuffer);
        }
    }
}
