/*
 * Finds roof-corner perches for the owl. StartRoofCorners samples each structure's footprint into
 * corner points and captures the buildings mesh's world matrix and read-only mesh data on the
 * calling thread. It then hands the vertex reading to a worker that runs HighestNear. The returned
 * RoofSearch holds the task and the mesh data. The frame loop polls TryTake until the worker
 * finishes; taking the result disposes the mesh data and keeps only corners standing at least 1.5
 * m above the ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using static Torlavex.Live.WildlifeFlight;

namespace Torlavex.Live
{
    /// <summary>
    /// Where owls can perch beyond the trees: the roof corners of the site's buildings.
    /// </summary>
    public static class OwlPerches
    {
        /// <summary>
        /// Starts a worker search for the roof corners of every building in the site, or
        /// returns null when there is no readable buildings mesh.
        /// </summary>
        public static RoofSearch StartRoofCorners(GameObject infrastructure, Torlavex.World.SiteData site)
        {
            // Both the scene object and the site's structure list are needed; without either there
            // is nothing to search, and callers get null rather than an empty search.
            if (infrastructure == null || site.infrastructure == null)
                return null;

            MeshFilter buildings = null;
            // Every child MeshFilter is scanned and each one named Buildings overwrites the
            // previous, so the last match in hierarchy order is the one used.
            foreach (var filter in infrastructure.GetComponentsInChildren<MeshFilter>())
                if (filter.name == "Buildings")
                    buildings = filter;
            // The worker copies vertices from CPU-side mesh data, so a mesh without a readable CPU
            // copy ends the search before any work starts; once a search has released that copy
            // outside the editor, later calls also return null here.
            if (buildings == null || buildings.sharedMesh == null || !buildings.sharedMesh.isReadable)
                return null;

            var corners = new List<Vector3>();
            foreach (var structure in site.infrastructure)
            {
                if (structure.footprint == null)
                    continue;

                // Footprints are thinned to every stride-th point: 20 points give stride 2 and
                // corners 0, 2, ..., 18, while fewer than 16 points keep all of them. Corners sit
                // at height 0 because HighestNear compares only x and z.
                int stride = Mathf.Max(1, structure.footprint.Count / 8);
                for (int i = 0; i < structure.footprint.Count; i += stride)
                    corners.Add(Torlavex.World.SiteFrame.ToUnity(structure.footprint[i], 0f));
            }

            // Transform may only be read on the main thread, so the matrix is taken here and the
            // worker gets a plain value.
            var toWorld = buildings.transform.localToWorldMatrix;
            // The read is held until the search is taken or disposed.
            var data = Mesh.AcquireReadOnlyMeshData(buildings.sharedMesh);
            var mesh = data[0];

            // The vertex copy lives only as long as the worker needs it.
            var search = Torlavex.Workers.Run(() =>
            {
                // The array is freed by the using declaration when the lambda returns, after
                // HighestNear has finished reading it.
                using var vertices = new Unity.Collections.NativeArray<Vector3>(
                    mesh.vertexCount, Unity.Collections.Allocator.Persistent,
                    Unity.Collections.NativeArrayOptions.UninitializedMemory);
                mesh.GetVertices(vertices);

                return HighestNear(vertices, toWorld, corners);
            });

            // From here RoofSearch owns the mesh data and must dispose it; the mesh reference lets
            // it release the CPU copy afterwards.
            return new RoofSearch(search, data, buildings.sharedMesh);
        }

        /// <summary>
        /// The highest wall vertex within 0.9 m of each corner - a thread-safe projection:
        /// callers pass a plain matrix, never a Transform.
        /// </summary>
        public static List<Vector3> HighestNear(
            Unity.Collections.NativeArray<Vector3> vertices, Matrix4x4 toWorld, IReadOnlyList<Vector3> corners)
        {
            // The value is compared against a squared distance, so the reach is 0.9 m; because
            // that is under one cell, any vertex in reach lies in the corner's cell or a
            // neighbouring one.
            const float radius = 0.81f;

            // Each corner is listed in the nine one-metre cells around its own, so a vertex
            // only checks the corners of the cell it falls in.
            var cells = new Dictionary<(int x, int z), List<int>>();
            // A corner at (4.2, 7.9) is added to cells x 3 to 5 and z 6 to 8, so each vertex later
            // needs only a lookup of its own cell.
            for (int i = 0; i < corners.Count; i++)
                for (int cx = Mathf.FloorToInt(corners[i].x) - 1; cx <= Mathf.FloorToInt(corners[i].x) + 1; cx++)
                    for (int cz = Mathf.FloorToInt(corners[i].z) - 1; cz <= Mathf.FloorToInt(corners[i].z) + 1; cz++)
                    {
                        if (!cells.TryGetValue((cx, cz), out var bucket))
                            cells[(cx, cz)] = bucket = new List<int>(2);
                        bucket.Add(i);
                    }

            var highest = new Vector3[corners.Count];
            // float.MinValue marks a corner that no vertex has reached yet.
            for (int i = 0; i < highest.Length; i++)
                highest[i] = new Vector3(0, float.MinValue, 0);

            for (int vi = 0; vi < vertices.Length; vi++)
            {
                var world = toWorld.MultiplyPoint3x4(vertices[vi]);
                if (!cells.TryGetValue((Mathf.FloorToInt(world.x), Mathf.FloorToInt(world.z)), out var bucket))
                    continue;
                foreach (var i in bucket)
                {
                    var dx = world.x - corners[i].x;
                    var dz = world.z - corners[i].z;
                    // Keeps the highest vertex in reach as a whole world point, so the roof perch
                    // takes its x and z from the mesh, not from the footprint sample.
                    if (world.y > highest[i].y && dx * dx + dz * dz < radius)
                        highest[i] = world;
                }
            }

            var roofs = new List<Vector3>(highest.Length);
            // Corners with no vertex in reach are dropped, so the result can be shorter than the
            // corner list and no longer lines up with it by index.
            foreach (var v in highest)
                if (v.y != float.MinValue)
                    roofs.Add(v);
            return roofs;
        }

        /// <summary>
        /// A roof-corner search the frame loop takes when the worker has answered. Taking
        /// disposes it.
        /// </summary>
        public sealed class RoofSearch
        {
            private readonly System.Threading.Tasks.Task<List<Vector3>> task;
            /// <summary>
            /// Held until Dispose; the worker reads the mesh through it until then.
            /// </summary>
            private Mesh.MeshDataArray data;
            private readonly Mesh buildings;
            /// <summary>
            /// Lets Dispose run once only, since TryTake calls it and the owner may call it again.
            /// </summary>
            private bool disposed;

            internal RoofSearch(System.Threading.Tasks.Task<List<Vector3>> task,
                Mesh.MeshDataArray data, Mesh buildings)
            {
                this.task = task;
                this.data = data;
                this.buildings = buildings;
            }

            /// <summary>
            /// True once the search is over - found, or faulted (logged, and the pueo
            /// then has no roofs, which is the same outcome as finding none). The corners
            /// are those at least 1.5 m up, against the site's own ground.
            /// </summary>
            public bool TryTake(Func<float, float, float> groundY, out List<Vector3> corners)
            {
                corners = null;
                // Until the worker finishes, nothing is freed and corners stay null.
                if (!task.IsCompleted)
                    return false;

                // Disposing first frees the mesh data whether the search succeeded or failed; the
                // task is already complete, so the wait inside returns at once.
                Dispose();

                corners = new List<Vector3>();
                if (task.IsFaulted)
                {
                    Debug.LogError("Owl perches: the roof corner search failed, so the pueo "
                        + $"has no roof perches: {task.Exception?.GetBaseException()}");
                    // A failed search still reports done with an empty list, so the caller stops
                    // polling.
                    return true;
                }

                foreach (var roof in task.Result)
                {
                    var frame = Torlavex.World.SiteFrame.FromUnity(roof);
                    // Height is measured against the ground at the corner's site-frame x and z: a
                    // corner 1.2 m above it is dropped, one at 3 m is kept.
                    if (roof.y - groundY(frame.x, frame.z) >= 1.5f)
                        corners.Add(roof);
                }

                return true;
            }

            public void Dispose()
            {
                if (disposed)
                    return;
                disposed = true;

                // A faulted task's exception is caught here and reported by TryTake. Waiting first
                // means the mesh data is never freed while the worker still reads it.
                try { task.Wait(); } catch (AggregateException) { }
                data.Dispose();

                // Outside the editor the buildings mesh drops its CPU copy once searched.
                if (!Application.isEditor && buildings != null && buildings.isReadable)
                    buildings.UploadMeshData(markNoLongerReadable: true);
            }
        }
    }
}
