/*
 * Keeps a GPU instance buffer in step with a CPU array by copying only the records marked as
 * changed, instead of re-uploading the whole array. Callers Mark each changed index during a tick.
 * Flush then gathers those records into a contiguous staging array, uploads them with their target
 * indices, and dispatches a compute kernel that writes each one into its slot in the target
 * buffer. Clear drops the marks when a whole-array upload is used instead. The static class
 * supplies the launch switch, the kernel choice by record size, shader property ids and a
 * byte-level comparison for checking a GPU buffer against its CPU source.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

using Torlavex;
using Torlavex.Grass;

namespace Torlavex.Ground
{
    /// <summary>Launch switch and shared ids for the record scatter rendering (see
    ///                            <see cref="InstanceScatter{T}"/>).</summary>
    public static class InstanceScatter
    {
        public const int RecordBytes = 64;
        public const int PlantRecordBytes = 80;
        /// <summary>The most records one scatter dispatch moves.</summary>
        public const int MaxRecords = 16384;

        /// <summary>On by default. -instanceScatter off forces the whole-array uploads back on.</summary>
        public static bool Enabled = LaunchArguments.Value("-instanceScatter") != "off";
        /// <summary>The Scatter.compute kernel that copies a record of this many bytes - null for any other
        ///                            size.</summary>
        public static string KernelFor(int bytes) => bytes switch
        {
            RecordBytes => "Scatter",
            PlantRecordBytes => "Scatter80",
            _ => null,
        };
        /// <summary>How many records of a GPU buffer differ from the CPU array, judging the shorter overlap -
        ///                            -1 when either of them is missing.</summary>
        public static int Mismatches<T>(ComputeBuffer buffer, T[] cpu, int count) where T : unmanaged
        {
            // Only the overlap of the requested count, the CPU length and the buffer length is
            // compared: a count of 100 against an 80-long array and a 120-entry buffer checks 80
            // records.
            if (buffer == null || cpu == null) return -1;
            count = Math.Min(count, Math.Min(cpu.Length, buffer.count));
            if (count <= 0) return 0;
            var gpu = new T[count];
            buffer.GetData(gpu, 0, 0, count);
            var expected = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(cpu, 0, count));
            var actual = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(gpu));
            // A whole-span byte match returns early, so the per-record loop runs only when
            // something differs.
            if (expected.SequenceEqual(actual)) return 0;
            // The stride is the record size in bytes, taken from the span lengths: 64 records of
            // 64 bytes give 4096 bytes and a stride of 64.
            int stride = expected.Length / count, wrong = 0;
            for (int i = 0; i < count; i++)
                if (!expected.Slice(i * stride, stride).SequenceEqual(actual.Slice(i * stride, stride))) wrong++;
            return wrong;
        }

        internal static readonly int UpdatesId = Shader.PropertyToID("_ScatterUpdates");
        internal static readonly int IndicesId = Shader.PropertyToID("_ScatterIndices");
        internal static readonly int TargetId = Shader.PropertyToID("_ScatterTarget");
        internal static readonly int CountId = Shader.PropertyToID("_ScatterCount");
        internal static readonly int UpdatesPlantId = Shader.PropertyToID("_ScatterUpdates80");
        internal static readonly int TargetPlantId = Shader.PropertyToID("_ScatterTarget80");
    }

    /// <summary>Moves only the records a tick changed into a GPU instance buffer, with the Scatter compute shader
    ///                            (Shaders/InstanceScatter.compute), instead of uploading the whole array with
    ///                            SetData.</summary>
    public sealed class InstanceScatter<T> : IDisposable where T : struct
    {
        /// <summary>Picks the kernel for the record's size; a size the scatter does not copy throws.</summary>
        public InstanceScatter(string name)
        {
            bytes = Marshal.SizeOf<T>();
            kernelName = InstanceScatter.KernelFor(bytes) ??
                         throw new ArgumentException($"InstanceScatter: {typeof(T).Name} is {bytes} bytes; "
                             + "the scatter copies 64- or 80-byte records (Shaders/InstanceScatter.compute).");
            this.name = name;
        }

        /// <summary>The scatter's guard: <see cref="InstanceScatter.Enabled"/> and a compute shader and
        ///                            system that can run one. The first check resolves the shader once.</summary>
        public bool Active
        {
            get
            {
                // Enabled is a mutable static, so turning it off makes this return false without
                // resolving anything.
                if (!InstanceScatter.Enabled) return false;
                if (!resolved)
                {
                    // Resolution is attempted only once. If the shader is missing or compute is
                    // unsupported, kernel stays -1 and Active stays false from then on.
                    resolved = true;
                    shader = GrassResources.Load() is { } r ? r.instanceScatter : null;
                    if (shader != null && SystemInfo.supportsComputeShaders)
                        kernel = shader.FindKernel(kernelName);
                    else Debug.LogWarning($"InstanceScatter ({name}): no scatter shader; changed records "
                        + "upload with SetData.");
                    // The command buffer is created even when no kernel was found.
                    commands = new CommandBuffer { name = name + " scatter" };
                }
                return kernel >= 0;
            }
        }

        /// <summary>The record's byte size - check it against the GPU struct you hand Flush.</summary>
        public int RecordBytes => bytes;

        /// <summary>How many entries are staged for the next upload.</summary>
        public int Count => count;

        /// <summary>Stages an entry a tick changed for the next upload; an entry is staged once until the
        ///                            next Flush or Clear.</summary>
        public void Mark(int index)
        {
            // While inactive nothing is staged, so a later Flush has no entries.
            if (!Active) return;
            // The mark table grows to the larger of index + 1 and double its length: from 0,
            // marking 5 gives 6 slots, then marking 7 gives 12.
            if (index >= marked.Length) Array.Resize(ref marked, Math.Max(index + 1, marked.Length * 2));
            // A second mark of the same index in one tick is ignored, so each entry is copied once
            // per Flush.
            if (marked[index]) return;
            marked[index] = true;
            if (count == staged.Length) Array.Resize(ref staged, count * 2);
            staged[count++] = index;
        }

        /// <summary>The staged entries: stage their records contiguously, upload them to their own buffer,
        ///                            and let the scatter write them into <paramref name="target"/> - then reset the
        ///                            stage. <paramref name="source"/> is the CPU array the records come from.
        ///                            Returns the entry count.</summary>
        public int Flush(T[] source, ComputeBuffer target)
        {
            int count = this.count;
            if (count == 0) return 0;
            // Large batches go in dispatches of at most MaxRecords: 40000 entries become 16384,
            // 16384 and 7232.
            for (int done = 0; done < count; done += InstanceScatter.MaxRecords)
            {
                int chunk = Math.Min(InstanceScatter.MaxRecords, count - done);
                if (records.Length < chunk)
                {
                    // The staging arrays grow to the next power of two above the chunk and never
                    // shrink, so later ticks reuse them.
                    records = new T[Mathf.NextPowerOfTwo(chunk)];
                    targets = new uint[records.Length];
                }
                for (int i = 0; i < chunk; i++)
                {
                    int entry = staged[done + i];
                    records[i] = source[entry];
                    targets[i] = (uint)entry;
                }
                // GPU staging buffers are reallocated only when too small. Capacity is at least
                // 256 and at most MaxRecords: a chunk of 100 gets 256, a chunk of 300 gets 512.
                if (updates == null || updates.count < chunk)
                {
                    updates?.Release();
                    indices?.Release();
                    int capacity = Math.Min(InstanceScatter.MaxRecords,
                        Mathf.NextPowerOfTwo(Math.Max(256, chunk)));
                    updates = new ComputeBuffer(capacity, bytes) { name = name + " changed records" };
                    indices = new ComputeBuffer(capacity, sizeof(uint)) { name = name + " changed indices" };
                }
                updates.SetData(records, 0, 0, chunk);
                indices.SetData(targets, 0, 0, chunk);
                commands.Clear();
                commands.SetComputeIntParam(shader, InstanceScatter.CountId, chunk);
                // 80-byte records bind the kernel's differently named update and target
                // properties, while the index buffer shares one name.
                bool plant = bytes == InstanceScatter.PlantRecordBytes;   // Shaders/InstanceScatter.compute's Scatter80
                commands.SetComputeBufferParam(shader, kernel,
                    plant ? InstanceScatter.UpdatesPlantId : InstanceScatter.UpdatesId, updates);
                commands.SetComputeBufferParam(shader, kernel, InstanceScatter.IndicesId, indices);
                commands.SetComputeBufferParam(shader, kernel,
                    plant ? InstanceScatter.TargetPlantId : InstanceScatter.TargetId, target);
                // One thread group covers 64 entries, rounded up: 300 entries dispatch 5 groups.
                commands.DispatchCompute(shader, kernel, (chunk + 63) / 64, 1, 1);
                // The command buffer runs immediately, so it can be cleared and refilled for the
                // next chunk.
                Graphics.ExecuteCommandBuffer(commands);
            }
            // Marks are cleared only after every chunk is sent, so Mark can stage the next tick's
            // entries afresh.
            for (int i = 0; i < count; i++) marked[staged[i]] = false;
            this.count = 0;
            return count;
        }

        /// <summary>Resets the stage without uploading - the path a whole-array upload replaces it on (the
        ///                            other buffers of the shared structure, or the scatter is off).</summary>
        public void Clear()
        {
            // Same reset as the end of Flush, but nothing is uploaded.
            for (int i = 0; i < count; i++) marked[staged[i]] = false;
            count = 0;
        }

        public void Dispose()
        {
            // Only GPU resources are freed. The resolved shader and kernel are kept.
            updates?.Release();
            indices?.Release();
            updates = indices = null;
            commands?.Release();
            commands = null;
        }

        readonly string name;
        ComputeShader shader;
        readonly int bytes;
        readonly string kernelName;
        bool resolved;
        CommandBuffer commands;
        ComputeBuffer updates, indices;
        int count;
        int kernel = -1;
        /// <summary>
        /// The staging arrays start at 256 entries. The mark table starts empty and grows on demand
        /// to the highest marked index.
        /// </summary>
        T[] records = new T[256];
        uint[] targets = new uint[256];
        int[] staged = new int[256];
        bool[] marked = new bool[0];
    }
}
