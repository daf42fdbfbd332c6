/*
 * Cuts a plant level's triangles into clusters of up to 64 triangles, each with a bounding sphere
 * and a normal cone, so the cull can count how many clusters face away from or lie outside the
 * view (-plantClusters). Clusters follow the index order, or with -plantClusters sorted, the
 * triangles sorted along a Morton curve of their centres so that each cluster is compact. A
 * table needs the CPU copy of the mesh; without one TableOf gives null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Vegetation
{
    public static class PlantClusters
    {
        /// <summary>Triangles a cluster holds at most.</summary>
        public const int Size = 64;

        /// <summary>Cluster counting is on (-plantClusters).</summary>
        public static readonly bool Counting = LaunchArguments.Has("-plantClusters");

        /// <summary>Triangles are sorted along a Morton curve before cutting (-plantClusters sorted).</summary>
        public static readonly bool Sorted = LaunchArguments.Value("-plantClusters") == "sorted";

        public struct Cluster
        {
            /// <summary>The sphere around the cluster's vertices, in the mesh's space.</summary>
            public Vector3 center;
            public float radius;
            /// <summary>The mean face normal, and the sine of the widest angle a face turns from it; 1 when the faces span a half-space or more.</summary>
            public Vector3 axis;
            public float coneSine;
            public int triangles;
        }

        public sealed class Table
        {
            /// <summary>The clusters of each submesh; null for a submesh that is not triangles.</summary>
            public List<Cluster>[] submeshes;
            /// <summary>Faces whose winding runs against their vertex normals, of the faces checked.</summary>
            public int flippedFaces, checkedFaces;
        }

        static readonly Dictionary<VegetationSpecies.Lod, Table> tables = new();

        /// <summary>The lod's clusters, built once; null without a readable mesh.</summary>
        public static Table TableOf(VegetationSpecies.Lod lod)
        {
            if (lod == null) return null;
            if (tables.TryGetValue(lod, out var table)) return table;
            var mesh = lod.mesh;
            if (mesh == null || !mesh.isReadable) return null;
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            bool hasNormals = normals != null && normals.Length == vertices.Length;
            table = new Table { submeshes = new List<Cluster>[mesh.subMeshCount] };
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                if (mesh.GetTopology(sm) != MeshTopology.Triangles) continue;
                var indices = mesh.GetIndices(sm);
                int count = indices.Length / 3;
                var order = Enumerable.Range(0, count);
                if (Sorted)
                {
                    var bounds = mesh.bounds;
                    order = order.OrderBy(t => Morton(bounds,
                        (vertices[indices[3 * t]] + vertices[indices[3 * t + 1]] + vertices[indices[3 * t + 2]]) / 3f));
                }
                var list = new List<Cluster>();
                var run = new List<int>(Size);
                foreach (var t in order)
                {
                    var a = vertices[indices[3 * t]];
                    var b = vertices[indices[3 * t + 1]];
                    var c = vertices[indices[3 * t + 2]];
                    if (hasNormals)
                    {
                        var face = Vector3.Cross(b - a, c - a);
                        var smooth = normals[indices[3 * t]] + normals[indices[3 * t + 1]] + normals[indices[3 * t + 2]];
                        if (face.sqrMagnitude > 1e-12f && smooth.sqrMagnitude > 1e-12f)
                        {
                            table.checkedFaces++;
                            if (Vector3.Dot(face, smooth) < 0f) table.flippedFaces++;
                        }
                    }
                    run.Add(t);
                    if (run.Count == Size)
                    {
                        list.Add(Build(run, vertices, indices));
                        run.Clear();
                    }
                }
                if (run.Count > 0) list.Add(Build(run, vertices, indices));
                table.submeshes[sm] = list;
            }
            tables[lod] = table;
            return table;
        }

        static Cluster Build(List<int> run, Vector3[] vertices, int[] indices)
        {
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            var sum = Vector3.zero;
            var faces = new List<Vector3>(run.Count);
            foreach (var t in run)
            {
                var a = vertices[indices[3 * t]];
                var b = vertices[indices[3 * t + 1]];
                var c = vertices[indices[3 * t + 2]];
                min = Vector3.Min(min, Vector3.Min(a, Vector3.Min(b, c)));
                max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
                var face = Vector3.Cross(b - a, c - a);
                sum += face;
                if (face.sqrMagnitude > 1e-12f) faces.Add(face.normalized);
            }
            var center = (min + max) * 0.5f;
            float radius = 0f;
            foreach (var t in run)
                for (int k = 0; k < 3; k++)
                    radius = Mathf.Max(radius, Vector3.Distance(center, vertices[indices[3 * t + k]]));
            var axis = sum.sqrMagnitude > 1e-12f ? sum.normalized : Vector3.up;
            // The smallest cosine between a face and the axis; at or below zero the faces span a
            // half-space and the cone culls nothing.
            float least = faces.Count == 0 ? -1f : faces.Min(f => Vector3.Dot(f, axis));
            float sine = least <= 0f ? 1f : Mathf.Sqrt(Mathf.Max(0f, 1f - least * least));
            return new Cluster { center = center, radius = radius, axis = axis, coneSine = sine, triangles = run.Count };
        }

        // A point's place on a 10-bit-per-axis Morton curve over the bounds.
        static long Morton(Bounds bounds, Vector3 point)
        {
            var size = bounds.size;
            long Axis(float v, float lo, float extent) =>
                (long)Mathf.Clamp(extent > 0f ? (v - lo) / extent * 1023f : 0f, 0f, 1023f);
            long x = Axis(point.x, bounds.min.x, size.x), y = Axis(point.y, bounds.min.y, size.y), z = Axis(point.z, bounds.min.z, size.z);
            long code = 0;
            for (int bit = 0; bit < 10; bit++)
                code |= ((x >> bit) & 1) << (3 * bit) | ((y >> bit) & 1) << (3 * bit + 1) | ((z >> bit) & 1) << (3 * bit + 2);
            return code;
        }
    }
}
