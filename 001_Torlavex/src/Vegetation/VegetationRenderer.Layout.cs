/*
 * Packs plant prototypes into GPU draw slots, builds grouped indirect draw arguments, and uploads
 * changed plant records. RebuildLayout is the main step and runs whenever layoutDirty is set. It
 * gives each prototype a block of slots, routes every slot to the prototype that actually draws
 * it, and sizes each drawing slot's capacity. It then turns each self-routed slot into draws,
 * merges draws into groups, and uploads the argument, draw-data, prototype and route buffers.
 * Upload always runs that rebuild before UploadInstances copies dirty instance records, whole, by
 * scatter or in sorted runs. The Copy methods and crown queries read instance rows on the host and
 * skip records whose flag bit 4 is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Torlavex;
using Torlavex.Ground;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Draws plant instances through GPU-culled indirect draws, one argument region per draw.
    /// </summary>
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        /// <summary>
        /// Recomputes every derived GPU table from prototypeList and clears layoutDirty. It bumps
        /// layoutVersion so holders of older slot numbers can tell the layout changed. Steps run in
        /// a fixed order: slot bases, routing, capacities, per-slot layout, draws, groups, then
        /// argument order, because each step reads indices the one before it wrote.
        /// </summary>
        void RebuildLayout()
        {
            // A drawn prototype owns one slot per level, plus four shadow slots when it casts shadows;
            // a pieced structure owns none.
            int SlotsOf(Prototype prototype) =>
                prototype.parts == null
                    ? prototype.levels + (prototype.shadowLevels > 0 ? 4 : 0)
                    : 0;
            // The flag is cleared first, so UploadInstances, which returns early while it is set,
            // can run again after this call.
            layoutDirty = false;
            layoutVersion++;
            slotCount = 0;
            int visibleCursor = 0;
            // Five uints per draw, in the indirect indexed draw layout. The list is filled only in
            // the group loop further down.
            var argList = new List<uint>(); // uint: {indexCount, instanceCount, startIndex, baseVertex, startInstance}
            var argsSlots = new List<uint>();
            // There is at least one entry even with no prototypes, so the buffers built from these
            // arrays never have zero size.
            var prototypeData = new PrototypeData[Mathf.Max(1, prototypeList.Count)];
            var prototypeNoise = new Vector4[prototypeData.Length * 2];
            var prototypeParts = new List<uint>();
            // Slot bases are handed out in list order with no gaps. Two drawn prototypes with 3
            // levels each and shadows get slotBase 0 and 7.
            foreach (Prototype prototype in prototypeList)
            { prototype.slotBase = slotCount; slotCount += SlotsOf(prototype); }
            // Route per slot: a level is drawn in the slot of the prototype that draws it; shadow levels
            // fall back to the prototype's own slots when the drawer casts no shadow. A slot drawn by
            // nothing gets no capacity.
            slotRouted = new int[Mathf.Max(1, slotCount)];
            // At this point slotRouted counts instances per route. Later it is read only through
            // slotCapacity.
            slotCapacity = new int[slotRouted.Length];
            var visibleBase = new int[slotRouted.Length];
            var slotUsed = new bool[slotRouted.Length];
            foreach (Prototype prototype in prototypeList)
            {
                // Example for levels = 3 with shadows: 7 slots. Slots 0..2 are levels and slots
                // 3..6 are shadow cascades 0..3.
                int byLevel = SlotsOf(prototype);
                prototype.routes = new int[byLevel];
                for (int slot = 0; slot < byLevel; slot++)
                {
                    bool shadow = slot >= prototype.levels;
                    // Every shadow slot asks the same drawer, drawers[levels], while each level
                    // slot asks drawers[slot].
                    Prototype drawer = prototype.drawers[shadow ? prototype.levels : slot];
                    if (shadow && drawer.shadowLevels == 0) drawer = prototype;
                    // Shadow example with levels = 3 and slot 4: route = drawer.slotBase +
                    // drawer.levels + 1, which is the drawer's cascade-1 slot. A level slot keeps
                    // its index inside the drawer's block.
                    int route = drawer.slotBase + (shadow ? drawer.levels + slot - prototype.levels : slot);
                    prototype.routes[slot] = route;
                    // Every prototype routed to a slot adds its whole count, so a shared slot's
                    // load is the sum of all the prototypes it serves.
                    slotRouted[route] += prototype.count;
                    slotUsed[route] = true;
                }
            }
            for (int slot = 0; slot < slotCount; slot++)
            {
                // Capacity is a power of two with a floor of 8. Loads of 0 or 5 give 8 and a load
                // of 100 gives 128. A slot nothing routes to gets 0 and takes no room in the
                // visible buffer.
                slotCapacity[slot] = slotUsed[slot] ? Mathf.Max(8, Mathf.NextPowerOfTwo(Mathf.Max(slotRouted[slot], 1))) : 0;
                // Visible regions are packed back to back in slot order, and visibleCursor ends as
                // the total size of the visible buffer.
                visibleBase[slot] = visibleCursor;
                visibleCursor += slotCapacity[slot];
            }
            // Three uints per owning slot: the route, and the visible base and capacity of the
            // routed slot, not of the slot itself.
            var slotLayout = new uint[Mathf.Max(1, slotCount) * 3];
            foreach (Prototype prototype in prototypeList)
                for (int slot = 0; slot < prototype.routes.Length; slot++)
                {
                    int route = prototype.routes[slot];
                    int base_ = (prototype.slotBase + slot) * 3;
                    (slotLayout[base_], slotLayout[base_ + 1], slotLayout[base_ + 2])
                        = ((uint)route, (uint)visibleBase[route], (uint)slotCapacity[route]);
                }

            foreach (Prototype prototype in prototypeList)
            {
                // This is set only when there are several mesh levels and level 0 has no mesh. It
                // stops the report below for that expected gap.
                prototype.nearMissing = prototype.meshLevels > 1 && prototype.stage.lods[0]?.mesh == null;
                int byLevel = SlotsOf(prototype);
                prototype.draws.Clear();
                for (int slot = 0; slot < byLevel; slot++)
                {
                    // Only slots routed to themselves create draws. Instances of prototypes routed
                    // elsewhere are drawn by the drawer's draws.
                    if (prototype.routes[slot] != prototype.slotBase + slot) continue;
                    bool shadow = slot >= prototype.levels;
                    // Every shadow cascade draws the shadow LOD, so its level is treated as 0
                    // here. The shader-side level is overwritten just below.
                    int level = shadow ? 0 : slot;
                    // Levels past the last mesh level are drawn as an impostor.
                    bool impostor = !shadow && level >= prototype.meshLevels;
                    // The shader sees level 9 for shadow and impostor draws and the real level
                    // otherwise. stageHeight and nextStageHeight are floored at 0.01 so nothing
                    // later divides by zero.
                    var data = new DrawData
                    {
                        slot = (uint)visibleBase[prototype.slotBase + slot],
                        stageHeight = Mathf.Max(prototype.stage.height, 0.01f),
                        nextStageHeight = Mathf.Max(prototype.species.morphTargets ? prototype.nextHeight : prototype.stage.height, 0.01f),
                        morphs = prototype.species.morphTargets ? 1 : 0,
                        level = shadow || impostor ? 9 : level,
                        crownRadius = CanopyCrownRadius(prototype.stage),
                        windAllowance = prototype.stage.windAllowance > 0
                            ? prototype.stage.windAllowance
                            : 0.04f * Mathf.Max(prototype.stage.height, 0.01f),
                        fitScale = Vector4.one,
                        fitOffset = new Vector4(0, 0, 0, CrownGapShare(prototype.species)),
                        bindAt = NotBound,
                        windShape = WindShape(prototype),
                        crown = new Vector4(CrownHabit.GapShare(prototype.species), 0, 0, 0),
                    };
                    // An impostor is one quad, drawn with the impostor array material when there is one.
                    if (impostor)
                    {
                        // The quad's submesh 0 range supplies the indices. Impostor draws are
                        // never shadow draws.
                        AddDraw(prototype, slot, level, false, quad, 0, prototype.impostorArray != null ? prototype.impostorArray : prototype.stage.impostor.material, data,
                            argList, argsSlots, quad.GetIndexCount(0), quad.GetIndexStart(0), quad.GetBaseVertex(0));
                        continue;
                    }
                    // Shadow slots draw ShadowLod for every cascade, and level slots draw the
                    // stage LOD at that index.
                    VegetationSpecies.Lod lod = shadow ? ShadowLod(prototype) : prototype.stage.lods[level];
                    if (lod?.mesh == null)
                    {
                        // A missing near level is expected when only the near mesh is withheld.
                        if (level != 0 || !prototype.nearMissing) ReportEmptyLevel(prototype, level, shadow, lod);
                        // A level without a mesh adds no draw, so its slot stays allocated but
                        // empty.
                        continue;
                    }
                    // Only a fitted level other than the shadow level carries its own fit.
                    if (prototype.stage.lodFitted && lod != prototype.stage.shadowLod)
                    {
                        // The shadow LOD always gets an identity fit, even on fitted stages, so
                        // shadows follow the unfitted mesh.
                        data.fitScale = prototype.stage.lodFitScale;
                        data.fitOffset = prototype.stage.lodFitOffset;
                    }
                    else
                    {
                        data.fitScale = Vector4.one;
                        data.fitOffset = Vector4.zero;
                    }
                    // The w component always carries the crown gap share, whichever branch set the
                    // fit above.
                    data.fitOffset.w = CrownGapShare(prototype.species);
                    // When Contiguous succeeds, the merged material draws the whole range in one
                    // draw, starting at submesh first's index start and base vertex and using
                    // count as the index count.
                    if (prototype.stage.mergedMaterial != null && Contiguous(lod, out int first, out int count))
                    {
                        AddDraw(prototype, slot, level, shadow, lod.mesh, 0,
                            level == 0 && !shadow ? NearDetailMaterial(prototype.stage.mergedMaterial) : prototype.stage.mergedMaterial, data,
                            argList, argsSlots, (uint)count, (uint)lod.indexStart[first], (uint)lod.baseVertex[first], lod);
                        continue;
                    }
                    // Otherwise one draw is made per submesh. Empty submeshes and those without a
                    // material are skipped.
                    for (int submesh = 0; submesh < lod.indexCount.Length; submesh++)
                    {
                        if (lod.indexCount[submesh] == 0 || submesh >= prototype.stage.materials.Length
                            || prototype.stage.materials[submesh] == null) continue;
                        Material material = prototype.stage.materials[submesh];
                        if (IsStandIn(prototype.species))
                        {
                            material = StandInMaterial(material);
                        }
                        // The nearest non-shadow level uses the near detail variant of its material.
                        if (level == 0 && !shadow) material = NearDetailMaterial(material);
                        AddDraw(prototype, slot, level, shadow, lod.mesh, submesh, material, data,
                            argList, argsSlots, (uint)lod.indexCount[submesh], (uint)lod.indexStart[submesh], (uint)lod.baseVertex[submesh], lod);
                    }
                }
                // A pieced structure takes its sizes from its first part.
                var sized = prototype.parts != null ? prototype.parts[0] : prototype;
                // Switch sizes come from the sized prototype's switches. Indices past the end give
                // 0, so a 2-entry array yields (s0, s1, 0, 0).
                float[] switchLevels = sized.switches;
                float Switch(int level) => level >= switchLevels.Length ? 0 : SwitchAt(sized, level);
                // Each pieced structure's part indices are stored contiguously, starting at
                // partStart, in the shared parts list.
                uint partStart = (uint)prototypeParts.Count;
                if (prototype.parts != null)
                    foreach (Prototype part in prototype.parts)
                        prototypeParts.Add((uint)part.index);
                // shareIndex and shareFromLevel are cast from -1, which gives uint.MaxValue, when
                // there is no share. The probed flag is set when any non-shadow draw uses a
                // probing material.
                prototypeData[prototype.index] = new PrototypeData
                {
                    sphere = sized.sphere,
                    switchSizes = new Vector4(Switch(0), Switch(1), Switch(2), Switch(3)),
                    levels = (uint)sized.levels,
                    shadowLevels = (uint)prototype.shadowLevels,
                    slotBase = (uint)prototype.slotBase,
                    meshLevels = (uint)sized.meshLevels,
                    partStart = partStart,
                    partCount = (uint)(prototype.parts?.Length ?? 0),
                    shareIndex = (uint)(prototype.share != null ? prototype.share.index : -1),
                    shareFromLevel = (uint)(prototype.share != null ? prototype.shareFrom : -1),
                    probed = prototype.draws.Any(draw => !draw.shadow && VegetationHealth.Probes(draw.material)) ? 1u : 0,
                    crown = ShadeCrown(prototype.stage)
                };
                // There are two Vector4 per prototype: the packed leaf shape, then the same crown
                // frame stored in prototypeData.
                prototypeNoise[2 * prototype.index] = LeafShapes.Packed(prototype.species != null ? prototype.species.key : null);
                prototypeNoise[2 * prototype.index + 1] = prototypeData[prototype.index].crown;
            }

            // Draws sharing mesh, material, shadow flag, cascade and property block form one group, so
            // each group's argument regions are contiguous and in creation order.
            var allDraws = prototypeList.SelectMany(p => p.draws).ToList();
            // The property block is part of the key, so the same mesh and material with different
            // species blocks forms separate groups.
            var groupLookup = new Dictionary<(Mesh, Material, bool, int, MaterialPropertyBlock), int>();
            groups.Clear();
            foreach (Draw draw in allDraws)
            {
                MaterialPropertyBlock groupProps = null;
                // Shadow draws never carry a property block. Listed ground cover gets mobile leaf
                // optics turned off, either on its species block or on the single shared block.
                if (!draw.shadow && draw.prototype?.species != null)
                {
                    if (speciesPropertyBlocks.TryGetValue(draw.prototype.species, out groupProps))
                    {
                        if (IsNonTreeGroundCover(draw.prototype.species))
                            groupProps.SetFloat(MobileLeafOpticsOffId, 1f);
                    }
                    else if (IsNonTreeGroundCover(draw.prototype.species))
                    {
                        groupProps = GroundCoverMobileOff();
                    }
                }
                var key = (draw.mesh, draw.material, draw.shadow, draw.cascade, groupProps);
                if (!groupLookup.TryGetValue(key, out int group))
                {
                    // Group indices follow first appearance in allDraws, which is prototype order
                    // and then draw creation order.
                    groupLookup[key] = group = groups.Count;
                    groups.Add(new DrawGroup
                    {
                        mesh = draw.mesh,
                        material = draw.material,
                        shadow = draw.shadow,
                        cascade = draw.cascade,
                        shadowPass = draw.shadow ? ShadowCasterPass(draw.material) : -1,
                        probed = !draw.shadow && VegetationHealth.Probes(draw.material),
                        matProps = groupProps,
                    });
                }
                groups[group].draws.Add(draw);
            }

            var drawData = new List<DrawData>();
            // Argument regions are handed out group by group, so each group's draws take
            // consecutive argsIndex values that can be walked as one run.
            foreach (var group in groups)
            {
                foreach (Draw draw in group.draws)
                {
                    draw.argsIndex = argsSlots.Count;
                    argList.Add(draw.indexCount);
                    // Instance count and start instance are uploaded as zero. argsSlots records
                    // the slot (slotBase + slot) that each draw reads.
                    argList.Add(0);
                    argList.Add(draw.indexStart);
                    argList.Add(draw.baseVertex);
                    argList.Add(0);
                    argsSlots.Add((uint)(draw.prototype.slotBase + draw.slot));
                    drawData.Add(draw.data);
                }
            }
            argsCount = argsSlots.Count;
            UploadClusters();
            // Triangle counts per slot, for the occlusion ceiling count.
            if (VegetationOcclusion.CeilingCount)
            {
                // Only non-shadow draws count here. A draw with 3000 indices adds 1000 triangles
                // to its slot.
                var triangles = new uint[Mathf.Max(1, slotCount)];
                foreach (Draw draw in allDraws)
                {
                    if (!draw.shadow)
                        triangles[draw.prototype.slotBase + draw.slot] += draw.indexCount / 3;
                }
                Replace(ref slotTriangleBuffer, triangles.Length, sizeof(uint), "Vegetation slot triangles");
                slotTriangleBuffer.SetData(triangles);
            }
            Replace(ref drawDataBuffer, Mathf.Max(1, argsCount), Marshal.SizeOf<DrawData>(), "Vegetation draw data");
            drawDataArray = drawData.ToArray();
            if (argsCount > 0) drawDataBuffer.SetData(drawDataArray);
            // Draw data was just rebuilt, so bindings are marked for rebinding whenever any poses
            // exist.
            bindingsDirty = poses.Count > 0;
            Replace(ref prototypeBuffer, prototypeData.Length, Marshal.SizeOf<PrototypeData>(), "Vegetation prototypes");
            prototypeBuffer.SetData(prototypeData);
            if (prototypeParts.Count == 0) prototypeParts.Add(0); // zero-size buffers are invalid
            Replace(ref prototypePartBuffer, prototypeParts.Count, sizeof(uint), "Vegetation prototype parts");
            prototypePartBuffer.SetData(prototypeParts);
            Replace(ref slotRouteBuffer, Mathf.Max(1, slotCount), sizeof(uint) * 3, "Vegetation slot routes");
            slotRouteBuffer.SetData(slotLayout);
            UploadCopyLooks();
            UploadLeafShapes(prototypeNoise);
            // Two Vector4 per prototype: the impostor centre and radius (zero when there is no
            // impostor), then the variant in x.
            var bySpecies = new Vector4[Mathf.Max(1, prototypeList.Count) * 2];
            foreach (Prototype prototype in prototypeList)
            {
                VegetationSpecies.Impostor impostor = prototype.stage.impostor;
                bySpecies[prototype.index * 2] = impostor != null ? new Vector4(impostor.center.x, impostor.center.y, impostor.center.z, impostor.radius) : Vector4.zero;
                bySpecies[prototype.index * 2 + 1] = new Vector4(prototype.variant, 0, 0, 0);
            }
            Replace(ref impostorBuffer, bySpecies.Length, 16, "Vegetation impostor frames");
            impostorBuffer.SetData(bySpecies);
            Replace(ref visibleBuffer, Mathf.Max(1, visibleCursor), sizeof(uint) * 2, "Vegetation visible copies");
            Replace(ref countBuffer, Mathf.Max(1, slotCount), sizeof(uint), "Vegetation slot counts");
            Replace(ref argsSlotBuffer, Mathf.Max(1, argsCount), sizeof(uint), "Vegetation argument slots");
            if (argsCount > 0) argsSlotBuffer.SetData(argsSlots);
            // The argument buffer is always recreated rather than passed through Replace, because
            // it needs the indirect-arguments target. The old one goes to retired like any other
            // replaced buffer.
            if (argsBuffer != null) retired.Add(argsBuffer);
            argsBuffer = null;
            // Its size is five uints per argument region, with at least one region.
            argsBuffer = GpuAllocation.Check(new GraphicsBuffer(
                GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured, Mathf.Max(1, argsCount) * 5,
                sizeof(uint)) { name = "Vegetation draw arguments" }, "Vegetation draw arguments");
            if (argsCount > 0) argsBuffer.SetData(argList);
        }

        /// <summary>
        /// Only records a Draw on the prototype. Argument entries are written later in group order,
        /// so they are contiguous per group.
        /// </summary>
        void AddDraw(Prototype prototype, int slot, int level, bool shadow, Mesh mesh, int submesh, Material material, DrawData data,
            List<uint> args, List<uint> argsSlots, uint indexCount, uint indexStart, uint baseVertex, VegetationSpecies.Lod lod = null)
        {
            prototype.draws.Add(new Draw
            {
                prototype = prototype,
                slot = slot,
                level = level,
                shadow = shadow,
                mesh = mesh,
                submesh = submesh,
                material = material,
                data = data,
                cascade = shadow ? slot - prototype.levels : 0,
                indexCount = indexCount,
                indexStart = indexStart,
                baseVertex = baseVertex,
                lod = lod,
            });
        }

        /// <summary>
        /// Radius comes from the wider horizontal side of the stage bounds when that is over 0.01.
        /// A 4 by 6 box gives 3. Otherwise the stored crownRadius is used if positive, and as a
        /// last resort height / 3.
        /// </summary>
        internal static float CanopyCrownRadius(VegetationSpecies.Stage stage)
        {
            float extent = Mathf.Max(stage.bounds.size.x, stage.bounds.size.z);
            if (extent > 0.01f) return 0.5f * extent;                 // from the mesh
            if (stage.crownRadius > 0) return stage.crownRadius;      // from the sample
            return stage.height / 3f;
        }

        // Crown shading frame: the height where the crown starts, its radius, the drop below the top
        // and the height.
        static Vector4 ShadeCrown(VegetationSpecies.Stage stage)
        {
            // Height is floored at 0.01. The drop is capped by the crown radius, so a narrow crown
            // never starts below height minus radius.
            float height = Mathf.Max(stage.height, 0.01f);
            float radius = CanopyCrownRadius(stage);
            float drop = Mathf.Min(radius, SwitchJitter * height);
            return new Vector4(height - drop, radius, drop, height);
        }

        /// <summary>The bark surface of a placed instance, or false when the instance is gone or has
        /// no species.</summary>
        public bool CopyBarkSurface(int handle, out BarkSurface surface)
        {
            // The output is set to default before any early return, so a false result always
            // leaves an empty surface.
            surface = default;
            if (handle < 0 || handle >= instanceCount || owner[handle] is not Prototype prototype ||
                prototype.species == null) return false;
            ref Instance instance = ref instances[handle];
            // An instance whose flags have bit value 4 counts as gone and is treated like a
            // missing handle.
            if ((instance.flags & 4u) != 0) return false;
            // The three stored rows rebuild the affine world matrix. The fourth row stays
            // identity.
            var transform = Matrix4x4.identity;
            transform.SetRow(0, instance.row0);
            transform.SetRow(1, instance.row1);
            transform.SetRow(2, instance.row2);
            var entry = prototype.species.variants[prototype.variant].stages;
            // The stage index is clamped into the variant's stage list, so an out-of-range
            // stageIndex falls back to the first or last stage.
            VegetationSpecies.Stage stage = entry[Mathf.Clamp(prototype.stageIndex, 0, entry.Count - 1)];
            surface = new BarkSurface(stage.barkShell, stage.barkMesh, transform);
            // The result depends on the surface's own Ok check, not only on the handle being
            // valid.
            return surface.Ok;
        }

        /// <summary>Where, which way up and how wide a species' bark ribbon mounts on the placed
        /// instance, or false when the instance is gone or has no species.</summary>
        public bool CopyRibbonMount(int handle, out Vector3 centre, out Vector3 up, out float radius,
            out float height, out string kind, out Vector3 outward)
        {
            // Every output is cleared first so that false returns leave defined values.
            centre = up = outward = default; radius = height = 0f; kind = null;
            if (handle < 0 || handle >= instanceCount || owner[handle] is not Prototype prototype ||
                prototype.species == null) return false;
            ref Instance instance = ref instances[handle];
            if ((instance.flags & 4u) != 0) return false;
            var transform = Matrix4x4.identity;
            transform.SetRow(0, instance.row0);
            transform.SetRow(1, instance.row1);
            transform.SetRow(2, instance.row2);
            // The species computes the mount from the world matrix and the prototype's variant and
            // stage. This method returns true whenever the handle is live.
            prototype.species.RibbonMount(transform, prototype.variant, prototype.stageIndex,
                out centre, out up, out radius, out height, out kind, out outward);
            return true;
        }

        /// <summary>
        /// Where an owl roosting in the placed instance sits, taken from the instance's bark shell,
        /// or false when there is no bark shell.
        /// </summary>
        public bool CopyOwlPerch(int handle, out Vector3 perch)
        {
            perch = default;
            if (handle < 0 || handle >= instanceCount || owner[handle] is not Prototype prototype ||
                prototype.stage.barkShell is not { } shell) return false;
            ref Instance instance = ref instances[handle];
            if ((instance.flags & 4u) != 0) return false;
            var transform = Matrix4x4.identity;
            transform.SetRow(0, instance.row0);
            transform.SetRow(1, instance.row1);
            transform.SetRow(2, instance.row2);
            // The result comes straight from the shell's perch lookup, which fills perch through
            // the reference.
            return shell.OwlPerch(in transform, out perch);
        }

        /// <summary>A placed instance's footprint: its foot, its scaled height and its crown radius
        /// widened by the larger horizontal scale of its matrix.</summary>
        public bool CopyExtent(int handle, out Vector3 foot, out float height, out float radius)
        {
            foot = default(Vector3); height = radius = 0;
            // Unlike the bark queries, this works for prototypes without a species, since it needs
            // only the stage.
            if (handle < 0 || handle >= instanceCount || owner[handle] is not Prototype prototype) return false;
            ref Instance instance = ref instances[handle];
            if ((instance.flags & 4u) != 0) return false;
            // The w components of the three rows are the translation, which is the base of the
            // plant.
            foot = new Vector3(instance.row0.w, instance.row1.w, instance.row2.w);
            // The horizontal scale is the longer of the X and Z basis columns. A uniform scale of
            // 2 doubles the crown radius.
            float lateral = Mathf.Max(
                new Vector3(instance.row0.x, instance.row1.x, instance.row2.x).magnitude,
                new Vector3(instance.row0.z, instance.row1.z, instance.row2.z).magnitude);
            // Stage height is scaled by the length of the Y basis column, so a 10 m stage at
            // vertical scale 1.5 gives 15.
            height = Mathf.Max(prototype.stage.height, 0.01f) *
                     new Vector3(instance.row0.y, instance.row1.y, instance.row2.y).magnitude;
            radius = CanopyCrownRadius(prototype.stage) * lateral;
            return true;
        }
        /// <summary>
        /// Each placed copy whose foot lies within <paramref name="reach"/> of <paramref name="near"/>
        /// (XZ), with the box of its extent, added to <paramref name="into"/>.
        /// </summary>
        public void CopyBounds(Vector3 near, float reach, List<(int, Bounds)> into)
        {
            for (int handle = 0; handle < instanceCount && handle < owner.Count; handle++)
            {
                if (!CopyExtent(handle, out var foot, out var height, out var radius)) continue;
                if (new Vector2(foot.x - near.x, foot.z - near.z).sqrMagnitude > reach * reach) continue;
                into.Add((handle, new Bounds(foot + 0.5f * height * Vector3.up, new Vector3(2f * radius, height, 2f * radius))));
            }
        }
        /// <summary>
        /// Every placed crown within <paramref name="reach"/> of <paramref name="near"/>.
        /// </summary>
        public void CrownsNear(Vector3 near, float reach, Action<string, Vector3, Vector3> found)
            => CrownsAlong(near, new[] { near }, reach, found);

        /// <summary>
        /// Every placed crown whose bounds come within <paramref name="reach"/> of a segment from
        /// <paramref name="from"/> to any point of <paramref name="to"/>, reported by name, centre
        /// and half extents.
        /// </summary>
        public void CrownsAlong(Vector3 from, IReadOnlyList<Vector3> to, float reach, Action<string, Vector3, Vector3> found)
        {
            // An empty or null target list reports nothing, even for CrownsNear, which always
            // passes one point.
            if (to == null || to.Count == 0) return;
            // The XZ bounding box of all segments gives a cheap reject before the per-segment
            // distance test.
            float minX = from.x, maxX = from.x, minZ = from.z, maxZ = from.z;
            for (int segment = 0; segment < to.Count; segment++)
            {
                minX = Mathf.Min(minX, to[segment].x);
                maxX = Mathf.Max(maxX, to[segment].x);
                minZ = Mathf.Min(minZ, to[segment].z);
                maxZ = Mathf.Max(maxZ, to[segment].z);
            }
            // The loop is bounded by both instanceCount and owner.Count, so handles without an
            // owner entry are never read.
            for (int handle = 0; handle < instanceCount && handle < owner.Count; handle++)
            {
                if (owner[handle] is not Prototype prototype || prototype.stage == null) continue;
                ref Instance instance = ref instances[handle];
                if ((instance.flags & 4u) != 0) continue;
                float lateral = Mathf.Max(
                    new Vector3(instance.row0.x, instance.row1.x, instance.row2.x).magnitude,
                    new Vector3(instance.row0.z, instance.row1.z, instance.row2.z).magnitude);
                float vertical = new Vector3(instance.row0.y, instance.row1.y, instance.row2.y).magnitude;
                float width = CanopyCrownRadius(prototype.stage) * lateral;
                float height = Mathf.Max(prototype.stage.height, 0.01f);
                // The margin adds reach, the scaled crown radius and the horizontal crown-centre
                // offset. A crown whose centre sits off the trunk can still be caught from the
                // trunk position.
                float margin = reach + width + new Vector2(prototype.stage.crownCenter.x, prototype.stage.crownCenter.z).magnitude * lateral;
                float x = instance.row0.w, z = instance.row2.w;
                if (x < minX - margin || x > maxX + margin || z < minZ - margin || z > maxZ + margin)
                    continue;
                bool near = false;
                for (int segment = 0; segment < to.Count && !near; segment++)
                    near = AcrossSquared(from, to[segment], x, z) <= margin * margin;
                if (!near) continue;
                // Lift is the crown base height. With height 10 and crownCenter.y 7 it is max(2,
                // 4) = 4, which gives a centre at 7 and a half height of 3.
                float lift = Mathf.Max(0.2f * height, 2 * prototype.stage.crownCenter.y - height);
                // A crown centre high enough to push the base to the top falls back to 20% of the
                // height, so the half height stays positive.
                if (lift >= height) lift = 0.2f * height;
                var matrix = Matrix4x4.identity;
                matrix.SetRow(0, instance.row0);
                matrix.SetRow(1, instance.row1);
                matrix.SetRow(2, instance.row2);
                // The centre goes through the full instance matrix, so rotation and scale apply to
                // it. The half extents scale only by the lateral and vertical basis lengths.
                var centre = matrix.MultiplyPoint3x4(new Vector3(prototype.stage.crownCenter.x,
                    0.5f * (lift + height), prototype.stage.crownCenter.z));
                // Species without a name source are reported as "plant".
                found(prototype.species != null ? prototype.species.name : "plant", centre,
                    new Vector3(width, 0.5f * (height - lift) * vertical, width));
            }
        }

        /// <summary>
        /// Squared XZ distance from (x, z) to segment a–b, ignoring y. For a = (0,0), b = (10,0)
        /// and point (5,3): t = 0.5, giving 9. A segment of near-zero length uses t = 0, which is
        /// the distance to a.
        /// </summary>
        static float AcrossSquared(Vector3 a, Vector3 b, float x, float z)
        {
            float vx = b.x - a.x, vz = b.z - a.z, length = vx * vx + vz * vz;
            float t = length > 1e-8f ? Mathf.Clamp01(((x - a.x) * vx + (z - a.z) * vz) / length) : 0f;
            float dx = a.x + vx * t - x, dz = a.z + vz * t - z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Reports the instance's foot position, scaled height, seed, scaled allowance and wind
        /// shape for host-side wind work.
        /// </summary>
        public bool CopyWind(int handle, out CopyWindData wind)
        {
            wind = default;
            if (handle < 0 || handle >= instanceCount || owner[handle] is not Prototype prototype) return false;
            ref Instance instance = ref instances[handle];
            if ((instance.flags & 4u) != 0) return false;
            // Height and allowance are scaled by the instance's vertical scale.
            float lateral = new Vector3(instance.row0.y, instance.row1.y, instance.row2.y).magnitude;
            // With no set allowance the default is 4% of height, so a 10 m stage allows 0.4 before
            // scaling.
            float allowance = prototype.stage.windAllowance > 0
                ? prototype.stage.windAllowance
                : 0.04f * Mathf.Max(prototype.stage.height, 0.01f);
            // The reported height is unfloored stage height times the Y basis length, while the
            // shape itself uses the floored height.
            wind = new CopyWindData(new Vector3(instance.row0.w, instance.row1.w, instance.row2.w),
                prototype.stage.height * lateral, instance.seed, allowance * lateral, WindShape(prototype));
            return true;
        }

        /// <summary>Wind shape of a prototype from its species, height and crown spread.</summary>
        static Vector4 WindShape(Prototype prototype)
        {
            // The height is floored at 0.01 to match the draw data. The spread uses the same crown
            // radius as the draws.
            float height = Mathf.Max(prototype.stage.height, 0.01f);
            float spread = CanopyCrownRadius(prototype.stage);
            return SpeciesWind.Shape(SpeciesWind.SpeciesOf(prototype.species), height, spread);
        }

        static MaterialPropertyBlock GroundCoverMobileOff()
        {
            // One block is made once and reused by every ground cover group that has no species
            // block of its own.
            if (groundCoverMobileOff != null) return groundCoverMobileOff;
            var block = new MaterialPropertyBlock();
            block.SetFloat(MobileLeafOpticsOffId, 1f);
            groundCoverMobileOff = block;
            return block;
        }

        /// <summary>Ground cover groups whose mobile leaf optics are switched off.</summary>
        static bool IsNonTreeGroundCover(VegetationSpecies species)
        {
            // Membership is decided by exact match of the species group key against the three
            // listed keys.
            string key = SpeciesGroup(species);
            return key == "pohinahina" || key == "pao"
                || key == "ipomoea-pes-caprae";
        }

        /// <summary>
        /// Binds a 1×1×1 grid with zero minimum and zero inverse size as a global default. Shaders
        /// sampling the leaf light grid always have a texture bound, even when no grid has been
        /// built.
        /// </summary>
        static void EnsureLeafLightGridDefaults()
        {
            if (emptyLeafLightGrid == null)
            {
                // The texture is created only once and kept across scenes through its hide flags.
                // The global bindings below are reapplied on every call.
                emptyLeafLightGrid = new Texture3D(1, 1, 1, GraphicsFormat.R8G8_UNorm, TextureCreationFlags.None)
                {
                    name = "EmptyLeafLightGrid",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                emptyLeafLightGrid.SetPixelData(new byte[] { 0, 255 }, 0);
                emptyLeafLightGrid.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            Shader.SetGlobalTexture(LeafLightGridId, emptyLeafLightGrid);
            Shader.SetGlobalVector(LeafLightGridMinId, Vector4.zero);
            Shader.SetGlobalVector(LeafLightGridInvSizeId, Vector4.zero);
            // The grid is switched off by the "-leafLightGrid off" launch argument or on the
            // mobile quality tier.
            bool gridDisabled = LaunchArguments.Value("-leafLightGrid") == "off" || QualityTier.Mobile;
            Shader.SetGlobalFloat(VegLeafGridDisableId, gridDisabled ? 1f : 0f);
        }

        /// <summary>
        /// Property blocks are part of the group key, so any change here marks the layout for
        /// rebuild.
        /// </summary>
        public void SetSpeciesPropertyBlock(VegetationSpecies species, MaterialPropertyBlock block)
        {
            if (species == null) return;
            if (block == null)
            {
                // Removing a block dirties the layout only if the species actually had one.
                if (speciesPropertyBlocks.Remove(species)) layoutDirty = true;
                return;
            }
            // Setting the same block instance again is a no-op and does not force a rebuild.
            if (speciesPropertyBlocks.TryGetValue(species, out MaterialPropertyBlock previous) && previous == block)
                return;
            speciesPropertyBlocks[species] = block;
            layoutDirty = true;
        }

        // Buffers grow with headroom so ordinary additions do not rewrite the whole pool.
        void Replace(ref ComputeBuffer buffer, int count, int stride, string name)
        {
            // A buffer is kept when it is big enough and has the same stride, so shrinking never
            // reallocates.
            if (buffer != null && buffer.count >= count && buffer.stride == stride) return;
            ComputeBuffer previous = buffer;
            if (previous != null) retired.Add(previous);
            buffer = null;
            // Growth at least doubles the old count. Needing 150 from 100 gives 200, while a first
            // allocation uses the exact count.
            buffer = GpuAllocation.Check(new ComputeBuffer(
                Mathf.Max(count, previous != null ? previous.count * 2 : 0), stride) { name = name }, name);
        }

        /// <summary>
        /// The rebuild must come first, because UploadInstances does nothing while the layout is
        /// dirty.
        /// </summary>
        void Upload()
        {
            if (layoutDirty) RebuildLayout();
            UploadInstances();
        }

        void UploadInstances()
        {
            // While a rebuild is pending the dirty set stays intact for the next upload.
            if (layoutDirty) return;
            using var _ = PerfMarkers.VegetationUpload.Auto();
            // A buffer that is too small is replaced at exactly the array length and forces a full
            // upload. The old contents are not carried over.
            if (instanceBuffer == null || instanceBuffer.count < instances.Length)
            {
                if (instanceBuffer != null) retired.Add(instanceBuffer);
                instanceBuffer = null;
                instanceBuffer = GpuAllocation.Check(new ComputeBuffer(instances.Length, Marshal.SizeOf<Instance>())
                    { name = "Vegetation instances" }, "Vegetation instances");
                uploadAll = true;
            }
            if (uploadAll)
            {
                // The full path copies handles 0 up to instanceCount, as a range whose end is
                // excluded.
                if (instanceCount > 0) Upload(0, instanceCount);
            }
            else if (dirtyHandles.Count > 0 && scatter.Active)
            {
                // The scatter path copies only marked records and adds to the byte and run totals.
                foreach (int handle in dirtyHandles) scatter.Mark(handle);
                int copied = scatter.Flush(instances, instanceBuffer);
                UploadedBytes += (long)copied * scatter.RecordBytes;
                UploadedRuns++;
            }
            else if (dirtyHandles.Count > 0)
            {
                // Without runs, one copy covers the lowest to highest dirty handle. Dirty handles
                // 3 and 900 send 898 records.
                dirtyHandles.Sort();
                if (!UploadRuns)
                    Upload(dirtyHandles[0], dirtyHandles[dirtyHandles.Count - 1] + 1);
                else
                {
                    runs.Clear();
                    // With runs, handles closer than 8 apart merge into one copy. This trades a
                    // few clean records for fewer uploads.
                    Runs(dirtyHandles, 8, runs);
                    foreach ((int first, int last) in runs) Upload(first, last);
                }
            }
            // Dirty marks are cleared only after an upload path has run, so a handle can be marked
            // dirty again from the next frame.
            uploadAll = false;
            foreach (int handle in dirtyHandles) dirtyMark[handle] = false;
            dirtyHandles.Clear();
        }

        /// <summary>
        /// Records in which the GPU's copy table disagrees with the host's, or -1 if a renderer is not
        /// ready to answer because its layout is still dirty or it has no instance buffer.
        /// </summary>
        public static int MismatchedCopies()
        {
            int mismatched = 0;
            foreach (VegetationRenderer renderer in active)
            {
                // Renderers without instances are skipped and add no mismatches.
                if (renderer.instanceCount == 0) continue;
                // This check uploads first, which may rebuild the layout, so a pending change is
                // never counted as a mismatch.
                renderer.Upload();
                // One renderer that is not ready makes the whole answer -1, even if others were
                // already counted.
                if (renderer.layoutDirty || renderer.instanceBuffer == null) return -1;
                mismatched += InstanceScatter.Mismatches(renderer.instanceBuffer, renderer.instances, renderer.instanceCount);
            }
            return mismatched;
        }

        /// <summary>
        /// Groups sorted values into ranges [first, last) where the end is excluded. For {2,3,5,20}
        /// with gap 8, it gives (2,6) and (20,21), since 20 − 6 = 14 exceeds the gap. Duplicates
        /// merge, since their difference is at most the gap.
        /// </summary>
        public static void Runs(IReadOnlyList<int> sorted, int gap, List<(int first, int last)> into)
        {
            for (int i = 0; i < sorted.Count;)
            {
                int first = sorted[i], last = first + 1;
                while (++i < sorted.Count && sorted[i] - last <= gap) last = sorted[i] + 1;
                into.Add((first, last));
            }
        }
    }
}
