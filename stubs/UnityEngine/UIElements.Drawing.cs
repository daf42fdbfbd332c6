// Stands in for Unity: UI Toolkit custom drawing (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
// Nothing is drawn: the context and the painter accept the calls and keep the state that was set.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// The drawing types the program calls from UI Toolkit: a context creates its painter on first
    /// use and hands out mesh buffers that are plain arrays filled through one moving write cursor
    /// each.
    /// </summary>
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public struct Vertex
    {
        public const float nearZ = -1.1920929E-07f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        Vertex[] m_Vertices; ushort[] m_Indices; int m_NextVertex, m_NextIndex;
        internal MeshWriteData(int vertexCount, int indexCount) { m_Vertices = new Vertex[vertexCount]; m_Indices = new ushort[indexCount]; }
        public int vertexCount => m_Vertices.Length;
        public int indexCount => m_Indices.Length;
        public Rect uvRegion { get; internal set; } = new Rect(0, 0, 1, 1);
        public void SetNextVertex(Vertex vertex) => m_Vertices[m_NextVertex++] = vertex;
        public void SetNextIndex(ushort index) => m_Indices[m_NextIndex++] = index;
        public void SetAllVertices(Vertex[] vertices)
        {
            if (vertices.Length != m_Vertices.Length) throw new ArgumentException("vertices must have the length of the allocated vertex count");
            Array.Copy(vertices, m_Vertices, vertices.Length);
        }
        public void SetAllIndices(ushort[] indices)
        {
            if (indices.Length != m_Indices.Length) throw new ArgumentException("indices must have the length of the allocated index count");
            Array.Copy(indices, m_Indices, indices.Length);
        }
    }

    public class MeshGenerationContext
    {
        Painter2D m_Painter;
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D => m_Painter ??= new Painter2D();
        /// <summary>
        /// The texture argument is ignored and the returned buffer is tied to nothing, so written
        /// data never reaches a mesh and uvRegion stays the full 0..1 rect; Unity renders the data
        /// and reports the texture's atlas region in uvRegion.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }

    public class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void Clear() { }
        public void Dispose() { }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }

    public sealed class VectorImage : ScriptableObject
    {
        public float width { get; set; }
        public float height { get; set; }
    }
}
