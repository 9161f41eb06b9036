// Stand-in for the engine's API: the GPU-side view of a Mesh (vertex attributes, vertex buffers). The layout is
// fixed (position, normal, tangent as floats in stream 0); nothing runs on a GPU here.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;

        public bool HasVertexAttribute(VertexAttribute attribute) =>
            attribute == VertexAttribute.Position ? vertexCount > 0 :
            attribute == VertexAttribute.Normal ? normals.Length > 0 :
            attribute == VertexAttribute.Tangent && tangents.Length > 0;

        public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => attribute == VertexAttribute.Tangent ? 4 : 3;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => attribute == VertexAttribute.Normal ? 12 : attribute == VertexAttribute.Tangent ? 24 : 0;
        public int GetVertexBufferStride(int stream) => 40;
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(vertexBufferTarget, vertexCount, GetVertexBufferStride(index));
    }
}
