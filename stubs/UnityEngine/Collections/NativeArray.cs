// Stand-in for the engine's API: NativeArray<T> backed by a managed array (pinned when a pointer is asked for),
// Allocator, NativeArrayOptions, UnsafeUtility.SizeOf and the container attributes, which are inert.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DeallocateOnJobCompletionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] buffer;
        internal int offset;
        int length;
        internal GCHandle pin;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new T[length];
            offset = 0;
            this.length = length;
            pin = default;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            Array.Copy(array, buffer, array.Length);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator)
        {
            Array.Copy(array.buffer, array.offset, buffer, 0, array.length);
        }

        internal NativeArray(T[] buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
            pin = default;
        }

        public int Length => length;
        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
                return buffer[offset + index];
            }
            set
            {
                if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
                buffer[offset + index] = value;
            }
        }

        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray is already disposed.");
            if (pin.IsAllocated) pin.Free();
            buffer = null;
            length = 0;
        }

        public Unity.Jobs.JobHandle Dispose(Unity.Jobs.JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public Span<T> AsSpan() => new Span<T>(buffer, offset, length);
        public ReadOnlySpan<T> AsReadOnlySpan() => new ReadOnlySpan<T>(buffer, offset, length);
        public T[] ToArray() => AsReadOnlySpan().ToArray();
        public void CopyFrom(T[] array) => new ReadOnlySpan<T>(array).CopyTo(AsSpan());
        public void CopyFrom(NativeArray<T> array) => array.AsReadOnlySpan().CopyTo(AsSpan());
        public void CopyTo(T[] array) => AsReadOnlySpan().CopyTo(array);
        public void CopyTo(NativeArray<T> array) => AsReadOnlySpan().CopyTo(array.AsSpan());
        public NativeArray<T> GetSubArray(int start, int length) => new NativeArray<T>(buffer, offset + start, length);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, 0, dst.buffer, dst.offset, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.buffer, src.offset, dst, 0, src.Length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            if (srcIndex < 0 || dstIndex < 0 || length < 0 || srcIndex + length > src.Length || dstIndex + length > dst.Length)
                throw new ArgumentOutOfRangeException(nameof(length), "Copy range is out of the arrays' bounds.");
            Array.Copy(src.buffer, src.offset + srcIndex, dst.buffer, dst.offset + dstIndex, length);
        }

        internal unsafe void* Pin()
        {
            if (!pin.IsAllocated) pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            return (byte*)pin.AddrOfPinnedObject() + offset * System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        }

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(buffer, other.buffer) && offset == other.offset && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => (buffer?.GetHashCode() ?? 0) ^ offset ^ (length << 8);
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);

        public struct Enumerator : IEnumerator<T>
        {
            readonly NativeArray<T> array;
            int index;

            public Enumerator(NativeArray<T> array)
            {
                this.array = array;
                index = -1;
            }

            public T Current => array[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < array.Length;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }

    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }

    public static class NativeArrayUnsafeUtility
    {
        public static unsafe void* GetUnsafePtr<T>(this NativeArray<T> array) where T : struct => array.Pin();
        public static unsafe void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> array) where T : struct => array.Pin();
    }
}
