/*
 * Builds and keeps a ring of subdivided ground meshes around the camera. CreateOverFrames is a
 * coroutine: it sorts every ground triangle into 24 m cells on a worker, prebuilds a pool of empty
 * patches over several frames, and then hands the component to its callback. After that, each
 * LateUpdate launches Compute tasks for the nearest cells that lack an up-to-date mesh and
 * installs finished geometry into pooled patches under a per-frame time budget. It also releases
 * patches that are out of reach and publishes the camera point and shown radius as the global
 * vector _NearGround. Touch and Remake let edits refresh attributes or heights, and spare Geometry
 * arrays pass between the main thread and workers through concurrent collections.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Torlavex.Ground;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World
{
    /// <summary>
    /// Finer ground geometry around the camera, drawn over the ground the GPU is drawing.
    ///
    /// The ground triangles are sorted into cells of 24 m. Each triangle in a cell is cut
    /// <see cref="Split"/> times per edge, with its colours, edge data, ink and relief
    /// interpolated from its corners. Cells are computed on worker threads and installed on the
    /// main thread within a time budget per frame. Past the shown radius the GPU ground is drawn.
    /// </summary>
    public sealed class NearGround : MonoBehaviour
    {
        /// <summary>
        /// Side of one square grid cell in metres. CellOf, RectDistance and the launch scan all
        /// divide by it.
        /// </summary>
        const float CellSize = 24f;
        /// <summary>
        /// Slack in metres around the radius: cells are built up to Overhang past it and enabled
        /// within shownRadius + Overhang, and the wanted radius is held Overhang short of a cell
        /// that is not ready.
        /// </summary>
        const float Overhang = 5f;
        /// <summary>
        /// Milliseconds per frame for installing finished cells, and for launching tasks when
        /// Workers.Available is false.
        /// </summary>
        const double BuildBudgetMs = 1d;
        /// <summary>
        /// Install budget used instead while afterJump is set, until Settled is reached again.
        /// </summary>
        const double JumpBudgetMs = 2.5;
        /// <summary>
        /// A camera move longer than this between two frames counts as a jump; the test compares
        /// squared lengths, so 24 becomes 576.
        /// </summary>
        const float JumpMeters = 24f;
        /// <summary>
        /// Caps the cells in pending at once and the geometries kept in each spare bag.
        /// </summary>
        const int MaxInFlight = 64;

        /// <summary>
        /// Caps the tasks still running at a quarter of the logical processors, but at least one: 8
        /// processors give 2, 3 give 1.
        /// </summary>
        static readonly int MaxComputing = Mathf.Max(1, Environment.ProcessorCount / 4);
        static readonly int NearGroundId = Shader.PropertyToID("_NearGround");

        /// <summary>Whether the shown radius has reached the radius wanted around the camera.</summary>
        public static bool Settled { get; private set; } = true;

        /// <summary>
        /// Longest single install seen so far, in milliseconds. It only grows, and it is written
        /// into the one-time log line.
        /// </summary>
        public static double InstallMaxMs { get; private set; }

        /// <summary>
        /// Everything it needs comes from the completed Terrain tasks, whose threads have been
        /// joined, so none of it is read while it can still be written.
        /// </summary>
        public static IEnumerator CreateOverFrames(
            Transform parent,
            Material fieldMaterial,
            float[] positions,
            sbyte[] normals,
            byte[] zones,
            float[] coarseRelief,
            Func<int, (Color, Vector2, Vector4)> attributes,
            Func<float, float, float> groundY,
            Action<NearGround> done)
        {
            // The relief is read once and kept; Compute uses it for the fine offset at every
            // vertex.
            GroundRelief relief = GroundRelief.Current;
            // When relief is off or -nearGround is off, the global vector is cleared so the shader
            // sees no near patch, and done receives null instead of a component.
            if (!relief.Enabled || LaunchArguments.Value("-nearGround") == "off")
            {
                Shader.SetGlobalVector(NearGroundId, Vector4.zero);
                done(null);
                yield break;
            }

            GameObject gameObject = new GameObject("Near ground");
            gameObject.transform.SetParent(parent, false);
            NearGround near = gameObject.AddComponent<NearGround>();

            bool phone = QualityTier.Mobile;
            near.Split = 3;
            // A -nearSplit value outside 1 to 8, or one that is not a number, leaves the default
            // of 3.
            if (int.TryParse(LaunchArguments.Value("-nearSplit"), out int split) && split >= 1 && split <= 8)
            {
                near.Split = split;
            }
            // Phones take phoneRadius and other tiers take nearRadius. This radius is both the
            // extent wanted around the camera and the basis of keep in LateUpdate.
            near.radius = phone ? GroundProfile.Current.relief.phoneRadius : GroundProfile.Current.relief.nearRadius;
            // the channels this does not carry, and the rest of the ground
            near.material = new Material(fieldMaterial) { name = "Near ground" };
            // The flag is set on a copy of the field material, so it does not reach the shared
            // one; OnDestroy destroys this copy.
            near.material.SetFloat("_NearPatch", 1f);
            // The arrays are stored by reference and are read by Compute on worker threads as well
            // as on the main thread.
            near.positions = positions;
            near.normals = normals;
            near.zones = zones;
            near.coarseRelief = coarseRelief;
            near.relief = relief;
            near.attributes = attributes;
            near.groundY = groundY;

            // sorting into cells is most of the work, and it is the same triangles and the
            // same grid every time, so it runs on a worker.
            Task<Dictionary<(int, int), List<int>>> sorting = Workers.Run(() =>
            {
                // Each triangle goes to the cell holding its centre, nine floats per triangle, so
                // every list is in ascending index order. A triangle that reaches over a cell
                // boundary still belongs to one cell only.
                Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();
                for (int t = 0; t < positions.Length / 9; t++)
                {
                    (int, int) cell = CellOf(positions, t);
                    if (!cells.TryGetValue(cell, out List<int> inside))
                    {
                        cells[cell] = inside = new List<int>();
                    }
                    inside.Add(t);
                }
                return cells;
            });
            // The coroutine waits a frame at a time until the worker is done, so the sort never
            // blocks the main thread.
            while (!sorting.IsCompleted)
            {
                yield return null;
            }
            // A failure in the sort is rethrown from the coroutine as its innermost exception, and
            // done is never called.
            if (sorting.Exception != null)
            {
                throw sorting.Exception.GetBaseException();
            }
            // cellTriangles keeps these lists for the component's lifetime; Compute, Geometry and
            // Patch all share the same list objects.
            foreach ((var cell, List<int> inside) in sorting.Result)
            {
                near.cellTriangles[cell] = inside;
            }

            // Nothing is shown until LateUpdate has installed cells and raised the radius.
            Shader.SetGlobalVector(NearGroundId, Vector4.zero);

            // the patches for the cells in reach are made ahead, a share of them per frame
            float warm = near.radius + Overhang + 48f;
            // Makes enough patches for the disc of radius warm plus 16, but no more than there are
            // cells. Radius 100 gives warm 153, and pi*153*153/576 rounds up to 128, so 144.
            int cells = Mathf.Min(near.cellTriangles.Count, Mathf.CeilToInt(Mathf.PI * warm * warm / (CellSize * CellSize)) + 16);
            Stopwatch share = Stopwatch.StartNew();
            for (int i = 0; i < cells; i++)
            {
                // Patches are created until 8 ms have passed; then the coroutine waits a frame and
                // restarts the clock.
                if (share.ElapsedMilliseconds > 8)
                {
                    yield return null;
                    share.Restart();
                }
                near.pool.Enqueue(near.NewPatch());
            }
            // done receives the component only after the cells and the pool are ready.
            done(near);
        }

        /// <summary>
        /// Width in metres subtracted, together with Overhang, from the shown radius for the fourth
        /// component of _NearGround.
        /// </summary>
        const float FadeBand = 40f;

        /// <summary>
        /// A pooled renderable for one cell: its GameObject, renderer, mesh, the cell's triangle
        /// list, and the per-vertex attribute arrays that WriteAttributes fills.
        /// </summary>
        sealed class Patch
        {
            public GameObject Object;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public List<int> Triangles;

            /// <summary>Per vertex, parallel, rewritten in place when its triangle changes.</summary>
            public Color[] Colors;
            public Vector2[] Edge;
            public Vector4[] Ink;
            /// <summary>
            /// Set when a touched triangle's attributes were rewritten; LateUpdate uploads the
            /// three arrays and clears it.
            /// </summary>
            public bool Dirty;
        }

        float[] positions;
        sbyte[] normals;
        byte[] zones;
        float[] coarseRelief;
        GroundRelief relief;
        Func<int, (Color, Vector2, Vector4)> attributes;
        Func<float, float, float> groundY;
        /// <summary>
        /// Maps a cell key to the source triangles whose centres lie in it. It is filled once by
        /// CreateOverFrames.
        /// </summary>
        readonly Dictionary<(int, int), List<int>> cellTriangles = new Dictionary<(int, int), List<int>>();
        /// <summary>
        /// Installed patches by cell, shown or not. A key leaves only when its cell falls beyond
        /// keep or its patch is replaced.
        /// </summary>
        readonly Dictionary<(int, int), Patch> patches = new Dictionary<(int, int), Patch>();
        /// <summary>
        /// Triangles from Touch, handled and cleared in the next LateUpdate.
        /// </summary>
        readonly HashSet<int> dirtyTriangles = new HashSet<int>();
        /// <summary>
        /// Patches not in use, with renderers off. Install takes from it first and Release puts
        /// patches back.
        /// </summary>
        readonly Queue<Patch> pool = new Queue<Patch>();
        /// <summary>
        /// Launched Compute tasks by cell, removed when installed or thrown away in LateUpdate.
        /// </summary>
        readonly Dictionary<(int, int), Task<Geometry>> pending = new Dictionary<(int, int), Task<Geometry>>();
        /// <summary>
        /// Cells within span that have triangles and no up-to-date patch, each with its distance;
        /// rebuilt every frame.
        /// </summary>
        readonly List<((int, int) key, float distance)> missing = new List<((int, int), float)>();
        /// <summary>
        /// Cells whose task has completed, sorted nearest first for installing.
        /// </summary>
        readonly List<((int, int) key, float distance)> ready = new List<((int, int), float)>();
        readonly List<(int, int)> drop = new List<(int, int)>();
        /// <summary>
        /// Cells whose patch predates Remake. They stay drawn and count as missing until replaced.
        /// </summary>
        readonly HashSet<(int, int)> stale = new HashSet<(int, int)>();

        /// <summary>
        /// Cells abandoned while their geometry was still being computed. A task has no way to be
        /// stopped once it is running, so they are kept until they finish and their geometry is
        /// recycled.
        /// </summary>
        readonly List<Task<Geometry>> discarded = new List<Task<Geometry>>();

        /// <summary>Computed geometry kept for reuse, by vertex count.</summary>
        readonly ConcurrentDictionary<int, ConcurrentBag<Geometry>> spare = new ConcurrentDictionary<int, ConcurrentBag<Geometry>>();

        /// <summary>
        /// Output of Compute for one cell: per-vertex arrays with VerticesPerTriangle entries for
        /// each triangle, and Split*Split*3 indices for each triangle, with IndexCount giving the
        /// filled part.
        /// </summary>
        sealed class Geometry
        {
            public List<int> Triangles;
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector3[] Zones;
            public Vector2[] Relief;
            public int[] Indices;
            public int IndexCount;
        }
        /// <summary>
        /// Triangles per edge of each ground triangle: 3 unless set from 1 to 8 with
        /// <c>-nearSplit</c>.
        /// </summary>
        public int Split { get; private set; } = 3;
        /// <summary>
        /// Running estimate of one install in milliseconds; it starts at 0.5 before any install has
        /// been timed.
        /// </summary>
        double installMs = 0.5;

        /// <summary>
        /// Tasks still running by this frame's count, plus those launched since.
        /// </summary>
        int computing;
        float radius;
        Material material;
        bool reported;
        /// <summary>
        /// Radius actually drawn. It drops at once and climbs towards wanted.
        /// </summary>
        float shownRadius;
        Vector3 lastEye;
        bool hasEye;
        /// <summary>
        /// Set by a jump and cleared only when Settled; it raises both the install budget and the
        /// rise rate.
        /// </summary>
        bool afterJump;

        Patch NewPatch()
        {
            // The mesh is marked dynamic because Touch rewrites its attributes, and the renderer
            // starts disabled until LateUpdate finds the cell within the shown radius.
            Patch patch = new Patch { Object = new GameObject("Near ground cell") };
            patch.Object.transform.SetParent(transform, false);
            patch.Mesh = new Mesh { name = "Near ground cell" };
            patch.Mesh.MarkDynamic();
            patch.Object.AddComponent<MeshFilter>().sharedMesh = patch.Mesh;
            MeshRenderer renderer;
            patch.Renderer = renderer = patch.Object.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.enabled = false;
            return patch;
        }

        (int, int) CellOf(int t)
        {
            // Uses the positions the component keeps; LateUpdate calls it to find the cell of a
            // touched triangle.
            return CellOf(positions, t);
        }

        /// <summary>The cell holding the centre of triangle <paramref name="t"/>.</summary>
        static (int, int) CellOf(float[] positions, int t)
        {
            // Sums the x and z of the three corners and floors the mean over CellSize. Corners at
            // x 0, 30 and 60 average 30, giving column 1; a mean of -1 floors to column -1.
            float x = 0f;
            float z = 0f;
            for (int c = 0; c < 3; c++)
            {
                x += positions[(t * 3 + c) * 3];
                z += positions[(t * 3 + c) * 3 + 2];
            }
            return (Mathf.FloorToInt(x / 3f / CellSize), Mathf.FloorToInt(z / 3f / CellSize));
        }

        public void Remake()
        {
            // A field edit moves the heights. The patches are kept and replaced as the new ones
            // arrive, so the screen does not hand back the bare GPU ground each time.
            foreach ((int, int) key in patches.Keys)
            {
                // A stale key counts as missing in LateUpdate even though a patch exists, so its
                // cell is computed again.
                stale.Add(key);
            }
            foreach (Task<Geometry> task in pending.Values)
            {
                // Running tasks would deliver the old heights, so they move to discarded, where
                // their results are recycled once they finish. Clearing pending lets the same
                // cells launch again.
                discarded.Add(task);
            }
            pending.Clear();
        }

        void OnDestroy()
        {
            // Settled is static, so it is reset for readers that outlive this component, and the
            // global vector is cleared so the shader no longer sees a near patch.
            Settled = true;
            Shader.SetGlobalVector(NearGroundId, Vector4.zero);
            // Meshes of both installed and pooled patches are destroyed, as is the material copy.
            foreach (Patch patch in patches.Values)
            {
                Destroy(patch.Mesh);
            }
            foreach (Patch patch in pool)
            {
                Destroy(patch.Mesh);
            }
            if (material != null)
            {
                Destroy(material);
            }
        }

        /// <summary>Mark the triangle of a changed source vertex, so its attributes are rewritten
        /// and its patch redrawn.</summary>
        public void Touch(int sourceVertex)
        {
            // Source vertices come three per triangle, so vertex 7 belongs to triangle 2; the set
            // turns repeated touches of one triangle into a single rewrite.
            dirtyTriangles.Add(sourceVertex / 3);
        }

        void LateUpdate()
        {
            using PerfMarker.Scope _ = PerfMarkers.NearGround.Auto();
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }
            Vector3 eye = main.transform.position;
            // The camera in the ground's horizontal plane, as x and negated z: the coordinates
            // that groundY, the cell keys and RectDistance use.
            Vector2 point = new Vector2(eye.x, -eye.z);

            // High above the ground the near mesh is not wanted.
            float extent = (eye.y - groundY(point.x, point.y)) > this.radius * 1.5f ? 0f : this.radius;

            // extent is 0 when the camera is more than 1.5 radius above the ground under it (150 m
            // for radius 100), which stops launches and pulls the shown radius to 0. The first
            // frame has no earlier position, so it never counts as a jump.
            if (hasEye && (eye - lastEye).sqrMagnitude > JumpMeters * JumpMeters)
            {
                afterJump = true;
            }
            lastEye = eye;
            hasEye = true;

            missing.Clear();
            // extent is either 0 or radius, so keep is always radius + 53, 153 m for radius 100.
            // Ready geometry beyond it is recycled and patches beyond it are released.
            float keep = (extent > 0f ? extent : radius) + Overhang + 48f;
            if (extent > 0f)
            {
            // Nearest first, so the near cells start first; they are launched up to a cap on
            // the cells in flight and on the cells being computed.
            float span = extent + Overhang + CellSize;
            // Half-width in cells of the square scanned around the camera's cell. Extent 100 gives
            // span 129 and ceil(129/24)+1 = 7, so 15 by 15 keys, trimmed to those closer than
            // span.
            int cells = Mathf.CeilToInt(span / CellSize) + 1;
            (int, int) centre = (Mathf.FloorToInt(point.x / CellSize), Mathf.FloorToInt(point.y / CellSize));
            for (int x = -cells; x <= cells; x++)
            {
                for (int z = -cells; z <= cells; z++)
                {
                    (int, int) key = (centre.Item1 + z, centre.Item2 + x);
                    float distance = RectDistance(key, point);
                    // Cells already in pending can be listed here too; the launch loop skips them.
                    if (distance < span && cellTriangles.ContainsKey(key) && (!patches.ContainsKey(key) || stale.Contains(key)))
                    {
                        missing.Add((key, distance));
                    }
                }
            }
            missing.Sort((a, b) => a.distance.CompareTo(b.distance));
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Counted from the tasks that are still running.
            computing = 0;
            foreach (Task<Geometry> task in pending.Values)
            {
                if (!task.IsCompleted)
                {
                    computing++;
                }
            }
            foreach (var (key, _) in missing)
            {
                // Launching stops at the first cap rather than skipping, so farther cells wait for
                // later frames.
                if (pending.Count >= MaxInFlight || computing >= MaxComputing)
                {
                    break;
                }
                // When Workers.Available is false, a launch never raises computing, so launches
                // are limited instead by the 1 ms build budget, timed from the start of the scan.
                if (!Workers.Available && stopwatch.Elapsed.TotalMilliseconds >= BuildBudgetMs)
                {
                    break;
                }
                if (!pending.ContainsKey(key))
                {
                    pending[key] = Workers.Run(() => Compute(key));
                    if (Workers.Available)
                    {
                        computing++;
                    }
                }
            }
            }

            // Geometry that finished too late is recycled: its triangles are no longer wanted.
            ready.Clear();
            // Walks backwards so RemoveAt does not shift entries not yet visited. Faulted or
            // canceled tasks are dropped here without being logged.
            for (int i = discarded.Count - 1; i >= 0; i--)
            {
                if (discarded[i].IsCompleted)
                {
                    if (discarded[i].Status == TaskStatus.RanToCompletion)
                    {
                        Recycle(discarded[i].Result);
                    }
                    discarded.RemoveAt(i);
                }
            }
            // Completed tasks include faulted ones. All are sorted by distance so the nearest
            // cells install first.
            foreach (KeyValuePair<(int, int), Task<Geometry>> entry in pending)
            {
                if (entry.Value.IsCompleted)
                {
                    ready.Add((entry.Key, RectDistance(entry.Key, point)));
                }
            }
            ready.Sort((a, b) => a.distance.CompareTo(b.distance));
            Stopwatch install = Stopwatch.StartNew();
            // After a jump the budget is larger, so the cells under the camera arrive sooner.
            double budget = afterJump ? JumpBudgetMs : BuildBudgetMs;
            int installed = 0;
            foreach ((var key, float distance) in ready)
            {
                Task<Geometry> task = pending[key];
                // Results beyond keep, faults and cancellations leave pending before the budget
                // check, so they never hold a slot into later frames.
                if (distance > keep || task.IsFaulted || task.IsCanceled)
                {
                    if (task.IsFaulted)
                    {
                        UnityEngine.Debug.LogException(task.Exception);
                    }
                    else if (!task.IsCanceled)
                    {
                        Recycle(task.Result);
                    }
                    pending.Remove(key);
                    continue;
                }
                double elapsed = install.Elapsed.TotalMilliseconds;
                // Installing stops once the budget is spent. After the first install it also stops
                // if the estimate says one more would overrun, so one install always runs while
                // budget remains.
                if (elapsed >= budget)
                {
                    break;
                }
                if (installed > 0 && elapsed + installMs > budget)
                {
                    break;
                }
                pending.Remove(key);
                // A stale patch is swapped for the new one in the same frame, so the cell is never
                // left without a mesh; the old patch returns to the pool.
                if (patches.TryGetValue(key, out Patch replaced))
                {
                    Release(replaced);
                    stale.Remove(key);
                }
                patches[key] = Install(key, task.Result);
                // The geometry returns to spare once Install has read it; the patch keeps only the
                // triangle list.
                Recycle(task.Result);
                installed++;
                // A slowly decaying estimate of one install, so a frame does not start one that
                // would overrun its budget.
                double took = install.Elapsed.TotalMilliseconds - elapsed;
                // The estimate follows a slower install at once but decays by a tenth per install:
                // an estimate of 0.5 and an install of 0.3 give 0.45.
                installMs = Math.Max(took, installMs * 0.9);
                InstallMaxMs = Math.Max(InstallMaxMs, took);
            }

            drop.Clear();
            // Patches farther than keep are released to the pool and forgotten, stale ones
            // included.
            foreach (KeyValuePair<(int, int), Patch> entry in patches)
            {
                if (RectDistance(entry.Key, point) > keep)
                {
                    drop.Add(entry.Key);
                }
            }
            foreach ((int, int) key in drop)
            {
                Release(patches[key]);
                patches.Remove(key);
                stale.Remove(key);
            }

            // The GPU ground stays up wherever this has no mesh yet, so the radius is held down
            // to the nearest wanted cell that is not ready.
            float wanted = extent;
            // Only cells with no patch at all hold the radius down, since a stale cell is still
            // drawn. A missing cell at 30 m lowers wanted to 25.
            foreach (var entry in missing)
            {
                if (entry.distance < extent + Overhang && !patches.ContainsKey(entry.key))
                {
                    wanted = Mathf.Min(wanted, entry.distance - Overhang);
                }
            }
            // A missing cell closer than Overhang, such as the one under the camera, gives a
            // negative value, which is clamped to 0.
            wanted = Mathf.Max(0f, wanted);

            // Falling is at once; rising moves towards the target at a fixed rate, faster after
            // a jump.
            float rate = afterJump ? radius * 4f : 60f;
            // With radius 100 the rise after a jump is 400 m per second, otherwise 60. Unscaled
            // time keeps it moving whatever the time scale.
            shownRadius = wanted < shownRadius ? wanted : Mathf.MoveTowards(shownRadius, wanted, rate * Time.unscaledDeltaTime);

            // Below 20 m nothing is drawn and _NearGround is cleared.
            bool show = shownRadius > 20f;
            // Settled once every wanted cell is in and the shown radius has caught up with it.
            Settled = wanted >= extent && shownRadius >= wanted - 0.01f;
            if (Settled)
            {
                afterJump = false;
            }

            // The summary is logged once, the first time the mesh is both shown and settled. Its
            // triangle count is the source triangles times Split squared.
            if (show && Settled && !reported)
            {
                reported = true;
                int count = 0;
                foreach (Patch patch in patches.Values)
                {
                    count += patch.Triangles.Count * Split * Split;
                }
                UnityEngine.Debug.Log($"Near ground: {patches.Count} cells (with the ring built ahead), {count} triangles, radius {shownRadius:F0} m, {Split} per edge; longest cell install {InstallMaxMs:0.0} ms.");
            }

            foreach (KeyValuePair<(int, int), Patch> entry in patches)
            {
                // Patches within shownRadius + Overhang are enabled and the rest disabled,
                // including those built ahead; the flag is written only when it changes.
                bool on = show && RectDistance(entry.Key, point) < shownRadius + Overhang;
                if (entry.Value.Renderer.enabled != on)
                {
                    entry.Value.Renderer.enabled = on;
                }
            }

            // x and y hold the camera point and z the shown radius. w is the shown radius less
            // Overhang and FadeBand, not below 0: a radius of 100 gives 55.
            Shader.SetGlobalVector(NearGroundId, show
                ? new Vector4(point.x, point.y, shownRadius, Mathf.Max(0f, shownRadius - Overhang - FadeBand))
                : Vector4.zero);

            // Triangles whose cell has no patch are dropped here, because Install writes fresh
            // attributes from the callback anyway.
            if (dirtyTriangles.Count > 0)
            {
                foreach (int source in dirtyTriangles)
                {
                    if (patches.TryGetValue(CellOf(source), out Patch patch))
                    {
                        // IndexOf gives -1 for a triangle not in the list, and WriteAttributes
                        // ignores it.
                        int index = patch.Triangles.IndexOf(source);
                        WriteAttributes(patch, index);
                        patch.Dirty = true;
                    }
                }
                dirtyTriangles.Clear();
                foreach (Patch patch in patches.Values)
                {
                    if (patch.Dirty)
                    {
                        // Only colours, UV0 and UV2 are sent again, since positions, normals,
                        // zones and relief do not depend on attributes.
                        patch.Mesh.SetColors(patch.Colors);
                        patch.Mesh.SetUVs(0, patch.Edge);
                        patch.Mesh.SetUVs(2, patch.Ink);
                        patch.Dirty = false;
                    }
                }
            }
        }

        static float RectDistance((int, int) key, Vector2 p)
        {
            // Distance from p to the nearest point of the cell's square, 0 inside it. Cell (1, 0)
            // spans x 24 to 48 and z 0 to 24, so p (10, 5) is 14 away.
            float x0 = key.Item1 * CellSize;
            float z0 = key.Item2 * CellSize;
            float dx = Mathf.Max(Mathf.Max(x0 - p.x, 0f), p.x - (x0 + CellSize));
            float dz = Mathf.Max(Mathf.Max(z0 - p.y, 0f), p.y - (z0 + CellSize));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Rows of Split+1 vertices down to 1, summed: Split 3 gives 10.
        /// </summary>
        int VerticesPerTriangle => (Split + 1) * (Split + 2) / 2;

        /// <summary>The barycentric weights of interior vertex (i, j) in a triangle cut by Split.</summary>
        Vector3 Weights(int i, int j)
        {
            // i moves towards the second corner and j towards the third. With Split 3, (1, 1)
            // weighs each corner one third, and (0, 0) is the first corner.
            return new Vector3(1f - (float)(i + j) / Split, (float)i / Split, (float)j / Split);
        }

        Geometry TakeSpare(int count)
        {
            // Only geometry of exactly this vertex count is reused, since all its arrays are sized
            // by it; null means Compute allocates a new one.
            return spare.TryGetValue(count, out ConcurrentBag<Geometry> bag) && bag.TryTake(out Geometry g) ? g : null;
        }

        void Recycle(Geometry g)
        {
            if (g == null)
            {
                return;
            }
            // Since every cell uses the same Split, the vertex count also fixes the index array
            // size. Once a bag holds MaxInFlight items, further geometry is not kept.
            ConcurrentBag<Geometry> bag = spare.GetOrAdd(g.Vertices.Length, _ => new ConcurrentBag<Geometry>());
            if (bag.Count < MaxInFlight)
            {
                bag.Add(g);
            }
        }

        Geometry Compute((int, int) key)
        {
            // Runs on a worker thread; everything it writes is in the Geometry it returns.
            List<int> inside = cellTriangles[key];

            // P converts a source vertex with SiteFrame.ToUnity, N scales packed normals by 1/127
            // and negates z, and Z scales zone bytes to 0 to 1.
            Vector3 P(int v) { return SiteFrame.ToUnity(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]); }
            Vector3 N(int v) { return new Vector3(normals[v * 3], normals[v * 3 + 1], -normals[v * 3 + 2]) / 127f; }
            Vector3 Z(int v) { return new Vector3(zones[v * 3], zones[v * 3 + 1], zones[v * 3 + 2]) / 255f; }

            int per = VerticesPerTriangle;
            int count = inside.Count * per;
            // The vertex count fixes the triangle count, so a spare of this size has an index
            // array of exactly the right length.
            Geometry g = TakeSpare(count) ?? new Geometry
            {
                Vertices = new Vector3[count],
                Normals = new Vector3[count],
                Zones = new Vector3[count],
                Relief = new Vector2[count],
                Indices = new int[inside.Count * Split * Split * 3]
            };
            // Triangles is set even on reused geometry, because a spare may come from another
            // cell.
            g.Triangles = inside;

            int n = 0;
            for (int k = 0; k < inside.Count; k++)
            {
                int source = inside[k];
                int a = source * 3;
                int b = source * 3 + 1;
                int c = source * 3 + 2;
                Vector3 p0 = P(a), p1 = P(b), p2 = P(c);
                Vector3 n0 = N(a), n1 = N(b), n2 = N(c);
                Vector3 z0 = Z(a), z1 = Z(b), z2 = Z(c);

                // Each source triangle owns a block of per vertices starting at k * per, in the
                // row order that Index reproduces.
                int offset = k * per;
                int o = offset;
                for (int i = 0; i <= Split; i++)
                {
                    for (int j = 0; j <= Split - i; j++)
                    {
                        Vector3 w = Weights(i, j);
                        g.Vertices[o] = p0 * w.x + p1 * w.y + p2 * w.z;
                        // unit before interpolation, then again, so the ridges line up with the
                        // collision and with the neighbouring cells' normals rather than bowing
                        g.Normals[o] = (n0 * w.x + n1 * w.y + n2 * w.z).normalized;
                        g.Zones[o] = z0 * w.x + z1 * w.y + z2 * w.z;
                        // the coarse relief is interpolated from the triangle's corners, the
                        // fine relief is taken at the vertex itself
                        Vector3 position = g.Vertices[o];
                        g.Relief[o] = new Vector2(
                            coarseRelief[a] * w.x + coarseRelief[b] * w.y + coarseRelief[c] * w.z,
                            relief.Offset(position.x, -position.z));
                        o++;
                    }
                }
                // The triangle indices are the same for every triangle, offset by its first
                // vertex.
                for (int i = 0; i < Split; i++)
                {
                    for (int j = 0; i + j < Split; j++)
                    {
                        int v0 = offset + Index(i, j);
                        int v1 = offset + Index(i + 1, j);
                        int v2 = offset + Index(i, j + 1);
                        g.Indices[n++] = v0;
                        // Upward triangles go v0, v2, v1 and the downward ones v1, v2, v3, giving
                        // Split*Split per source triangle: Split 3 has six upward and three
                        // downward.
                        g.Indices[n++] = v2;
                        g.Indices[n++] = v1;
                        // No downward triangle fits at the last position of a row.
                        if (i + j < Split - 1)
                        {
                            int v3 = offset + Index(i + 1, j + 1);
                            g.Indices[n++] = v1;
                            g.Indices[n++] = v2;
                            g.Indices[n++] = v3;
                        }
                    }
                }
            }
            // IndexCount, not the array length, is what Install passes to the mesh.
            g.IndexCount = n;
            return g;
        }

        Patch Install((int, int) key, Geometry g)
        {
            // Takes from the pool first; when the pool is empty, a new patch is made on the spot.
            Patch patch = pool.Count > 0 ? pool.Dequeue() : NewPatch();
            patch.Object.name = $"Near ground {key.Item1},{key.Item2}";
            patch.Triangles = g.Triangles;

            int count = g.Vertices.Length;
            // The attribute arrays are reallocated only when the vertex count differs from the
            // patch's last cell; otherwise they are overwritten in place.
            if (patch.Colors?.Length != count)
            {
                patch.Colors = new Color[count];
                patch.Edge = new Vector2[count];
                patch.Ink = new Vector4[count];
            }
            // Attributes come fresh from the callback on every install, so edits made while the
            // cell had no patch are picked up.
            for (int k = 0; k < g.Triangles.Count; k++)
            {
                WriteAttributes(patch, k);
            }

            Mesh mesh = patch.Mesh;
            mesh.Clear();
            // 16-bit indices hold up to 65535 vertices; with Split 3 that allows about 6550 source
            // triangles in one cell before 32-bit indices are used.
            mesh.indexFormat = count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(g.Vertices);
            mesh.SetNormals(g.Normals);
            mesh.SetColors(patch.Colors);
            mesh.SetUVs(0, patch.Edge);
            mesh.SetUVs(1, g.Zones);
            mesh.SetUVs(2, patch.Ink);
            mesh.SetUVs(3, g.Relief);
            mesh.SetIndices(g.Indices, 0, g.IndexCount, MeshTopology.Triangles, 0, true, 0);
            // The relief moves vertices up and down in the shader, which the computed bounds do
            // not cover, so they are grown by that much both ways.
            mesh.RecalculateBounds();
            Bounds bounds = mesh.bounds;
            bounds.Expand(new Vector3(0f, 2.5f, 0f));
            mesh.bounds = bounds;
            return patch;
        }

        /// <summary>The index of vertex (i, j) within a triangle cut by Split.</summary>
        int Index(int i, int j)
        {
            // Rows before row i hold i*(Split+1) - i*(i-1)/2 vertices. With Split 3, Index(2, 0) =
            // 8 - 1 = 7, after rows of 4 and 3.
            return i * (Split + 1) - i * (i - 1) / 2 + j;
        }

        /// <summary>Write triangle <paramref name="n"/>'s attributes into its patch's arrays:
        /// its colour, edge data and ink.</summary>
        void WriteAttributes(Patch patch, int n)
        {
            // A negative index, as IndexOf returns for an absent triangle, means nothing is
            // written.
            if (n < 0)
            {
                return;
            }

            // The callback is indexed per source vertex, three per triangle, matching Touch.
            int global = patch.Triangles[n];
            (Color colour0, Vector2 edge0, Vector4 ink0) = attributes(global * 3);
            (Color colour1, Vector2 edge1, Vector4 ink1) = attributes(global * 3 + 1);
            (Color colour2, Vector2 edge2, Vector4 ink2) = attributes(global * 3 + 2);

            int per = VerticesPerTriangle;
            int offset = n * per;
            // Uses the same row order and weights as Compute, so entry k here matches vertex k of
            // the mesh.
            for (int i = 0; i <= Split; i++)
            {
                for (int j = 0; j <= Split - i; j++)
                {
                    Vector3 w = Weights(i, j);
                    patch.Colors[offset] = colour0 * w.x + colour1 * w.y + colour2 * w.z;
                    patch.Edge[offset] = edge0 * w.x + edge1 * w.y + edge2 * w.z;
                    patch.Ink[offset] = ink0 * w.x + ink1 * w.y + ink2 * w.z;
                    offset++;
                }
            }
        }

        void Release(Patch patch)
        {
            // The mesh keeps the old cell's data until Install clears it for the next cell.
            patch.Renderer.enabled = false;
            pool.Enqueue(patch);
        }
    }
}
