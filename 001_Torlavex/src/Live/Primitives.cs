/*
 * The engine's built-in shapes, made once each as shared meshes of Unity's own sizes: a unit cube, a
 * sphere 1 across, a cylinder 1 across and 2 high, a capsule 1 across and 2 high, a 10 by 10 plane
 * facing up and a unit quad facing back. Create makes a lone object of one of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex
{
    public static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The shared mesh of a shape; every caller gets the same one.</summary>
        public static Mesh Mesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var made) && made != null) return made;
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var face in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var side = Vector3.Cross(face, Mathf.Abs(face.y) > 0.5f ? Vector3.forward : Vector3.up);
                        var up = Vector3.Cross(side, face);
                        Quad(positions, normals, uvs, triangles, face * 0.5f, side * 0.5f, up * 0.5f, face);
                    }
                    break;
                case PrimitiveType.Plane:
                    Quad(positions, normals, uvs, triangles, Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f, Vector3.up);
                    break;
                case PrimitiveType.Quad:
                    Quad(positions, normals, uvs, triangles, Vector3.zero, Vector3.left * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
                case PrimitiveType.Cylinder:
                    Ring(positions, normals, uvs, triangles, 0.5f, 0.5f, -1f, 1f);
                    Cap(positions, normals, uvs, triangles, 0.5f, 1f, Vector3.up);
                    Cap(positions, normals, uvs, triangles, 0.5f, -1f, Vector3.down);
                    break;
                default:
                    // A sphere, and a capsule as a sphere split at its equator with a cylinder between.
                    var half = type == PrimitiveType.Capsule ? 0.5f : 0f;
                    const int rows = 16, columns = 24;
                    int start = positions.Count;
                    for (int r = 0; r <= rows; r++)
                    {
                        float polar = Mathf.PI * r / rows;
                        float lift = r <= rows / 2 ? half : -half;
                        for (int c = 0; c <= columns; c++)
                        {
                            float around = 2f * Mathf.PI * c / columns;
                            var normal = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(around));
                            positions.Add(normal * 0.5f + Vector3.up * lift);
                            normals.Add(normal);
                            uvs.Add(new Vector2(c / (float)columns, 1f - r / (float)rows));
                        }
                    }
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < columns; c++)
                        {
                            int a = start + r * (columns + 1) + c, b = a + columns + 1;
                            triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                        }
                    break;
            }
            made = new Mesh { name = type.ToString() };
            made.SetVertices(positions);
            made.SetNormals(normals);
            made.SetUVs(0, uvs);
            made.SetTriangles(triangles, 0);
            made.RecalculateBounds();
            return meshes[type] = made;
        }

        /// <summary>A lone object of a shape with the material, as the engine's CreatePrimitive
        /// makes it but without a collider.</summary>
        public static GameObject Create(PrimitiveType type, string name, Material material)
        {
            var made = new GameObject(name);
            made.AddComponent<MeshFilter>().sharedMesh = Mesh(type);
            made.AddComponent<MeshRenderer>().sharedMaterial = material;
            return made;
        }

        /// A square about centre spanning ±side and ±up, its front along normal, wound clockwise seen from the front.
        static void Quad(List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<int> triangles, Vector3 centre, Vector3 side, Vector3 up, Vector3 normal)
        {
            int at = positions.Count;
            positions.AddRange(new[] { centre - side - up, centre + side - up, centre + side + up, centre - side + up });
            for (int i = 0; i < 4; i++) normals.Add(normal);
            uvs.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            var turn = Vector3.Dot(Vector3.Cross(side, up), normal) > 0f;
            triangles.AddRange(turn ? new[] { at, at + 2, at + 1, at, at + 3, at + 2 } : new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }

        /// The cylinder's side, from y low to high.
        static void Ring(List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<int> triangles, float radiusLow, float radiusHigh, float low, float high)
        {
            const int columns = 24;
            int at = positions.Count;
            for (int c = 0; c <= columns; c++)
            {
                float around = 2f * Mathf.PI * c / columns;
                var normal = new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around));
                positions.Add(normal * radiusLow + Vector3.up * low);
                positions.Add(normal * radiusHigh + Vector3.up * high);
                normals.Add(normal); normals.Add(normal);
                uvs.Add(new Vector2(c / (float)columns, 0f)); uvs.Add(new Vector2(c / (float)columns, 1f));
            }
            for (int c = 0; c < columns; c++)
            {
                int a = at + 2 * c;
                triangles.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
            }
        }

        /// A flat round end at height y facing along normal.
        static void Cap(List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<int> triangles, float radius, float y, Vector3 normal)
        {
            const int columns = 24;
            int centre = positions.Count;
            positions.Add(Vector3.up * y); normals.Add(normal); uvs.Add(new Vector2(0.5f, 0.5f));
            for (int c = 0; c <= columns; c++)
            {
                float around = 2f * Mathf.PI * c / columns;
                positions.Add(new Vector3(Mathf.Cos(around) * radius, y, Mathf.Sin(around) * radius));
                normals.Add(normal);
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(around), 0.5f + 0.5f * Mathf.Sin(around)));
            }
            for (int c = 0; c < columns; c++)
                triangles.AddRange(normal.y > 0f ? new[] { centre, centre + c + 2, centre + c + 1 } : new[] { centre, centre + c + 1, centre + c + 2 });
        }
    }
}
