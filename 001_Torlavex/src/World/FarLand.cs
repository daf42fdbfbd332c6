/*
 * Builds the distant terrain and sea around a site from a JSON manifest in Resources/FarLand, in
 * steps that a coroutine can spread over frames. The manifest names an island elevation grid and,
 * for each site, an elevation grid, a regional grid and color, normal and shore textures;
 * StartLoading can prefetch those textures early. BuildOverFrames checks the manifest and the
 * materials, and if any is missing it falls back to a plain ocean with a failure notice. Otherwise
 * it hands off to BuildSteps, which reads the grids on the main thread, decodes them and computes
 * ring pieces on a worker, then makes the meshes, the sea disc and the global shader values. The
 * statics current and activeFailureKey are shared across builds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Torlavex.World
{
    /// <summary>
    /// Everything seen beyond the home tile: the islands as lifted land in their own relief, and
    /// the sea as a curved disc out to the horizon.
    ///
    /// Two elevation sources are blended at the boundary of the site: outside it, the resampled
    /// island model; inside it, the site's own grid. Meshes ring out from the home grid's edge, and
    /// the sea curves away under the shader's effective Earth radius.
    /// </summary>
    public sealed class FarLand : MonoBehaviour
    {
        /// <summary>
        /// Off builds only the fallback ocean. Phone and Full choose the smaller or the larger
        /// ring, sea and budget settings in BuildSteps.
        /// </summary>
        public enum Detail { Off, Phone, Full }

        const string Folder = "FarLand";

        /// <summary>Debug-drawer override; null uses quality tier and command line.</summary>
        public static Detail? Override;

        /// <summary>
        /// <c>-farLand off|phone|full</c>, else the quality tier: a mobile tier gets the reduced
        /// build and everything larger gets the full one.
        /// </summary>
        public static Detail Requested => Override ?? (LaunchArguments.Value("-farLand") switch
        {
            "off" => Detail.Off,
            "phone" => Detail.Phone,
            "full" => Detail.Full,
            null => QualityTier.Mobile ? Detail.Phone : Detail.Full,
            var other => throw new ArgumentException($"-farLand {other}: use off, phone or full."),
        });

        /// <summary>
        /// Set only after a build finishes all its steps, and cleared at the start of each build
        /// and when its owner is destroyed. It is therefore null while a build is running.
        /// </summary>
        static FarLand current;
        /// <summary>
        /// Uses Unity's object truth test, so it is also false once the instance has been
        /// destroyed.
        /// </summary>
        public static bool Active => current;
        public static FarLand Current => current;
        public Detail Level { get; private set; }

        /// <summary>The build numbers, for the log.</summary>
        public int Vertices { get; private set; }
        public int Triangles { get; private set; }
        public int Meshes { get; private set; }
        public double BuildMilliseconds { get; private set; }
        /// <summary>
        /// An estimate, not a measurement: each texture's top level, grown by a third when it has
        /// mips, plus the wave texture.
        /// </summary>
        public long TextureBytes { get; private set; }
        /// <summary>
        /// An estimate: 12 bytes per land vertex, 24 per sea vertex, plus 2 or 4 bytes per index
        /// depending on the index format.
        /// </summary>
        public long MeshBytes { get; private set; }

        /// <summary>
        /// Property IDs are looked up once. BuildSteps sets these as global shader values, so they
        /// reach every material that reads them.
        /// </summary>
        static readonly int IslandColorId = Shader.PropertyToID("_FarIslandColor");
        static readonly int IslandNormalId = Shader.PropertyToID("_FarIslandNormal");
        static readonly int IslandShoreId = Shader.PropertyToID("_FarIslandShore");
        static readonly int SiteColorId = Shader.PropertyToID("_FarSiteColor");
        static readonly int SiteNormalId = Shader.PropertyToID("_FarSiteNormal");
        static readonly int SiteShoreId = Shader.PropertyToID("_FarSiteShore");
        static readonly int IslandBoundsId = Shader.PropertyToID("_FarIslandBounds");
        static readonly int SiteBoundsId = Shader.PropertyToID("_FarSiteBounds");
        static readonly int NearBoundsId = Shader.PropertyToID("_FarNearBounds");
        static readonly int BlendId = Shader.PropertyToID("_FarBlend");
        static readonly int CurveId = Shader.PropertyToID("_TorlavexFarCurve");
        static readonly int WavesId = Shader.PropertyToID("_SeaWaves");
        static readonly int RegionalFadeId = Shader.PropertyToID("_FarRegionalFade");
        /// <summary>
        /// The notice key of the failure now shown. The fallback ocean's marker and
        /// ClearActiveFailure share it, so a notice is cleared only while its key is still the one
        /// in effect.
        /// </summary>
        static string activeFailureKey;

        public const float EffectiveEarthRadius = 7_322_988.5f;
        /// <summary>
        /// Land at or below the sea tolerance is placed this many metres under seaY.
        /// </summary>
        const float SeaFloorDepth = 20f;
        /// <summary>
        /// Together with SiteBlendWidth this shapes SiteWeight. Both are also passed to the shader
        /// in _FarBlend, so mesh heights and textures blend over the same band.
        /// </summary>
        const float SiteBlendStart = 500f;
        const float SiteBlendWidth = 3000f;
        /// <summary>
        /// Used both to deepen mesh bounds in Curved and as the third component of _FarBlend.
        /// </summary>
        const float NearFade = 8000f;
        /// <summary>The fade width at the regional grid's edge, passed to the shader.</summary>
        public const float RegionalEdgeFade = 2000f;
        public const float CameraFar = 300_000f;

        /// <summary>Starts loading the island and site textures now, so the build finds them ready.</summary>
        public static void StartLoading(SiteData site, Detail detail)
        {
            // Off or a null site skips prefetching. A missing manifest or site entry is left for
            // the build to report later.
            if (detail == Detail.Off || site == null) return;
            var asset = Resources.Load<TextAsset>("FarLand/manifest");
            var manifest = asset != null ? JObject.Parse(asset.text) : null;
            if (manifest == null) return;
            // Takes the island entry and this site's entry. A null siteId looks up the empty key,
            // and an absent entry is skipped.
            foreach (var entry in new[] { manifest["island"] as JObject, manifest["sites"]?[site.siteId ?? ""] as JObject })
            {
                if (entry == null) continue;
                foreach (var kind in new[] { "color", "normal", "shore" })
                {
                    var file = entry[kind]?["file"];
                    // Resources paths take no extension, so the manifest's file name is stripped
                    // the same way the texture loader in BuildSteps strips it.
                    if (file != null) Prefetch.Start("FarLand/" + Path.GetFileNameWithoutExtension((string)file), typeof(Texture2D));
                }
            }
        }

        /// <summary>The loaded island elevation, and its fallback where the grid does not reach.</summary>
        public sealed class HeightGrid
        {
            /// <summary>A grid read from its package but not yet decompressed.</summary>
            public sealed class Loaded
            {
                /// <summary>
                /// Still gzip-compressed. Decode does the expensive part, so that part can run off
                /// the main thread.
                /// </summary>
                public byte[] Bytes;
                public int Width, Height;
                public float Offset, Scale;
                public double West, East, South, North;

                public HeightGrid Decode()
                    => new(Width, Height, West, East, South, North, HeightGrid.Decode(Bytes, Width, Height, Offset, Scale));
            }

            public readonly int Width, Height;
            public readonly double West, East, South, North;
            readonly float[] meters;

            public HeightGrid(int width, int height, double west, double east, double south, double north, float[] meters)
            {
                // Rejects a grid whose value count is not width times height, so Sample's indices
                // always land inside meters.
                if (meters.Length != width * height)
                    throw new ArgumentException("Height grid size does not match its values.");
                Width = width; Height = height; West = west; East = east; South = south; North = north;
                this.meters = meters;
            }

            public static HeightGrid Load(string folder, JObject entry) => Read(folder, entry).Decode();

            /// <summary>Reads a manifest grid's package without touching its bytes.</summary>
            public static Loaded Read(string folder, JObject entry)
            {
                var file = Path.GetFileNameWithoutExtension((string)entry["file"]);
                var asset = Resources.Load<TextAsset>($"{folder}/{file}");
                // A missing package throws rather than giving an empty grid, which stops the build
                // that asked for it.
                if (asset == null) throw new FileNotFoundException(
                    $"Far land elevation {entry["file"]} is missing from Resources/{folder}.");
                var bbox = entry["bbox"];
                var loaded = new Loaded
                {
                    Bytes = asset.bytes,
                    Width = (int)entry["width"], Height = (int)entry["height"],
                    Offset = (float)entry["offsetMeters"], Scale = (float)entry["metersPerUnit"],
                    West = (double)bbox["west"], East = (double)bbox["east"],
                    South = (double)bbox["south"], North = (double)bbox["north"],
                };
                // The TextAsset is released once its bytes, size and bbox have been read into
                // Loaded.
                Resources.UnloadAsset(asset);
                return loaded;
            }

            /// <summary>Gzip of little-endian 16-bit deltas along each row, scaled and offset to metres.</summary>
            public static float[] Decode(byte[] compressed, int width, int height, float offset, float scale)
            {
                var raw = new byte[width * height * 2];
                using (var gunzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
                for (var at = 0; at < raw.Length;)
                {
                    // GZipStream.Read may return fewer bytes than asked for, so this loops until
                    // the buffer is full. A return of zero means the data ended early, and the
                    // grid is rejected.
                    var n = gunzip.Read(raw, at, raw.Length - at);
                    if (n == 0) throw new InvalidDataException(
                        $"Far land elevation ended after {at} of {raw.Length} bytes.");
                    at += n;
                }

                var values = new float[width * height];
                for (var row = 0; row < height; row++)
                {
                    // Each row restarts from zero, and the 16-bit sum wraps, so a delta of 0xFFFF
                    // steps down by one. For the bytes 10,0 then 5,0 the samples are 10 and 15,
                    // giving offset + 10 × scale and offset + 15 × scale metres.
                    ushort sample = 0;
                    for (var column = 0; column < width; column++)
                    {
                        var i = row * width + column;
                        sample += (ushort)(raw[2 * i] | raw[2 * i + 1] << 8);
                        values[i] = offset + sample * scale;
                    }
                }
                return values;
            }

            /// <summary>
            /// Inclusive at all four edges. BuildSteps uses it to treat points outside the island
            /// grid as height 0.
            /// </summary>
            public bool Covers(double lat, double lon)
                => lat >= South && lat <= North && lon >= West && lon <= East;

            /// <summary>Metres at a geographic point, bilinearly; clamps at the grid's edge.</summary>
            public float Sample(double lat, double lon)
            {
                // Sample centres sit half a cell in, hence the −0.5. With Width 4 spanning
                // longitudes 0 to 4, lon 1.0 gives column 0.5, so c0 = 0 and u = 0.5, halfway
                // between the first two samples.
                var column = Math.Clamp((lon - West) / (East - West) * Width - 0.5, 0, Width - 1.000001);
                // Rows count down from North, so latitude maps in reverse.
                var row = Math.Clamp((North - lat) / (North - South) * Height - 0.5, 0, Height - 1.000001);
                var c0 = (int)column;
                var r0 = (int)row;
                var u = (float)(column - c0);
                var v = (float)(row - r0);
                var c1 = Math.Min(c0 + 1, Width - 1);
                var r1 = Math.Min(r0 + 1, Height - 1);
                var top = Mathf.Lerp(meters[r0 * Width + c0], meters[r0 * Width + c1], u);
                var bottom = Mathf.Lerp(meters[r1 * Width + c0], meters[r1 * Width + c1], u);
                return Mathf.Lerp(top, bottom, v);
            }
        }

        /// <summary>
        /// Materials and meshes made for this build. Assets have no place in the hierarchy, so
        /// destroying the root alone would not free them.
        /// </summary>
        readonly List<Object> owned = new();

        /// <summary>Removes every far-land object this visit owns.</summary>
        void OnDestroy()
        {
            // Destroy is only allowed in play mode, so edit-mode teardown uses DestroyImmediate.
            // Entries already destroyed fail the truth test and are skipped.
            foreach (var o in owned)
                if (o) { if (Application.isPlaying) Destroy(o); else DestroyImmediate(o); }
            // Only the current instance clears it, so destroying an older root leaves a newer
            // build in place.
            if (current == this) current = null;
        }

        /// <param name="near">The home grid; its edge constrains the ring's samples so the two
        /// surfaces meet there with no crack between them.</param>
        /// <returns>The far-land root under <paramref name="parent"/>; the caller disposes it.</returns>
        public static GameObject Build(SiteData site, TriangleSurface near, Transform parent,
            Material fallbackOcean, Detail detail)
        {
            GameObject built = null;
            // Runs the whole coroutine at once on this thread. Every yield, including the waits
            // for the worker, just loops, so the call blocks until the build is done.
            var steps = BuildOverFrames(site, near, parent, fallbackOcean, detail, root => built = root);
            while (steps.MoveNext()) { }
            return built;
        }

        /// <summary>The same build, spread over frames.</summary>
        public static IEnumerator BuildOverFrames(SiteData site, TriangleSurface near, Transform parent,
            Material fallbackOcean, Detail detail, Action<GameObject> done)
        {
            // Resets first, so a fallback build leaves no stale instance, no old notice and no
            // regional fade from a previous site.
            current = null;
            ClearActiveFailure();
            Shader.SetGlobalFloat(RegionalFadeId, 0);
            if (detail == Detail.Off) { done(TerrainBuilder.BuildOcean(site, fallbackOcean, parent)); yield break; }

            var asset = Resources.Load<TextAsset>($"{Folder}/manifest");
            var manifest = asset != null ? JObject.Parse(asset.text) : null;
            var siteEntry = manifest?["sites"]?[site.siteId ?? ""] as JObject;
            var landTemplate = Resources.Load<Material>($"{Folder}/FarLand");
            var seaTemplate = Resources.Load<Material>($"{Folder}/Sea");
            // Keyed per site, so the fallback's marker clears only this site's notice.
            var failureKey = $"far-land:{site.siteId ?? "unknown"}";
            // Any of these being missing falls back to the flat ocean instead of throwing. The
            // detail string in the report records which one it was.
            if (siteEntry == null || site.center is null || !landTemplate || !seaTemplate)
            {
                activeFailureKey = failureKey;
                FailureNotice.Report(failureKey,
                    "Distant islands are missing, so the sea is flat. Keep playing, or send a report.",
                    $"site={site.siteId}, manifest={manifest != null}, center={site.center != null}, materials={landTemplate && seaTemplate}. Run Torlavex > Setup Project.");
                var fallback = TerrainBuilder.BuildOcean(site, fallbackOcean, parent);
                // If BuildOcean returns nothing, the notice stays until ClearActiveFailure runs.
                if (fallback)
                {
                    var marker = fallback.AddComponent<ClearFailureOnDestroy>();
                    marker.Key = failureKey;
                }
                done(fallback);
                yield break;
            }

            // The FarLand component lives on the root it builds, so destroying the root runs
            // OnDestroy and frees the owned assets.
            var root = new GameObject("Far land and sea");
            root.transform.SetParent(parent, false);
            var self = root.AddComponent<FarLand>();
            var steps = self.BuildSteps(site, near, manifest, siteEntry, landTemplate, seaTemplate, detail);
            while (steps.MoveNext()) yield return steps.Current;
            current = self;
            done(root);
        }

        static Vector4 Bounds(SiteData site, JObject bbox)
        {
            // The x and y of the vector are the first and second coordinates FromGeo gives for the
            // north-west corner; z and w are the extents to the south-east corner. SiteWeight and
            // the corner distances in BuildSteps read it that way.
            var (north, west) = SiteFrame.FromGeo(site.center, (double)bbox["north"], (double)bbox["west"]);
            var (south, east) = SiteFrame.FromGeo(site.center, (double)bbox["south"], (double)bbox["east"]);
            return new((float)north, (float)west, (float)(south - north), (float)(east - west));
        }

        /// <summary>1 deep inside the site bounds, 0 within SiteBlendStart of their edge, smooth over
        /// SiteBlendWidth in between.</summary>
        static float SiteWeight(Vector4 bounds, float x, float z)
        {
            // Distance to the nearest of the four sides, negative outside. At an edge distance of
            // 2000 m, (2000 − 500) / 3000 = 0.5, and SmoothStep gives 0.5. At 500 m or less the
            // weight is 0, and from 3500 m on it is 1.
            var edge = Mathf.Min(Mathf.Min(x - bounds.x, bounds.x + bounds.z - x),
                                 Mathf.Min(z - bounds.y, bounds.y + bounds.w - z));
            return Mathf.SmoothStep(0, 1, Mathf.Clamp01((edge - SiteBlendStart) / SiteBlendWidth));
        }

        static Mesh ToMesh(FarLandRings.Piece piece, string name)
        {
            var vertices = new Vector3[piece.Vertices.Count];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = SiteFrame.ToUnity(piece.Vertices[i].x, piece.Vertices[i].y, piece.Vertices[i].z);

            var triangles = new int[piece.Triangles.Count];
            for (var i = 0; i < triangles.Length; i += 3)
            {
                // The second and third indices are swapped, which reverses each triangle's winding
                // relative to the piece.
                triangles[i] = piece.Triangles[i];
                triangles[i + 1] = piece.Triangles[i + 2];
                triangles[i + 2] = piece.Triangles[i + 1];
            }

            var mesh = new Mesh
            {
                name = name,
                indexFormat = vertices.Length > 65_535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0, true);
            // Passing true frees the CPU copy, so the mesh can't be read or edited afterwards.
            mesh.UploadMeshData(true);
            return Curved(mesh);
        }

        static Mesh Curved(Mesh mesh)
        {
            var bounds = mesh.bounds;
            // Bounds grow only downward, by NearFade. Culling uses these bounds, so this keeps a
            // mesh drawn when its vertices are shown lower than they are stored.
            bounds.Encapsulate(bounds.min - new Vector3(0, NearFade, 0));
            mesh.bounds = bounds;
            return mesh;
        }

        /// <summary>A flat disc around <paramref name="middle"/> that the curving shader carries to the
        /// horizon. Rings at 200 m out then ×1.12, closed at <paramref name="radius"/>.</summary>
        static Mesh SeaMesh(Vector2 middle, float seaY, int segments, double radius)
        {
            var rings = new List<float> { 0 };
            // Ring radii grow by 12% from 200 m. For a radius of 300 they are 0, 200, 224, 250.9,
            // 281.0 and then 300. A radius of 200 or less leaves just the centre and the rim.
            for (var d = 200f; d < radius; d *= 1.12f) rings.Add(d);
            rings.Add((float)radius);

            // The centre vertex is index 0, and ring r's vertices start at 1 + (r − 1) × segments.
            var vertices = new List<Vector3> { SiteFrame.ToUnity(middle.x, seaY, middle.y) };
            var triangles = new List<int>();
            for (var ring = 1; ring < rings.Count; ring++)
                for (var i = 0; i < segments; i++)
                {
                    var angle = 2 * Mathf.PI * i / segments;
                    vertices.Add(SiteFrame.ToUnity(
                        middle.x + Mathf.Cos(angle) * rings[ring], seaY,
                        middle.y + Mathf.Sin(angle) * rings[ring]));
                }

            // Wraps the segment index, so i + 1 on the last segment joins back to segment 0 and
            // the disc closes.
            int At(int ring, int i)
                => ring == 0 ? 0 : 1 + (ring - 1) * segments + ((i % segments) + segments) % segments;

            for (var i = 0; i < segments; i++)
                triangles.AddRange(new[] { At(0, 0), At(1, i + 1), At(1, i) });

            for (var ring = 1; ring + 1 < rings.Count; ring++)
                for (var i = 0; i < segments; i++)
                {
                    var a = At(ring, i);
                    var b = At(ring, i + 1);
                    var c = At(ring + 1, i);
                    var d = At(ring + 1, i + 1);
                    // Each band between two rings becomes two triangles per segment, wound the
                    // same way as the fan.
                    triangles.AddRange(new[] { a, b, c, b, d, c });
                }

            var mesh = new Mesh
            {
                name = "Sea",
                indexFormat = vertices.Count > 65_535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            var normals = new Vector3[vertices.Count];
            // All normals point straight up, since the disc is flat as stored.
            Array.Fill(normals, Vector3.up);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0, true);
            mesh.UploadMeshData(true);
            return Curved(mesh);
        }

        IEnumerator BuildSteps(SiteData site, TriangleSurface near, JObject manifest, JObject siteEntry,
            Material landTemplate, Material seaTemplate, Detail detail)
        {
            // One stopwatch times the whole build. The millisecond figures below are splits of it,
            // used for the log.
            var time = Stopwatch.StartNew();
            Level = detail;
            var islandEntry = (JObject)manifest["island"];
            var elevation = (JObject)islandEntry["elevation"];
            var siteElevation = (JObject)siteEntry["elevation"];
            // The packages are read here because Resources may only be used from the main thread.
            // Decompression is left for the worker.
            var islandFile = HeightGrid.Read(Folder, elevation);
            var siteFile = HeightGrid.Read(Folder, siteElevation);
            // Heights at or below this many metres are snapped to the sea floor.
            float seaTolerance = (float?)manifest["seaLevelToleranceMeters"] ?? 0.1f;
            // The blended heights are made relative to this origin elevation at the end of the
            // height callback.
            var origin = site.originElevationMeters;
            float seaY = site.seaY;
            Vector4 islandBounds = Bounds(site, (JObject)elevation["bbox"]);
            Vector4 siteBounds = Bounds(site, (JObject)siteElevation["bbox"]);

            var regional = (JObject)siteEntry["regionalGrid"];
            var regionalBox = (JObject)regional["bbox"];
            var regionalBounds = Bounds(site, regionalBox);
            var columns = (int)regional["columns"];
            var rows = (int)regional["rows"];
            // Only the column count reaches the rings as the cell count per side, so a non-square
            // grid is rejected before any work starts.
            if (columns != rows)
                throw new InvalidDataException(
                    $"Far land: the regional grid of {site.siteId} is {columns}×{rows}; the rings need a square grid.");
            // Here the first coordinate is taken as x and the second as z, the same order Bounds
            // stores.
            var (west, north) = SiteFrame.FromGeo(site.center, (double)regionalBox["north"], (double)regionalBox["west"]);
            var (east, south) = SiteFrame.FromGeo(site.center, (double)regionalBox["south"], (double)regionalBox["east"]);

            var full = detail == Detail.Full;
            var readMs = time.Elapsed.TotalMilliseconds;
            // Creates no Unity objects. Meshes are made from its result on the main thread after
            // it finishes.
            var worker = Workers.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                var islandHeights = islandFile.Decode();
                var siteHeights = siteFile.Decode();
                var decodeMs = clock.Elapsed.TotalMilliseconds;
                // Cell sizes are the regional extents divided by the cells per side. The last
                // three arguments are 32, 64 and 260 000 for Full, and 8, 24 and 180 000
                // otherwise.
                var rings = new FarLandRings((columns - 1), west, north, (east - west) / (columns - 1), (south - north) / (rows - 1),
                    full ? 32 : 8, full ? 64 : 24, full ? 260_000 : 180_000);
                var pieces = rings.Build(
                    (x, z, onNearEdge) =>
                    {
                        // For each ring sample, the island height is used where the island grid
                        // covers the point, else 0. That value is then blended toward the site
                        // grid by SiteWeight.
                        var (lat, lon) = SiteFrame.ToGeo(site.center, x, z);
                        var geographicWeight = SiteWeight(siteBounds, (float)x, (float)z);
                        float ocean = islandHeights.Covers(lat, lon) ? islandHeights.Sample(lat, lon) : 0f;
                        var value = geographicWeight > 0 ? Mathf.Lerp(ocean, siteHeights.Sample(lat, lon), geographicWeight) : ocean;
                        // With the default tolerance of 0.1 m, an island height of 0.05 m gives
                        // seaY − 20. This test comes first, so it wins even on the near edge.
                        if (value <= seaTolerance) return seaY - SeaFloorDepth;
                        // If near is null or gives no value, the blended height is used instead.
                        if (onNearEdge && near?.SampleTerrain((float)x, (float)z) is float own) return own;
                        return value - origin;
                    },
                    y => y < seaY - 1f);
                return (rings, pieces, decodeMs, clock.Elapsed.TotalMilliseconds - decodeMs);
            });
            while (!worker.IsCompleted) yield return null;
            // GetBaseException unwraps the task's AggregateException, so the coroutine rethrows
            // the worker's own error.
            if (worker.Exception != null) throw worker.Exception.GetBaseException();
            var (rings, pieces, decodeMs, ringsMs) = worker.Result;
            var waitedMs = time.Elapsed.TotalMilliseconds - readMs;

            var beginMeshes = time.Elapsed.TotalMilliseconds;
            // One land material is shared by every piece. It is tracked in owned along with each
            // mesh so OnDestroy frees them all.
            var islandMaterial = new Material(landTemplate) { name = "Far land" };
            owned.Add(islandMaterial);
            var islandRoot = new GameObject("Far land").transform;
            islandRoot.SetParent(transform, false);
            foreach (var piece in pieces)
            {
                var mesh = ToMesh(piece, $"Far land {piece.Level}.{piece.Sector}");
                owned.Add(mesh);
                var mesh_object = TerrainBuilder.MeshObject(mesh.name, mesh, islandMaterial, islandRoot, false);
                mesh_object.GetComponent<MeshRenderer>().receiveShadows = true;
                Vertices += piece.Vertices.Count;
                Triangles += piece.Triangles.Count / 3;
                MeshBytes += piece.Vertices.Count * 4L * 3 + piece.Triangles.Count * (mesh.indexFormat == IndexFormat.UInt32 ? 4L : 2);
            }
            Meshes = pieces.Count;

            var seaMaterial = new Material(seaTemplate) { name = "Sea" };
            owned.Add(seaMaterial);
            // The radius is the outer ring's index times the larger cell size, plus 40 km of open
            // sea. With Outer 500 and 100 m cells that is 50 000 + 40 000 = 90 000 m.
            var sea = SeaMesh(rings.Middle, seaY, full ? 160 : 96,
                rings.Levels[^1].Outer * Math.Max(Math.Abs(rings.CellX), Math.Abs(rings.CellZ)) + 40_000);
            owned.Add(sea);
            // The sea receives no shadows, while the land pieces do.
            TerrainBuilder.MeshObject("Sea", sea, seaMaterial, transform, false).GetComponent<MeshRenderer>().receiveShadows = false;
            Meshes++;
            MeshBytes += sea.vertexCount * 24L + sea.GetIndexCount(0) * (sea.indexFormat == IndexFormat.UInt32 ? 4L : 2);
            var meshMs = time.Elapsed.TotalMilliseconds - beginMeshes;
            // Leaves a frame break between mesh creation and texture loading.
            yield return null;

            var beginTextures = time.Elapsed.TotalMilliseconds;
            var textureReport = new List<string>();
            Texture Load(JObject entry)
            {
                // Picks up what StartLoading prefetched. A missing texture throws and stops the
                // build.
                var texture = Prefetch.Load<Texture2D>($"{Folder}/{Path.GetFileNameWithoutExtension((string)entry["file"])}");
                if (!texture) throw new FileNotFoundException(
                    $"Far land texture {entry["file"]} is missing from Resources/{Folder}. Run Torlavex ▸ Setup Project.");
                var bytes = GraphicsFormatUtility.ComputeMipmapSize(
                    texture.width, texture.height, texture.graphicsFormat);
                // bytes covers the top level only, and a full mip chain adds about a third, so a 4
                // MB level counts as about 5.3 MB.
                TextureBytes += texture.mipmapCount > 1 ? bytes * 4 / 3 : bytes;
                textureReport.Add($"{texture.name} {texture.width}×{texture.height} {texture.graphicsFormat} ({bytes / 1_048_576.0:0.0} MB)");
                return texture;
            }

            // Set as globals, so every far-land material samples the same island and site images.
            Shader.SetGlobalTexture(IslandColorId, Load((JObject)islandEntry["color"]));
            Shader.SetGlobalTexture(IslandNormalId, Load((JObject)islandEntry["normal"]));
            Shader.SetGlobalTexture(IslandShoreId, Load((JObject)islandEntry["shore"]));
            Shader.SetGlobalTexture(SiteColorId, Load((JObject)siteEntry["color"]));
            Shader.SetGlobalTexture(SiteNormalId, Load((JObject)siteEntry["normal"]));
            Shader.SetGlobalTexture(SiteShoreId, Load((JObject)siteEntry["shore"]));
            Shader.SetGlobalVector(IslandBoundsId, islandBounds);
            Shader.SetGlobalVector(SiteBoundsId, siteBounds);
            Shader.SetGlobalVector(NearBoundsId, regionalBounds);
            // Packs SiteBlendStart, SiteBlendWidth, NearFade and seaY into x, y, z and w.
            Shader.SetGlobalVector(BlendId, new Vector4(SiteBlendStart, SiteBlendWidth, NearFade, seaY));
            // Enabled only here, after a full build. Every new build first resets it to 0.
            Shader.SetGlobalFloat(RegionalFadeId, RegionalEdgeFade);
            Shader.SetGlobalTexture(WavesId, SeaWaves.Texture);
            // The curve starts beyond the regional grid's farthest corner.
            var corners = new[]
            {
                new Vector2(regionalBounds.x, regionalBounds.y).magnitude,
                new Vector2(regionalBounds.x + regionalBounds.z, regionalBounds.y + regionalBounds.w).magnitude,
                new Vector2(regionalBounds.x + regionalBounds.z, regionalBounds.y).magnitude,
                new Vector2(regionalBounds.x, regionalBounds.y + regionalBounds.w).magnitude,
            };
            // x is the distance from the site origin to the farthest regional corner, plus
            // SiteBlendWidth. y is 0.5 / EffectiveEarthRadius.
            Shader.SetGlobalVector(CurveId, new Vector4(Mathf.Max(corners) + SiteBlendWidth, 0.5f / EffectiveEarthRadius, 0, 0));
            BuildMilliseconds = time.Elapsed.TotalMilliseconds;
            // Counts the wave texture as 4 bytes per texel, with a third more for mips.
            TextureBytes += SeaWaves.Texture.width * SeaWaves.Texture.height * 4 * 4 / 3;

            // Reports counts, the timing splits and the size estimates in one line.
            Debug.Log($"Far land ({detail}): {Vertices} vertices, {Triangles} triangles in {pieces.Count} meshes and the sea, " +
                $"{rings.Levels.Count} rings to {rings.Levels[^1].Outer * Math.Abs(rings.CellX) / 1000:0} km; built in {BuildMilliseconds:0} ms over frames " +
                $"(elevation files read {readMs:0}; on a worker: decoded {decodeMs:0}, rings {ringsMs:0}, waited {waitedMs:0}; meshes {meshMs:0}, " +
                $"textures {BuildMilliseconds - beginTextures:0}); " +
                $"textures {TextureBytes / 1_048_576.0:0.0} MB ({string.Join(", ", textureReport)}), meshes {MeshBytes / 1_048_576.0:0.0} MB.");
        }

        /// <summary>
        /// Added only to the fallback ocean, so destroying that ocean clears its notice.
        /// </summary>
        sealed class ClearFailureOnDestroy : MonoBehaviour
        {
            public string Key;
            void OnDestroy()
            {
                // Clears only if its key is still the active one, so destroying an older fallback
                // leaves a newer failure's notice shown.
                if (Key != null && FarLand.activeFailureKey == Key)
                {
                    FailureNotice.Clear(Key);
                    FarLand.activeFailureKey = null;
                }
            }
        }

        /// <summary>Clears the reported far-land failure, if there is one.</summary>
        public static void ClearActiveFailure()
        {
            // Called at the start of every build, so a new visit never shows an old site's notice.
            if (activeFailureKey == null) return;
            FailureNotice.Clear(activeFailureKey);
            activeFailureKey = null;
        }
    }
}
