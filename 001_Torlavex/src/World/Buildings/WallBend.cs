/*
 * Turns a wall path and its placed modules into GPU data and renderers. FarGround samples the far
 * terrain under both faces and the middle of the wall, or copies the near ground. Make lays out,
 * run by run, evenly spaced stations of position, cross direction, faces, tops and ground. For
 * each piece it adds two rows, its placement and station range, and a bounding box bent along the
 * stations. Draw builds one LOD-grouped object per six pieces using those boxes and records which
 * piece each renderer draws; Buffers then stores the tables of many walls by key, joins them into
 * two global structured buffers and tags each renderer with its piece's global index, so Make must
 * come before Draw and Buffers.Set takes both results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World.Buildings
{
    // Bends wall module meshes along a path: a station table the shader
    // reads, per-piece bounds, and the renderers that draw them.
    public static class WallBend
    {
        /// <summary>
        /// Make, PieceBounds and Buffers.Pack all assume these counts of Vector4 rows per station
        /// and per piece.
        /// </summary>
        public const int StationRows = 4;
        public const int PieceRows = 2;

        // Ground under the two faces and the middle of the wall, read from
        // the far terrain at each sample. Without a reader the near ground
        // is used. The far top follows the middle's difference, smoothed
        // along the path.
        public static void FarGround(
            WallPath.Profile profile, Func<float, float, float> farGroundAtUnity)
        {
            // Needs S, Cross and the three near-ground arrays filled for every sample. It fills
            // FarFace, FarMiddle, FarBack and FarTopShift, which Make reads.
            int count = profile.S.Length;
            profile.FarFace = new float[count];
            profile.FarMiddle = new float[count];
            profile.FarBack = new float[count];
            var shift = new float[count];
            // Samples sit 5 cm outside each face: a 0.8 m base gives points 0.45 m either side of
            // the centre line.
            float half = profile.Spec.Base / 2 + 0.05f;
            for (int k = 0; k < count; k++)
            {
                // Without a reader, shift stays all zero, so the far crest equals the near crest.
                if (farGroundAtUnity == null)
                {
                    profile.FarFace[k] = profile.GroundFace[k];
                    profile.FarMiddle[k] = profile.GroundMiddle[k];
                    profile.FarBack[k] = profile.GroundBack[k];
                    continue;
                }
                // Path points are 2D; their x and y go to the reader, and Make likewise maps path
                // y to the world z axis.
                var point = profile.PointAt(profile.S[k]);
                var across = profile.Cross[k];
                var a = point - across * half;
                var b = point + across * half;
                profile.FarFace[k] = farGroundAtUnity(a.x, a.y);
                profile.FarMiddle[k] = farGroundAtUnity(point.x, point.y);
                profile.FarBack[k] = farGroundAtUnity(b.x, b.y);
                // Positive where the far middle ground lies above the near one at this sample.
                shift[k] = profile.FarMiddle[k] - profile.GroundMiddle[k];
            }
            // LocalLine is given the path length as a period only for closed paths, and 0
            // otherwise.
            profile.FarTopShift = farGroundAtUnity == null
                ? shift : WallPath.LocalLine(profile.S, shift, 1, profile.Closed ? profile.Length : 0);
        }

        /// <summary>
        /// firstStation in a piece's second row counts stations, not rows. Rows 2i and 2i + 1 of
        /// Pieces belong to pieces[i] in the list Make was given.
        /// </summary>
        public sealed class Table
        {
            public Vector3 Origin;
            public Vector4[] Stations;   // per station: position and cross direction, faces and tops, ground, far ground
            public Vector4[] Pieces;     // per piece: (offset, scale, s0, 1/step), then (firstStation, stationCount, halfWidth, 0)
            public Bounds[] Bounds;      // per piece, in the game object's local space
        }

        // One table for the whole wall. For each run, stations every step
        // or so over the span its pieces cover; for each piece, its
        // placement and its station range.
        public static Table Make(WallPath.Profile profile,
            IReadOnlyList<WallPath.Piece> pieces,
            Func<string, Bounds?> modules)
        {
            // When FarGround was never called, the far rows copy the near ground, so they are
            // never null.
            if (profile.FarFace == null) FarGround(profile, null);
            // The table is relative to the first dense point at height 0. Draw places the root
            // there, so station positions and bounds are local to it.
            var origin = new Vector3(profile.Dense[0].x, 0, profile.Dense[0].y);
            float half = profile.Spec.Base / 2 + 0.05f;
            var stations = new List<Vector4>();
            var result = new Vector4[pieces.Count * PieceRows];
            var bounds = new Bounds[pieces.Count];
            for (int run = 0; run < profile.RunEnd.Length; run++)
            {
                float min = float.MaxValue, max = float.MinValue;
                // A piece covers s from Offset - max.x * Scale to Offset - min.x * Scale, so
                // module x maps to decreasing s: a module spanning x -1 to 1 at Offset 10 and
                // Scale 1.5 covers s 8.5 to 11.5.
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (pieces[i].Run != run) continue;
                    var module = modules(pieces[i].Module);
                    if (module == null) continue;
                    var b = module.Value;
                    min = Mathf.Min(min, pieces[i].Offset - b.max.x * pieces[i].Scale);
                    max = Mathf.Max(max, pieces[i].Offset - b.min.x * pieces[i].Scale);
                }
                // A run where no piece has module bounds gets no stations, and its pieces keep
                // zero rows and default bounds. A piece without bounds in a run that does get
                // stations is still placed, using PieceBounds' default box.
                if (min > max) continue;

                float s0 = profile.RunStart[run];
                float span = profile.RunEnd[run] - s0;
                // Splits the run into equal parts no longer than 0.2: a 1.1 m run gives ceil(5.5)
                // = 6 parts of about 0.183 m. Runs of 1 mm or less use 0.2.
                float step = span > 0.001f
                    ? span / Mathf.Max(1, Mathf.CeilToInt(span / 0.2f))
                    : 0.2f;
                // Station indices count from the run start and pad the span by 5 cm at each end,
                // so first can be negative and last can pass the run's end. The next line ensures
                // at least two stations.
                int first = Mathf.FloorToInt((min - 0.05f - s0) / step);
                int last = Mathf.CeilToInt((max + 0.05f - s0) / step);
                last = Mathf.Max(last, first + 1);
                // This run's first station index in the whole table, counted in stations.
                int row0 = stations.Count / StationRows;
                for (int i = first; i <= last; i++)
                {
                    float s = s0 + i * step;
                    var point = profile.PointOn(run, s);
                    var across = profile.CrossOn(run, s);
                    profile.Faces(s, out float face, out float back);
                    float crest = profile.At(profile.Top, s);
                    // Each station adds its four rows in this fixed order, which PieceBounds reads
                    // back as f, g, n and m.
                    stations.Add(new Vector4(point.x - origin.x, point.y - origin.z, across.x, across.y));
                    // The fourth value is the crest raised by the smoothed far-ground shift.
                    stations.Add(new Vector4(face, back, crest - origin.y, crest + profile.At(profile.FarTopShift, s) - origin.y));
                    stations.Add(new Vector4(profile.At(profile.GroundFace, s), profile.At(profile.GroundMiddle, s), profile.At(profile.GroundBack, s), 0) - new Vector4(origin.y, origin.y, origin.y, 0));
                    stations.Add(new Vector4(profile.At(profile.FarFace, s), profile.At(profile.FarMiddle, s), profile.At(profile.FarBack, s), 0) - new Vector4(origin.y, origin.y, origin.y, 0));
                }

                int stationCount = last - first + 1;
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (pieces[i].Run != run) continue;
                    var p = pieces[i];
                    // sFirst and 1/step place any s on the station grid: with sFirst 2.0 and step
                    // 0.2, s = 2.5 lies 2.5 stations past firstStation, between the third and
                    // fourth.
                    result[i * PieceRows] = new Vector4(p.Offset, p.Scale, s0 + first * step, 1 / step);
                    // half is the same half-width FarGround samples at: half the base plus 5 cm.
                    result[i * PieceRows + 1] = new Vector4(row0, stationCount, half, 0);
                    bounds[i] = PieceBounds(stations, row0, stationCount, s0 + first * step,
                        step, p, modules(p.Module));
                }
            }

            return new Table
            {
                Origin = origin,
                Stations = stations.ToArray(),
                Pieces = result,
                Bounds = bounds
            };
        }

        // Bounds of one piece bent over the stations it spans, from the
        // lowest sunk ground up to its top.
        static Bounds PieceBounds(List<Vector4> stations, int rowBase, int count,
            float s0, float step, WallPath.Piece piece, Bounds? module)
        {
            // Without module bounds, assumes a box spanning x -2 to 0, y 0 to 1 and z 0 to 0.6.
            var uv = module ?? new Bounds(new Vector3(-1, 0.5f, 0.3f), new Vector3(2, 1, 0.6f));
            float a = piece.Offset - uv.max.x * piece.Scale;
            float b = piece.Offset - uv.min.x * piece.Scale;
            // Visits the station just before the piece's start through the one just after its end,
            // clamped to this run's stations.
            int i0 = Mathf.Clamp(Mathf.FloorToInt((a - s0) / step), 0, count - 1);
            int i1 = Mathf.Clamp(Mathf.CeilToInt((b - s0) / step), 0, count - 1);

            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // Depth is divided by 0.6 and height by 1, the same constants Pack sends as
            // _WallModule. The default box gives nearSide 0 and farSide 1, the face and back
            // lines.
            float nearSide = uv.min.z / 0.6f;
            float farSide = uv.max.z / 0.6f;
            // At least 1, so the box always reaches the higher of the crest and the far crest.
            float height = Mathf.Max(1, uv.max.y / 1f);
            for (int i = i0; i <= i1; i++)
            {
                int row = (rowBase + i) * StationRows;
                var f = stations[row];
                var g = stations[row + 1];
                var n = stations[row + 2];
                var m = stations[row + 3];
                var at = new Vector2(f.x, f.y);
                var across = new Vector2(f.z, f.w);
                // Lowest ground and far ground at the station, less the base sink.
                float sink = Mathf.Min(Mathf.Min(n.x, Mathf.Min(n.y, n.z)),
                    Mathf.Min(m.x, Mathf.Min(m.y, m.z))) - WallPath.BaseSink;
                float top = Mathf.Max(g.z, g.w);
                foreach (var side in new[] { nearSide, farSide })
                {
                    // Point across the wall at fraction side of the way from face offset g.x to
                    // back offset g.y, along the cross direction.
                    var c = at + across * (g.x + side * (g.y - g.x));
                    lo = Vector3.Min(lo, new Vector3(c.x, sink, c.y));
                    // Scales the rise from sink to top by the module height: a module 1.2 high
                    // over a 1 m rise reaches 1.2 m above the sink.
                    hi = Vector3.Max(hi, new Vector3(c.x, sink + height * (top - sink), c.y));
                }
            }
            var bounds = new Bounds();
            bounds.SetMinMax(lo, hi);
            // Expand grows the size by 0.2, which is 10 cm on each side.
            bounds.Expand(0.2f);
            return bounds;
        }

        // One game object with an LOD group per chunk of six pieces, each level one
        // mesh per piece. Renderer bounds are the table's per-piece values.
        public static (GameObject, int) Draw(string name, IReadOnlyList<WallPath.Piece> pieces,
            Table table, IReadOnlyDictionary<string, Mesh> meshes, Material material,
            int firstLevel, List<(MeshRenderer, int)> renderers)
        {
            // The root sits at the table origin, so the per-piece local bounds match the
            // renderers' local space.
            var root = new GameObject(name);
            root.transform.position = table.Origin;

            int triangles = 0;
            Mesh mesh = null;
            // Six pieces per chunk, rounded up: 13 pieces give chunks of 6, 6 and 1.
            var chunks = (pieces.Count + 6 - 1) / 6;
            for (int i = 0; i < chunks; i++)
            {
                var chunk = new GameObject(string.Format("chunk {0}", i));
                chunk.transform.SetParent(root.transform, false);

                var levels = new List<LOD>();
                Bounds? box = null;
                // Levels run from firstLevel to 2. A piece with no mesh named after its module and
                // level is skipped at that level only.
                for (int level = firstLevel; level < 3; level++)
                {
                    var parts = new List<Renderer>();
                    int j = i * 6;
                    while (j < Mathf.Min(pieces.Count, (i + 1) * 6))
                    {
                        var k = j++;
                        if (!meshes.TryGetValue(string.Format("{0}_LOD{1}", pieces[k].Module, level), out mesh) || mesh == null) continue;
                        var p = pieces[k];
                        var puppet = new GameObject(string.Format("{0} {1} LOD{2}", p.Module, k, level));
                        puppet.transform.SetParent(chunk.transform, false);
                        puppet.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var renderer = puppet.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = material;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                        renderer.localBounds = table.Bounds[k];
                        // Records the piece index k. Buffers.Pack turns it into a global user
                        // value, so this list must go to Buffers.Set with the same table.
                        renderers.Add((renderer, k));
                        parts.Add(renderer);
                        // Counts triangles only at the most detailed level built, and only from
                        // submesh 0.
                        if (level == firstLevel)
                            triangles += (int)mesh.GetIndexCount(0) / 3;
                        // box grows over every renderer at every level and sets the LOD group's
                        // reference point and size.
                        if (box == null)
                            box = table.Bounds[k];
                        else
                        {
                            var grown = box.Value;
                            grown.Encapsulate(table.Bounds[k]);
                            box = grown;
                        }
                    }
                    // Levels with no renderers are left out, so a group can have fewer than 3 -
                    // firstLevel levels. Each level keeps the transition height that
                    // DryStoneWall.Switches gives its level number.
                    if (parts.Count > 0)
                        levels.Add(new LOD(DryStoneWall.Switches[level], parts.ToArray()));
                }

                var group = chunk.AddComponent<LODGroup>();
                group.fadeMode = LODFadeMode.CrossFade;
                group.animateCrossFading = true;
                group.SetLODs(levels.ToArray());
                if (box != null)
                {
                    var b = box.Value;
                    group.localReferencePoint = b.center;
                    // Size is the longest side of the chunk's box.
                    group.size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                }
            }

            return (root, triangles);
        }

        /// <summary>
        /// Holds the tables of several walls by key and keeps the two global GPU buffers in step
        /// with them; every Set or Remove repacks all entries.
        /// </summary>
        public sealed class Buffers : IDisposable
        {
            static readonly int StationsId = Shader.PropertyToID("_WallStations");
            static readonly int PiecesId = Shader.PropertyToID("_WallPieces");
            static readonly int ModuleId = Shader.PropertyToID("_WallModule");

            sealed class Entry
            {
                public Table Table;
                public List<(MeshRenderer, int)> Renderers;
            }

            /// <summary>
            /// Each renderer's index is local to its own table until Pack makes it global.
            /// </summary>
            readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
            GraphicsBuffer stations, pieces;

            public int Count => entries.Count;

            public void Set(string key, Table table, List<(MeshRenderer, int)> renderers)
            {
                // Setting an existing key replaces that wall's table and renderers.
                entries[key] = new Entry { Table = table, Renderers = renderers };
                Pack();
            }

            public void Remove(string key)
            {
                if (entries.Remove(key))
                {
                    Pack();
                }
            }

            /// <summary>
            /// Only forgets the entries. The GPU buffers and renderer user values stay until the
            /// next Set or Remove repacks, or until Dispose.
            /// </summary>
            public void Clear() => entries.Clear();

            // Concatenated; each renderer's user value is the global index
            // of its piece's (offset, scale, s0, invStep) pair, and the first
            // station in each piece's second row is shifted by the stations
            // before it.
            void Pack()
            {
                // rows and count are Vector4 counts. The arrays always hold at least one station
                // and one piece, so a buffer is never zero-sized.
                int rows = 0, count = 0;
                foreach (var entry in entries.Values)
                {
                    rows += entry.Table.Stations.Length;
                    count += entry.Table.Pieces.Length;
                }
                var S = new Vector4[Mathf.Max(rows, 4)];
                var P = new Vector4[Mathf.Max(count, 2)];
                int r = 0, p = 0;
                // Both loops walk the same unchanged dictionary, so the order of the joined rows
                // matches the counts.
                foreach (var entry in entries.Values)
                {
                    Array.Copy(entry.Table.Stations, 0, S, r, entry.Table.Stations.Length);
                    for (int i = 0; i < entry.Table.Pieces.Length; i++)
                    {
                        var piece = entry.Table.Pieces[i];
                        // Odd rows are second piece rows, and r / StationRows turns the row offset
                        // into a station offset. Example: if earlier walls hold 40 station rows
                        // and 6 piece rows, this wall's piece 1 has its firstStation raised by 10
                        // and gets user value 3 + 1 = 4.
                        if (i % 2 == 1) piece.x += r / StationRows;
                        P[p + i] = piece;
                    }
                    // Destroyed renderers compare equal to null and are skipped.
                    foreach (var (renderer, local) in entry.Renderers)
                        if (renderer != null)
                            renderer.SetShaderUserValue((uint)(p / 2 + local));
                    r += entry.Table.Stations.Length;
                    p += entry.Table.Pieces.Length;
                }
                // Uploads after every repack and rebinds both global buffers.
                Upload(ref stations, S, StationsId);
                Upload(ref pieces, P, PiecesId);

                // Module constants for the shader.
                Shader.SetGlobalVector(ModuleId, new Vector4(1f, 0.6f, WallPath.BaseSink, 0));
            }

            /// <summary>
            /// Grows to the next power of two when too small, so 46 rows get a buffer of 64. Rows
            /// past data.Length keep what they held before; the stride of 16 bytes is one Vector4.
            /// </summary>
            static void Upload(ref GraphicsBuffer buffer, Vector4[] data, int id)
            {
                // Never shrink: a power-of-two floor against reallocation on every load.
                if (buffer == null || buffer.count < data.Length)
                {
                    // Releases the old buffer before making its replacement.
                    buffer?.Release();
                    buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                        Mathf.NextPowerOfTwo(data.Length), 16);
                }
                // The global binding is set again each time because the buffer object may have
                // changed.
                buffer.SetData(data);
                Shader.SetGlobalBuffer(id, buffer);
            }

            /// <summary>
            /// The object stays usable after Dispose: the next Set creates fresh buffers because
            /// both fields are null.
            /// </summary>
            public void Dispose()
            {
                entries.Clear();
                stations?.Release(); stations = null;
                pieces?.Release(); pieces = null;
            }
        }
    }
}
