// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the custom-drawing
// API (generateVisualContent). Plain: the painter and mesh writer accept the calls and record nothing.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>An angle, in degrees unless made otherwise.</summary>
    public struct Angle
    {
        readonly float degrees;

        /// <summary>An angle of value degrees.</summary>
        public Angle(float value) { degrees = value; }

        /// <summary>An angle in degrees.</summary>
        public static Angle Degrees(float value) => new Angle(value);
    }

    /// <summary>One vertex of a generated mesh.</summary>
    public struct Vertex
    {
        /// <summary>The z of vertices nearest the viewer.</summary>
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    /// <summary>Where generateVisualContent draws.</summary>
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }

        /// <summary>The element being drawn.</summary>
        public VisualElement visualElement { get; }
        /// <summary>The vector painter.</summary>
        public Painter2D painter2D { get; } = new Painter2D();

        /// <summary>Reserves a mesh of the given size.</summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }

    /// <summary>The mesh being written; the array sizes must match the allocation, as in Unity.</summary>
    public class MeshWriteData
    {
        readonly int vertices, indices;

        internal MeshWriteData(int vertices, int indices) { this.vertices = vertices; this.indices = indices; }

        /// <summary>The texture's UV rectangle in the atlas (the whole texture here).</summary>
        public Rect uvRegion => new Rect(0f, 0f, 1f, 1f);

        public void SetAllVertices(Vertex[] values)
        {
            if (values == null || values.Length != vertices) throw new ArgumentException("Vertex count mismatch");
        }

        public void SetAllIndices(ushort[] values)
        {
            if (values == null || values.Length != indices) throw new ArgumentException("Index count mismatch");
        }
    }

    /// <summary>A 2D vector painter; draws nothing.</summary>
    public class Painter2D
    {
        public LineCap lineCap { get; set; }
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill() { }
    }
}
