// Stand-in for the engine's API: NativeArray<T> backed by a managed array, Allocator, NativeArrayOptions,
// UnsafeUtility.SizeOf and the ReadOnly attribute, which is inert.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] buffer;
        internal int offset;
        int length;
        internal GCHandle pin;

        /// <summary>
        /// The allocator and options are ignored: the managed array is always zeroed, even with
        /// UninitializedMemory, and Allocator.Invalid or None gives a usable array, where Unity
        /// rejects them with an ArgumentException.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new T[length];
            offset = 0;
            this.length = length;
            pin = default;
        }

        public int Length => length;
        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get
            {
                // After Dispose the length is 0, so an access throws IndexOutOfRangeException
                // here, not the ObjectDisposedException that Unity's safety checks raise.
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

        public Span<T> AsSpan() => new Span<T>(buffer, offset, length);
        public ReadOnlySpan<T> AsReadOnlySpan() => new ReadOnlySpan<T>(buffer, offset, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            if (srcIndex < 0 || dstIndex < 0 || length < 0 || srcIndex + length > src.Length || dstIndex + length > dst.Length)
                throw new ArgumentOutOfRangeException(nameof(length), "Copy range is out of the arrays' bounds.");
            Array.Copy(src.buffer, src.offset + srcIndex, dst.buffer, dst.offset + dstIndex, length);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(buffer, other.buffer) && offset == other.offset && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => (buffer?.GetHashCode() ?? 0) ^ offset ^ (length << 8);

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
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}
