/*
 * Runs the build stages in order. It reads ground.json and its cells on a worker, loads the stored
 * bake or refuses it, grades the building pads, loads the photos and grades the outer ones toward
 * the soil, then builds the land mesh and finally the field tiles and near ground. Heavy loops run
 * on Workers tasks while the enumerator yields a frame at a time, and their exceptions are
 * rethrown on the main thread. BuildField fills the tile meshes and the maps that
 * SetCellAppearance and WriteField rely on, and calls FinishRelief partway through, once the field
 * and land triangles have reached the Surface.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Vegetation.Fallen;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    public sealed partial class GroundBuilder
    {
        /// <summary>The land mesh beyond the field, one mesh with its winding
        /// flipped into Unity's handedness.</summary>
        private void BuildLand(float[] positions, float[] uv, sbyte[] normals, uint[] indices, Material material, Transform parent)
        {
            // Positions are flat X, Y, Z floats and normals signed bytes, three per vertex; UVs
            // come in pairs.
            int vertexCount = positions.Length / 3;
            var vertices = new Vector3[vertexCount];
            var unityNormals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                vertices[v] = SiteFrame.ToUnity(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
                // Normals scale from -127..127 to about -1..1 with Z negated, so (0, 127, 0)
                // becomes (0, 1, 0).
                unityNormals[v] = new Vector3(normals[v * 3], normals[v * 3 + 1], -normals[v * 3 + 2]) / 127f;
                uvs[v] = new Vector2(uv[v * 2], uv[v * 2 + 1]);
            }
            var triangles = new int[indices.Length];
            // Swapping each triangle's second and third index reverses its winding, e.g. 0, 1, 2
            // becomes 0, 2, 1.
            for (int i = 0; i < indices.Length; i += 3)
            {
                triangles[i] = (int)indices[i];
                triangles[i + 1] = (int)indices[i + 2];
                triangles[i + 2] = (int)indices[i + 1];
            }
            // The Surface gets the untransformed site positions in the original index order.
            Surface.AddLandTriangles(positions, indices);
            // 32-bit indices allow more than 65,535 land vertices in the one mesh.
            var mesh = new Mesh { name = "Regional land", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(unityNormals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Outside the Editor the CPU copy is dropped after upload; in the Editor the mesh
            // stays readable.
            if (!Application.isEditor) mesh.UploadMeshData(true);
            TerrainBuilder.MeshObject("Regional land", mesh, material, parent, false)
                .GetComponent<MeshRenderer>().receiveShadows = true;
        }

        /// <summary>
        /// Builds the tiles from the graded field. Positions form an unindexed triangle list, so
        /// field vertex v belongs to triangle v / 3 and no two triangles share a vertex.
        /// cellVertices and extraVertices must already be filled, because they decide which
        /// vertices get paint slots.
        /// </summary>
        private IEnumerator BuildField(float[] positions, sbyte[] normals, ushort[] colors, float[] edges, byte[] zones, byte[] poorSoil,
            Material material, Transform parent, List<Vector2> edgeBoundary, LoadSteps steps, float[] storedRelief, Func<IEnumerator> finishRelief, List<string> closedField)
        {
            int vertexCount = positions.Length / 3;
            // With an opening boundary, each vertex's reveal is EdgeBlend at its X/Z, computed
            // over the workers in chunks of 4096; 10,000 vertices make three chunks, the last
            // ending at 9,999.
            if (edgeBoundary != null)
            {
                markShown = new float[vertexCount];
                var shownOf = markShown;
                var shown = Workers.Run(() =>
                {
                    Workers.For(0, (vertexCount + 4095) / 4096, chunk =>
                    {
                        int s = chunk * 4096, end = Math.Min(vertexCount, s + 4096);
                        for (; s < end; s++) shownOf[s] = EdgeBlend(edgeBoundary, positions[s * 3], positions[s * 3 + 2]);
                    }, -1);
                });
                while (!shown.IsCompleted) yield return null;
                // A worker failure is rethrown here as its innermost exception.
                if (shown.Exception != null) throw shown.Exception.GetBaseException();
            }
            steps.Mark("edge blend");

            // Triangles binned into tiles by their first corner.
            var tileTriangles = new List<int>[Tiles * Tiles];
            var boundsWork = Workers.Run(() =>
            {
                // The field's X/Z extent sets the tile grid.
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                for (int v = 0; v < vertexCount; v++)
                {
                    minX = Mathf.Min(minX, positions[v * 3]);
                    maxX = Mathf.Max(maxX, positions[v * 3]);
                    minZ = Mathf.Min(minZ, positions[v * 3 + 2]);
                    maxZ = Mathf.Max(maxZ, positions[v * 3 + 2]);
                }
                for (int i = 0; i < tileTriangles.Length; i++) tileTriangles[i] = new List<int>();
                for (int tri = 0; tri < vertexCount / 3; tri++)
                {
                    int v = tri * 3;
                    // A triangle goes to the tile of its first corner: with X running from 0 to
                    // 800 and 8 tiles, x = 450 gives 4.5, tile 4, and x = 800 gives 8, clamped to
                    // 7.
                    int tx = Mathf.Clamp((int)((positions[v * 3] - minX) / (maxX - minX) * Tiles), 0, Tiles - 1);
                    int tz = Mathf.Clamp((int)((positions[v * 3 + 2] - minZ) / (maxZ - minZ) * Tiles), 0, Tiles - 1);
                    tileTriangles[tz * Tiles + tx].Add(tri);
                }
                // The field triangles reach the Surface on this worker, before finishRelief builds
                // or imports the height index.
                Surface.AddTriangles(positions);
            });
            while (!boundsWork.IsCompleted) yield return null;
            if (boundsWork.Exception != null) throw boundsWork.Exception.GetBaseException();
            LoadingStatus.Worked(1);
            steps.Mark("tiles");
            yield return null;
            // The height index, washes and relief come in here, after the field and land triangles
            // are in the Surface.
            yield return finishRelief();

            var ground = new GameObject("Site ground").transform;
            ground.SetParent(parent, false);
            var relief = GroundRelief.Current;
            // A stored relief is used only when its length matches the vertex count; otherwise a
            // zeroed array, which is filled below only when relief is enabled.
            var coarseRelief = storedRelief != null && storedRelief.Length == vertexCount
                ? storedRelief : new float[vertexCount];
            if (relief.Enabled && coarseRelief != storedRelief)
            {
                // The coarse relief offset at every vertex, over the workers.
                var noise = Workers.Run(() =>
                {
                    Workers.For(0, (vertexCount + 4095) / 4096, chunk =>
                    {
                        int s = chunk * 4096, end = Math.Min(vertexCount, s + 4096);
                        for (; s < end; s++) coarseRelief[s] = relief.CoarseOffset(positions[s * 3], positions[s * 3 + 2]);
                    }, -1);
                });
                while (!noise.IsCompleted) yield return null;
                if (noise.Exception != null) throw noise.Exception.GetBaseException();
            }
            // With relief off the Surface gets null and the tiles carry zero offsets.
            Surface.SetFieldRelief(relief.Enabled ? coarseRelief : null);
            LoadingStatus.Worked(1);
            steps.Mark("vertex relief");
            yield return null;

            // Vertices that get a paint slot: every cell's and their extra
            // vertices; the closed field's vertices are marked apart.
            var changes = new bool[vertexCount];
            bool[] inField = null;
            using (PerfMarkers.Load("FieldArrays").Auto())
            {
                // Spans and extras that reach past vertexCount are cut at it.
                foreach (var (start, count, _) in cellVertices.Values)
                    for (int v = start; v < start + count && v < vertexCount; v++) changes[v] = true;
                foreach (var extra in extraVertices.Values)
                    foreach (var v in extra) if (v < vertexCount) changes[v] = true;
                // inField marks the closed field's cells and their extra vertices; it stays null
                // when there is no closed field.
                if (closedField != null && closedField.Count > 0)
                {
                    inField = new bool[vertexCount];
                    foreach (var index in closedField)
                        if (cellVertices.TryGetValue(index, out var span))
                            for (int v = span.Item1; v < span.Item1 + span.Item2 && v < vertexCount; v++)
                            { inField[v] = true; if (extraVertices.TryGetValue(v, out var extra)) foreach (var e in extra) if (e < vertexCount) inField[e] = true; }
                }
            }
            var hexTriangles = new int[tileTriangles.Length];   // triangles with a paint slot, at the front of each tile

            // Each tile's triangles in kept order: closed-field triangles first,
            // then other cell triangles, then the rest.
            var detectWork = Workers.Run(() =>
            {
                // Each tile's triangles are split into three lists and rejoined. A triangle counts
                // when any corner is marked, and a closed-field triangle goes first even if it
                // also belongs to another cell.
                Workers.For(0, tileTriangles.Length, t =>
                {
                    var src = tileTriangles[t];
                    var hex = new List<int>();
                    var other = new List<int>();
                    var rest = new List<int>(src.Count);
                    foreach (int tri in src)
                        (inField != null && (inField[tri * 3] || inField[tri * 3 + 1] || inField[tri * 3 + 2]) ? hex : changes[tri * 3] || changes[tri * 3 + 1] || changes[tri * 3 + 2] ? other : rest).Add(tri);
                    // Closed-field and other cell triangles both get paint slots; only the rest go
                    // without.
                    hexTriangles[t] = hex.Count + other.Count;
                    src.Clear();
                    src.AddRange(hex);
                    src.AddRange(other);
                    src.AddRange(rest);
                }, -1);
            });
            while (!detectWork.IsCompleted) yield return null;
            if (detectWork.Exception != null) throw detectWork.Exception.GetBaseException();

            // Each tile's static and paint streams, three vertices a triangle,
            // filled over the workers; the mesh uploads stay on the main thread.
            var defaultInk = DefaultInk;
            // The slot of each non-empty tile in the tiles list.
            var hexUvs = new int[tileTriangles.Length];
            // hexUvs gives each non-empty tile its slot in the tiles list, after any tiles already
            // there; empty tiles get -1 and no mesh.
            int next = 0;
            for (int t = 0; t < tileTriangles.Length; t++)
                hexUvs[t] = tileTriangles[t].Count > 0 ? tiles.Count + next++ : -1;
            // Native arrays for each non-empty tile, three vertices per triangle; the finally
            // below frees them on every way out.
            var data = new FieldTile[tileTriangles.Length];
            for (int t = 0; t < tileTriangles.Length; t++)
                if (tileTriangles[t].Count > 0)
                    data[t] = new FieldTile(tileTriangles[t].Count * 3);
            Task fillWork = null;
            try
            {
                // A local copy of the reveal for the worker closure.
                var shownAt = markShown;
                fillWork = Workers.Run(() =>
                {
                    Workers.For(0, tileTriangles.Length, t =>
                    {
                        var list = tileTriangles[t];
                        if (list.Count == 0) return;
                        int count = list.Count * 3;
                        var buffer = data[t];
                        var stat = buffer.Static;
                        var indices = new int[count];
                        var dyn = buffer.Dynamic;
                        int hex = hexTriangles[t] * 3;       // paint slots at the front of the stream
                        // hexSources maps each paint slot to its field vertex, for hexVertex.
                        var hexSources = new int[hex];
                        for (int i = 0; i < list.Count; i++)
                        {
                            for (int c = 0; c < 3; c++)
                            {
                                // v is the field vertex at this corner of the triangle.
                                int v = list[i] * 3 + c;
                                // Winding flipped for Unity's handedness.
                                int o = i * 3 + (c == 0 ? 0 : 3 - c);
                                var pos = SiteFrame.ToUnity(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
                                var normal = new Vector3(normals[v * 3], normals[v * 3 + 1], -normals[v * 3 + 2]) / 127f;
                                float shown = shownAt != null ? shownAt[v] : 1f; // reveal ramps the poor-soil attribute
                                var now = new DynamicVertex
                                {
                                    R = colors[v * 3], G = colors[v * 3 + 1], B = colors[v * 3 + 2], A = 0,
                                    Edge = new Vector2(edges[v], poorSoil[v] * shown)
                                };
                                // Every vertex starts with the default ink and a paint alpha, the
                                // restoration amount, of 0.
                                now.InkValue = defaultInk;
                                dyn[o] = now;
                                // Slots below hex belong to the slotted triangles sorted to the
                                // front.
                                if (o < hex) hexSources[o] = v;
                                // Where the reveal has not shown, a closed-field vertex's zone.z is raised.
                                var zone = new Vector3(zones[v * 3], zones[v * 3 + 1], zones[v * 3 + 2]) / 255f;
                                // Zone bytes 0..255 become 0..1. A closed-field vertex (zone.x
                                // over 0.5) gets a zone.z of at least 1 minus its reveal, e.g. a
                                // reveal of 0.25 gives 0.75.
                                if (shownAt != null && zone.x > 0.5f) zone.z = Mathf.Max(zone.z, 1f - shown);
                                // The triangle's centroid and the distance of its farthest corner.
                                int v0 = list[i] * 3;
                                // Centroid and reach belong to the triangle, so all three corners
                                // carry the same values in Relief.
                                float cx = (positions[v0 * 3] + positions[v0 * 3 + 3] + positions[v0 * 3 + 6]) / 3f;
                                float cz = (positions[v0 * 3 + 2] + positions[v0 * 3 + 5] + positions[v0 * 3 + 8]) / 3f;
                                float reach = 0f;
                                for (int w = 0; w < 3; w++)
                                {
                                    float dx = positions[(v0 + w) * 3] - cx;
                                    float dz = positions[(v0 + w) * 3 + 2] - cz;
                                    reach = Mathf.Max(reach, Mathf.Sqrt(dx * dx + dz * dz));
                                }
                                stat[o] = new StaticVertex { Position = pos, Normal = normal, Zone = zone, Relief = new Vector4(coarseRelief[v], reach, cx, cz) };
                                // Identity indices: the vertex order alone carries the triangles.
                                indices[i * 3 + c] = i * 3 + c;
                            }
                        }
                        buffer.Indices = indices;
                        // Only the slot prefix is copied into managed memory; it becomes the
                        // Tile's Hex.
                        buffer.Hex = dyn.GetSubArray(0, hex).ToArray();
                        buffer.HexSources = hexSources;
                    }, -1);
                });
                while (!fillWork.IsCompleted) yield return null;
                if (fillWork.Exception != null) throw fillWork.Exception.GetBaseException();

                // The closed field's vertices gathered in upload order, as runs
                // per tile for WriteField.
                List<FieldRun> fieldRuns = null;
                List<StaticVertex> keptPool = null;
                List<int> poolSources = null;
                if (inField != null)
                {
                    fieldRuns = new List<FieldRun>();
                    keptPool = new List<StaticVertex>();
                    poolSources = new List<int>();
                }
                for (int t = 0; t < tileTriangles.Length; t++)
                {
                    var buffer = data[t]; if (buffer == null) continue;
                    var sources = buffer.HexSources;
                    // Each entry packs the tile slot above bit 24 and the stream index below it;
                    // e.g. tile slot 2 and slot 9 store 33554441.
                    for (int i = 0; i < sources.Length; i++) hexVertex[sources[i]] = hexUvs[t] << LocalBits | i;
                    if (inField != null)
                        for (int i = 0; i < sources.Length; i++)
                            if (inField[sources[i]])
                            {
                                int top = fieldRuns.Count - 1;
                                // A slot that follows on in the same tile extends the last run,
                                // and a gap or a new tile starts another: slots 0, 1, 2 and then 5
                                // give runs (0, 3) and (5, 1), the second with Kept 3.
                                if (top >= 0 && fieldRuns[top].Tile == hexUvs[t] && fieldRuns[top].Local + fieldRuns[top].Count == i)
                                { var run = fieldRuns[top]; run.Count++; fieldRuns[top] = run; }
                                else fieldRuns.Add(new FieldRun { Tile = hexUvs[t], Local = i, Count = 1, Kept = keptPool.Count });
                                // Closed-field slots sit at the front of the stream, so the slot
                                // index is also the static vertex index.
                                keptPool.Add(buffer.Static[i]);
                                poolSources.Add(sources[i]);
                            }
                    // HexSources is dropped once its entries are in hexVertex.
                    buffer.HexSources = null;
                }

                // Upload the tiles, yielding when a frame's budget is spent.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                for (int t = 0; t < tileTriangles.Length; t++)
                {
                    if (data[t] == null) continue;
                    // Uploads run for about 12 ms per frame before yielding.
                    if (stopwatch.ElapsedMilliseconds > 12) { yield return null; stopwatch.Restart(); }
                    var buffer = data[t];
                    int vertexCount1 = buffer.Static.Length;
                    using (PerfMarkers.Load("FieldMesh").Auto())
                    {
                        // 16-bit indices up to 65,535 vertices, 32-bit beyond.
                        var mesh = new Mesh
                        {
                            name = $"Site ground {t}",
                            indexFormat = vertexCount1 > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                        };
                        // The choice is resolved once per run and stored in the Tile, so Flush and
                        // WriteField take the matching upload path.
                        bool gpuOnly = GpuOnlyTiles;
                        // GPU-only tiles get a raw vertex buffer, written directly on repaint.
                        if (gpuOnly) mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                        // Stream 0 gets the static vertices and stream 1 the whole paint stream;
                        // later repaints rewrite only its slot prefix.
                        mesh.SetVertexBufferParams(vertexCount1, TileLayout);
                        mesh.SetVertexBufferData(buffer.Static, 0, 0, vertexCount1);
                        mesh.SetVertexBufferData(buffer.Dynamic, 0, 0, vertexCount1, 1);
                        mesh.SetIndices(buffer.Indices, MeshTopology.Triangles, 0);
                        // The bounds come from the positions, then their Y size grows by 2.5.
                        mesh.RecalculateBounds();
                        // Some vertical headroom in the culling bounds.
                        var bounds = mesh.bounds; bounds.Expand(new Vector3(0, 2.5f, 0)); mesh.bounds = bounds;
                        // Marked dynamic because stream 1 is rewritten on repaint.
                        mesh.MarkDynamic();
                        // GPU-only tiles give up their CPU copy after this first upload.
                        if (gpuOnly) mesh.UploadMeshData(markNoLongerReadable: true);
                        tiles.Add(new Tile { Mesh = mesh, Hex = buffer.Hex, GpuOnly = gpuOnly });
                        TerrainBuilder.MeshObject(mesh.name, mesh, material, ground, false)
                            .GetComponent<MeshRenderer>().receiveShadows = true;
                        // FieldTile.Dispose checks IsCreated, so the finally below can dispose
                        // these arrays again without effect.
                        buffer.Dispose();
                        LoadingStatus.Worked(1);
                    }
                }
                // With no closed field, fieldStatic stays null and SetFieldOpen only records the
                // state.
                if (keptPool != null && keptPool.Count > 0)
                {
                    fieldStatic = keptPool.ToArray();
                    fieldSources = poolSources.ToArray();
                    this.fieldRuns = fieldRuns.ToArray();
                    fieldClosedZone = new Vector2[fieldStatic.Length];
                    // The closed zones are captured before WriteField can overwrite them with the
                    // open values.
                    for (int i = 0; i < fieldStatic.Length; i++) fieldClosedZone[i] = new Vector2(fieldStatic[i].Zone.x, fieldStatic[i].Zone.y);
                    fieldZones = zones;
                    // A SetFieldOpen(true) made during the build is applied here.
                    if (fieldOpen) WriteField();
                }
            }
            finally
            {
                // If the enumerator is abandoned while the fill still runs on the workers, the
                // arrays are left instead of being freed under it.
                if (fillWork == null || fillWork.IsCompleted)
                    foreach (var tile in data) tile?.Dispose();
                else Debug.LogWarning("Ground build: stopped while the field tiles were filled; their native arrays are left.");
            }
            steps.Mark("field meshes");
            yield return null;

            // Kept for NearAttributes, which reads them for unslotted vertices.
            fieldColors = colors;
            fieldEdges = edges;
            fieldPoorSoil = poorSoil;
            // The near ground reads each vertex's paint through NearAttributes and its heights
            // from the Surface, or SeaY where the Surface has none; near stays null if nothing is
            // made.
            yield return NearGround.CreateOverFrames(parent, material, positions, normals, zones, coarseRelief, NearAttributes,
                (x, z) => Surface.Sample(x, z) ?? SeaY, made => near = made);
            if (near == null)
            {
                // Without a near ground, the arrays that only it reads are released.
                fieldColors = null;
                fieldEdges = null;
                fieldPoorSoil = null;
                fieldZones = null;
            }
            steps.Mark("near ground");
        }

        /// <summary>The build as an enumerator, yielding where a stage waits on
        /// the workers or the GPU.</summary>
        private IEnumerator BuildInto(SiteData site, Material fieldTemplate, Material landTemplate, Transform parent)
        {
            // Locals shared by the worker closures and the local functions below.
            Export export = null;
            JObject header = null;
            ushort[] colors = null;
            PadGrading graded = null;
            GroundBake bake = null;
            Texture2D coastal = null;

            var steps = new LoadSteps();
            // ground.json read on a worker, with the cells' vertex spans and
            // the building recolouring.
            void ReadExport()
            {
                export = Export.Read(site);
                // Each cell with a base colour and a start gets its span and base colour; a
                // repeated index keeps the last entry.
                foreach (JObject cell in (JArray)export.Header["cells"])
                {
                    // Cells without a base colour or start have no vertices of their own.
                    if (cell["base"] is JArray b && cell["start"] != null)
                        cellVertices[(string)cell["index"]] = ((int)cell["start"], (int)cell["count"], new Color((float)(double)b[0], (float)(double)b[1], (float)(double)b[2]));
                }
                colors = export.Read<ushort>("field.color");
                // Recolouring runs once the spans are known and before the colours reach the pad
                // grading.
                RecolorBuildingHexes(site, colors);
            }
            var exportWork = Workers.Run(ReadExport);

            T[] Section<T>(string name) where T : struct => export.Read<T>(name);

            // A named header area as (minX, minZ, width, depth), the form TexelXZ reads.
            Vector4 Bounds(string name)
            {
                var area = header[name];
                return new Vector4((float)area["minX"], (float)area["minZ"],
                    (float)area["maxX"] - (float)area["minX"], (float)area["maxZ"] - (float)area["minZ"]);
            }

            while (!exportWork.IsCompleted) yield return null;
            if (exportWork.Exception != null) throw exportWork.Exception.GetBaseException();

            // The bright cap was set on the worker; its shader global is set here, on the main
            // thread.
            Shader.SetGlobalFloat("_GroundBrightCap", brightCap);
            header = export.Header;
            // SeaY comes from the header and is also the near ground's fallback height.
            SeaY = (float)header["seaY"];
            LoadingStatus.Worked(1);
            steps.Mark("read and colors");

            bake = null;
            // bake stays null when there is no stored bake.
            yield return GroundBake.LoadOverFrames(site, export, loaded => bake = loaded);
            LoadingStatus.Worked(1);
            steps.Mark(bake != null ? "stored ground bake" : "no ground bake");

            var gradeWork = Workers.Run(() => graded = export.Grade(site, colors, bake?.Grading));
            while (!gradeWork.IsCompleted) yield return null;
            if (gradeWork.Exception != null) throw gradeWork.Exception.GetBaseException();
            // A bake is refused when its stored grading was offered and not used, or when its
            // field vertex count differs from the grading's; the build then computes everything
            // itself.
            var refused = bake?.Grading != null && !graded.FromStore;
            if (bake != null && (refused || bake.FieldVertices != graded.Positions.Length / 3))
            {
                GroundBake.Refuse(refused
                    ? $"Ground bake: the stored pad grading of {site.siteId} does not fit this export; computing at load."
                    : $"Ground bake: the stored bake of {site.siteId} holds {bake.FieldVertices} field vertices, and the ground graded here has {graded.Positions.Length / 3}; computing at load.");
                bake = null;
            }
            // Only a bake that was not refused is made current.
            bake?.MakeCurrent();
            Pads = graded.Pads;
            // RawField is made from the graded positions and original count, the stored triangles
            // when the grading has them, and the export's raw field.position bytes.
            RawField = FieldTriangles.FromGrading(graded.Positions, graded.OriginalCount, graded.Store?.Triangles,
                export.Bytes, (int)header["layout"]["field.position"]["offset"]);
            LoadingStatus.Worked(1);
            steps.Mark(graded.FromStore ? "pads from the bake" : "pads");
            yield return null;

            // Without a bake, the washes and rough ground are computed on a worker
            // while the textures load.
            var profile = GroundProfile.Current;
            var reliefScale = GroundRelief.ScaleArgument;
            // Without a bake, the washes and rough ground start here and overlap the texture
            // loads; FinishRelief waits for them.
            Task<(WashField, GroundRelief.Rough)> groundWork = bake != null ? null : Workers.Run(() =>
            {
                var wash = WashField.Build(graded.Positions);
                return (wash, GroundRelief.Roughness(site, graded.Positions, wash, profile, reliefScale));
            });

            // The height index, the washes and the relief, from the bake or computed.
            IEnumerator FinishRelief()
            {
                // From the bake: its height index is imported, or built when the import fails, and
                // the bake's index arrays are released once used.
                if (bake != null)
                {
                    using (PerfMarkers.Load("GroundBakeApply").Auto())
                    {
                        if (!Surface.ImportIndex(bake.FieldIndex, bake.LandIndex)) Surface.BuildIndex();
                        bake.FieldIndex = bake.LandIndex = null;
                        bake.Apply();
                        var bakedWash = WashField.Current.ToTexture(out var bakedArea);
                        Shader.SetGlobalTexture("_GroundWash", bakedWash);
                        Shader.SetGlobalVector("_GroundWashArea", bakedArea);
                        GroundRelief.Current.BindGlobals();
                        steps.Mark("height index, washes and relief from the bake");
                    }
                    yield break;
                }
                // The height index builds on a worker while the washes finish.
                var indexWork = Workers.Run(Surface.BuildIndex);
                while (!groundWork.IsCompleted) yield return null;
                var (washField, rough) = groundWork.Result;
                steps.Mark("wait for washes and rough ground");
                var pads = Pads;
                // Relief needs both the rough ground and the pads, so it starts only after both
                // are known.
                var reliefWork = Workers.Run(() => GroundRelief.Compute(rough, site, pads));
                WashField.Current = washField;
                // The wash texture and its area are made on the main thread while the index and
                // relief workers run.
                var washTexture = washField.ToTexture(out var washArea);
                Shader.SetGlobalTexture("_GroundWash", washTexture);
                Shader.SetGlobalVector("_GroundWashArea", washArea);
                steps.Mark("washes");
                while (!indexWork.IsCompleted || !reliefWork.IsCompleted) yield return null;
                if (indexWork.Exception != null) throw indexWork.Exception.GetBaseException();
                steps.Mark("height index");
                GroundRelief.Adopt(reliefWork.Result).BindGlobals();
                steps.Mark("relief");
            }

            var headerTextures = (JObject)header["textures"];
            // Grading the outer photos happens only when the profile asks for it; the photos then
            // come by GPU readback where supported, or else keep their pixels on the CPU.
            var gpuDriven = profile != null && profile.RegionalToSoil;
            // The photos are read back from the GPU where it can, else decoded on load.
            var readBack = gpuDriven && SystemInfo.supportsAsyncGPUReadback;
            var pixelsOnCpu = gpuDriven && !readBack;
            var coastalImagePath = Path.Combine(site.Directory, (string)headerTextures["coastal"]);
            // The context fill needs a coastalRadialBlend object in the header and is turned off
            // by -contextGround off.
            var contextFill = header["coastalRadialBlend"] is JObject && LaunchArguments.Value("-contextGround") != "off";
            var imageryLoad = SitePhotoLoad.Start(site.siteId,
                Path.Combine(site.Directory, (string)headerTextures["imagery"]), pixelsOnCpu, true, true, false);
            var regionalLoad = SitePhotoLoad.Start(site.siteId,
                Path.Combine(site.Directory, (string)headerTextures["regional"]), pixelsOnCpu, true, true, false);
            var blockDetailStrength = BlockDetail.LaunchStrength;
            var blockDetailName = (string)headerTextures["blockDetail"];
            // Block detail loads only with a name in the header, a positive strength,
            // BlockDetail.Drawn and blockDetailBounds.
            var blockDetailLoad = blockDetailName != null && blockDetailStrength > 0f && BlockDetail.Drawn
                                  && header["blockDetailBounds"] is JObject
                ? SitePhotoLoad.Start(site.siteId, Path.Combine(site.Directory, blockDetailName), false, true, true, true)
                : null;
            var coastalLoad = contextFill
                ? SitePhotoLoad.Start(site.siteId, coastalImagePath, !SitePhotoLoad.InPack(site.siteId, coastalImagePath), false, true, false)
                : SitePhotoLoad.Start(site.siteId, coastalImagePath, pixelsOnCpu, true,
                    !(header["coastalRadialBlend"] is JObject) || !File.Exists(coastalImagePath), false);

            while (!imageryLoad.IsDone || !regionalLoad.IsDone) yield return null;
            var imagery = TerrainBuilder.Settle(imageryLoad.Take(), true);
            var regional = TerrainBuilder.Settle(regionalLoad.Take(), true);
            coastal = null;
            // A context fill that is not in the pack is made by ContextGround from the coastal
            // file; otherwise the loaded coastal photo is used.
            if (contextFill && !coastalLoad.FromPack)
            {
                yield return ContextGround.LoadOverFrames(coastalLoad.File, coastalImagePath,
                    Bounds("coastalBounds"), HexRadius(site), ContextGround.LoadFootprints(site.siteId), made => coastal = made);
            }
            else
            {
                while (!coastalLoad.IsDone) yield return null;
                coastal = TerrainBuilder.Settle(coastalLoad.Take(), true);
            }
            while (blockDetailLoad != null && !blockDetailLoad.IsDone) yield return null;
            Texture2D blockDetail = blockDetailLoad != null ? TerrainBuilder.Settle(blockDetailLoad.Take(), true) : null;
            int fromPack = 0;
            // Counts which loads came from the project pack, for the step log.
            foreach (var load in new[] { imageryLoad, regionalLoad, coastalLoad, blockDetailLoad }) if (load != null && load.FromPack) fromPack++;
            LoadingStatus.Worked(1);
            steps.Mark(fromPack > 0
                ? $"textures ({fromPack} from the project pack, {imagery.graphicsFormat})"
                : "textures (files)");
            yield return null;

            // Missing layer textures are logged and the build carries on.
            if (fieldTemplate.GetTexture("_LayerAlbedo") == null || fieldTemplate.GetTexture("_LayerNormal") == null
                || fieldTemplate.GetTexture("_LayerData") == null)
                Debug.LogError("Ground layers: the site ground material has no layer textures; the ground draws without detail (Editor/GroundLayersSetup.cs).");
            // Outside the Editor the layer arrays drop their CPU copies.
            if (!Application.isEditor)
                foreach (var layerName in new[] { "_LayerAlbedo", "_LayerNormal", "_LayerData" })
                    if (fieldTemplate.GetTexture(layerName) is Texture2DArray layers && layers.isReadable)
                        layers.Apply(false, true);

            // The field gets its own copy of the template, so setting textures and vectors here
            // leaves the template unchanged.
            var imageryMaterial = new Material(fieldTemplate) { name = "Site ground" };
            imageryMaterial.SetTexture("_Imagery", imagery);
            imageryMaterial.SetTexture("_Regional", regional);
            imageryMaterial.SetTexture("_Coastal", coastal);
            imageryMaterial.SetVector("_ImageryBounds", Bounds("imageryBounds"));
            imageryMaterial.SetVector("_RegionalBounds", Bounds("regionalBounds"));
            imageryMaterial.SetVector("_CoastalBounds", Bounds("coastalBounds"));
            // Without a block detail photo its bounds are zero.
            BlockDetail.Bind(imageryMaterial, blockDetail, blockDetail != null ? Bounds("blockDetailBounds") : Vector4.zero, blockDetailStrength);
            if (blockDetailName != null)
            {
                // Whenever the header names a block detail photo, the log says whether it is drawn
                // and, if not, which condition kept it off.
                Debug.Log(blockDetail != null
                    ? $"Block detail: {blockDetail.width} x {blockDetail.height} {blockDetail.graphicsFormat} ({(blockDetailLoad.FromPack ? "pack" : "file")}, " +
                      $"mip limit {blockDetail.activeMipmapLimit}), strength {blockDetailStrength:0.##}"
                    : blockDetailStrength <= 0f ? "Block detail: off (-blockDetail)"
                    : !BlockDetail.Drawn ? "Block detail: off on phones and tablets (tf-dg0ylk)"
                    : $"Block detail: off, ground.json names {blockDetailName} but has no blockDetailBounds (export the site again)");
            }

            // The land beyond the field draws the same regional and coastal photos.
            var landMaterial = new Material(landTemplate) { name = "Regional land" };
            landMaterial.SetTexture("_Regional", regional);
            landMaterial.SetTexture("_Coastal", coastal);
            landMaterial.SetVector("_CoastalBounds", Bounds("coastalBounds"));
            var coastalJson = header["coastalRadialBlend"] as JObject;
            // Blend radii: (inner, outer, 1, 0) from the header, or zero without
            // coastalRadialBlend; both materials get the same value.
            var blendRadii = coastalJson != null
                ? new Vector4((float)(double)coastalJson["inner"], (float)(double)coastalJson["outer"], 1f, 0f)
                : Vector4.zero;
            imageryMaterial.SetVector("_DetailRadii", blendRadii);
            landMaterial.SetVector("_DetailRadii", blendRadii);

            // The regional and coastal photos are graded toward the field's soil
            // colour: each photo's mean out to 3 km is ratioed, per channel, onto
            // the soil colour the imagery maps to around the field.
            if (gpuDriven)
            {
                var imageryPixels = new PhotoPixels();
                var regionalPixels = new PhotoPixels();
                var coastalPixels = new PhotoPixels();
                if (readBack)
                {
                    // All readbacks are requested as this array is built and are then waited for
                    // in turn; the coastal one is skipped when the context fill supplies it.
                    IEnumerator[] readbacks =
                    {
                        imageryPixels.ReadBack(imagery), regionalPixels.ReadBack(regional),
                        contextFill ? null : coastalPixels.ReadBack(coastal)
                    };
                    // Null entries, from a missing photo or the context fill, are skipped.
                    foreach (var readback in readbacks)
                        if (readback != null) yield return readback;
                }
                else
                {
                    imageryPixels.Read(imagery);
                    regionalPixels.Read(regional);
                    coastalPixels.Read(coastal);
                }
                var imageryBounds = Bounds("imageryBounds");
                var regionalBounds = Bounds("regionalBounds");
                var coastalBounds = Bounds("coastalBounds");
                var groundColors = profile.ground;
                // On a worker: the soil colour the imagery maps to between 600 and 1100 m, and the
                // plain means of the regional and coastal photos between 1100 and 3000 m.
                var mudEstatesWork = Workers.Run(() =>
                    (FieldSoilMean(imageryPixels, imageryBounds, groundColors, 600f, 1100f),
                     PhotoMean(regionalPixels, regionalBounds, 1100f, 3000f),
                     PhotoMean(coastalPixels, coastalBounds, 1100f, 3000f)));
                while (!mudEstatesWork.IsCompleted) yield return null;
                if (mudEstatesWork.Exception != null) throw mudEstatesWork.Exception.GetBaseException();
                var (fieldSoilColor, regionalWideMean, coastalWideMean) = mudEstatesWork.Result;
                // Each gain carries a wide mean onto the soil colour; e.g. a regional red mean of
                // 0.1 against a soil red of 0.15 gives 1.5.
                var regionalGain = SoilGain(fieldSoilColor, regionalWideMean);
                var coastalGain = SoilGain(fieldSoilColor, coastalWideMean);
                foreach (var graded1 in new[] { imageryMaterial, landMaterial })
                {
                    graded1.SetVector("_RegionalSoilGain", regionalGain);
                    graded1.SetVector("_CoastalSoilGain", coastalGain);
                }
                Debug.Log($"Ground: land around the site graded toward the soil {fieldSoilColor}: regional gain {regionalGain}, coastal gain {coastalGain}.");
                // With the means taken, readable photos drop their CPU copies.
                foreach (var candidate in new[] { imagery, regional, coastal })
                    if (candidate.isReadable) candidate.Apply(false, true);
                LoadingStatus.Worked(1);
                steps.Mark("land graded toward the soil");
                yield return null;
            }

            // Vertices the pad grading appended are repainted with their owner.
            for (int e = 0; e < graded.ExtraOwner.Count; e++)
            {
                // Appended vertices are numbered after the original ones: with OriginalCount 1000,
                // entry 0 is vertex 1000, owned by ExtraOwner[0]. This loop must come before
                // BuildField, which gives these vertices paint slots.
                int owner = graded.ExtraOwner[e];
                if (!extraVertices.TryGetValue(owner, out var list)) extraVertices[owner] = list = new List<int>();
                list.Add(graded.OriginalCount + e);
            }

            // The opening boundary, in X/Z, exists only for continuous-grade sites with at least
            // three boundary points; BuildField uses it for the edge reveal.
            var openingBoundary = SiteGroundGrade.Continuous(site.siteId)
                && site.boundary is { Count: >= 3 } ? site.boundary.ConvertAll(p => new Vector2(p.x, p.z)) : null;

            // The land is built before the field, so its triangles are in the Surface when
            // BuildField calls FinishRelief.
            BuildLand(Section<float>("land.position"), Section<float>("land.uv"), Section<sbyte>("land.normal"), Section<uint>("land.index"),
                landMaterial, parent);
            LoadingStatus.Worked(1);
            steps.Mark("land");
            yield return null;

            // Cells outside the field make up the closed field; the list is null when the site has
            // no cells.
            var closedField = site.cells?.Where(cell => site.OutsideField(cell, false)).Select(cell => cell.index).ToList();
            yield return BuildField(
                graded.Positions, graded.Normals, graded.Colors, graded.Edges, graded.Zones, graded.PoorSoil,
                imageryMaterial, parent, openingBoundary, steps, bake?.VertexRelief, FinishRelief,
                closedField);
            Debug.Log($"Ground build: {graded.Positions.Length / 3} field vertices; {steps}.");
        }

        /// <summary>One tile's static and paint streams, filled on the workers
        /// and uploaded on the main thread.</summary>
        private sealed class FieldTile : IDisposable
        {
            public NativeArray<StaticVertex> Static;
            public NativeArray<DynamicVertex> Dynamic;
            public int[] Indices, HexSources;
            /// <summary>
            /// The managed copy of the slot prefix, handed on to the Tile.
            /// </summary>
            public DynamicVertex[] Hex;
            public FieldTile(int count)
            {
                // Left uninitialised because the fill writes all three slots of every triangle
                // before upload.
                Static = new NativeArray<StaticVertex>(count, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                Dynamic = new NativeArray<DynamicVertex>(count, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            }
            /// <summary>
            /// The IsCreated guards make a second Dispose do nothing.
            /// </summary>
            public void Dispose() { if (Static.IsCreated) Static.Dispose(); if (Dynamic.IsCreated) Dynamic.Dispose(); }
        }
    }
}
