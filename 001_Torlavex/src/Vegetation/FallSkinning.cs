/*
 * Decides which vegetation species and level meshes take fall skinning, prepares their meshes for
 * compute access, and records the GPU pass that binds each vertex to a rig body. When a level
 * arrives, Prepare gives the vertex buffer raw access. While the CPU copy lasts, it also notes
 * per-mesh index blocks and an exact per-level vertex range. Range reads these back later; when
 * the exact reading is missing, it widens to the blocks or to a base-vertex tail. AppendRig packs
 * rigs into a float4 list, and RecordBind checks a mesh and queues the dispatch. BindVertex
 * computes and packs one vertex's bind on the CPU, and Unpack reverses that packing. All noted
 * state is static and keyed by mesh instance ID.
 */
using System;
using System.Collections.Generic;
using Torlavex.Vegetation.Fallen;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Skinning for fallen logs. When a level mesh arrives, its vertex buffer gets
    /// GraphicsBuffer.Target.Raw, and its index blocks and vertex range are noted
    /// while the CPU copy is still there. A compute kernel later binds each vertex
    /// to a body of the log's rig.
    /// </summary>
    public static class FallSkinning
    {
        /// <summary>Species that skin their logs. Any species named by -logTestPose
        /// is added.</summary>
        public static readonly HashSet<string> Species = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Static field initializers run in textual order before this body, so TestPoseSpecies has
        /// already been read from the launch arguments here, even though it is declared below.
        /// </summary>
        static FallSkinning()
        {
            if (TestPoseSpecies != null) Species.UnionWith(TestPoseSpecies);
        }

        /// <summary>Set by -skinnedMeshesArriveGpuOnly outside the editor: prepared
        /// meshes drop their CPU copy.</summary>
        public static readonly bool ArriveGpuOnly =
            !Application.isEditor && Torlavex.LaunchArguments.Has("-skinnedMeshesArriveGpuOnly");

        /// <summary>Species named by -logTestPose, comma separated.</summary>
        public static readonly string[] TestPoseSpecies =
            LaunchArguments.Value("-logTestPose")?.Split(',', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// A packed bind gives each body field 11 bits (0 to 2047). The top value is kept as the
        /// NoBody marker, and Unpack also uses it as the 11-bit mask.
        /// </summary>
        public const int MaxBodies = 2047;
        public const uint NoBody = MaxBodies;

        /// <summary>The bind weight's step: 10 bits across a 0.5 weight range.</summary>
        public const float WeightStep = 1f / 2046;

        /// <summary>
        /// Checks against the launch-time Species set.
        /// </summary>
        public static bool Skins(VegetationSpecies species)
            => Skins(species, Species);

        /// <summary>Whether a species skins against an explicit set of skinning
        /// keys: its group, or its key without the "plant-" prefix.</summary>
        public static bool Skins(VegetationSpecies species, ICollection<string> skinned)
        {
            // A null or empty set skins nothing.
            if (species == null || skinned == null || skinned.Count == 0) return false;
            if (skinned.Contains(VegetationRenderer.SpeciesGroup(species))) return true;
            // Example: with "cocos-nucifera" in the set, a species keyed "plant-cocos-nucifera"
            // matches after dropping its six-character prefix, even when its group does not match.
            return species.key != null && species.key.StartsWith("plant-", StringComparison.Ordinal)
                && skinned.Contains(species.key.Substring(6));
        }

        /// <summary>Whether a level mesh, named by its asset path, belongs to a
        /// skinning species.</summary>
        public static bool SkinsNearLevel(string path)
            => SkinsNearLevel(path, Species);

        /// <summary>Whether a level mesh path names a species in the collection: the
        /// file name before its '@' must be "plant-" and the species key.</summary>
        public static bool SkinsNearLevel(string path, ICollection<string> skinned)
        {
            if (skinned == null || skinned.Count == 0 || string.IsNullOrEmpty(path)) return false;
            // LastIndexOf returns -1 when there is no slash, so the whole path is taken as the
            // file name.
            string file = path.Substring(path.LastIndexOf('/') + 1);
            int at = file.IndexOf('@');
            // A missing '@' (-1) or one at the start (0) leaves no prefixed name to check.
            if (at <= 0) return false;
            string prefixed = file.Substring(0, at);
            // Example: ".../plant-cocos-nucifera@2" gives "plant-cocos-nucifera", and
            // "cocos-nucifera" is looked up.
            return prefixed.StartsWith("plant-", StringComparison.Ordinal)
                && skinned.Contains(prefixed.Substring(6));
        }

        /// <summary>Prepares a level's mesh from its Lod when the group arrives.</summary>
        public static void Prepare(VegetationSpecies.Lod lod)
        {
            // A level without a mesh has nothing to prepare.
            if (lod?.mesh == null) return;
            var mesh = lod.mesh;
            // Under -skinnedMeshesArriveGpuOnly the CPU copy is released first. From here on the
            // mesh reads as not readable, and every readable check below takes its non-readable
            // branch.
            if (ArriveGpuOnly && mesh.isReadable) mesh.UploadMeshData(true);
            // The compute kernel reads the vertex buffer by byte address, which needs the Raw
            // target. A buffer that already has it is left as is.
            if ((mesh.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
            {
                // Returning here also skips NoteBlocks and NoteRange, so Range for such a mesh
                // falls back to its base-vertex tail.
                if (!mesh.isReadable)
                {
                    // Logged once per mesh.
                    if (gpuOnlyMeshes.Add(mesh.GetInstanceID()))
                        Debug.LogWarning("Fall skinning: " + mesh.name
                            + " has no CPU copy and no raw access when a skinned species prepares it, so"
                            + " its vertex buffer keeps its target (a new target would replace the buffer"
                            + " with one Unity cannot fill, tf-lprml), and its posed logs turn as one"
                            + " piece. A phone build keeps the meshes of skinned species readable"
                            + " (MobileTextures.MakeGpuOnly).");
                    return;
                }
                // Adds raw access alongside the targets the buffer already has.
                mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            }
            // reportedMeshes is shared with Range's fallback log, so a mesh logs at most one of
            // the two messages. A mesh whose blocks were noted earlier, while still readable,
            // stays quiet, because Range can widen from those blocks.
            if (!mesh.isReadable && !blocks.ContainsKey(mesh.GetInstanceID())
                && reportedMeshes.Add(mesh.GetInstanceID()))
                Debug.Log("Fall skinning: " + mesh.name + " has no CPU copy when a skinned"
                    + " species prepares it (loaded earlier by a species FallSkinning.Species"
                    + " did not name, or from a bundle without it), so its levels bind from their"
                    + " lowest base vertex to the mesh's end.");
            // Both steps return at once for a non-readable mesh. Blocks are noted once per mesh
            // and ranges once per level key.
            NoteBlocks(mesh);
            NoteRange(lod);
        }

        /// <summary>
        /// For every run of IndexBlock index entries, notes the lowest and highest raw index,
        /// without base vertex; Range adds each part's base vertex when it reads them back. Only
        /// the first mesh in the acquired data is read.
        /// </summary>
        private static void NoteBlocks(Mesh mesh)
        {
            int key = mesh.GetInstanceID();
            if (!mesh.isReadable || blocks.ContainsKey(key)) return;
            using (Mesh.MeshDataArray data = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                // half is true for 32-bit indices, which are read as int; 16-bit indices are read
                // as ushort.
                bool half = data[0].indexFormat == IndexFormat.UInt32;
                var indices16 = half ? default : data[0].GetIndexData<ushort>();
                var indices32 = half ? data[0].GetIndexData<int>() : default;
                int count = half ? indices32.Length : indices16.Length;
                // Blocks round up: 300 indices give (300 + 127) / 128 = 3 blocks, covering entries
                // 0 to 127, 128 to 255 and 256 to 299. An empty index buffer gives none.
                int blocks = (count + IndexBlock - 1) / IndexBlock;
                var minima = new int[blocks];
                var maxima = new int[blocks];
                for (int b = 0; b < blocks; b++)
                {
                    int lowest = int.MaxValue, highest = int.MinValue;
                    for (int i = b * IndexBlock, end = Mathf.Min(count, i + IndexBlock); i < end; i++)
                    {
                        int v = half ? indices32[i] : indices16[i];
                        if (v < lowest) lowest = v;
                        if (v > highest) highest = v;
                    }
                    minima[b] = lowest;
                    maxima[b] = highest;
                }
                // The local int blocks shadows the field, so the dictionary is named through the
                // class.
                FallSkinning.blocks[key] = (minima, maxima);
            }
        }

        /// <summary>
        /// Keys a level by its mesh and by its first part's index start and base vertex, with 0 for
        /// a missing or empty array, so levels sharing one mesh get separate entries.
        /// </summary>
        private static (int mesh, int firstIndex, int baseVertex) KeyOf(VegetationSpecies.Lod lod)
            => (lod.mesh.GetInstanceID(),
                lod.indexStart is { Length: > 0 } starts ? starts[0] : 0,
                lod.baseVertex is { Length: > 0 } bases ? bases[0] : 0);

        /// <summary>
        /// Reads the exact vertex range that one level's parts touch and stores it as (first,
        /// count) under the level's key. It runs once per key, and only while the mesh is readable.
        /// </summary>
        private static void NoteRange(VegetationSpecies.Lod lod)
        {
            var mesh = lod.mesh;
            if (!mesh.isReadable || lod.indexCount == null || lod.indexStart == null
                || lod.baseVertex == null) return;
            var key = KeyOf(lod);
            if (ranges.ContainsKey(key)) return;
            int lowest = int.MaxValue, highest = -1;
            using (Mesh.MeshDataArray data = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                bool half = data[0].indexFormat == IndexFormat.UInt32;
                var indices16 = half ? default : data[0].GetIndexData<ushort>();
                var indices32 = half ? data[0].GetIndexData<int>() : default;
                int count = half ? indices32.Length : indices16.Length;
                for (int g = 0; g < lod.indexCount.Length; g++)
                {
                    // Each part's index window is clipped to the buffer, so a start below 0, or a
                    // count running past the end, reads only the entries that exist.
                    for (int i = Mathf.Max(0, lod.indexStart[g]),
                             end = Mathf.Min(lod.indexStart[g] + lod.indexCount[g], count); i < end; i++)
                    {
                        // Indices are relative to their part's base vertex, so it is added per
                        // part.
                        int index = (half ? indices32[i] : indices16[i]) + lod.baseVertex[g];
                        if (index < lowest) lowest = index;
                        if (index > highest) highest = index;
                    }
                }
            }
            // If no index was read, highest stays -1 and nothing is stored, so Range falls through
            // to its other readings. Example: a part with indices 10 to 20 and base vertex 100
            // covers vertices 110 to 120, stored as (110, 11).
            if (highest >= lowest) ranges[key] = (lowest, highest - lowest + 1);
        }

        /// <summary>The vertex range this level's indices cover: the exact reading
        /// noted at preparation, else the union over the tabulated index blocks,
        /// else the lowest base vertex of the level's parts to the mesh's end,
        /// logged once per mesh.</summary>
        public static bool Range(VegetationSpecies.Lod lod, out int first, out int count)
        {
            // Failing returns leave both outputs at 0.
            first = 0; count = 0;
            if (lod?.mesh == null) return false;
            // First choice: the exact reading from NoteRange, or a blocked reading cached by an
            // earlier call.
            if (lod.indexStart != null && ranges.TryGetValue(KeyOf(lod), out var reading))
            {
                (first, count) = reading;
                return count > 0;
            }
            // The blocked reading: the union of the blocks the level's index
            // ranges touch, tabulated while the mesh was still readable.
            if (lod.indexStart != null && lod.indexCount != null && lod.baseVertex != null
                && blocks.TryGetValue(lod.mesh.GetInstanceID(), out var tables))
            {
                int low = int.MaxValue, high = -1;
                for (int g = 0; g < lod.indexCount.Length && g < lod.indexStart.Length
                    && g < lod.baseVertex.Length; g++)
                {
                    // Parts with no indices add no blocks.
                    int reported = lod.indexCount[g];
                    if (reported <= 0) continue;
                    // Example: a part starting at index 200 with 100 entries spans entries 200 to
                    // 299, which is blocks 200 / 128 = 1 to 299 / 128 = 2. lastBlock is also held
                    // within the table's length.
                    int firstBlock = Mathf.Max(0, lod.indexStart[g] / IndexBlock);
                    int lastBlock = Mathf.Min(tables.first.Length - 1,
                        (lod.indexStart[g] + reported - 1) / IndexBlock);
                    for (int b = firstBlock; b <= lastBlock; b++)
                    {
                        // Block minima and maxima are raw indices, so the part's base vertex is
                        // added. A block shared with another part can widen the result past this
                        // level's own vertices.
                        low = Mathf.Min(low, tables.first[b] + lod.baseVertex[g]);
                        high = Mathf.Max(high, tables.last[b] + lod.baseVertex[g]);
                    }
                }
                // The union is clamped to the mesh's vertices.
                low = Mathf.Max(low, 0);
                high = Mathf.Min(high, lod.mesh.vertexCount - 1);
                if (high >= low)
                {
                    first = low;
                    int tabulated = high - low + 1;
                    // The blocked reading is cached under the level key, so later calls return it
                    // from the first check.
                    ranges[KeyOf(lod)] = (first, count = tabulated);
                    return true;
                }
            }
            // Last choice: int.MaxValue marks that no part has been seen. The lowest base vertex
            // among parts with indices, or with no count to check, starts a range that runs to the
            // mesh's end.
            first = int.MaxValue;
            if (lod.baseVertex != null)
                for (int g = 0; g < lod.baseVertex.Length; g++)
                    if (lod.indexCount == null || g >= lod.indexCount.Length
                        || lod.indexCount[g] > 0) first = Mathf.Min(first, lod.baseVertex[g]);
            if (first == int.MaxValue) first = 0;
            // Clamping to vertexCount rather than vertexCount - 1 lets first equal the end, which
            // gives count 0 and a false return.
            first = Mathf.Clamp(first, 0, lod.mesh.vertexCount);
            count = lod.mesh.vertexCount - first;
            // This reading is not cached and is recomputed on every call, but the shared
            // reportedMeshes set limits its log to once per mesh.
            if (reportedMeshes.Add(lod.mesh.GetInstanceID()))
                Debug.Log($"Fall skinning: {lod.mesh.name} was not prepared while it had"
                    + $" its CPU copy, so its binding covers vertices {first} to"
                    + $" {lod.mesh.vertexCount}.");
            return count > 0;
        }

        /// <summary>
        /// Vertex range per level key (see KeyOf), filled by NoteRange and by Range's blocked
        /// reading.
        /// </summary>
        private static readonly Dictionary<(int mesh, int firstIndex, int baseVertex), (int first, int count)> ranges = new();
        // Per mesh, per index block: the lowest and highest vertex its indices
        // read, from the CPU copy while the mesh still had one.
        private static readonly Dictionary<int, (int[] first, int[] last)> blocks = new();
        /// <summary>Index entries per tabulated block.</summary>
        public const int IndexBlock = 128;
        /// <summary>
        /// Meshes that have already logged a missing-CPU-copy message from Prepare or Range.
        /// </summary>
        private static readonly HashSet<int> reportedMeshes = new();
        /// <summary>
        /// Meshes that have already logged Prepare's warning for having neither a CPU copy nor raw
        /// access.
        /// </summary>
        private static readonly HashSet<int> gpuOnlyMeshes = new();

        /// <summary>
        /// Buffer property IDs are looked up once; RecordBind sets its integer and vector
        /// parameters by name.
        /// </summary>
        private static readonly int BindPositionsId = Shader.PropertyToID("_BindPositions");
        private static readonly int BindPhasesId = Shader.PropertyToID("_BindPhases");
        private static readonly int BindOutId = Shader.PropertyToID("_BindOut");
        private static readonly int FallRigsId = Shader.PropertyToID("_VegFallRigs");

        /// <summary>Float4 rows AppendRig writes per body.</summary>
        public const int RigFloat4sPerBody = 3;

        /// <summary>A vertex's bind: the nearest body of its own phase, else the
        /// first rider of its phase, else the nearest body of any phase. Away from
        /// the body's middle it leans toward the previous or next body, weighted by
        /// its distance from the middle. Packed as body, toward body (11 bits each)
        /// and weight steps (10 bits).</summary>
        public static uint BindVertex(Fallen.FallBindRig rig, Vector3 p, ushort phase)
        {
            // First pass: the nearest capsule among bodies of the vertex's own phase. Distances
            // are negative inside a capsule, so the deepest body wins. Ties keep the lower index
            // because the test is strict.
            int body = -1;
            float nearest = float.MaxValue;
            float along = 0f;
            for (int k = 0; k < rig.BodyCount; k++)
            {
                if (rig.phase[k] != phase) continue;
                float distance = CapsuleDistance(rig, k, p, out float t);
                if (distance < nearest)
                {
                    nearest = distance;
                    body = k;
                    along = t;
                }
            }
            // A vertex bound through a rider takes no lean toward a neighbour.
            bool rider = false;
            // Second pass, only when no body shares the phase: the first rider of that phase whose
            // body index is in range.
            if (body < 0 && rig.riderPhase != null)
            {
                for (int k = 0; k < rig.riderPhase.Length; k++)
                {
                    if (rig.riderPhase[k] == phase && rig.riderBody[k] >= 0 && rig.riderBody[k] < rig.BodyCount)
                    {
                        body = rig.riderBody[k];
                        rider = true;
                        break;
                    }
                }
            }
            // Third pass: the nearest body of any phase. nearest is still float.MaxValue here,
            // because the first pass found nothing.
            if (body < 0)
            {
                for (int k = 0; k < rig.BodyCount; k++)
                {
                    float distance = CapsuleDistance(rig, k, p, out float t);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        body = k;
                        along = t;
                    }
                }
            }
            // A rig with no bodies leaves body at -1, which falls back to body 0.
            if (body < 0) body = 0;
            uint toward = NoBody;
            float weight = 0f;
            if (!rider)
            {
                // along is where the vertex projects onto the body's axis. The first half leans
                // toward previous and the second toward next, with a weight growing from 0 at the
                // middle to 0.5 at either end.
                int neighbour = along < 0.5f ? rig.previous[body] : rig.next[body];
                if (neighbour >= 0 && neighbour < rig.BodyCount && neighbour != body)
                {
                    toward = (uint)neighbour;
                    weight = along < 0.5f ? 0.5f - along : along - 0.5f;
                }
            }
            // Example: along 0.9 gives weight 0.4, and 0.4 / (1 / 2046) = 818.4 rounds to 818
            // steps. A weight of 0.5 gives 1023, the 10-bit maximum.
            uint steps = (uint)Mathf.Clamp(Mathf.RoundToInt(weight / WeightStep), 0, 1023);
            // A weight that rounds to zero steps drops the neighbour, so a vertex near the middle
            // packs NoBody as its toward body.
            if (steps == 0) toward = NoBody;
            // Bits 0 to 10 hold body, 11 to 21 toward and 22 to 31 steps: body 5 toward 6 with 818
            // steps packs as 5 | 6 << 11 | 818 << 22.
            return (uint)body | toward << 11 | steps << 22;
        }

        /// <summary>Distance from a point to a body's capsule surface, and where
        /// along the capsule's axis (0 to 1) it is nearest.</summary>
        private static float CapsuleDistance(Fallen.FallBindRig rig, int k, Vector3 p, out float t)
        {
            Vector3 start = rig.start[k];
            Vector3 axis = rig.end[k] - start;
            // Projects p onto the segment and clamps to its ends. The 1e-12 floor keeps a
            // zero-length body from dividing by zero, giving t = 0 and a sphere around start.
            t = Mathf.Clamp01(Vector3.Dot(p - start, axis) / Mathf.Max(axis.sqrMagnitude, 1e-12f));
            // Subtracting the radius makes points inside the capsule negative.
            return (start + axis * t - p).magnitude - rig.radius[k];
        }

        /// <summary>Unpacks a bind the way BindVertex packs it.</summary>
        public static (int body, int toward, float weight) Unpack(uint binding)
        {
            // Both body fields are masked to 11 bits, and steps times WeightStep gives the weight
            // back, with 1023 steps being 0.5. A toward of 2047 is NoBody.
            return ((int)(binding & MaxBodies), (int)((binding >> 11) & MaxBodies),
                (binding >> 22) * WeightStep);
        }

        /// <summary>Writes one rig at the list's end: RigFloat4sPerBody rows per
        /// body (start and radius, end and phase, previous and next body), then
        /// one row per rider. Returns the rig's start.</summary>
        public static int AppendRig(List<Vector4> into, Fallen.FallBindRig rig)
        {
            // Integers are stored as their bit pattern in a float lane, so the exact value
            // survives and can be read back as an int.
            static float Bits(int value) => BitConverter.Int32BitsToSingle(value);
            // The returned start is the list's count before writing. Example: a rig of 4 bodies
            // and 2 riders appended to a 10-row list returns 10 and adds 4 * 3 + 2 = 14 rows.
            int at = into.Count;
            for (int k = 0; k < rig.BodyCount; k++)
            {
                into.Add(new Vector4(rig.start[k].x, rig.start[k].y, rig.start[k].z, rig.radius[k]));
                into.Add(new Vector4(rig.end[k].x, rig.end[k].y, rig.end[k].z, Bits(rig.phase[k])));
                into.Add(new Vector4(Bits(rig.previous[k]), Bits(rig.next[k]), 0, 0));
            }
            // The riders: their phase and body.
            for (int k = 0; k < (rig.riderPhase?.Length ?? 0); k++)
                into.Add(new Vector4(Bits(rig.riderPhase[k]), Bits(rig.riderBody[k]), 0f, 0f));
            return at;
        }

        /// <summary>Records one mesh's bind dispatch into a command buffer. Null
        /// when it was recorded, else why the mesh cannot take the pass.</summary>
        public static string RecordBind(CommandBuffer commands, ComputeShader cull, int kernel,
            Mesh mesh, int first, int count, Vector4 fitScale, Vector4 fitOffset,
            Fallen.FallBindRig rig, ComputeBuffer rigs, int rigAt,
            ComputeBuffer output, int at, List<GraphicsBuffer> handles)
        {
            // Checks run in order and the first failure is returned, so nothing is recorded for a
            // mesh that fails any of them.
            if (mesh == null) return "its mesh is gone";
            if (cull == null || kernel < 0) return "the cull compute shader has no Bind kernel";
            if ((mesh.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
                return "its vertex buffer has no raw access: add " + rig.species
                    + " to FallSkinning.Species before the species loads";
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)
                || mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32
                || mesh.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
                return "its positions are not 32-bit float xyz";
            // A mesh without UV1 gets UInt8 here, so it fails the format check below.
            var format = mesh.HasVertexAttribute(VertexAttribute.TexCoord1)
                ? mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord1)
                : VertexAttributeFormat.UInt8;
            if (mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord1) != 4
                || (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16))
                return "its UV1 (wind and branch phase) is not 4 half or full floats";
            if (first < 0 || count <= 0 || first + count > mesh.vertexCount)
                return $"vertices {first} to {first + count} are not in its {mesh.vertexCount}";
            // One thread per vertex, in groups of 64 capped at 65535 groups, allows at most 65535
            // * 64 = 4,194,240 vertices per dispatch.
            if ((count + 63) / 64 > 65535)
                return $"{count} vertices are more than one dispatch covers";
            // The binding buffer is written from entry at, for count entries.
            if (at < 0 || at + count > output.count)
                return $"the binding buffer holds {output.count} entries, not {at + count}";
            int positions = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            int phases = mesh.GetVertexAttributeStream(VertexAttribute.TexCoord1);
            var positionBuffer = mesh.GetVertexBuffer(positions);
            // When positions and UV1 share a stream, one buffer is fetched and bound to both
            // slots.
            var phaseBuffer = phases == positions ? positionBuffer : mesh.GetVertexBuffer(phases);
            // Each GetVertexBuffer call returns a new GraphicsBuffer that must be disposed. They
            // are collected in handles to be released after the recorded commands have run.
            handles.Add(positionBuffer);
            if (phaseBuffer != positionBuffer) handles.Add(phaseBuffer);
            bool half = format == VertexAttributeFormat.Float16;
            commands.SetComputeBufferParam(cull, kernel, BindPositionsId, positionBuffer);
            commands.SetComputeBufferParam(cull, kernel, BindPhasesId, phaseBuffer);
            commands.SetComputeBufferParam(cull, kernel, FallRigsId, rigs);
            commands.SetComputeBufferParam(cull, kernel, BindOutId, output);
            commands.SetComputeIntParam(cull, "_BindFirst", first);
            commands.SetComputeIntParam(cull, "_BindCount", count);
            commands.SetComputeIntParam(cull, "_BindAt", at);
            commands.SetComputeIntParam(cull, "_BindPositionStride",
                mesh.GetVertexBufferStride(positions));
            commands.SetComputeIntParam(cull, "_BindPositionOffset",
                mesh.GetVertexAttributeOffset(VertexAttribute.Position));
            commands.SetComputeIntParam(cull, "_BindPhaseStride",
                mesh.GetVertexBufferStride(phases));
            // The offset moves to UV1's fourth component: three halves take 6 bytes and three
            // floats take 12.
            commands.SetComputeIntParam(cull, "_BindPhaseOffset",
                mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord1) + (half ? 6 : 12));
            commands.SetComputeIntParam(cull, "_BindPhaseHalf", half ? 1 : 0);
            commands.SetComputeIntParam(cull, "_BindRigAt", rigAt);
            commands.SetComputeIntParam(cull, "_BindBodyCount", rig.BodyCount);
            commands.SetComputeIntParam(cull, "_BindRiderCount", rig.riderPhase?.Length ?? 0);
            commands.SetComputeVectorParam(cull, "_BindFitScale", fitScale);
            commands.SetComputeVectorParam(cull, "_BindFitOffset", fitOffset);
            // Groups round up: 1000 vertices give (1000 + 63) / 64 = 16 groups.
            commands.DispatchCompute(cull, kernel, (count + 63) / 64, 1, 1);
            return null;
        }
    }
}
