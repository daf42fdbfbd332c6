/*
 * Collects ground marks into parallel vertex lists and one index list, then turns them into one
 * Unity mesh. Hex and SoftRing add their vertices through Vertex, which returns each new index.
 * They then join those vertices with Triangle, counting indices from where the vertex count stood
 * when they began, so marks never share vertices. Callers add marks, call Finish for the mesh, and
 * call Clear before reusing the builder, since Finish leaves the lists as they were.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Cell = Torlavex.World.SiteData.Cell;
using Point = Torlavex.World.SiteData.Point;

namespace Torlavex.Play {
/// <summary>
/// A batch of ground marks turned into one mesh, so every mark in the batch shares one renderer and one draw call.
///
/// Each vertex carries what a mark needs in its colour, normal and two UVs:
///
///     Color                     the mark's colour.
///     UV0.x "across"            <see cref="FillAcross"/> for filled areas, the line width or 0 for edge lines.
///     UV0.y "glow"              passed through from the caller.
///     UV1                       passed through from the caller.
///     Normal                    one normal per mark, taken from points on its outline.
///
/// A hex's filling is a fan from its centre, through a middle ring halfway out, to its outline subdivided
/// three times per side.
/// </summary>
public sealed class MarkMesh {
    /// <summary>
    /// UV0.x for every fill and soft-ring vertex; edge lines instead carry their width on the inset
    /// side and 0 on the outline.
    /// </summary>
    public const float FillAcross = 10f;

    readonly List<Vector3> vertices = new List<Vector3>();
    readonly List<Vector3> normals = new List<Vector3>();
    readonly List<Color> colors = new List<Color>();
    readonly List<Vector2> uv0 = new List<Vector2>(), uv1 = new List<Vector2>();
    readonly List<int> triangles = new List<int>();

    public int VertexCount => vertices.Count;
    public int IndexCount => triangles.Count;

    public void Clear() {
        vertices.Clear();
        normals.Clear();
        colors.Clear();
        uv0.Clear();
        uv1.Clear();
        triangles.Clear();
    }

    public int Vertex(Vector3 position, Vector3 normal, Color color, float across, float glow, Vector2 inward) {
        vertices.Add(position);
        normals.Add(normal);
        colors.Add(color);
        uv0.Add(new Vector2(across, glow));
        uv1.Add(inward);
        return vertices.Count - 1;
    }

    public void Triangle(int a, int b, int c) {
        triangles.Add(a);
        triangles.Add(b);
        triangles.Add(c);
    }

    /// <summary>
    /// A hex from its centre and its [Cell.boundary], each side split in three: a fan in the fill's colour,
    /// and, when [edgeWidth] and the edge colour's alpha are positive, an inset line of [edgeWidth] round it
    /// in the edge colour. Every vertex is placed by [point].
    /// </summary>
    public void Hex(Cell cell, Func<Vector2, Vector3> point, Color fill, Color edge, float edgeWidth) {
        var boundary = cell.boundary;
        // Fewer than three corners enclose no area, so nothing is added.
        if (boundary == null || boundary.Count < 3) return;

        ring.Clear();
        for (var i = 0; i < boundary.Count; i++) {
            var from = boundary[i];
            var to = boundary[(i + 1) % boundary.Count];
            // Each side adds its start and the points a third and two thirds along, using only x
            // and z, so six corners give an 18-point ring starting at corner 0; a side's end is
            // added as the next side's start.
            for (var s = 0; s < 3; s++) ring.Add(Vector2.Lerp(new Vector2(from.x, from.z), new Vector2(to.x, to.z), s / 3f));
        }
        var centre = new Vector2(cell.x, cell.z);
        var n = ring.Count;
        onGround.Clear();
        foreach (var p in ring) onGround.Add(point(p));
        // Outline points at the start, a quarter, half and three quarters round; with n = 18 these
        // are indices 0, 4, 9 and 13, spread round the whole mark.
        var normal = GroundMarks.NormalOf(onGround[0], onGround[n / 2], onGround[n / 4], onGround[3 * n / 4]);

        // Vertices go centre, then n middle-ring points, then n outline points, so middle + 1 + i
        // is middle point i and middle + 1 + n + i is outline point i.
        var middle = Vertex(point(centre), normal, fill, FillAcross, 0f, Vector2.zero);
        for (var i = 0; i < n; i++) Vertex(point(Vector2.Lerp(centre, ring[i], 0.5f)), normal, fill, FillAcross, 0f, Vector2.zero);
        for (var i = 0; i < n; i++) Vertex(onGround[i], normal, fill, FillAcross, 0f, Vector2.zero);
        var inner = middle + 1;
        var outer = middle + 1 + n;
        // Three triangles per ring step: one from the centre to the middle ring and two bridging
        // middle ring and outline, so 3n triangles, 54 for a hex.
        for (var i = 0; i < n; i++) {
            var j = (i + 1) % n;
            Triangle(middle, inner + j, inner + i);
            Triangle(inner + i, inner + j, outer + i);
            Triangle(outer + i, inner + j, outer + j);
        }
        // A zero width or fully clear edge colour leaves just the fill.
        if (edgeWidth <= 0f || edge.a <= 0f) return;
        var line = vertices.Count;
        // Each inset point moves edgeWidth toward the centre in the ground plane, so the line's
        // inner side lies over the fill; these vertices carry edgeWidth as UV0.x while the outline
        // copies below carry 0.
        foreach (var p in ring) Vertex(point(p + (centre - p).normalized * edgeWidth), normal, edge, edgeWidth, 0f, Vector2.zero);
        var past = vertices.Count;
        for (var i = 0; i < n; i++) Vertex(onGround[i], normal, edge, 0f, 0f, Vector2.zero);
        // Two triangles per ring step join outline and inset into a strip of 2n triangles.
        for (var i = 0; i < n; i++) {
            var j = (i + 1) % n;
            Triangle(past + i, line + i, past + j);
            Triangle(line + i, line + j, past + j);
        }
    }

    /// <summary>
    /// The soft ring's circles as multiples of its width either side of its radius, outermost first.
    /// </summary>
    public static readonly float[] SoftRingOffsets = { +0.5f, 1f / 6f, -1f / 6f, -0.5f };

    /// <summary>The alpha factor at each circle of <see cref="SoftRingOffsets"/>: clear at both rims, full between.</summary>
    public static readonly float[] SoftRingProfile = { 0f, 1f, 1f, 0f };

    readonly List<Vector2> ring = new List<Vector2>();
    readonly List<Vector3> onGround = new List<Vector3>();

    /// <summary>
    /// A ring of [segments] segments round [centre], its circles at [SoftRingOffsets] times [width] from [radius]
    /// and its alpha at [SoftRingProfile] of [color]'s alpha. Vertices come from [point].
    /// Skipped when there are fewer than four segments or the radius or width is not positive.
    /// </summary>
    public void SoftRing(Vector2 centre, float radius, float width, Color color, Func<Vector2, Vector3> point, int segments) {
        if (segments < 4 || radius <= 0f || width <= 0f) return;
        var outermost = radius + width * SoftRingOffsets[0];
        var normal = GroundMarks.NormalOf(
            point(centre + new Vector2(outermost, 0f)), point(centre - new Vector2(outermost, 0f)),
            point(centre + new Vector2(0f, outermost)), point(centre - new Vector2(0f, outermost)));
        var first = vertices.Count;
        for (var i = 0; i < SoftRingOffsets.Length; i++) {
            // Each circle sits at radius plus width times its offset, clamped at zero: radius 10
            // and width 3 give 11.5, 10.5, 9.5 and 8.5, while radius 1 and width 4 put the inner
            // circle on the centre.
            var circle = Mathf.Max(0f, radius + width * SoftRingOffsets[i]);
            var tint = new Color(color.r, color.g, color.b, color.a * SoftRingProfile[i]);
            for (var s = 0; s < segments; s++) {
                var angle = s * Mathf.PI * 2f / segments;
                Vertex(point(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * circle), normal,
                    tint, FillAcross, 0f, Vector2.zero);
            }
        }
        // Circle c starts at first + c * segments, so each band joins circle band to band + 1 with
        // two triangles per segment, and the modulo wraps the last segment back to angle 0.
        for (var band = 0; band + 1 < SoftRingOffsets.Length; band++) {
            for (var s = 0; s < segments; s++) {
                var outer = first + band * segments + s;
                var next = first + band * segments + (s + 1) % segments;
                Triangle(outer, next, outer + segments);
                Triangle(outer + segments, next, next + segments);
            }
        }
    }

    public Mesh Finish(string name) {
        if (triangles.Count == 0) return null;
        // Past 65000 vertices the indices can exceed the 16-bit limit of 65535, so 32-bit indices
        // are used.
        var mesh = new Mesh { name = name, indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetColors(colors);
        mesh.SetUVs(0, uv0);
        mesh.SetUVs(1, uv1);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
}
