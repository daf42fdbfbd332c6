/*
 * Decides, before each camera renders, which detail-level slots of placed plants draw or cast
 * shadows. Per-cell results are cached and only rebuilt in full when the camera, shadow distance,
 * shot cameras, layout or slot count change; otherwise dirty cells are retracted and predicted
 * again. Each call re-tests the shadow casters, can verify the cached result against a fresh full
 * pass, holds recently used slots for a short time and hands the set to the site warmup. Alongside
 * this it logs GPU occlusion-failure readbacks, grows the per-instance level state buffer, drives
 * on-demand near meshes from the predicted demand, and maps species to the groups and switch sizes
 * that hide, isolate and level tools use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.World;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Profiling;
using Object = UnityEngine.Object;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        /// <summary>
        /// Cells within the shadow distance that may cast. Each entry stores its own position here
        /// in shadowIndex so Retract can swap-remove it without a search. The list is cleared only
        /// on a whole prediction.
        /// </summary>
        readonly List<CellEntry> shadowEntries = new List<CellEntry>();

        /// <summary>
        /// Reads back a uint buffer laid out as: result[0] hidden copies found visible, result[1]
        /// hidden copies checked, then instance indices from result[2]. Totals accumulate on
        /// VegetationOcclusion. A failed request is dropped without counting the frame.
        /// </summary>
        void ReadFailures(AsyncGPUReadbackRequest request, int frame, Vector3 eye, Vector4 clip, int motionFrame)
        {
            if (request.hasError)
            {
                return;
            }
            var result = request.GetData<uint>();
            VegetationOcclusion.CheckedFrames++;
            VegetationOcclusion.HiddenCopies += result[1];
            // A clean frame counts as checked and adds its hidden copies, but leaves no samples or
            // log.
            if (result[0] == 0)
            {
                return;
            }
            VegetationOcclusion.FalseCulls += result[0];
            VegetationOcclusion.FramesWithFalseCulls++;
            // Up to 16 false culls are sampled from lastReport, two Vector4 per sample: the
            // culling side, then the instance's own. Example: 40 false culls give shown = 16.
            // Without a report, shown is 0, and only the counters and the index list are reported.
            int shown = lastReport == null ? 0 : Mathf.Min((int)result[0], 16);
            int near = 0, unchecked_ = 0;
            float nearestSeen = float.MaxValue;
            for (int sample = 0; sample < shown; sample++)
            {
                // The culling side's far depth, turned into meters with clip.x and clip.y. Below
                // clip.w it counts as unchecked; otherwise, below 5 m, as a near occluder.
                // Example: with clip.w 0.5, 0.3 m is unchecked and 3 m is near.
                float depth = VegetationOcclusion.DepthMeters(lastReport[sample * 2].y, clip.x, clip.y);
                nearestSeen = Mathf.Min(nearestSeen, depth);
                if (depth < clip.w)
                {
                    unchecked_++;
                }
                else if (depth < 5f)
                {
                    near++;
                }
            }
            VegetationOcclusion.SampledFalseCulls += shown;
            VegetationOcclusion.NearOccluderFalseCulls += near;
            VegetationOcclusion.UncheckedFalseCulls += unchecked_;
            // Once more frames than CheckLogFrames have had false culls, logging stops, while the
            // counters above keep growing.
            if (VegetationOcclusion.FramesWithFalseCulls > VegetationOcclusion.CheckLogFrames)
            {
                return;
            }
            var detail = new StringBuilder();
            if (shown > 0)
            {
                detail.Append($" Of {shown} read in full, {near} hidden by something nearer than " +
                    $"5 m, {unchecked_} unchecked " +
                    $"(nearest occluder {nearestSeen:F1} m; near limits {clip.z:F2} m culled, {clip.w:F2} m checked).");
            }
            // At most six indices are described. An index outside instanceCount is skipped without
            // a note, and the position is read from the w components of the instance's first three
            // rows.
            for (int i = 0; i < Mathf.Min((int)result[0], 6); i++)
            {
                int index = (int)result[2 + i];
                if (index >= 0 && index < instanceCount)
                {
                    var state = instances[index];
                    Vector3 position = new Vector3(state.row0.w, state.row1.w, state.row2.w);
                    // owner maps an instance index to its prototype; an index beyond it prints
                    // "?".
                    var prototype = index < owner.Count ? owner[index] : null;
                    detail.Append($" {prototype?.species?.key ?? "?"} at {position} ({Vector3.Distance(position, eye):F0} m)");
                    if (lastReport != null && i < 16)
                    {
                        var a = lastReport[i * 2];
                        var b = lastReport[i * 2 + 1];
                        detail.Append($" cull[near {a.x:G6} far {a.y:G6} ({VegetationOcclusion.DepthMeters(a.y, clip.x, clip.y):F1} m) code {a.z:F0}]" +
                                      $" own[near {b.x:G6} far {b.y:G6} code {b.z:F0} w {b.w:F0}]");
                    }
                    detail.Append(';');
                }
            }
            string frame2 = motionFrame >= 0 ? $" (motion frame {motionFrame})" : "";
            Debug.Log($"Occlusion check: frame {frame}{frame2}: {result[0]} of {result[1]} hidden copies were visible. Camera {eye}.{detail}");
        }
        /// <summary>
        /// Makes the per-instance state buffer (4 bytes per instance) hold at least
        /// instances.Length entries. It is only replaced when too small, so it never shrinks.
        /// </summary>
        void EnsureState()
        {
            if (stateBuffer != null && stateBuffer.count >= instances.Length)
            {
                return;
            }
            if (stateBuffer != null)
            {
                // The outgrown buffer goes to retired instead of being released here.
                retired.Add(stateBuffer);
            }
            stateBuffer = null;
            stateBuffer = GpuAllocation.Check(
                new ComputeBuffer(instances.Length, 4) { name = "Vegetation level state" },
                "Vegetation level state");
            // The new buffer starts zeroed, and resets and levelHeirs are cleared with it so that
            // nothing from the old buffer carries over.
            stateBuffer.SetData(new uint[instances.Length]);
            resets.Clear();
            levelHeirs.Clear();
        }

        // The camera's shadow far plane, the shadow distance ahead of the eye, and the main
        // directional light's direction scaled by that distance - zero when no sun is active.
        static (Vector4 far, Vector4 light) ShadowPlanes(Camera camera, float shadowDistance)
        {
            // The far plane's normal points back toward the eye, so dot(normal, p) + w is positive
            // for points less than shadowDistance ahead. Example: eye at origin looking along +z
            // with 50 m gives 20 at z = 30 and -10 at z = 60.
            Vector3 forward = camera.transform.forward;
            Vector4 far = new Vector4(-forward.x, -forward.y, -forward.z,
                Vector3.Dot(forward, camera.transform.position) + shadowDistance);
            var sun = RenderSettings.sun;
            Vector3 direction = sun != null && sun.isActiveAndEnabled ? sun.transform.forward : Vector3.zero;
            // With no active sun, w is 0, so the shadow point in CastsIntoView equals the centre.
            return (far, new Vector4(direction.x, direction.y, direction.z,
                direction == Vector3.zero ? 0f : shadowDistance));
        }

        // A caster survives when, for each of the first five frustum planes and for the far plane,
        // its sphere or the same sphere moved along the light by the shadow distance reaches the inside.
        bool CastsIntoView(Vector4 far, Vector4 light, Vector3 center, float radius)
        {
            // The sphere's centre carried along the light direction by the shadow distance stored
            // in w.
            var shadow = center + new Vector3(light.x, light.y, light.z) * light.w;
            for (int i = 0; i < 5; i++)
            {
                // CalculateFrustumPlanes orders left, right, bottom, top, near, far with inward
                // normals. The loop skips the camera's far plane, and the shadow far plane takes
                // its place. A caster is dropped only when both points lie at least its radius
                // outside one plane.
                if (Mathf.Max(planes[i].GetDistanceToPoint(center), planes[i].GetDistanceToPoint(shadow)) <= -radius)
                {
                    return false;
                }
            }
            var normal = new Vector3(far.x, far.y, far.z);
            // Example: radius 2 and signed distances -5 and -1 keep the caster, since -1 > -2.
            return Mathf.Max(Vector3.Dot(normal, center), Vector3.Dot(normal, shadow)) + far.w > -radius;
        }

        // Which levels would draw for this camera, from the cells' instance counts.
        public static float PredictMilliseconds { get; private set; }
        void PredictSlots(Camera camera)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // slotUsed only grows, and is cleared in full each call so no slot from an earlier
            // frame survives before the hold below.
            if (slotUsed.Length < slotCount)
            {
                slotUsed = new bool[slotCount];
            }
            Array.Clear(slotUsed, 0, slotUsed.Length);
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            Vector3 eye = camera.transform.position;
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            float shadowDistance = pipeline != null ? pipeline.shadowDistance : 0f;
            var (shadowFar, lightForward) = ShadowPlanes(camera, shadowDistance);
            var view = camera.worldToCameraMatrix;
            var projection = camera.projectionMatrix;
            // Each active shot camera is stored as position plus the inverse tangent of half its
            // vertical field of view, the factor Predict uses to turn radius over distance into
            // apparent size. Example: 60° gives 1/tan 30° ≈ 1.732.
            shotEyes.Clear();
            for (int i = 0; i < ShotCamera.Cameras.Count; i++)
            {
                var other = ShotCamera.Cameras[i];
                if (other == null || !other.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 p = other.transform.position;
                shotEyes.Add(new Vector4(p.x, p.y, p.z, 1f / Mathf.Tan(other.fieldOfView * Mathf.Deg2Rad * 0.5f)));
            }

            // A whole prediction reruns when the layout version, the slot count, the main camera's
            // position, view or projection, the shadow distance or the shot cameras change. Otherwise
            // only the cells marked dirty are retracted and predicted again: each carries the counts it
            // added and the near asks it registered, so its removal restores exactly what it planted.
            if (!predictValid || predictVersion != layoutVersion || predictSlotCount != slotCount ||
                !predictEye.Equals(eye) || !predictView.Equals(view) || !predictProjection.Equals(projection) ||
                !predictShadowDistance.Equals(shadowDistance) || !SameEyes(shotEyes, predictShotEyes))
            {
                // The cache key is compared exactly, since Vector and Matrix Equals compare
                // components without tolerance, so any camera movement at all triggers a whole
                // prediction.
                predictShotEyes.Clear();
                predictShotEyes.AddRange(shotEyes);
                predictValid = true;
                predictVersion = layoutVersion;
                predictSlotCount = slotCount;
                predictEye = eye;
                predictView = view;
                predictProjection = projection;
                predictShadowDistance = shadowDistance;
                predictInverseTan = 1f / Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
                if (levelCounts.Length < slotCount)
                {
                    levelCounts = new int[slotCount];
                }
                Array.Clear(levelCounts, 0, levelCounts.Length);
                shadowEntries.Clear();
                // Near counters are zeroed before every cell is predicted again, because Predict
                // only increments them.
                foreach (var prototype in prototypeList)
                {
                    prototype.nearWants = prototype.nearKeeps = 0;
                    prototype.nearAsk = 0f;
                }
                foreach (var entry in cellList)
                {
                    // Per-cell bookkeeping is reset directly instead of through Retract, since
                    // levelCounts and shadowEntries were already emptied above.
                    entry.marks.Clear();
                    entry.wantsNear = entry.keepsNear = false;
                    entry.shadowIndex = -1;
                    entry.dirty = false;
                    Predict(entry);
                }
                dirtyEntries.Clear();
                PredictRebuilds++;
            }
            else if (dirtyEntries.Count > 0)
            {
                // Retracting before predicting keeps each cell counted once in levelCounts, the
                // near counters and shadowEntries.
                foreach (var entry in dirtyEntries)
                {
                    Retract(entry);
                    entry.dirty = false;
                    Predict(entry);
                }
                dirtyEntries.Clear();
            }
            // A slot is used when at least one cell's level counts it.
            for (int i = 0; i < slotCount; i++)
            {
                slotUsed[i] = levelCounts[i] > 0;
            }

            // A caster draws into the shadow map when it sits near the row's cone and its shadow
            // reaches the cone.
            foreach (var entry in shadowEntries)
            {
                // The casters are re-tested on every call, on the cached path too, with the
                // current sun direction, which is not part of the cache test above.
                if (CastsIntoView(shadowFar, lightForward, entry.shadowCenter, entry.shadowRadius))
                {
                    slotUsed[entry.shadowSlot] = true;
                }
            }
            if (CheckPrediction)
            {
                // The check runs before the hold below, so it compares against the raw prediction.
                CheckSlots(camera, eye, pipeline != null ? pipeline.shadowDistance : 0f, shadowFar, lightForward);
            }

            // A slot drawn within the last 0.7 s of the fade clock stays in use.
            if (slotSeen.Length < slotCount)
            {
                // Array.Resize keeps the existing seen times when new slots appear.
                Array.Resize(ref slotSeen, slotCount);
            }
            float now = fadeClock;
            // Shot cameras draw into a snapshot, not the screen, so they neither refresh nor extend
            // the held slots.
            if (!ShotCamera.IsShot(camera))
            {
                for (int i = 0; i < slotCount; i++)
                {
                    if (slotUsed[i])
                    {
                        // Example: a slot last used at 10.0 is held at 10.5 and released at 10.8.
                        // A time of 0 means never seen, so such slots are not held.
                        slotSeen[i] = now;
                    }
                    else if (now - slotSeen[i] < 0.70000005f && slotSeen[i] > 0f)
                    {
                        slotUsed[i] = true;
                    }
                }
            }

            // The predicted slots decide which levels the site warmup keeps ready.
            Torlavex.Play.SiteWarmup.ForceSlots(slotUsed, slotCount);
            PredictMilliseconds = (float)watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Turns the near demand counted by Predict into requests: pack fetches of missing near
        /// meshes in the older mode, or Want and Keep calls on level 0 in the need-driven mode.
        /// </summary>
        void UpdateNearLevels()
        {
            // Without need-driven near levels, wanted near meshes that are still missing are
            // fetched from the packs when downloads are on.
            if (!VegetationSpecies.NearByNeed)
            {
                if (!PackAssets.Downloads)
                {
                    return;
                }
                foreach (var prototype in prototypeList)
                {
                    if (prototype.nearWants > 0 && prototype.nearMissing && prototype.nearPath != null)
                    {
                        NearFetch.Want(prototype.nearPath);
                    }
                }
                return;
            }

            bool changed = false;
            foreach (var prototype in prototypeList)
            {
                // Only prototypes with more than one mesh level and a near key on level 0 take
                // part.
                var level = prototype.meshLevels > 1 ? prototype.stage.lods[0] : null;
                if (level == null || string.IsNullOrEmpty(level.nearKey))
                {
                    continue;
                }
                if (prototype.nearWants > 0)
                {
                    // Want takes precedence; Keep is called only for prototypes wanted by no cell
                    // but still kept by one, the lower 0.35 threshold in Predict.
                    NearLevels.Want(level);
                }
                else if (prototype.nearKeeps > 0)
                {
                    NearLevels.Keep(level);
                }
                // When level 0's loaded state no longer matches nearMissing, the layout is marked
                // dirty.
                if (prototype.nearMissing != (level.mesh == null))
                {
                    changed = true;
                }
            }
            if (changed)
            {
                layoutDirty = true;
            }
        }

        /// <summary>
        /// Order-sensitive and exact, so shot cameras listed in another order or moved by any
        /// amount count as changed.
        /// </summary>
        static bool SameEyes(List<Vector4> a, List<Vector4> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // What the draw loop would count for one cell: the level counts it adds, the near asks it
        // registers and whether it may cast shadows, for the camera the last prediction saw.
        void Predict(CellEntry entry)
        {
            // Empty cells and cells with parts add nothing and keep empty marks and shadowIndex
            // -1, so Retract on them changes nothing.
            if (entry.count <= 0 || entry.parts != null)
            {
                return;
            }
            Prototype proto = entry.prototype;
            var eye = predictEye;
            float inverseTan = predictInverseTan;
            var bounds = new Bounds();
            bounds.SetMinMax(entry.min, entry.max);
            // The distance is measured to the nearest point of the box (0 inside it), and
            // distanceMaximum bounds the farthest point. pixels pairs the largest radius with the
            // nearest distance, and pixelsWorst the smallest radius with the farthest. Example:
            // maxRadius 2, inverseTan 1.732 and distance 10 give pixels ≈ 0.346.
            float distance = Mathf.Sqrt(bounds.SqrDistance(eye));
            float distanceMaximum = Vector3.Distance(eye, bounds.center) + bounds.extents.magnitude;
            float pixels = distance < 0.001f ? float.PositiveInfinity : entry.maxRadius * inverseTan / distance;
            float pixelsWorst = entry.minRadius * inverseTan / Mathf.Max(distanceMaximum, 0.001f);
            if (proto.meshLevels > 1 && proto.switches.Length > 0)
            {
                // Near asks only for prototypes whose level 0 is loaded on demand. Zoomed in, a cell
                // outside the view counts at its unzoomed size.
                if (!string.IsNullOrEmpty(proto.stage.lods[0]?.nearKey))
                {
                    // The same lower bound the level loop gives level 0. A cell wants the near
                    // mesh at half of it and keeps it at 0.35 of it. Example: nearSwitch 0.2 wants
                    // from 0.1 and keeps from 0.07.
                    float nearSwitch = proto.switches[0] * 0.9f / JitterMax;
                    float need = Torlavex.CameraControl.ViewZoom.Now > 1f
                        && !GeometryUtility.TestPlanesAABB(planes, bounds)
                            ? pixels / Torlavex.CameraControl.ViewZoom.Now
                            : pixels;
                    if (nearSwitch > 0f)
                    {
                        // nearAsk keeps the largest need over switch ratio across all cells and
                        // shot eyes, and is reset only on a whole prediction.
                        proto.nearAsk = Mathf.Max(proto.nearAsk, need / nearSwitch);
                    }
                    if (need >= nearSwitch * 0.5f)
                    {
                        entry.wantsNear = true;
                        proto.nearWants++;
                    }
                    if (need >= nearSwitch * 0.35f)
                    {
                        entry.keepsNear = true;
                        proto.nearKeeps++;
                    }
                    // Shot eyes use their own unzoomed size. The entry flags make a cell add at
                    // most one want and one keep to its prototype, however many eyes reach the
                    // threshold.
                    foreach (var shot in predictShotEyes)
                    {
                        float d = Mathf.Sqrt(bounds.SqrDistance(new Vector3(shot.x, shot.y, shot.z)));
                        float p = d < 0.001f ? float.PositiveInfinity : entry.maxRadius * shot.w / d;
                        if (nearSwitch > 0f)
                        {
                            proto.nearAsk = Mathf.Max(proto.nearAsk, p / nearSwitch);
                        }
                        if (!entry.wantsNear && p >= nearSwitch * 0.5f)
                        {
                            entry.wantsNear = true;
                            proto.nearWants++;
                        }
                        if (!entry.keepsNear && p >= nearSwitch * 0.35f)
                        {
                            entry.keepsNear = true;
                            proto.nearKeeps++;
                        }
                    }
                }
            }
            int levelsDrawn = DrawnLevels(proto, entry.dead);
            // Levels whose size range holds the cell's apparent size count while the cell is in view;
            // a cell within the shadow distance is kept as a possible caster.
            if (GeometryUtility.TestPlanesAABB(planes, bounds))
            {
                for (int level = 0; level < levelsDrawn; level++)
                {
                    // A cell counts in each level where its largest apparent size reaches the
                    // level's low bound and its smallest stays under the high bound, so one cell
                    // can mark several levels. Level 0 has no upper bound and the last drawn level
                    // no lower bound.
                    float levelHigh = level == 0 ? float.PositiveInfinity : SwitchAt(proto, level - 1) * 1.1f / JitterMin;
                    float levelLow = level >= levelsDrawn - 1 ? 0f : SwitchAt(proto, level) * 0.9f / JitterMax;
                    // A non-negative ForcedLevel ignores size: only that level, clamped to the
                    // last drawn one, counts.
                    bool forced = ForcedLevel >= 0 && level == Mathf.Min(ForcedLevel, levelsDrawn - 1);
                    if (forced || (ForcedLevel < 0 && pixels >= levelLow && pixelsWorst < levelHigh))
                    {
                        // routes maps a level to its slot. marks records every increment so
                        // Retract can undo exactly these.
                        int slot = proto.routes[level];
                        levelCounts[slot]++;
                        entry.marks.Add(slot);
                    }
                }
            }
            if (proto.shadowLevels > 0 && distance < predictShadowDistance + 1f)
            {
                // The shadow slot is the route after the mesh levels. The cell is only registered
                // here; the CastsIntoView test runs per call in PredictSlots. The 1 m and 0.5 m
                // margins widen the reach.
                entry.shadowSlot = proto.routes[proto.levels];
                entry.shadowCenter = bounds.center;
                entry.shadowRadius = bounds.extents.magnitude + 0.5f;
                entry.shadowIndex = shadowEntries.Count;
                shadowEntries.Add(entry);
            }
        }

        // Undoes one cell's contribution, as it was added - the counts it touched and the demand it
        // registered - so a rescheduled cell settles as if never predicted.
        void Retract(CellEntry entry)
        {
            foreach (int slot in entry.marks)
            {
                levelCounts[slot]--;
            }
            entry.marks.Clear();
            if (entry.wantsNear)
            {
                entry.prototype.nearWants--;
                entry.wantsNear = false;
            }
            if (entry.keepsNear)
            {
                entry.prototype.nearKeeps--;
                entry.keepsNear = false;
            }
            if (entry.shadowIndex >= 0)
            {
                // Swap-removal: the last entry fills the vacated index and takes its shadowIndex.
                // When the cell itself is last, it overwrites itself and is then removed, which
                // leaves the list correct.
                var moved = shadowEntries[shadowEntries.Count - 1];
                shadowEntries[entry.shadowIndex] = moved;
                moved.shadowIndex = entry.shadowIndex;
                shadowEntries.RemoveAt(shadowEntries.Count - 1);
                entry.shadowIndex = -1;
            }
        }

        // Recomputes what the placement pass will draw for this camera and counts the differences.
        void CheckSlots(Camera camera, Vector3 eye, float shadowDistance, Vector4 shadowFar, Vector4 lightForward)
        {
            // The same level and shadow rules as Predict, rebuilt for every cell from the live
            // camera without the cache, with CastsIntoView applied directly. Near demand is not
            // part of the check.
            if (checkSlots.Length < slotCount)
            {
                checkSlots = new bool[slotCount];
            }
            Array.Clear(checkSlots, 0, checkSlots.Length);
            // Unlike Predict, the size factor here comes straight from the camera instead of the
            // cached value.
            float inverseTan = 1f / Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            foreach (var entry in cellList)
            {
                if (entry.count <= 0 || entry.parts != null)
                {
                    continue;
                }
                Prototype proto = entry.prototype;
                var bounds = new Bounds();
                bounds.SetMinMax(entry.min, entry.max);
                float distance = Mathf.Sqrt(bounds.SqrDistance(eye));
                float distanceMaximum = Vector3.Distance(eye, bounds.center) + bounds.extents.magnitude;
                float pixels = distance < 0.001f ? float.PositiveInfinity : entry.maxRadius * inverseTan / distance;
                float pixelsWorst = entry.minRadius * inverseTan / Mathf.Max(distanceMaximum, 0.001f);
                int levelsDrawn = DrawnLevels(proto, entry.dead);
                if (GeometryUtility.TestPlanesAABB(planes, bounds))
                {
                    for (int level = 0; level < levelsDrawn; level++)
                    {
                        float levelHigh = level == 0 ? float.PositiveInfinity : SwitchAt(proto, level - 1) * 1.1f / JitterMin;
                        float levelLow = level >= levelsDrawn - 1 ? 0f : SwitchAt(proto, level) * 0.9f / JitterMax;
                        bool forced = ForcedLevel >= 0 && level == Mathf.Min(ForcedLevel, levelsDrawn - 1);
                        if (forced || (ForcedLevel < 0 && pixels >= levelLow && pixelsWorst < levelHigh))
                        {
                            checkSlots[proto.routes[level]] = true;
                        }
                    }
                }
                if (proto.shadowLevels > 0 && distance < shadowDistance + 1f)
                {
                    if (CastsIntoView(shadowFar, lightForward, bounds.center, bounds.extents.magnitude + 0.5f))
                    {
                        checkSlots[proto.routes[proto.levels]] = true;
                    }
                }
            }
            PredictionChecks++;
            // The break counts a frame at most once, however many slots differ.
            for (int i = 0; i < slotCount; i++)
            {
                if (checkSlots[i] != slotUsed[i])
                {
                    PredictionMismatches++;
                    break;
                }
            }
            // Every 600 checks, logs how often cached results differed from fresh ones.
            if (PredictionChecks % 600 == 0)
            {
                // The same line also reports other systems' cache-check counters, read from their
                // static fields.
                var log = new StringBuilder();
                log.Append($"Cache check: vegetation prediction {PredictionMismatches} of {PredictionChecks} frames differ ({PredictRebuilds} whole predictions); drawn ground ");
                log.Append($"{DrawnGround.MemoMismatches} of {DrawnGround.MemoHits} remembered heights differ ({DrawnGround.MemoMisses} computed); relief corners ");
                log.Append($"{TriangleSurface.CornerMismatches} of {TriangleSurface.CornerChecks} kept values differ; goat routes {Torlavex.Live.WorldView.RouteMismatches} of ");
                log.Append($"{Torlavex.Live.WorldView.RouteChecks} differ; kept goats {WorldSyncStore.GoatMismatches} of {WorldSyncStore.GoatChecks} differ; ");
                log.Append($"cover thresholds {GroundCoverMask.ThresholdMismatches} of {GroundCoverMask.ThresholdChecks} differ; ");
                log.Append($"chicken pushes {Torlavex.Live.AmbientScene.GridMismatches} of {Torlavex.Live.AmbientScene.GridChecks} differ; ");
                log.Append($"published changes {WorldSyncStore.ScanMismatches} of {WorldSyncStore.ScanChecks} differ from a full scan; ");
                log.Append($"grass maps {GrassRenderer.ReadMismatches} of {GrassRenderer.ReadChecks} differ from a full read ({GrassRenderer.FullReads} full reads on a worker).");
                UnityEngine.Debug.Log(log.ToString());
            }
        }


        public static float CrownGapShare(VegetationSpecies species)
        {
            return 0f;
        }

        // The tree generator's preset family: the source name up to its first space. Other species
        // group by their key.
        public static string SpeciesGroup(VegetationSpecies species)
        {
            // A null species groups under "?".
            if (species == null)
            {
                return "?";
            }
            string source = species.source ?? "";
            if (!source.StartsWith("tree-generator:", StringComparison.Ordinal))
            {
                return species.key;
            }
            string name = source.Substring("tree-generator:".Length);
            // Example: a source of "tree-generator:Birch young" gives "Birch". A name with no
            // space, or one starting with a space, is returned whole.
            int cut = name.IndexOf(' ');
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        // The pattern a hide or isolate switch gathers by: the key without "plant-" for plant
        // species, and the preset family for generator trees; other species don't answer a switch.
        public static string SwitchSpecies(VegetationSpecies species)
        {
            if (species == null)
            {
                return null;
            }
            // Example: "plant-fern" gives "fern". A key matched here is used even when the source
            // is a generator tree.
            if (species.key != null && species.key.StartsWith("plant-", StringComparison.Ordinal))
            {
                return species.key.Substring("plant-".Length);
            }
            if (species.source == null || !species.source.StartsWith("tree-generator:", StringComparison.Ordinal))
            {
                return null;
            }
            return SpeciesGroup(species);
        }

        // The families a hide or isolate would gather by, over every active renderer's prototypes
        // that have instances, sorted.
        public static List<string> DrawnSpeciesGroups()
        {
            // The ordinal SortedSet removes duplicates across renderers and gives a stable order.
            // Prototypes without instances are left out.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var renderer in active)
            {
                foreach (var prototype in renderer.prototypeList)
                {
                    if (prototype.count > 0)
                    {
                        names.Add(renderer.HideGroup(prototype));
                    }
                }
            }
            return names.ToList();
        }

        public (float[] switches, int levels)? DrawnSwitches(VegetationSpecies species, int variant, int stage)
        {
            // Null when this renderer has no prototype for that species, variant and stage. The
            // switches are cloned so the caller cannot change the prototype's array.
            if (!prototypes.TryGetValue((species, variant, stage), out var prototype))
            {
                return null;
            }
            return ((float[])prototype.switches.Clone(), prototype.levels);
        }

        // Footprint (centre and radius) and level switch sizes of one stage; a morphing stage
        // spans itself and the stage it morphs into.
        public static (Vector4 footprint, float[] switches) LevelSizes(VegetationSpecies species, int variant, int stage)
        {
            // Out-of-range indices are clamped to the nearest valid one. The species needs at
            // least one variant, and the variant at least one stage.
            variant = Mathf.Clamp(variant, 0, species.variants.Count - 1);
            stage = Mathf.Clamp(stage, 0, species.variants[variant].stages.Count - 1);
            var stages = species.variants[variant].stages;
            var stage0 = stages[stage];
            var bounds = stage0.bounds;
            // The stage's sphere radius when positive, otherwise half the diagonal of its bounds.
            float footprint = stage0.sphereRadius > 0f ? stage0.sphereRadius : bounds.extents.magnitude;
            int next = NextStage(species, stage);
            if (species.morphTargets && next != stage)
            {
                // The centre moves halfway to the next stage's centre, the radius grows to hold
                // both stages' spheres around it.
                var stage9 = stages[next];
                // Example: centres (0,0,0) with radius 1 and (0,4,0) with radius 2 meet at
                // (0,2,0), and the radius becomes max(2+1, 2+2) = 4.
                var cross = (bounds.center + stage9.bounds.center) * 0.5f;
                float radius = Mathf.Max(Vector3.Distance(cross, bounds.center) + footprint,
                    Vector3.Distance(cross, stage9.bounds.center)
                        + (stage9.sphereRadius > 0f ? stage9.sphereRadius : stage9.bounds.extents.magnitude));
                bounds.center = cross;
                footprint = radius;
            }
            int levels = stage0.lods.Count;
            // An impostor with a material adds one route after the mesh levels, and one switch
            // size is asked for between each pair of adjacent routes.
            int routes = levels + (stage0.impostor?.material != null ? 1 : 0);
            var switches = Switches(species.switchSizes ?? Array.Empty<float>(), routes - 1, routes > levels);
            if (routes > levels && switches.Length > 0)
            {
                // Only the last switch, the one into the impostor, is scaled.
                switches[switches.Length - 1] *= ImpostorSwitchScale(stage0.impostor, footprint);
            }
            return (new Vector4(bounds.center.x, bounds.center.y, bounds.center.z, footprint), switches);
        }

        // The factor on an impostor's switch size: its frame pixels against 128, times the cull
        // radius over the impostor's radius, clamped between the floor and 1. Switched off, or
        // without a usable frame, it is 1.
        public static float ImpostorSwitchScale(VegetationSpecies.Impostor impostor, float cullRadius)
        {
            if (!ImpostorSwitchByFrame || impostor == null || impostor.framePixels <= 0 || impostor.radius <= 0f)
            {
                return 1;
            }
            // Example: 64 frame pixels, cull radius 3 and impostor radius 2 give 0.5 × 1.5 = 0.75,
            // then clamped to between ImpostorSwitchFloor and 1.
            return Mathf.Clamp(impostor.framePixels / 128f
                * cullRadius / impostor.radius, ImpostorSwitchFloor, 1);
        }

        // Culls before a camera renders; a failed GPU allocation turns the renderer off.
        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            try
            {
                Cull(camera);
            }
            catch (GpuAllocation.AllocationFailedException failed)
            {
                // Only allocation failures are caught here; any other exception from Cull
                // propagates.
                TurnOff(failed);
            }
        }
    }
}
