// Stand-in for the engine's API: Graphics and CommandBuffer (no-ops), ComputeShader (stable kernel ids, no
// computation), ComputeBuffer (keeping the bytes given to SetData), GraphicsBuffer (its target, count and stride)
// and SystemInfo, which says there are no compute shaders so callers take their CPU path.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Only the null check is done here; Unity runs the buffer's recorded commands.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        }
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    /// <summary>The bytes of a GPU buffer, kept on the CPU.</summary>
    internal sealed class BufferBytes
    {
        internal byte[] data;
        internal int stride;

        internal BufferBytes(int count, int stride)
        {
            if (count < 0 || stride <= 0) throw new ArgumentException("Buffer count must be >= 0 and stride > 0");
            data = new byte[(long)count * stride];
            this.stride = stride;
        }

        static int ElementSize(Array a) => Marshal.SizeOf(a.GetType().GetElementType());

        internal void Set(Array source, int sourceStart, int destStart, int count)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            int size = ElementSize(source);
            long bytes = (long)count * size, destOffset = (long)destStart * size;
            if (sourceStart < 0 || destStart < 0 || count < 0 || sourceStart + count > source.Length || destOffset + bytes > data.Length)
                throw new ArgumentException("Bad indices/count arguments (SetData)");
            GCHandle h = GCHandle.Alloc(source, GCHandleType.Pinned);
            try { Marshal.Copy(IntPtr.Add(h.AddrOfPinnedObject(), sourceStart * size), data, (int)destOffset, (int)bytes); }
            finally { h.Free(); }
        }

        internal int Fit(Array a) => (int)Math.Min(a.Length, data.Length / ElementSize(a));
    }

    public sealed class ComputeBuffer : IDisposable
    {
        BufferBytes bytes;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            // The type argument is ignored in this stub, unlike Unity, where it selects the kind
            // of buffer (structured, append, counter and so on).
            bytes = new BufferBytes(count, stride);
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public void Dispose() => bytes = null;

        BufferBytes Bytes => bytes ?? throw new ObjectDisposedException("ComputeBuffer");

        public void SetData(Array data) => Bytes.Set(data, 0, 0, Bytes.Fit(data));
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64,
            Counter = 128, IndirectArguments = 256, Constant = 512
        }

        BufferBytes bytes;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            bytes = new BufferBytes(count, stride);
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public void Dispose() => bytes = null;
    }

    public sealed class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();

        /// <summary>Kernel ids in the order the names are first asked for; every name counts as present.</summary>
        public int FindKernel(string name)
        {
            // Unity throws an ArgumentException for a kernel name the shader lacks; this stub
            // instead gives each new name the next id in turn, so asking for "A", then "B", then
            // "A" again yields 0, 1, 0.
            int i = kernels.IndexOf(name);
            if (i >= 0) return i;
            kernels.Add(name);
            return kernels.Count - 1;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at false in this stub, unlike Unity, which reports what the running device
        /// supports.
        /// </summary>
        public static bool supportsComputeShaders => false;
        /// <summary>
        /// Fixed at Null here, while Unity reports the graphics API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21
    }

    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    /// <summary>Recorded commands are not kept: nothing runs on a GPU here.</summary>
    public class CommandBuffer : IDisposable
    {
        public CommandBuffer() { }

        public string name { get; set; }

        public void Clear() { }
        public void Dispose() { }

        public void BeginSample(UnityEngine.Profiling.CustomSampler sampler) { }
        public void EndSample(UnityEngine.Profiling.CustomSampler sampler) { }

        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}
