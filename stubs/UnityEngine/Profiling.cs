// Stands in for Unity: Unity.Profiling, Unity.Profiling.LowLevel.Unsafe and UnityEngine.Profiling. Not the
// engine; only what Torlavex calls. Memory counters read the .NET runtime and the process; rendering
// counters read 0 since nothing is drawn; markers and samples record nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly ushort id;
        readonly string label;
        public ProfilerCategory(string categoryName) { label = categoryName; id = 0xFFFF; }
        ProfilerCategory(string categoryName, ushort id) { label = categoryName; this.id = id; }
        public string Name => label;
        public static ProfilerCategory Render => new ProfilerCategory("Render", 0);
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts", 1);
        public static ProfilerCategory Memory => new ProfilerCategory("Memory", 12);
        public static ProfilerCategory Internal => new ProfilerCategory("Internal", 16);
        public override string ToString() => label;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1 << 0,
        KeepAliveDuringDomainReload = 1 << 1,
        CollectOnlyOnCurrentThread = 1 << 2,
        WrapAroundWhenCapacityReached = 1 << 3,
        SumAllSamplesInFrame = 1 << 4,
        GpuRecorder = 1 << 6,
        Default = SumAllSamplesInFrame | StartImmediately,
    }

    public enum ProfilerMarkerDataUnit : byte { Undefined, TimeNanoseconds, Bytes, Count, Percent, FrequencyHz }

    public enum ProfilerRecorderCounterDataType : byte { Int32, UInt32, Int64, UInt64, Float, Double }

    public struct ProfilerRecorder : IDisposable
    {
        Counter counter;
        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            counter = Counter.Of(statHandle);
            Capacity = capacity;
            IsRunning = counter != null && (options & ProfilerRecorderOptions.StartImmediately) != 0;
        }

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(Counter.Find(statName), capacity, options) { }

        public ProfilerRecorder(string categoryName, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(Counter.Find(statName), capacity, options) { }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(Counter.Find(statName), capacity, options | ProfilerRecorderOptions.StartImmediately);

        public bool Valid => counter != null;
        public bool IsRunning { get; private set; }
        public int Capacity { get; private set; }
        /// <summary>
        /// Count is 1 while running and 0 otherwise, whereas Unity counts the samples it has
        /// gathered, up to Capacity.
        /// </summary>
        public int Count => Valid && IsRunning ? 1 : 0;
        public ProfilerMarkerDataUnit UnitType => counter?.Unit ?? ProfilerMarkerDataUnit.Undefined;
        public ProfilerRecorderCounterDataType DataType => ProfilerRecorderCounterDataType.Int64;
        /// <summary>
        /// The value is read from the counter at the moment of the call, whereas Unity returns the
        /// last sample stored in the recorder's buffer.
        /// </summary>
        public long LastValue => Valid && IsRunning ? counter.Last() : 0;
        public double LastValueAsDouble => LastValue;
        public long CurrentValue => Valid && IsRunning ? counter.Now() : 0;
        public double CurrentValueAsDouble => CurrentValue;
        public void Start() { if (Valid) IsRunning = true; }
        public void Stop() => IsRunning = false;
        /// <summary>
        /// Does nothing here, whereas Unity's Reset discards the samples collected so far.
        /// </summary>
        public void Reset() { }
        /// <summary>
        /// The index is ignored, so every sample holds LastValue and a count of 1, whereas Unity
        /// returns the sample stored at that index.
        /// </summary>
        public ProfilerRecorderSample GetSample(int index) => new ProfilerRecorderSample(LastValue, 1);
        public void Dispose() { IsRunning = false; counter = null; }
    }

    public readonly struct ProfilerRecorderSample
    {
        public ProfilerRecorderSample(long value, long count) { Value = value; Count = count; }
        public long Value { get; }
        public long Count { get; }
    }

    public readonly struct ProfilerMarker
    {
        readonly string label;
        public ProfilerMarker(string name) { label = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { label = name; }
        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    // The counters this stand-in can answer: a name, a unit and how to read the value now and for the
    // last whole frame.
    internal sealed class Counter
    {
        public string Name;
        public ProfilerCategory Category;
        public ProfilerMarkerDataUnit Unit;
        public Func<long> Now;
        public Func<long> Last;

        static readonly Func<long> totalAllocated = TotalAllocatedReader();
        static int frame = -1;
        static long frameStart, lastFrame, collectsStart, lastCollects;

        static bool ticking;

        // Once a recorder exists, the frame's totals roll over once a frame, read or not.
        static void Tick()
        {
            Roll();
            UnityEngine.EngineLoop.When(() => true, Tick);
        }

        static Func<long> TotalAllocatedReader()
        {
            var method = typeof(GC).GetMethod("GetTotalAllocatedBytes", new[] { typeof(bool) });
            if (method == null) return () => GC.GetTotalMemory(false);
            var read = (Func<bool, long>)Delegate.CreateDelegate(typeof(Func<bool, long>), method);
            return () => read(false);
        }

        static void Roll()
        {
            var now = UnityEngine.Time.frameCount;
            if (now == frame) return;
            long allocated = totalAllocated(), collects = GC.CollectionCount(0);
            if (frame >= 0)
            {
                lastFrame = allocated - frameStart;
                lastCollects = collects - collectsStart;
            }
            frame = now;
            frameStart = allocated;
            collectsStart = collects;
        }

        static long InFrame() { Roll(); return totalAllocated() - frameStart; }

        static long Process() { using var p = System.Diagnostics.Process.GetCurrentProcess(); return p.WorkingSet64; }

        static Counter Live(string name, ProfilerCategory category, ProfilerMarkerDataUnit unit, Func<long> read)
            => new Counter { Name = name, Category = category, Unit = unit, Now = read, Last = read };

        internal static readonly Counter[] All =
        {
            new Counter { Name = "GC Allocated In Frame", Category = ProfilerCategory.Memory, Unit = ProfilerMarkerDataUnit.Bytes,
                Now = InFrame, Last = () => { Roll(); return lastFrame; } },
            new Counter { Name = "GC Collect Count", Category = ProfilerCategory.Memory, Unit = ProfilerMarkerDataUnit.Count,
                Now = () => { Roll(); return GC.CollectionCount(0) - collectsStart; }, Last = () => { Roll(); return lastCollects; } },
            Live("GC Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, () => GC.GetTotalMemory(false)),
            Live("GC Reserved Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong),
            Live("Total Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong),
            Live("Total Reserved Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong),
            Live("System Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, Process),
            Live("Gfx Used Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, () => 0),
            Live("Gfx Reserved Memory", ProfilerCategory.Memory, ProfilerMarkerDataUnit.Bytes, () => 0),
            Live("Draw Calls Count", ProfilerCategory.Render, ProfilerMarkerDataUnit.Count, () => 0),
            Live("SetPass Calls Count", ProfilerCategory.Render, ProfilerMarkerDataUnit.Count, () => 0),
            Live("Triangles Count", ProfilerCategory.Render, ProfilerMarkerDataUnit.Count, () => 0),
            Live("Vertices Count", ProfilerCategory.Render, ProfilerMarkerDataUnit.Count, () => 0),
        };

        internal static ProfilerRecorderHandle Find(string name)
        {
            var i = Array.FindIndex(All, c => c.Name == name);
            return new ProfilerRecorderHandle(i < 0 ? 0UL : (ulong)i + 1);
        }

        internal static Counter Of(ProfilerRecorderHandle handle)
        {
            if (!handle.Valid || handle.handle > (ulong)All.Length) return null;
            if (!ticking) { ticking = true; Tick(); }
            return All[handle.handle - 1];
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        internal readonly ulong handle;
        internal ProfilerRecorderHandle(ulong handle) { this.handle = handle; }
        public bool Valid => handle != 0;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (var i = 0; i < Counter.All.Length; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle((ulong)i + 1));
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            var counter = Counter.Of(handle);
            return counter == null ? default : new ProfilerRecorderDescription(counter.Name, counter.Category, counter.Unit);
        }
    }

    public readonly struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(string name, ProfilerCategory category, ProfilerMarkerDataUnit unit)
        {
            Name = name;
            Category = category;
            UnitType = unit;
        }
        public string Name { get; }
        public ProfilerCategory Category { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
        public ProfilerRecorderCounterDataType DataType => ProfilerRecorderCounterDataType.Int64;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        static readonly Func<long> heapSize = HeapSizeReader();

        static Func<long> HeapSizeReader()
        {
            var info = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes);
            var heap = info?.ReturnType.GetProperty("HeapSizeBytes");
            if (heap == null) return () => GC.GetTotalMemory(false);
            return () => (long)heap.GetValue(info.Invoke(null, null));
        }

        /// <summary>
        /// Setting this only stores the flag here, whereas in Unity it turns profiling on or off.
        /// </summary>
        public static bool enabled { get; set; }
        public static string logFile { get; set; } = "";
        public static bool enableBinaryLog { get; set; }
        public static bool enableAllocationCallstacks { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => Math.Max(heapSize(), GC.GetTotalMemory(false));
        public static long GetTotalAllocatedMemoryLong() => GetMonoUsedSizeLong();
        public static long GetTotalReservedMemoryLong()
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.PrivateMemorySize64;
        }
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }

    public class Recorder
    {
        public bool enabled { get; set; }
        public bool isValid => true;
        public long elapsedNanoseconds => 0;
        public long gpuElapsedNanoseconds => 0;
        public int sampleBlockCount => 0;
        public int gpuSampleBlockCount => 0;
    }

    public class Sampler
    {
        readonly Recorder recorder = new Recorder();
        public string name { get; protected set; }
        public bool isValid => true;
        public Recorder GetRecorder() => recorder;
    }

    public sealed class CustomSampler : Sampler
    {
        CustomSampler(string name) { this.name = name; }
        /// <summary>
        /// collectGpuData is ignored here, whereas in Unity it makes the sampler gather GPU timings
        /// as well.
        /// </summary>
        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler(name);
        public void Begin() { }
        public void Begin(Object targetObject) { }
        public void End() { }
    }
}
