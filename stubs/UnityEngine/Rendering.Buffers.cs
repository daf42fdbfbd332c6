// Stands in for Unity: GPU buffers and GPU read-back. Not the engine; only what Torlavex calls. Buffers keep the bytes set into them; read-backs complete at once from that data.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Bytes of one buffer, shared by ComputeBuffer and GraphicsBuffer.
    internal sealed class BufferBytes
    {
        internal byte[] data;
        internal int count, stride;

        public BufferBytes(int count, int stride)
        {
            // Unity's ComputeBuffer also rejects a stride that is not a multiple of 4 or is larger
            // than 2048. This stub accepts any positive stride.
            if (count < 0 || stride <= 0) throw new ArgumentException("buffer count must be >= 0 and stride > 0 (count " + count + ", stride " + stride + ")");
            this.count = count; this.stride = stride;
            data = new byte[(long)count * stride];
        }

        public void Set<T>(T[] source, int sourceStart, int bufferStart, int n) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(source, sourceStart, n));
            long at = (long)bufferStart * size;
            if (at + bytes.Length > data.Length) throw new ArgumentException("SetData would write past the end of the buffer");
            bytes.CopyTo(new Span<byte>(data, (int)at, bytes.Length));
        }

        public void Get<T>(T[] into, int intoStart, int bufferStart, int n) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            long at = (long)bufferStart * size;
            int length = (int)Math.Min((long)n * size, data.Length - at);
            if (length <= 0) return;
            new ReadOnlySpan<byte>(data, (int)at, length).CopyTo(MemoryMarshal.AsBytes(new Span<T>(into, intoStart, n)));
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        internal BufferBytes bytes;

        public ComputeBuffer(int count, int stride) { bytes = new BufferBytes(count, stride); }

        public int count => bytes?.count ?? 0;
        public int stride => bytes?.stride ?? 0;
        public string name { get; set; }
        public bool IsValid() => bytes != null;
        public void Release() => bytes = null;
        public void Dispose() => bytes = null;
        BufferBytes Live => bytes ?? throw new ObjectDisposedException("ComputeBuffer", "The buffer has been released");

        public void SetData(Array data)
        {
            var b = new byte[Buffer.ByteLength(data)];
            Buffer.BlockCopy(data, 0, b, 0, b.Length);
            Live.Set(b, 0, 0, Math.Min(b.Length, Live.data.Length));
        }
        public void SetData<T>(T[] data) where T : struct => Live.Set(data, 0, 0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => Live.Set(data, managedBufferStartIndex, computeBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => Live.Set(data.ToArray(), managedBufferStartIndex, computeBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => Live.Set(data.ToArray(), nativeBufferStartIndex, computeBufferStartIndex, count);
        public void GetData<T>(T[] data) where T : struct => Live.Get(data, 0, 0, data.Length);
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => Live.Get(data, managedBufferStartIndex, computeBufferStartIndex, count);
        /// <summary>
        /// This body is empty. In Unity it sets the hidden counter of an Append or Counter buffer;
        /// here the counter value is dropped.
        /// </summary>
        public void SetCounterValue(uint counterValue) { }
        /// <summary>
        /// This does nothing here. Unity writes the source buffer's counter value into dst at
        /// dstOffsetBytes; in this stub dst keeps its bytes unchanged.
        /// </summary>
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) { }
        /// <summary>
        /// This always gives IntPtr.Zero. Unity returns the pointer to the underlying graphics-API
        /// buffer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        [Flags]
        public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public struct IndirectDrawIndexedArgs
        {
            public const int size = 20;
            public uint indexCountPerInstance { get; set; }
            public uint instanceCount { get; set; }
            public uint startIndex { get; set; }
            public uint baseVertexIndex { get; set; }
            public uint startInstance { get; set; }
        }

        internal BufferBytes bytes;

        public GraphicsBuffer(Target target, int count, int stride) : this(target, UsageFlags.None, count, stride) { }
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride)
        {
            this.target = target;
            this.usageFlags = usageFlags;
            bytes = new BufferBytes(count, stride);
        }

        public Target target { get; }
        public UsageFlags usageFlags { get; }
        public int count => bytes?.count ?? 0;
        public int stride => bytes?.stride ?? 0;
        public string name { get; set; }
        public bool IsValid() => bytes != null;
        public void Release() => bytes = null;
        public void Dispose() => bytes = null;
        BufferBytes Live => bytes ?? throw new ObjectDisposedException("GraphicsBuffer", "The buffer has been released");

        public void SetData(Array data)
        {
            var b = new byte[Buffer.ByteLength(data)];
            Buffer.BlockCopy(data, 0, b, 0, b.Length);
            Live.Set(b, 0, 0, Math.Min(b.Length, Live.data.Length));
        }
        public void SetData<T>(T[] data) where T : struct => Live.Set(data, 0, 0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => Live.Set(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => Live.Set(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => Live.Set(data.ToArray(), nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void GetData<T>(T[] data) where T : struct => Live.Get(data, 0, 0, data.Length);
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => Live.Get(data, managedBufferStartIndex, computeBufferStartIndex, count);
        /// <summary>
        /// This is empty, like the ComputeBuffer version. Unity sets the counter of an Append or
        /// Counter buffer; here the value is ignored.
        /// </summary>
        public void SetCounterValue(uint counterValue) { }
        /// <summary>
        /// This copies nothing. Unity writes src's counter into dst at dstOffsetBytes.
        /// </summary>
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes) { }
        /// <summary>
        /// This is always zero. Unity gives the native graphics-API buffer pointer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] bytes;
        internal int w, h, d;
        internal bool failed;

        public bool done => true;
        public bool hasError => failed;
        /// <summary>
        /// The layer count is fixed at 1, and GetData ignores its layer argument. Unity reports and
        /// returns each layer of a multi-layer read separately.
        /// </summary>
        public int layerCount => 1;
        public int layerDataSize => bytes?.Length ?? 0;
        public int width => w;
        public int height => h;
        public int depth => d;
        public bool forcePlayerLoopUpdate { get; set; }
        public void Update() { }
        public void WaitForCompletion() { }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (failed || bytes == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest r, Action<AsyncGPUReadbackRequest> callback)
        {
            if (callback != null) EngineLoop.When(() => true, () => callback(r));
            return r;
        }

        static AsyncGPUReadbackRequest FromBuffer(byte[] data, int size, int offset)
        {
            if (data == null || offset < 0 || size < 0 || offset + size > data.Length) return new AsyncGPUReadbackRequest { failed = true };
            var b = new byte[size];
            Buffer.BlockCopy(data, offset, b, 0, size);
            return new AsyncGPUReadbackRequest { bytes = b, w = size, h = 1, d = 1 };
        }

        static AsyncGPUReadbackRequest FromTexture(Texture src, int mipIndex, TextureFormat? dstFormat)
        {
            if (src == null) return new AsyncGPUReadbackRequest { failed = true };
            int w = Math.Max(1, src.width >> mipIndex), h = Math.Max(1, src.height >> mipIndex);
            var format = dstFormat ?? GraphicsFormatUtility.GetTextureFormat(src.graphicsFormat);
            if (TextureFormats.BytesPerPixel(format) == 0) return new AsyncGPUReadbackRequest { failed = true };
            var bytes = new byte[TextureFormats.Size(format, w, h)];
            // Only a Texture2D's stored pixels are copied. For any other texture, such as a
            // RenderTexture, the request still succeeds but holds all-zero bytes, whereas Unity
            // reads the texture's GPU contents.
            if (src is Texture2D t && mipIndex < t.mipmapCount)
            {
                if (t.format == format) Buffer.BlockCopy(t.store.data[mipIndex], 0, bytes, 0, bytes.Length);
                else
                {
                    int bpp = TextureFormats.BytesPerPixel(format);
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) TextureFormats.Encode(format, bytes, (y * w + x) * bpp, t.store.Get(x, y, mipIndex));
                }
            }
            return new AsyncGPUReadbackRequest { bytes = bytes, w = w, h = h, d = 1 };
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromBuffer(src?.bytes?.data, src?.bytes?.data.Length ?? 0, 0), callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromBuffer(src?.bytes?.data, size, offset), callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromBuffer(src?.bytes?.data, src?.bytes?.data.Length ?? 0, 0), callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromBuffer(src?.bytes?.data, size, offset), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromTexture(src, mipIndex, null), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromTexture(src, mipIndex, dstFormat), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) => Done(FromTexture(src, mipIndex, GraphicsFormatUtility.GetTextureFormat(dstFormat)), callback);
        /// <summary>
        /// The x, width, y, height, z and depth arguments are ignored, so the whole mip level comes
        /// back. Unity reads only the requested region.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(FromTexture(src, mipIndex, null), callback);
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) where T : struct
        {
            var r = FromTexture(src, mipIndex, null);
            if (!r.failed) output.CopyFrom(MemoryMarshal.Cast<byte, T>(r.bytes).ToArray());
            return Done(r, callback);
        }
        public static void WaitAllRequests() { }
    }
}
