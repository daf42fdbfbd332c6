// Stands in for Unity: Unity.Collections (NativeArray) and Unity.Collections.LowLevel.Unsafe. Not the engine;
// only what Torlavex calls. A NativeArray is a view of T over a managed byte buffer, so arrays handed out
// by other stand-in types (textures, meshes, readbacks) can share that buffer through the internal
// constructor, and reinterpretation shares it as Unity's does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        static readonly int size = UnsafeUtility.SizeOf<T>();
        byte[] buffer;
        int offset;
        int length;

        /// <summary>
        /// The allocator and options are ignored in this stub. Any allocator is accepted, even
        /// Invalid and None, which Unity rejects with an exception. The memory always starts
        /// zeroed, even with UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new byte[length * size];
            offset = 0;
            this.length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array?.Length ?? throw new ArgumentNullException(nameof(array)), allocator)
        {
            CopyFrom(array);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator)
        {
            CopyFrom(array);
        }

        // For other stand-in types that hand out a view of their own bytes (a texture's raw data, a mesh's
        // buffers): writes through the array then land in those bytes, as in Unity.
        internal NativeArray(byte[] buffer, int byteOffset, int length)
        {
            this.buffer = buffer;
            offset = byteOffset;
            this.length = length;
        }

        internal Span<T> Span => buffer == null ? Span<T>.Empty : MemoryMarshal.Cast<byte, T>(buffer.AsSpan(offset, length * size));
        internal byte[] Buffer => buffer;

        public bool IsCreated => buffer != null;
        public int Length => length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
                return Span[index];
            }
            set
            {
                if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
                Span[index] = value;
            }
        }

        /// <summary>
        /// Only this copy of the struct drops its buffer here. Other copies and sub-arrays of the
        /// same bytes can still read and write them, whereas Unity's safety checks make them throw
        /// once the array is disposed. Disposing a sub-array or an internal view also succeeds
        /// here, while Unity refuses to dispose an array it did not allocate.
        /// </summary>
        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated");
            buffer = null;
            length = 0;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(Span);
        }

        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            array.Span.CopyTo(Span);
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            Span.CopyTo(array);
        }

        public void CopyTo(NativeArray<T> array) => array.CopyFrom(this);

        public T[] ToArray() => Span.ToArray();

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > this.length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T>(buffer, offset + start * size, length);
        }

        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            var other = UnsafeUtility.SizeOf<U>();
            if (other != size) throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} are different sizes");
            return new NativeArray<U>(buffer, offset, length);
        }

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            var other = UnsafeUtility.SizeOf<U>();
            if (expectedTypeSize != size) throw new InvalidOperationException($"Type {typeof(T)} is not {expectedTypeSize} bytes");
            if (length * size % other != 0) throw new InvalidOperationException($"The array does not divide into {typeof(U)}");
            return new NativeArray<U>(buffer, offset, length * size / other);
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Copy(src, 0, dst, 0, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.Span.Slice(srcIndex, length).CopyTo(dst.Span.Slice(dstIndex, length));

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.AsSpan(srcIndex, length).CopyTo(dst.Span.Slice(dstIndex, length));

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => src.Span.Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => buffer == other.buffer && offset == other.offset && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => (buffer?.GetHashCode() ?? 0) ^ offset ^ (length << 16);
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        static class Size<T> where T : struct
        {
            public static readonly int Bytes = MemoryMarshal.AsBytes(new T[1].AsSpan()).Length;
        }

        public static int SizeOf<T>() where T : struct => Size<T>.Bytes;
    }
}
