/*
 * Measures where the game's memory goes and reports it. Take builds a Report by sizing every live
 * Unity texture, render target, mesh and audio clip, plus buffers listed by GpuAllocation. It
 * labels textures and meshes with the owner that Owners resolves, and reads the OS footprint and
 * Unity's profiler counters. Each Item goes through Category.Add, which keeps the per-kind totals
 * and per-owner sums. Log then prints Summary and TopLines and writes Json to a file. The profiler
 * recorders are shared static state: Start opens them at launch when requested, and
 * EnsureRecorders reopens any that are missing before a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

namespace Torlavex
{
    /// <summary>Finds who is holding memory. Every live Unity texture, render target, mesh, checked GPU buffer and audio clip is sized and grouped by its owner, next to the OS footprint of the process and Unity's own memory counters. The summary and the largest holders go to the log, and the same data is written as JSON. The counters are recorded from launch when <c>-memoryReport</c> or <c>-perfLog</c> is given, or on a mobile quality tier.</summary>
    public static class MemoryReport
    {
        /// <summary>The game's world as JSON, supplied by the client; with -memoryWorldCopy a second copy of it is made once to measure what it costs, and the counts are left at zero otherwise.</summary>
        public static Func<JObject> World;

        /// <summary>The client's site object, handed to the memory roots walk when that is requested.</summary>
        public static object Site;

        /// <summary>
        /// Field order and widths follow the Windows process memory counters layout with the
        /// trailing private-usage field, so the native call can fill it in place; the nuint fields
        /// follow the pointer width of the process.
        /// </summary>
        private struct ProcessMemoryCounters
        {
            public uint cb, PageFaultCount;
            public nuint PeakWorkingSetSize, WorkingSetSize;
            public nuint QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage;
            public nuint QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage;
            public nuint PagefileUsage, PeakPagefileUsage;
            public nuint PrivateUsage;
        }
        /// <summary>
        /// Returns the pseudo handle for the calling process, which needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
        /// <summary>
        /// The counters struct is passed by reference with its size, and the call reports false
        /// when it cannot fill it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")] private static extern bool GetProcessMemoryInfo(nint process, ref ProcessMemoryCounters counters, uint size);

        /// <summary>
        /// The same flag also gates Mark and is one of the three conditions that start the
        /// recorders at launch.
        /// </summary>
        public static bool Requested => LaunchArguments.Has("-memoryReport");
        /// <summary>
        /// Default recorders are not Valid until StartRecorder opens them, which is why Take falls
        /// back to Profiler totals or zero for any recorder that is not running.
        /// </summary>
        private static ProfilerRecorder totalUsed, totalReserved, gcUsed, gcReserved, gfxUsed, gfxReserved;
        static ProfilerRecorder systemUsed;

        /// <summary>
        /// Runs once before the first scene loads; outside play mode, or with no flag and no mobile
        /// tier, nothing is recorded until a snapshot or marker asks for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Start()
        {
            if (!Application.isPlaying || (!Requested && !QualityTier.Mobile && !LaunchArguments.Has("-perfLog"))) return;
            EnsureRecorders();
        }

        /// <summary>
        /// Safe to call repeatedly, since StartRecorder skips any recorder that is already running,
        /// so Take and Mark both call it first.
        /// </summary>
        static void EnsureRecorders()
        {
            StartRecorder(ref totalUsed, "Total Used Memory"); StartRecorder(ref totalReserved, "Total Reserved Memory");
            StartRecorder(ref gcUsed, "GC Used Memory"); StartRecorder(ref gcReserved, "GC Reserved Memory");
            StartRecorder(ref gfxUsed, "Gfx Used Memory"); StartRecorder(ref gfxReserved, "Gfx Reserved Memory");
            StartRecorder(ref systemUsed, "System Used Memory");
        }

        /// <summary>
        /// Capacity 1 keeps only the newest sample, which is all LastValue needs; a recorder that
        /// is already valid is left untouched so its state is not lost.
        /// </summary>
        internal static void StartRecorder(ref ProfilerRecorder recorder, string name)
        {
            if (!recorder.Valid)
                recorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, name, 1, ProfilerRecorderOptions.Default);
        }

        // The process's private bytes as the OS reports them (GetProcessMemoryInfo PrivateUsage), or -1 when the call fails.
        static long TorlavexPhysFootprint()
        {
            // cb must hold the struct size before the call, because the native side reads it to
            // decide how much to fill.
            var counters = new ProcessMemoryCounters { cb = (uint)Marshal.SizeOf<ProcessMemoryCounters>() };
            if (!GetProcessMemoryInfo(GetCurrentProcess(), ref counters, counters.cb)) return -1;
            // Widened through ulong so the pointer-sized count converts without a sign change.
            return (long)(ulong)counters.PrivateUsage;
        }

        static long TorlavexAvailableMemory() => -1;

        /// <summary>The OS private footprint of this process, and how much more the OS would allow; -1 when not known.</summary>
        public static long Footprint()
        {
            // The try turns any failure to reach the native call, such as on a platform without
            // that library, into the -1 that Mb prints as "not reported".
            try { return TorlavexPhysFootprint(); } catch (Exception) { return -1; }
        }
        public static long Available()
        {
            try { return TorlavexAvailableMemory(); } catch (Exception) { return -1; }
        }

        /// <summary>
        /// Logs nothing unless a positive allowance is known; the sizes are shifted right by 20 to
        /// give whole MB.
        /// </summary>
        public static void LogCeiling(string when)
        {
            var available = Available();
            if (available <= 0) return;
            var footprint = Footprint();
            Debug.Log($"Memory ceiling {when}: footprint {footprint >> 20} MB + available {available >> 20} MB = {(footprint + available) >> 20} MB "
                + $"({SystemInfo.deviceModel}, {SystemInfo.systemMemorySize} MB, tier {MemoryTier.Current}).");
        }

        /// <summary>Bytes a mip range takes, computed from the real dimensions and format: summed per mip, each side floored at 1 texel, with a volume's depth reduced per mip too; otherwise depth counts layers, each a full chain.</summary>
        static long MipChain(int width, int height, int depth, UnityEngine.Experimental.Rendering.GraphicsFormat format, int first, int count, bool volume)
        {
            // The loop runs from the first mip up to the count, not for count mips. For example, a
            // 256x128 RGBA8 chain of 3 mips from 0 sums 131072 + 32768 + 8192 = 172032 bytes. For
            // layered textures each mip is multiplied by the layer count, while a volume instead
            // shrinks its depth with each mip.
            long bytes = 0;
            for (var mip = first; mip < count; mip++)
            {
                var w = Math.Max(1, width >> mip);
                var h = Math.Max(1, height >> mip);
                var d = volume ? Math.Max(1, depth >> mip) : 1;
                bytes += (long)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipmapSize(w, h, d, format) * (volume ? 1 : depth);
            }
            return bytes;
        }

        /// <summary>The GPU bytes a texture occupies from its first loaded mip, the CPU copy of the full chain when the texture is readable, and that first mip. For a 2D texture the first mip is the larger of its mipmap limit and, when streaming, its loaded level; array textures use their mipmap limit. Faces of a cubemap are six layers.</summary>
        public static (long bytes, long cpuBytes, int firstMip) TextureBytes(Texture texture)
        {
            // A texture with no graphics format cannot be sized, so it reports zeros and Take
            // skips it.
            var format = texture.graphicsFormat;
            if (format == UnityEngine.Experimental.Rendering.GraphicsFormat.None) return (0, 0, 0);
            var width = texture.width;
            var height = texture.height;
            // Floored at 1 so a texture with no mipmaps still counts its base level, and so the
            // clamp below has a valid upper bound.
            var mipCount = Math.Max(1, texture.mipmapCount);
            var layers = 1;
            var firstMip = 0;
            var volume = false;
            switch (texture)
            {
                // A streamed texture with no loaded level yet reports a negative level, which the
                // inner Max turns into 0. A limit of 1 with a loaded level of 2 gives first mip 2.
                case Texture2D t2: firstMip = Math.Max(t2.activeMipmapLimit, t2.streamingMipmaps ? Math.Max(0, t2.loadedMipmapLevel) : 0); break;
                case Texture2DArray array: layers = array.depth; firstMip = array.activeMipmapLimit; break;
                case Texture3D t3: layers = t3.depth; volume = true; break;
                case Cubemap _: layers = 6; break;
                case CubemapArray cubes: layers = 6 * cubes.cubemapCount; break;
            }
            // Keeps the start inside the chain, so MipChain always sums at least one mip.
            firstMip = Mathf.Clamp(firstMip, 0, mipCount - 1);
            var gpu = MipChain(width, height, layers, format, firstMip, mipCount, volume);
            // A readable texture keeps its full chain on the CPU, from mip 0, whatever mips the
            // GPU holds.
            var cpu = texture.isReadable ? MipChain(width, height, layers, format, 0, mipCount, volume) : 0;
            return (gpu, cpu, firstMip);
        }

        /// <summary>
        /// Bytes per texel for the depth or depth-stencil format; None contributes nothing, and any
        /// other format is counted at 4.
        /// </summary>
        static int DepthBytes(UnityEngine.Experimental.Rendering.GraphicsFormat format) => format switch
        {
            UnityEngine.Experimental.Rendering.GraphicsFormat.None => 0,
            UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat_S8_UInt => 5,
            UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm_S8_UInt => 4,
            UnityEngine.Experimental.Rendering.GraphicsFormat.D16_UNorm => 2,
            UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm => 4,
            UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat => 4,
            UnityEngine.Experimental.Rendering.GraphicsFormat.S8_UInt => 1,
            _ => 4,
        };

        /// <summary>Bytes a live render target holds: its colour buffer with its mip chain, and its depth or depth-stencil buffer, both multiplied by the sample count. A memoryless buffer adds nothing, so zero when the target is not created or all its buffers are memoryless.</summary>
        public static long RenderTextureBytes(RenderTexture texture)
        {
            // Targets that are not created, and memoryless buffers, hold no storage, and a 0 total
            // is what makes Take drop them from the list.
            if (!texture.IsCreated()) return 0;
            var memoryless = texture.memorylessMode;
            var samples = (memoryless & RenderTextureMemoryless.MSAA) != 0 ? 1 : Math.Max(1, texture.antiAliasing);
            var depth = texture.dimension switch
            {
                UnityEngine.Rendering.TextureDimension.Tex3D => Math.Max(1, texture.volumeDepth),
                UnityEngine.Rendering.TextureDimension.Cube => 6,
                UnityEngine.Rendering.TextureDimension.Tex2DArray => Math.Max(1, texture.volumeDepth),
                _ => 1,
            };
            // The colour chain is multiplied by the sample count. The depth buffer is counted for
            // the base level and one layer only, also multiplied by samples. For example, a
            // 1920x1080 target with a D24_UNorm_S8_UInt format and 4x MSAA adds 1920 * 1080 * 4 *
            // 4 = 33177600 bytes.
            long bytes = 0;
            if (texture.graphicsFormat != UnityEngine.Experimental.Rendering.GraphicsFormat.None && (memoryless & RenderTextureMemoryless.Color) == 0)
                bytes += MipChain(texture.width, texture.height, depth, texture.graphicsFormat,
                    0, texture.useMipMap ? Math.Max(1, texture.mipmapCount) : 1, texture.dimension == UnityEngine.Rendering.TextureDimension.Tex3D) * samples;
            if ((memoryless & RenderTextureMemoryless.Depth) == 0)
                bytes += (long)texture.width * texture.height * DepthBytes(texture.depthStencilFormat) * samples;
            return bytes;
        }

        /// <summary>Bytes a mesh's geometry occupies: the vertex streams at the stride Unity reports for each, and the indices at their own size (16 or 32 bits), plus the further CPU copy the engine keeps when the mesh is readable.</summary>
        public static (long bytes, long cpuBytes) MeshBytes(Mesh mesh)
        {
            // Each vertex stream has its own stride, so the streams are summed separately rather
            // than counted as one interleaved buffer.
            long vertices = 0;
            for (var stream = 0; stream < mesh.vertexBufferCount; stream++)
                vertices += (long)mesh.GetVertexBufferStride(stream) * mesh.vertexCount;
            // Takes the furthest index any submesh reaches instead of adding up counts, so
            // submeshes that share a range are not counted twice. For example, 0+300 and 300+150
            // give 450 indices, which is 900 bytes at 16 bits.
            long indices = 0;
            for (var part = 0; part < mesh.subMeshCount; part++)
            {
                var descriptor = mesh.GetSubMesh(part);
                indices = Math.Max(indices, descriptor.indexStart + descriptor.indexCount);
            }
            var size = vertices + indices * (mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16 ? 2 : 4);
            // A readable mesh is counted twice, once on the GPU and once as an equally sized CPU
            // copy.
            return (size, mesh.isReadable ? size : 0);
        }

        /// <summary>Who a texture or a mesh belongs to, for the breakdown: vegetation species and merged stage groups first, then the root object of every mesh placed in a scene, then the shader of any other material using a texture. The first owner found wins, so each item is counted once; what none of them uses is reported as unowned.</summary>
        static Dictionary<UnityEngine.Object, string> Owners()
        {
            // Order of the passes below matters, because Own never replaces an owner that is
            // already set.
            var owners = new Dictionary<UnityEngine.Object, string>();
            // The Unity null check also drops destroyed objects.
            void Own(UnityEngine.Object item, string owner) { if (item != null && !owners.ContainsKey(item)) owners[item] = owner; }
            void OwnMaterial(Material material, string owner)
            {
                // Materials that ImpostorArrays reports as released are skipped, so their textures
                // fall through to a later owner or to "unowned".
                if (material == null || ImpostorArrays.Released(material)) return;
                foreach (var name in material.GetTexturePropertyNameIDs())
                    Own(material.GetTexture(name), owner);
            }
            void OwnLod(VegetationSpecies.Lod lod, string owner) { if (lod != null) Own(lod.mesh, owner); }
            foreach (var species in Resources.FindObjectsOfTypeAll<VegetationSpecies>())
            {
                var ownerName = $"vegetation {species.key}";
                foreach (var variant in species.variants)
                    foreach (var stage in variant.stages)
                    {
                        foreach (var lod in stage.lods) OwnLod(lod, ownerName);
                        OwnLod(stage.shadowLod, ownerName);
                        foreach (var material in stage.materials) OwnMaterial(material, ownerName);
                        OwnMaterial(stage.mergedMaterial, ownerName);
                        OwnMaterial(stage.impostor?.material, ownerName);
                    }
            }
            // Stage groups are labelled with their species key, so their items join the same owner
            // bucket as the species assets above.
            foreach (var group in Resources.FindObjectsOfTypeAll<VegetationStageGroup>())
            {
                var groupName = $"vegetation {group.species}";
                foreach (var entry in group.entries)
                {
                    foreach (var lod in entry.lods) OwnLod(lod, groupName);
                    OwnLod(entry.shadowLod, groupName);
                    foreach (var material in entry.materials) OwnMaterial(material, groupName);
                    OwnMaterial(entry.mergedMaterial, groupName);
                    OwnMaterial(entry.impostor?.material, groupName);
                }
            }
            // Only meshes on objects in a loaded scene count here; prefab and asset copies have no
            // valid scene and are skipped. The name is that of the hierarchy root.
            foreach (var filter in Resources.FindObjectsOfTypeAll<MeshFilter>())
                if (filter.gameObject.scene.IsValid()) Own(filter.sharedMesh, $"object {filter.transform.root.name}");
            foreach (var renderer in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
                if (renderer.gameObject.scene.IsValid()) Own(renderer.sharedMesh, $"object {renderer.transform.root.name}");
            // This catch-all pass runs last, so a texture is labelled by shader only if no
            // vegetation asset claimed it first.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                OwnMaterial(material, $"shader {(material.shader != null ? material.shader.name : "none")}");
            return owners;
        }

        /// <summary>
        /// Anything absent from the map, such as a texture no material references, is grouped under
        /// "unowned".
        /// </summary>
        static string Owner(Dictionary<UnityEngine.Object, string> owners, UnityEngine.Object item) => owners.TryGetValue(item, out var owner) ? owner : "unowned";

        /// <summary>A snapshot of where the process's memory is: the managed heap as it stands, with -memoryWorldCopy what a second copy of the world costs, Unity's memory counters, and Unity's own texture, mesh, buffer and audio objects sized and grouped by their owner.</summary>
        public static Report Take(string label)
        {
            // Recorders opened here for the first time may have no sample yet, so their LastValue
            // can read as zero on this first snapshot.
            EnsureRecorders();
            // Passing true forces a collection first, so the figure is the live managed heap
            // rather than one that still includes garbage.
            var live = GC.GetTotalMemory(true);
            long worldCopy = 0;
            var tokens = 0;
            if (LaunchArguments.Has("-memoryWorldCopy"))
            {
                var probe = World?.Invoke();
                if (probe != null)
                {
                    // The copy's cost is the heap growth across a second forced collection.
                    // KeepAlive below keeps the duplicate reachable until after that measurement,
                    // so it is not collected before being counted.
                    var duplicate = probe.DeepClone();
                    worldCopy = GC.GetTotalMemory(true) - live;
                    tokens = ((JContainer)duplicate).DescendantsAndSelf().Count();
                    GC.KeepAlive(duplicate);
                }
            }
            var owners = Owners();
            var report = new Report { managedLive = live, worldCopy = worldCopy, worldTokens = tokens, label = label,
                seconds = Time.realtimeSinceStartupAsDouble, footprint = Footprint(), available = Available() };
            report.system = systemUsed.Valid ? systemUsed.LastValue : 0;
            // When the recorder is not running, the totals fall back to the Profiler API, while
            // the GC, graphics and system figures fall back to 0.
            report.totalUsed = totalUsed.Valid ? totalUsed.LastValue : Profiler.GetTotalAllocatedMemoryLong();
            report.totalReserved = totalReserved.Valid ? totalReserved.LastValue : Profiler.GetTotalReservedMemoryLong();
            report.gcUsed = gcUsed.Valid ? gcUsed.LastValue : 0;
            report.gcReserved = gcReserved.Valid ? gcReserved.LastValue : 0;
            report.gfxUsed = gfxUsed.Valid ? gfxUsed.LastValue : 0;
            report.gfxReserved = gfxReserved.Valid ? gfxReserved.LastValue : 0;
            report.monoHeap = Profiler.GetMonoHeapSizeLong();
            report.monoUsed = Profiler.GetMonoUsedSizeLong();
            var bundles = AssetBundle.GetAllLoadedAssetBundles();
            // The loaded bundles are returned as a sequence without a count, so Count walks them.
            report.bundles = bundles != null ? Count(bundles) : 0;
            report.tier = $"{MemoryTier.Current}";
            report.quality = $"{QualityTier.Current}";
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture>())
            {
                if (texture is RenderTexture target)
                {
                    var bytes = RenderTextureBytes(target);
                    // Zero means not created or wholly memoryless, so such targets are left out of both
                    // the list and the counts.
                    if (bytes == 0) continue;
                    report.renderTextures.Add(new Item
                    {
                        name = target.name, owner = "render target", bytes = bytes,
                        detail = $"{target.width}x{target.height}{(target.volumeDepth > 1 ? $"x{target.volumeDepth}" : "")} {target.graphicsFormat}"
                            + (target.depthStencilFormat != UnityEngine.Experimental.Rendering.GraphicsFormat.None ? $"+{target.depthStencilFormat}" : "")
                            + (target.antiAliasing > 1 ? $" {target.antiAliasing}x" : ""),
                    });
                }
                else
                {
                    var (bytes, cpu, firstMip) = TextureBytes(texture);
                    // Items are skipped only when both GPU and CPU bytes are zero, for example a
                    // texture without a graphics format.
                    if (bytes + cpu == 0) continue;
                    report.textures.Add(new Item
                    {
                        name = texture.name, owner = Owner(owners, texture), bytes = bytes, cpuBytes = cpu,
                        detail = $"{texture.GetType().Name} {texture.width}x{texture.height}{(texture is Texture2DArray array ? $"x{array.depth}" : "")} {texture.graphicsFormat} "
                               + $"mips {texture.mipmapCount}{(firstMip > 0 ? $" from {firstMip}" : "")}{(texture.isReadable ? " readable" : "")}",
                    });
                }
            }
            foreach (var mesh in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                var (bytes, cpu) = MeshBytes(mesh);
                if (bytes + cpu == 0) continue;
                report.meshes.Add(new Item { name = mesh.name, owner = Owner(owners, mesh), bytes = bytes, cpuBytes = cpu,
                    detail = $"{mesh.vertexCount} vertices, {mesh.vertexBufferCount} streams, stride {(mesh.vertexBufferCount > 0 ? mesh.GetVertexBufferStride(0) : 0)}" + (mesh.isReadable ? ", readable" : "") });
            }
            // These entries come from GpuAllocation rather than from a scan of Unity objects, so
            // they carry a fixed owner label.
            foreach (var (name, bytes) in GpuAllocation.Live())
                report.buffers.Add(new Item { name = name, owner = "checked buffer", bytes = bytes, detail = "" });
            // Audio is counted and summed but not itemised, using Unity's runtime size for each
            // clip.
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                report.audioClips++;
                report.audioBytes += Profiler.GetRuntimeMemorySizeLong(clip);
            }
            return report;
        }

        /// <summary>
        /// Counts any sequence by enumerating it once.
        /// </summary>
        static int Count<T>(IEnumerable<T> items) { var n = 0; foreach (var _ in items) n++; return n; }

        /// <summary>
        /// Negative values are the -1 sentinel for "unknown". For example, 3145728 bytes prints as
        /// "3 MB", rounded to a whole number with invariant digits.
        /// </summary>
        static string Mb(long bytes) => bytes >= 0 ? (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MB" : "not reported";

        public static string Summary(Report r)
        {
            // Only GPU bytes are used here; CPU copies are left out because they are not graphics
            // memory.
            var loaded = r.textures.bytes + r.renderTextures.bytes + r.meshes.bytes;
            // "Other graphics" is Unity's graphics-used counter minus textures, render targets,
            // meshes and checked buffers, floored at 0. It is 0 whenever that recorder did not
            // run.
            return $"tier {r.tier} ({r.quality}); footprint {Mb(r.footprint)}{(r.available >= 0 ? $", {Mb(r.available)} more allowed" : "")}, system used {Mb(r.system)}; "
                + $"textures {Mb(r.textures.bytes)} ({r.textures.count}, CPU copies {Mb(r.textures.cpuBytes)}), render targets {Mb(r.renderTextures.bytes)} ({r.renderTextures.count}), "
                + $"meshes {Mb(r.meshes.bytes)} ({r.meshes.count}, CPU copies {Mb(r.meshes.cpuBytes)}), checked GPU buffers {Mb(r.buffers.bytes)} ({r.buffers.count}); Unity graphics {Mb(r.gfxUsed)} used, "
                + $"other graphics {Mb(Math.Max(0, r.gfxUsed - loaded  - r.buffers.bytes))}; managed heap {Mb(r.gcUsed)} used of {Mb(r.gcReserved)}, {Mb(r.managedLive)} live (one copy of the world {Mb(r.worldCopy)}, {r.worldTokens} tokens); "
                + $"Unity total {Mb(r.totalUsed)} used of {Mb(r.totalReserved)}; {r.bundles} asset bundles; {r.audioClips} audio clips"
                + (VegetationSpecies.NearByNeed ? $"; {NearLevels.Summary()}" : "");
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is sorted until the lines are enumerated.
        /// </summary>
        static IEnumerable<string> TopLines(Report r, int count)
        {
            foreach (var category in new[] { r.textures, r.renderTextures, r.meshes, r.buffers })
            {
                // The owner map is copied into a list so it can be ranked by bytes, largest first.
                var owners = new List<KeyValuePair<string, long>>(category.byOwner);
                owners.Sort((a, b) => b.Value.CompareTo(a.Value));
                yield return $"Memory report {r.label} {category.name} by owner: "
                    + string.Join("; ", owners.GetRange(0, Math.Min(count, owners.Count)).ConvertAll(o => $"{o.Key} {Mb(o.Value)}"));
                // Sorts the category's own list in place by GPU plus CPU bytes; Json applies the
                // same order again.
                category.items.Sort((a, b) => (b.bytes + b.cpuBytes).CompareTo(a.bytes + a.cpuBytes));
                yield return $"Memory report {r.label} {category.name} largest: "
                    + string.Join("; ", category.items.GetRange(0, Math.Min(count, category.items.Count)).ConvertAll(i => $"{i.name} [{i.owner}] {Mb(i.bytes + i.cpuBytes)} ({i.detail})"));
            }
        }

        /// <summary>
        /// The JSON is built by hand with invariant number formats, so the output does not depend
        /// on the locale.
        /// </summary>
        static string Json(Report r)
        {
            // Names are escaped so a quote or a backslash in one does not break the file.
            string Quote(string text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            var b = new StringBuilder();
            b.Append("{\n");
            b.Append($"  \"label\": {Quote(r.label)}, \"seconds\": {r.seconds.ToString("0.0", CultureInfo.InvariantCulture)}, \"tier\": {Quote(r.tier)}, \"quality\": {Quote(r.quality)},\n");
            b.Append($"  \"device\": {Quote(SystemInfo.deviceModel)}, \"systemMemoryMB\": {SystemInfo.systemMemorySize}, \"graphics\": {Quote(SystemInfo.graphicsDeviceName)},\n");
            b.Append($"  \"footprint\": {r.footprint}, \"available\": {r.available}, \"systemUsed\": {r.system}, \"totalUsed\": {r.totalUsed}, \"totalReserved\": {r.totalReserved},\n");
            b.Append($"  \"managedLive\": {r.managedLive}, \"worldCopy\": {r.worldCopy}, \"worldTokens\": {r.worldTokens}, \"gcUsed\": {r.gcUsed}, \"gcReserved\": {r.gcReserved}, \"monoHeap\": {r.monoHeap}, \"monoUsed\": {r.monoUsed}, \"gfxUsed\": {r.gfxUsed}, \"gfxReserved\": {r.gfxReserved},\n");
            b.Append($"  \"bundles\": {r.bundles}, \"audioClips\": {r.audioClips}, \"audioBytes\": {r.audioBytes},\n");
            var categories = new[] { r.textures, r.renderTextures, r.meshes, r.buffers };
            for (var c = 0; c < categories.Length; c++)
            {
                var category = categories[c];
                // Spaces are removed to form the key, so "render textures" becomes
                // "renderTextures" and "GPU buffers" becomes "GPUbuffers".
                b.Append($"  {Quote(category.name.Replace(" ", ""))}: {{ \"bytes\": {category.bytes}, \"cpuBytes\": {category.cpuBytes}, \"count\": {category.count}, \"items\": [\n");
                category.items.Sort((x, y) => (y.bytes + y.cpuBytes).CompareTo(x.bytes + x.cpuBytes));
                for (var i = 0; i < category.items.Count; i++)
                {
                    var item = category.items[i];
                    b.Append($"    {{ \"name\": {Quote(item.name)}, \"owner\": {Quote(item.owner)}, \"bytes\": {item.bytes}, \"cpuBytes\": {item.cpuBytes}, \"detail\": {Quote(item.detail)} }}");
                    // A comma goes after every item except the last, which keeps the array valid
                    // JSON.
                    b.Append(i + 1 < category.items.Count ? ",\n" : "\n");
                }
                // The same rule applies to categories: every block but the final one ends with a
                // comma.
                b.Append(c + 1 < categories.Length ? "  ] },\n" : "  ] }\n");
            }
            b.Append("}\n");
            return b.ToString();
        }

        /// <summary>
        /// One sized object: bytes is on the GPU and cpuBytes is the extra CPU copy, which is 0
        /// when there is none.
        /// </summary>
        public sealed class Item { public string name, owner, detail; public long bytes, cpuBytes; }
        public sealed class Category
        {
            public string name;
            public long bytes, cpuBytes;
            public int count;
            public readonly Dictionary<string, long> byOwner = new Dictionary<string, long>();
            public readonly List<Item> items = new List<Item>();
            /// <summary>
            /// Every total is updated in one place, so the counts always match the item list. The
            /// per-owner sum adds GPU and CPU bytes, and TryGetValue leaves o at 0 for a new owner.
            /// </summary>
            public void Add(Item item) { bytes += item.bytes; cpuBytes += item.cpuBytes; count++; byOwner.TryGetValue(item.owner, out var o); byOwner[item.owner] = o + item.bytes + item.cpuBytes; items.Add(item); }
        }
        /// <summary>
        /// Footprint and available use -1 for "unknown", while recorder figures that are not
        /// running are 0.
        /// </summary>
        public sealed class Report { public string label, tier, quality; public double seconds; public long managedLive, worldCopy, footprint, available, totalUsed, totalReserved, system, gcUsed, gcReserved, gfxUsed, gfxReserved, monoHeap, monoUsed, audioBytes; public int worldTokens, bundles, audioClips; public Category textures = new Category { name = "textures" }, renderTextures = new Category { name = "render textures" }, meshes = new Category { name = "meshes" }, buffers = new Category { name = "GPU buffers" }; }

        /// <summary>Takes a snapshot, logs the summary and the largest holders per kind, and writes the JSON beside the bug reports.</summary>
        public static Report Log(string label, string folder = null)
        {
            // The summary goes to the log before the memory roots walk and the top lines, so it is
            // reported even if a later step fails.
            var report = Take(label);
            Debug.Log($"Memory report {label}: {Summary(report)}.");
            if (MemoryRoots.Requested) MemoryRoots.Log(label, Site);
            foreach (var line in TopLines(report, 15)) Debug.Log(line);
            try
            {
                // The folder falls back from the argument, to the capture folder, to the
                // persistent data path.
                folder = folder ?? ShotRecord.PictureFolder("-windowCapture") ?? Application.persistentDataPath;
                Directory.CreateDirectory(folder);
                // Characters that are invalid in a file name become underscores, so a label such
                // as "a/b" is written as memory-a_b.json.
                var safe = string.Join("_", label.Split(Path.GetInvalidFileNameChars()));
                File.WriteAllText(Path.Combine(folder, "memory-" + safe + ".json"), Json(report));
            }
            catch (Exception e) { Debug.LogWarning($"Memory report {label}: cannot write the JSON file: {e.Message}"); }
            return report;
        }

        /// <summary>Timeline markers for the test driver: one line with the footprint and the managed heap, so a run's log shows what a step cost and whether another one later gave any of it back.</summary>
        public static void Mark(string what)
        {
            // Without -memoryReport this returns at once, so calling it costs nothing.
            if (!Requested) return;
            EnsureRecorders();
            // Forces a collection so each marker compares live heaps. Doing this at every step
            // makes markers expensive, which is one reason they sit behind the flag.
            var live = GC.GetTotalMemory(true);
            Debug.Log($"Memory timeline: {Time.realtimeSinceStartupAsDouble:0.00} s, {what}: footprint {Mb(Footprint())}, managed heap {Mb(live)} live, "
                + $"{Mb(Profiler.GetMonoHeapSizeLong())} reserved, Unity total {Mb(Profiler.GetTotalAllocatedMemoryLong())}.");
        }
    }
}
