/*
 * Builds and keeps the per-hex data the grass shaders sample: a half-metre raster mapping
 * positions to hex numbers, six border half-planes per hex, a 1024-square two-channel density
 * texture, and per-hex state, cover and clearing buffers. The density texture is baked once with
 * clearings around canopies, structures, decks, yards and pads. Construction does the CPU work,
 * optionally on a worker, and CreateGpuResources then creates the textures and buffers on the main
 * thread. World snapshots go through Read, ReadSince or ReadFull into WorldState objects, which
 * hold either full arrays or lists of changed hexes. Apply writes one of these into the CPU arrays
 * and marks hexes dirty, and Upload copies the dirty span or runs to the GPU. Reads share
 * recentReads, siteIndex and regrowing under readGate; Apply and Upload take no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using Torlavex.World.Buildings;
using Unity.Collections;
using UnityEngine;

namespace Torlavex.Grass
{
    /// <summary>
    /// The two rasters of the grass layer: the hex id map and the static
    /// density map, plus the per-hex state the grass shaders read.
    /// </summary>
    public sealed class GrassSiteMaps : IDisposable
    {
        /// <summary>Uploads the whole arrays after every apply.</summary>
        static readonly bool UploadWhole = LaunchArguments.Value("-grassMapsUpload") == "whole";

        /// <summary>One subarray write per run of consecutive dirty hexes,
        /// instead of a single write bridging the gaps.</summary>
        static readonly bool UploadRuns = LaunchArguments.Value("-grassMapsUpload") == "runs";

        /// <summary>
        /// Disables the timed regrowth re-reads: only hexes whose cells
        /// changed are read on a diff.
        /// </summary>
        static readonly bool StaleRegrowth = LaunchArguments.Value("-grassRegrowth") == "stale";

        /// <summary>
        /// Bit values packed into the w component of each hex's first state vector: the constructor
        /// sets 1 when the site's soft edges clear the whole hex for its infrastructure, and 2 for
        /// roadside cells.
        /// </summary>
        public const int FlagInfrastructure = 1;
        public const int FlagRoadside = 2;
        /// <summary>
        /// Slots reserved per hex in the clearings array.
        /// </summary>
        public const int ClearingsPerHex = 8;
        /// <summary>
        /// RegrowingSince forgets a regrowth moment once it lies this far before the current read's
        /// time.
        /// </summary>
        const long RegrowthKeepMs = 120000L;

        readonly SiteData site;
        SiteGroundCover groundCover;
        IReadOnlyList<SiteHedge> groundHedges;
        /// <summary>
        /// Maps a cell's index string to its position in site.cells; filled in the constructor.
        /// </summary>
        readonly Dictionary<string, int> numbers;
        /// <summary>
        /// Two Vector4 per hex. The first is (restoration, 1 plantable or 0 poor, 0, flag bits);
        /// the second is (offset into clearings, stored clearing count, 0, 0). Uploaded as
        /// CellState.
        /// </summary>
        readonly Vector4[] state;
        /// <summary>
        /// Packed ground cover per hex, zero for cells outside the field; uploaded as CellCover.
        /// </summary>
        readonly Vector4[] cover;
        /// <summary>
        /// Hex-map texels holding hex number + 1, where 0 means no hex. Kept after the GPU upload
        /// so HexAt can read it on the CPU.
        /// </summary>
        readonly ushort[] hexNumbers;
        /// <summary>
        /// Six border half-planes per hex, each as (normal.x, normal.y, offset, 0). A hex that was
        /// never rasterised keeps six zero vectors.
        /// </summary>
        readonly Vector4[] planes;
        /// <summary>
        /// Eight clearing slots per hex, with hex i starting at i*8; SetClearings zeroes the unused
        /// slots.
        /// </summary>
        readonly Vector4[] clearings;
        /// <summary>
        /// Starts true, so the first Upload sends every buffer whole; each full apply sets it
        /// again.
        /// </summary>
        bool allDirty = true;
        /// <summary>
        /// Dirty hexes in marking order, kept free of duplicates by dirtyHex; Upload sorts it only
        /// in runs mode.
        /// </summary>
        readonly List<int> dirtyHexes = new List<int>();
        readonly bool[] dirtyHex;
        readonly IReadOnlyList<SitePad> pads;
        /// <summary>
        /// Holds the baked density bytes between construction and CreateGpuResources, which then
        /// releases them.
        /// </summary>
        byte[] densityBytes;
        /// <summary>
        /// Copy of the baked density taken on the first SetPaved call; every later call starts from
        /// it.
        /// </summary>
        byte[] densityBeforePaving;
        /// <summary>
        /// Rects returned by the previous SetPaved call, used to report which areas were added or
        /// removed.
        /// </summary>
        readonly List<Rect> pavedRects = new List<Rect>();
        readonly Rect[] hexBounds;
        /// <summary>
        /// Guards recentReads, siteIndex and regrowing, the state shared by reads that may run on
        /// workers.
        /// </summary>
        readonly object readGate = new object();
        /// <summary>
        /// Up to 16 recent reads, newest first, which Read searches for a diff base.
        /// </summary>
        readonly List<WorldState> recentReads = new List<WorldState>();
        /// <summary>
        /// Built lazily on the first read; holds the same mapping as numbers.
        /// </summary>
        Dictionary<string, int> siteIndex;
        /// <summary>
        /// Maps a hex index to the latest moment one of its wild-cover slots reaches its top stage.
        /// NoteRegrowth writes it and RegrowingSince prunes it.
        /// </summary>
        readonly Dictionary<int, long> regrowing = new Dictionary<int, long>();
        /// <summary>
        /// The clearing list last applied to each hex. It is null until the first full apply, and a
        /// diff is refused while it is null.
        /// </summary>
        Vector4[][] appliedClearings;
        /// <summary>
        /// The read last applied; a diff applies only when its Base is this exact object.
        /// </summary>
        WorldState appliedState;

        /// <summary>
        /// The square density-map area as (x origin, y origin, side, 0) in the grass frame, where a
        /// world point (x, z) maps to (x, -z).
        /// </summary>
        public Vector4 MapArea { get; }
        /// <summary>
        /// The hex map's origin and texel size (0.5 m), stored as (x, y, texel, 0).
        /// </summary>
        public Vector4 HexMapArea { get; }
        public Vector2Int HexMapSize { get; }
        public Texture2D HexNumbers { get; private set; }
        public Texture2D StaticDensity { get; private set; }
        public GraphicsBuffer Planes { get; private set; }
        public GraphicsBuffer CellState { get; private set; }
        public GraphicsBuffer CellCover { get; private set; }
        public GraphicsBuffer CoverCdf { get; private set; }
        public GraphicsBuffer Clearings { get; private set; }

        /// <summary>
        /// The packed wild cover of every cell, computed on a worker so the
        /// maps' construction can reuse it; cells outside the field stay zero.
        /// </summary>
        public static System.Threading.Tasks.Task<Vector4[]> PrepareWildCover(SiteData site) =>
            Workers.Run(() =>
            {
                // One entry per site cell, indexed like site.cells.
                var cover = new Vector4[site.cells.Count];
                // Each iteration writes only its own element, so the body needs no lock.
                Workers.For(0, cover.Length, i => cover[i] = site.OutsideField(site.cells[i])
                    ? default : WildCoverOf(site, i));
                return cover;
            });

        static Vector4 WildCoverOf(SiteData site, int i)
        {
            // No cell state and time 0, the same arguments the constructor's fallback passes to
            // CoverOf.
            var slots = Ground.GroundCoverMask.SlotsFor(site, site.cells[i], null, 0);
            return Ground.GroundCoverMask.Packed(slots, Ground.GroundCoverMask.HexThreshold(site.cells[i], slots));
        }

        /// <summary>
        /// Builds the CPU state and the GPU resources in one go, so it must run on the main thread.
        /// </summary>
        public GrassSiteMaps(SiteData site, float margin, IReadOnlyList<SitePad> pads = null,
                             System.Threading.Tasks.Task<Vector4[]> wildCover = null) :
            this(site, margin, pads, wildCover, gpu: true) { }

        /// <summary>The whole rasterisation and density bake, CPU only, on a
        /// worker.</summary>
        public static System.Threading.Tasks.Task<GrassSiteMaps> PrepareAsync(
            SiteData site, float margin, IReadOnlyList<SitePad> pads, System.Threading.Tasks.Task<Vector4[]> wildCover) =>
            Workers.Run(() => new GrassSiteMaps(site, margin, pads, wildCover, gpu: false));

        /// <param name="gpu">False builds the CPU state only;
        /// <see cref="CreateGpuResources"/> then has to run on the main thread
        /// before anything draws or uploads.</param>
        GrassSiteMaps(SiteData site, float margin, IReadOnlyList<SitePad> pads,
                      System.Threading.Tasks.Task<Vector4[]> wildCover, bool gpu)
        {
            this.site = site;
            this.pads = pads;
            var count = site.cells.Count;
            numbers = new Dictionary<string, int>();
            for (var i = 0; i < count; i++)
                numbers[site.cells[i].index] = i;

            // The shared square extent over the project cells.
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var cell in site.ProjectCells)
            foreach (var p in cell.boundary)
            {
                // Boundary points move to the grass frame by negating z. Only project cells set
                // the extent; other cells are clipped to the maps built from it.
                min = Vector2.Min(min, new Vector2(p.x, -p.z));
                max = Vector2.Max(max, new Vector2(p.x, -p.z));
            }
            // Worked: a project extent of x 0..100 and y 0..60 with margin 10 gives size 120 and
            // origin (-10, -30), which centres the 60 m side in the square.
            var size = Mathf.Max(max.x - min.x, max.y - min.y) + 2 * margin;
            MapArea = new Vector4((min.x + max.x - size) / 2, (min.y + max.y - size) / 2, size, 0);
            // The hex id map covers the project outline in half-metre texels,
            // with a two-metre border.
            HexMapArea = new Vector4(min.x - 2, min.y - 2, 0.5f, 0);
            // Worked: the same 100 by 60 m extent gives (104 / 0.5, 64 / 0.5) = 208 by 128 texels.
            // This map need not be square and ignores the margin.
            HexMapSize = new Vector2Int(
                Mathf.CeilToInt((max.x - min.x + 4) / 0.5f),
                Mathf.CeilToInt((max.y - min.y + 4) / 0.5f));
            // Zero-filled, so texels that no hex claims read as no hex.
            hexNumbers = new ushort[HexMapSize.x * HexMapSize.y];
            planes = new Vector4[count * 6];
            using (PerfMarkers.Load("GrassRasterize").Auto())
            {
                // Rasterize writes unconditionally, so a later cell overwrites texels an earlier
                // cell already claimed along a shared border.
                for (var i = 0; i < count; i++)
                    if (site.cells[i].pasture == null && !site.OutsideField(site.cells[i]))
                        // Pasture cells and cells outside the field get no
                        // borders and no id in the map.
                        Rasterize(site.cells[i], i, planes, hexNumbers);
            }

            // Poor ground is judged here without cell state; the second vector of each pair is
            // filled further down.
            state = new Vector4[count * 2];
            for (var i = 0; i < count; i++)
            {
                var c = site.cells[i];
                state[i * 2] = new Vector4(
                    0, site.DrawnPlantable(c) && !SoilValue.PoorGround(c, false) ? 1 : 0, 0,
                    (SiteSoftEdges.ClearsWholeHex(site.siteId, c.infrastructure) ? FlagInfrastructure : 0) |
                    (c.roadside ? FlagRoadside : 0));
            }
            cover = new Vector4[count];
            // Reading wildCover.Result waits for the prepared task to finish. Without a usable
            // prepared array, every cell is computed here with no cell state and time zero.
            using (PerfMarkers.Load("GrassCover").Auto())
            {
                // A prepared cover of the right length is reused; anything
                // else is recomputed.
                if (wildCover?.Result is Vector4[] shared && shared.Length == count)
                    Array.Copy(shared, cover, count);
                else
                Workers.For(0, count, i => cover[i] = site.OutsideField(site.cells[i])
                    ? default : CoverOf(i, null, 0L));
            }

            // Eight slots per hex, all empty until the first apply.
            clearings = new Vector4[count * ClearingsPerHex];
            // Each hex's range starts at its own eight-slot block with a count of 0.
            for (var i = 0; i < count; i++) state[i * 2 + 1] = new Vector4(i * ClearingsPerHex, 0, 0, 0);
            dirtyHex = new bool[count];

            // Each hex's own bounding rect in the grass frame.
            hexBounds = new Rect[count];
            for (var i = 0; i < count; i++)
            {
                var lo = new Vector2(float.MaxValue, float.MaxValue);
                var hi = new Vector2(float.MinValue, float.MinValue);
                foreach (var p in site.cells[i].boundary)
                {
                    lo = Vector2.Min(lo, new Vector2(p.x, -p.z));
                    hi = Vector2.Max(hi, new Vector2(p.x, -p.z));
                }
                // A cell with no boundary points leaves lo above hi and gets Rect.zero.
                hexBounds[i] = lo.x <= hi.x ? Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y) : Rect.zero;
            }

            // The bake also loads groundCover and groundHedges, which DensityAt relies on.
            using (PerfMarkers.Load("GrassDensity").Auto())
                densityBytes = StaticDensityBytes();

            if (gpu)
                CreateGpuResources();
        }

        /// <summary>The GPU half of the construction: the two textures and the
        /// five buffers, from the CPU state, plus the bulk density upload.
        /// Runs once, on the main thread.</summary>
        public void CreateGpuResources()
        {
            // Once the resources exist a second call does nothing, so calling this after the
            // public constructor is harmless.
            if (HexNumbers != null) return;
            HexNumbers = new Texture2D(HexMapSize.x, HexMapSize.y, TextureFormat.R16, false, true)
            {
                name = "Grass hex numbers",
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            HexNumbers.SetPixelData(hexNumbers, 0);
            // Passing true as the second argument drops the texture's CPU copy; HexAt reads the
            // hexNumbers array instead.
            HexNumbers.Apply(false, true);

            // A 16-byte stride holds one Vector4 per element.
            Planes = new GraphicsBuffer(GraphicsBuffer.Target.Structured, planes.Length, 16) { name = "Grass hex borders" };
            Planes.SetData(planes);
            // CellState, CellCover and Clearings get no data here. The first Upload fills them
            // because allDirty starts true.
            CellState = new GraphicsBuffer(GraphicsBuffer.Target.Structured, state.Length, 16) { name = "Grass hex state" };
            CellCover = new GraphicsBuffer(GraphicsBuffer.Target.Structured, cover.Length, 16) { name = "Grass hex cover" };
            // 66 four-byte entries, filled from GroundCoverMask.Cdf.
            CoverCdf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 66, 4) { name = "Grass cover quantiles" };
            CoverCdf.SetData(GroundCoverMask.Cdf);
            // Sized to at least one element, even for a site with no cells.
            Clearings = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Mathf.Max(1, clearings.Length), 16) { name = "Grass clearings" };

            StaticDensity = new Texture2D(DensitySize, DensitySize, TextureFormat.RG16, false, true)
            {
                name = "Grass static density",
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            StaticDensity.SetPixelData(densityBytes, 0);
            // Kept readable (second argument false) because SetPaved and DensityAt read its raw
            // data back.
            StaticDensity.Apply(false, false);
            densityBytes = null;
        }

        /// <summary>
        /// Zero the static densities over the given outlines, fading back in
        /// between 0.2 and 0.8 m outside their edges. Returns the rects (the
        /// outlines' bounds grown by a metre) that changed since the last
        /// call; an empty list restores the baked densities. No-op until
        /// <see cref="CreateGpuResources"/> has run.
        /// </summary>
        public List<Rect> SetPaved(List<List<Vector2>> outlines)
        {
            // && binds tighter than ||. The method returns early only before the GPU resources
            // exist, or when nothing is paved now and nothing ever was.
            if (StaticDensity == null || outlines.Count == 0 && densityBeforePaving == null)
                return new List<Rect>();
            // A view into the texture's CPU copy: writes change the texture data in place, and the
            // Apply call further down uploads them.
            var data = StaticDensity.GetRawTextureData<byte>();
            // The first call snapshots the baked density. Restoring from that copy every time lets
            // an outline that is no longer passed come back at full density.
            densityBeforePaving ??= data.ToArray();
            data.CopyFrom(densityBeforePaving);
            // Worked: a 120 m square gives 120 / 1024 ≈ 0.117 m per texel.
            var texel = MapArea.z / DensitySize;
            var rects = new List<Rect>();
            foreach (var polygon in outlines)
            {
                var lo = polygon[0];
                var hi = polygon[0];
                foreach (var p in polygon)
                {
                    lo = Vector2.Min(lo, p);
                    hi = Vector2.Max(hi, p);
                }
                // Grown by a metre so the scanned band covers the 0.8 m fade beyond the edges.
                lo -= Vector2.one;
                hi += Vector2.one;
                var i0 = Mathf.Max(0, Mathf.FloorToInt((lo.x - MapArea.x) / texel));
                var i1 = Mathf.Min(DensitySize - 1, Mathf.CeilToInt((hi.x - MapArea.x) / texel));
                var j0 = Mathf.Max(0, Mathf.FloorToInt((lo.y - MapArea.y) / texel));
                var j1 = Mathf.Min(DensitySize - 1, Mathf.CeilToInt((hi.y - MapArea.y) / texel));
                for (var j = j0; j <= j1; j++)
                for (var i = i0; i <= i1; i++)
                {
                    var p = new Vector2(MapArea.x + (i + 0.5f) * texel, MapArea.y + (j + 0.5f) * texel);
                    // Texels inside the outline get distance 0 and become zero; outside, the
                    // distance to the nearest edge drives the fade.
                    var outside = Inside(polygon, p) ? 0 : EdgeDistance(polygon, p);
                    // Worked: a texel 0.5 m outside gives InverseLerp 0.5 and SmoothStep 0.5,
                    // halving both channels. Overlapping outlines multiply their fades.
                    var fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.8f, outside));
                    // Two bytes per texel in row-major order: wild at t, lawn at t + 1.
                    var t = (j * DensitySize + i) * 2;
                    data[t] = (byte)Mathf.RoundToInt(data[t] * fade);
                    data[t + 1] = (byte)Mathf.RoundToInt(data[t + 1] * fade);
                }
                rects.Add(Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y));
            }
            StaticDensity.Apply(false, false);
            // Rect equality decides what changed: rects added since the last call plus rects no
            // longer present. A moved outline therefore reports both its old and its new rect.
            var changed = rects.Where(rect => !pavedRects.Contains(rect)).Concat(
                pavedRects.Where(rect => !rects.Contains(rect))).ToList();
            pavedRects.Clear();
            pavedRects.AddRange(rects);
            return changed;
        }

        /// <summary>World size of one static-density texel.</summary>
        public float DensityTexel => MapArea.z / DensitySize;

        /// <summary>
        /// The static density beneath a grass-frame position — the lawn
        /// channel where the ground cover draws blades there, else the wild
        /// channel; -1 beyond the square or before the GPU resources exist.
        /// </summary>
        public int DensityAt(float x, float z)
        {
            if (StaticDensity == null) return -1;
            var texel = MapArea.z / DensitySize;
            var i = Mathf.FloorToInt((x - MapArea.x) / texel);
            var j = Mathf.FloorToInt((z - MapArea.y) / texel);
            // Worked: with a 120 m square at origin (-10, -30), x = 50 gives i = floor(60 /
            // 0.1171875) = 512.
            if (i < 0 || j < 0 || i >= DensitySize || j >= DensitySize) return -1;
            // ClassAt gets the point back in the world frame by negating z. With no blade classes
            // this is false and the wild channel is read.
            var flecks = groundCover is { BladeClasses: not GroundType.BladeClass.None } &&
                groundCover.DrawsBlades(groundCover.ClassAt(new Vector2(x, -z), groundHedges));
            var data = StaticDensity.GetRawTextureData<byte>();
            return data[(j * DensitySize + i) * 2 + (flecks ? 1 : 0)];
        }

        /// <summary>A hex's bounds in the grass frame.</summary>
        public Rect HexBounds(int hex) => hexBounds[hex];

        /// <summary>
        /// The hex at a grass-frame position — -1 where there is no hex and
        /// outside the rasterised extent.
        /// </summary>
        public int HexAt(float x, float z)
        {
            // Finds the texel holding the point. The map stores number + 1, so an unclaimed texel
            // (0) returns -1.
            var x0 = Mathf.FloorToInt((x - HexMapArea.x) / HexTexel);
            var y0 = Mathf.FloorToInt((z - HexMapArea.y) / HexTexel);
            return x0 < 0 || y0 < 0 || x0 >= HexMapSize.x || y0 >= HexMapSize.y
                ? -1 : hexNumbers[y0 * HexMapSize.x + x0] - 1;
        }

        /// <summary>
        /// Slots in a hex's packed wild cover (0–3), or -1 for an index out of
        /// range or a slot whose level is not 1–4.
        /// </summary>
        public int WildGrassSlots(int hex)
        {
            if (hex < 0 || hex >= cover.Length) return -1;
            var packed = cover[hex];
            // w holds the slot count, and the small offset stops a value like 2.99999 from
            // flooring to 2. At most three slots are checked, in x, y and z.
            var count = Mathf.Min(3, Mathf.FloorToInt(packed.w + 0.0001f));
            for (var i = 0; i < count; i++)
            {
                // A slot's level is its value modulo 8.
                var level = Mathf.RoundToInt(packed[i]) % 8;
                if (level is < 1 or > 4) return -1;
            }
            return count;
        }

        /// <summary>
        /// The distance from a grass-frame point to the nearest of the hex's
        /// rasterised border lines.
        /// </summary>
        public float BorderDistance(int hex, float x, float z)
        {
            var distance = float.MaxValue;
            for (var border = 0; border < 6; border++)
            {
                var p = planes[hex * 6 + border];
                // The normals are unit length, so |n·p − offset| is the distance to the border's
                // infinite line rather than to the edge segment. For a hex that was never
                // rasterised all planes are zero, so this returns 0.
                distance = Mathf.Min(distance, Mathf.Abs(p.x * x + p.y * z - p.z));
            }
            return distance;
        }

        /// <summary>A hex's restoration, poor flag and clearing list as
        /// stored.</summary>
        public (float restoration, bool poor, Vector4[] clearings) HexState(int hex)
        {
            // x holds the hex's offset into clearings, and y the full list length given to
            // SetClearings.
            var range = state[hex * 2 + 1];
            var list = new Vector4[Mathf.Min((int)range.y, ClearingsPerHex)];
            Array.Copy(clearings, (int)range.x, list, 0, list.Length);
            // Poor is stored as y = 0 and plantable as 1, so 0.5 splits the two.
            return (state[hex * 2].x, state[hex * 2].y < 0.5f, list);
        }

        /// <summary>
        /// Writes the cell's six border half-planes (normals facing the
        /// centre) and stamps number + 1 into every hex-map texel whose centre
        /// lies inside them.
        /// </summary>
        void Rasterize(SiteData.Cell cell, int number, Vector4[] planes, ushort[] hexNumbers)
        {
            var b = cell.boundary;
            var centre = new Vector2(cell.x, -cell.z);
            // Only the first six boundary points are used.
            var verts = Mathf.Min(b.Count, 6);
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            for (var border = 0; border < 6; border++)
            {
                // With fewer than six points, each missing border repeats the previous plane, so
                // the shaders always find six.
                if (border >= verts) { planes[number * 6 + border] = planes[number * 6 + border - 1]; continue; }
                var a = new Vector2(b[border].x, -b[border].z);
                // Each edge runs from point border to the next point, wrapping to point 0.
                var c = new Vector2(b[(border + 1) % verts].x, -b[(border + 1) % verts].z);
                // A perpendicular to the edge, flipped on the next line if needed so it points at
                // the cell centre. Points on the centre side then give a non-negative n·p −
                // offset.
                var normal = new Vector2(-(c.y - a.y), c.x - a.x).normalized;
                if (Vector2.Dot(normal, centre - a) < 0) normal = -normal;
                planes[number * 6 + border] = new Vector4(normal.x, normal.y, Vector2.Dot(normal, a), 0);
                // Only vertices bound the scan, which is enough because the edges run between
                // them.
                lo = Vector2.Min(lo, a);
                hi = Vector2.Max(hi, a);
            }
            var origin = new Vector2(HexMapArea.x, HexMapArea.y);
            // The texel range covering the hex's bounds, rounded outward and clamped to the map.
            var x0 = Mathf.Max(0, Mathf.FloorToInt((lo.x - origin.x) / HexTexel));
            var x1 = Mathf.Min(HexMapSize.x - 1, Mathf.CeilToInt((hi.x - origin.x) / HexTexel));
            var y0 = Mathf.Max(0, Mathf.FloorToInt((lo.y - origin.y) / HexTexel));
            var y1 = Mathf.Min(HexMapSize.y - 1, Mathf.CeilToInt((hi.y - origin.y) / HexTexel));
            for (var j = y0; j <= y1; j++)
            for (var i = x0; i <= x1; i++)
            {
                // Texel centres.
                var p = origin + new Vector2((i + 0.5f) * HexTexel, (j + 0.5f) * HexTexel);
                // Half-plane containment, borders included.
                var inside = true;
                // Only the real borders are tested, since the padded copies repeat one of them.
                for (var border = 0; border < verts && inside; border++)
                {
                    var e = planes[number * 6 + border];
                    inside = e.x * p.x + e.y * p.y - e.z >= 0;
                }
                if (inside) hexNumbers[j * HexMapSize.x + i] = (ushort)(number + 1);
            }
        }

        /// <summary>
        /// An even-odd test that counts crossings of a ray from p towards +x. The y comparison
        /// skips horizontal edges, so the division never has a zero denominator.
        /// </summary>
        static bool Inside(List<Vector2> polygon, Vector2 p)
        {
            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                if (polygon[i].y > p.y != polygon[j].y > p.y &&
                    p.x < (polygon[j].x - polygon[i].x) * (p.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                    inside = !inside;
            }
            return inside;
        }

        static float EdgeDistance(List<Vector2> polygon, Vector2 p)
        {
            var best = float.MaxValue;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                // Closest point on the segment, clamped to its ends.
                var a = polygon[j];
                var seg = polygon[i] - a;
                // The 1e-6 floor stops a zero-length segment from dividing by zero; t is then 0
                // and the distance is to its single point.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
                best = Mathf.Min(best, Vector2.Distance(p, a + seg * t));
            }
            return best;
        }

        // Shared empty list for hexes without clearings.
        static readonly Vector4[] NoClearings = Array.Empty<Vector4>();
        void SetClearings(int i, Vector4[] list)
        {
            list ??= NoClearings;
            // Only the first eight clearings fit the hex's slots. Worked: three clearings fill
            // slots i*8 to i*8+2 and zero the other five.
            var n = Mathf.Min(list.Length, ClearingsPerHex);
            System.Array.Copy(list, 0, clearings, i * ClearingsPerHex, n);
            System.Array.Clear(clearings, i * ClearingsPerHex + n, ClearingsPerHex - n);
            // y records list.Length rather than the number of slots copied.
            state[i * 2 + 1] = new Vector4(i * ClearingsPerHex, list.Length, 0, 0);
        }

        /// <summary>How much a canopy's crown shades the lawn channel.</summary>
        [Tune] public static float LawnShade = 0.3f;

        public const float HexTexel = 0.5f;
        const int DensitySize = 1024;
        /// <summary>
        /// The flag array keeps each hex in dirtyHexes once, however many applies touch it before
        /// an Upload.
        /// </summary>
        void MarkDirty(int i) { if (!dirtyHex[i]) { dirtyHex[i] = true; dirtyHexes.Add(i); } }

        /// <summary>
        /// Read and apply a world in one step: the incremental read when it
        /// fits the applied maps, otherwise a full read. True when any hex's
        /// restoration or poor flag changed.
        /// </summary>
        public bool ApplyWorld(JObject world)
        {
            // Read may pick a diff base other than appliedState, in which case Apply refuses the
            // read.
            var restored = Apply(Read(world), out var applied);
            if (applied) return restored;
            // The retained maps could not take the diff: read in full.
            return Apply(ReadFull(world), out _);
        }

        /// <summary>
        /// A diff of <paramref name="world"/> against the snapshot behind
        /// <see cref="AppliedState"/>, or null when that snapshot is gone or
        /// the world cannot be diffed against it.
        /// </summary>
        public WorldState ReadFromApplied(JObject world)
        {
            // Read once so a concurrent ForgetApplied cannot change it between the checks.
            var applied = appliedState;
            // The snapshot is held weakly, so once it has been collected no diff against it is
            // possible.
            if (applied?.Source == null || !applied.Source.TryGetTarget(out var baseWorld))
                return null;
            return ReadSince(baseWorld, applied, world);
        }

        /// <summary>A full read: the recent reads are forgotten, so no diff
        /// base can be chosen.</summary>
        public WorldState ReadFull(JObject world)
        {
            // With no candidates left, Read builds full arrays, which Apply always accepts.
            lock (readGate)
                recentReads.Clear();
            return Read(world);
        }

        /// <summary>Discard the retained-maps diff base.</summary>
        public void ForgetApplied() => appliedState = null;

        /// <summary>The read this instance's maps were last applied from, or
        /// null.</summary>
        public WorldState AppliedState => appliedState;

        /// <summary>
        /// Whether this instance's retained maps equal a full
        /// <see cref="Read(JObject)"/> field for field: restoration, poor
        /// flag, cover and every stored clearing. Meant for tests and probes.
        /// </summary>
        public bool Matches(WorldState full)
        {
            // Compared with exact equality, since Apply copies the read's values unchanged.
            for (var i = 0; i < cover.Length; i++)
            {
                var s2 = state[i * 2];
                if (!s2.x.Equals(full.Restoration[i]) ||
                    !s2.y.Equals(full.Poor[i] ? 0f : 1f) ||
                    !cover[i].Equals(full.Cover[i]))
                    return false;
                var range = state[i * 2 + 1];
                // A null list in the read counts as empty, just as SetClearings treats it.
                var list = full.HexClearings[i] ?? NoClearings;
                if (!range.y.Equals(list.Length)) return false;
                // Only the stored slots are compared, because clearings past the eighth are not
                // kept.
                for (var k = 0; k < Mathf.Min(list.Length, ClearingsPerHex); k++)
                    if (!clearings[i * ClearingsPerHex + k].Equals(list[k])) return false;
            }
            return true;
        }

        /// <summary>Cell indices the last <see cref="Apply"/> changed, in
        /// application order. Null when the last apply was a full rebuild or
        /// nothing has been applied yet.</summary>
        public IReadOnlyList<int> LastChanges { get; private set; }

        /// <summary>One read of the world: full arrays, or for a diff the
        /// changed hexes plus the state it was diffed against.</summary>
        public sealed class WorldState
        {
            /// <summary>
            /// Full reads fill these four arrays, indexed like site.cells; diffs leave them null.
            /// </summary>
            public float[] Restoration;
            public bool[] Poor;
            public Vector4[][] HexClearings;
            public Vector4[] Cover;
            /// <summary>
            /// The read's step time, which the next diff uses to find regrowth since this read.
            /// </summary>
            public long Time;
            /// <summary>The state a diff was computed against; cleared on
            /// older reads once a newer one is taken. Null on every full
            /// read.</summary>
            public WorldState Base;
            /// <summary>The snapshot this was read from, held weakly.</summary>
            public System.WeakReference<JObject> Source;
            /// <summary>Diffs only: per changed hex its
            /// <see cref="ReadHex(int,JObject)"/> fields and its cover.</summary>
            public List<(int hex, float rest, bool poor, Vector4[] clearings, Vector4 cover)> Changes;
        }

        /// <summary>
        /// Apply a previously read state to the maps' CPU arrays and report
        /// whether any hex's restoration or poor flag changed. A diff applies
        /// only over the exact state it was computed against; otherwise
        /// nothing is applied and <paramref name="applied"/> is false.
        /// </summary>
        public bool Apply(WorldState read, out bool applied)
        {
            // applied stays true on every path except a rejected diff.
            applied = true;
            var restored = false;
            var count = site.cells.Count;
            // A read with Changes is a diff; any other read carries full arrays.
            if (read.Changes != null)
            {
                // A reference comparison: a diff built on any other read, or arriving before any
                // full apply, is rejected with nothing changed.
                if (read.Base == null || read.Base != appliedState || appliedClearings == null)
                {
                    applied = false;
                    return false;
                }
                var changed = new List<int>(read.Changes.Count);
                foreach (var (h, rest, poor, list, packed) in read.Changes)
                {
                    var before = state[h * 2];
                    // The z and w components, which hold the flag bits, are kept from the
                    // constructor.
                    var edited = new Vector4(rest, poor ? 0 : 1, before.z, before.w);
                    // Worked: restoration rising from 0.25 to 0.5, or a poor-flag change, sets
                    // restored; a change to cover or clearings alone does not.
                    restored |= edited.x != before.x || edited.y != before.y;
                    state[h * 2] = edited;
                    appliedClearings[h] = list;
                    cover[h] = packed;
                    SetClearings(h, list);
                    MarkDirty(h);
                    changed.Add(h);
                }
                // Lists the hexes in the diff's order.
                LastChanges = changed;
            }
            else
            {
                // The first full apply creates the per-hex store that later diffs require.
                appliedClearings ??= new Vector4[count][];
                for (var i = 0; i < count; i++)
                {
                    var before = state[i * 2];
                    var edited = new Vector4(read.Restoration[i], read.Poor[i] ? 0 : 1, before.z, before.w);
                    restored |= edited.x != before.x || edited.y != before.y;
                    state[i * 2] = edited;
                    appliedClearings[i] = read.HexClearings[i];
                    cover[i] = read.Cover[i];
                    SetClearings(i, read.HexClearings[i]);
                }
                // A full apply uploads everything, so it marks no individual hexes.
                allDirty = true;
                LastChanges = null;
            }
            appliedState = read;
            // In whole-upload mode even a diff sends every buffer in full.
            if (UploadWhole) allDirty = true;
            return restored;
        }

        /// <summary>
        /// Copy what the applies changed to the GPU buffers: everything after
        /// a full apply, otherwise the span from the lowest to the highest
        /// dirty hex, or with -grassMapsUpload runs one write per run of
        /// consecutive dirty hexes.
        /// </summary>
        public void Upload()
        {
            if (allDirty)
            {
                // Whole buffers are sent after a full apply or on the first upload.
                CellState.SetData(state);
                CellCover.SetData(cover);
                // Skipped when the site has no cells.
                if (clearings.Length != 0)
                    Clearings.SetData(clearings);
                UploadedHexes += state.Length / 2;
            }
            else if (dirtyHexes.Count > 0 && !UploadRuns)
            {
                var first = int.MaxValue;
                var last = -1;
                foreach (var h in dirtyHexes)
                {
                    first = Mathf.Min(first, h);
                    last = Mathf.Max(last, h);
                }
                // Worked: dirty hexes {3, 7, 5} send hexes 3 to 7 in one write: state elements 6
                // to 15, cover 3 to 7 and clearings 24 to 63, including the clean hexes in
                // between.
                var length = last - first + 1;
                CellState.SetData(state, first * 2, first * 2, length * 2);
                CellCover.SetData(cover, first, first, length);
                Clearings.SetData(clearings, first * ClearingsPerHex, first * ClearingsPerHex, length * ClearingsPerHex);
                UploadedHexes += length;
                Uploads++;
            }
            else if (dirtyHexes.Count > 0)
            {
                // Sorted so consecutive indices form runs.
                dirtyHexes.Sort();
                var k = 0;
                while (k < dirtyHexes.Count)
                {
                    var start = dirtyHexes[k];
                    var end = start + 1;
                    // Worked: {3, 4, 5, 9} gives a run from 3 to 5 (length 3) and then 9 (length
                    // 1), two writes in all.
                    while (++k < dirtyHexes.Count && dirtyHexes[k] == end)
                        end++;
                    var length = end - start;
                    CellState.SetData(state, start * 2, start * 2, length * 2);
                    CellCover.SetData(cover, start, start, length);
                    Clearings.SetData(clearings, start * ClearingsPerHex, start * ClearingsPerHex, length * ClearingsPerHex);
                    UploadedHexes += length;
                    Uploads++;
                }
            }
            // Every path leaves no hex dirty, so the next upload sends only new changes.
            allDirty = false;
            foreach (var h in dirtyHexes)
                dirtyHex[h] = false;
            dirtyHexes.Clear();
        }

        /// <summary>
        /// Running total of hexes sent, counting all of them on a whole upload.
        /// </summary>
        public long UploadedHexes { get; private set; }

        /// <summary>
        /// Counts subarray writes only; whole uploads are not counted.
        /// </summary>
        public long Uploads { get; private set; }

        /// <summary>
        /// One hex's restoration (its largest planted growth / 4), its poor
        /// flag and its clearings: one per planted tree, none for
        /// pre-existing plants or ground covers.
        /// </summary>
        (float restoration, bool poor, Vector4[] clearings) ReadHex(int i, JObject cellState)
        {
            var cell = site.cells[i];
            var maxGrowth = 0;
            List<Vector4> clearingList = null;
            // Without cell state or plants, the hex reads as restoration 0 with no clearings.
            if (cellState?["plants"] is JObject plants)
            {
                var items = new List<(JObject item, bool isGroundCover)>();
                if (plants["trees"] is JArray trees)
                    foreach (var token in trees)
                        if (token is JObject tree)
                            items.Add((tree, false));
                foreach (var groundCoverItem in GroundCoverSlots.GroundCovers(cellState))
                    items.Add((groundCoverItem, true));
                foreach (var (item, isGroundCover) in items)
                {
                    // Ground covers are collected but always skipped here, as are pre-existing
                    // plants, so only planted trees count.
                    if ((bool?)item["preExisting"] == true || isGroundCover) continue;
                    // A tree without a growth value counts as growth 1.
                    var growth = (int?)item["growth"] ?? 1;
                    maxGrowth = Mathf.Max(maxGrowth, growth);
                    var p = item["position"] as JObject;
                    // Positions are offsets from the cell centre; the clearing stores the point in
                    // the grass frame as (x, -z).
                    var x = cell.x + ((float?)p?["x"] ?? 0);
                    var z = cell.z + ((float?)p?["z"] ?? 0);
                    clearingList ??= new List<Vector4>();
                    // Each clearing is (x, y, radius, 0.45). Worked radii: growth 1 gives 1.25,
                    // growth 4 gives 2.3, and growth 5 clamps to 2.6; growth 0 would give 0.9 and
                    // clamps to 1.
                    clearingList.Add(new Vector4(x, -z, Mathf.Clamp(0.9f + growth * 0.35f, 1f, 2.6f), 0.45f));
                }
            }
            // No clearings: the shared empty list rather than a new array.
            return (maxGrowth / 4f,
                    !site.DrawnPlantable(cell) || SoilValue.PoorGround(cell, cellState),
                    clearingList?.ToArray() ?? NoClearings);
        }

        /// <summary>
        /// Uses the cell's state and the read's time. Diff and full reads call it only inside the
        /// field.
        /// </summary>
        Vector4 CoverOf(int i, JObject cellState, long now)
        {
            var slots = GroundCoverMask.SlotsFor(site, site.cells[i], cellState, now);
            return GroundCoverMask.Packed(slots, GroundCoverMask.HexThreshold(site.cells[i], slots));
        }

        Dictionary<string, int> BuildSiteIndex()
        {
            var index = new Dictionary<string, int>(site.cells.Count);
            for (var i = 0; i < site.cells.Count; i++)
                index[site.cells[i].index] = i;
            return index;
        }

        /// <summary>
        /// A diff of <paramref name="world"/> against <paramref name="baseState"/>,
        /// read from <paramref name="baseWorld"/>; null when either is missing
        /// or the world cannot be diffed against it.
        /// </summary>
        public WorldState ReadSince(JObject baseWorld, WorldState baseState, JObject world)
        {
            // TryGetSince yields the keys that changed between the two snapshots. When it fails
            // there is no diff, and the caller has to read in full.
            if (baseWorld is null || baseState is null ||
                !WorldChange.TryGetSince(baseWorld, world, out var changedKeys, out _)) return null;
            lock (readGate)
                siteIndex ??= BuildSiteIndex();
            return ReadFrom(baseState, changedKeys, world);
        }

        /// <summary>
        /// Read the grass state of a world: a diff against the most recent
        /// read whose snapshot the world can be diffed against, else a full
        /// read. Thread-safe.
        /// </summary>
        public WorldState Read(JObject world)
        {
            WorldState base_ = null;
            HashSet<string> changedKeys = null;
            lock (readGate)
            {
                siteIndex ??= BuildSiteIndex();
                // Reads are inserted at the front, so the newest are tried first; the first
                // candidate whose snapshot is still alive and can be diffed wins.
                foreach (var candidate in recentReads)
                    if (candidate.Source.TryGetTarget(out var atS) &&
                        WorldChange.TryGetSince(atS, world, out changedKeys, out _))
                    { base_ = candidate; break; }
            }
            // Runs outside the lock, so several reads can proceed at once. With no base it builds
            // a full read.
            return ReadFrom(base_, changedKeys, world);
        }

        WorldState ReadFrom(WorldState before, HashSet<string> changed, JObject world)
        {
            var resolved = WorldCells.Of(world);
            // One time stamp for the whole read.
            var atStamp = WorldAnchors.StepTime(world);
            WorldState result;
            if (before != null)
            {
                result = new WorldState { Base = before, Time = atStamp, Changes = new List<(int, float, bool, Vector4[], Vector4)>(changed.Count) };
                var seen = new HashSet<int>();
                // Keys with no site cell are ignored, and seen stops a hex from being read twice.
                foreach (var key in changed)
                    if (siteIndex.TryGetValue(key, out var i) && seen.Add(i))
                    {
                        // A cell missing from the resolved world reads as null, meaning no plants.
                        var cell = resolved?[key] as JObject;
                        var (rest, poor, list) = ReadHex(i, cell);
                        result.Changes.Add((i, rest, poor, list,
                            site.OutsideField(site.cells[i]) ? default : CoverOf(i, cell, atStamp)));
                        // Refreshes the hex's regrowth moment from its new state.
                        NoteRegrowth(i, cell, atStamp);
                    }
                // Regrowth changes no world data: hexes whose regrowth stepped
                // since the base are read as well.
                if (!StaleRegrowth)
                    foreach (var i in RegrowingSince(before.Time, atStamp))
                        if (!seen.Contains(i))
                        {
                            // Hexes whose regrowth moment lies after the base time are candidates;
                            // RegrowthMoved keeps only those whose stage actually differs between
                            // the two times.
                            var cell = resolved?[site.cells[i].index] as JObject;
                            if (!RegrowthMoved(i, cell, before.Time, atStamp)) continue;
                            seen.Add(i);
                            var (rest, poor, list) = ReadHex(i, cell);
                            result.Changes.Add((i, rest, poor, list,
                                site.OutsideField(site.cells[i]) ? default : CoverOf(i, cell, atStamp)));
                            NoteRegrowth(i, cell, atStamp);
                            RegrowthReads++;
                        }
            }
            else
            {
                var count = site.cells.Count;
                result = new WorldState
                {
                    Time = atStamp,
                    Restoration = new float[count],
                    Poor = new bool[count],
                    HexClearings = new Vector4[count][],
                    Cover = new Vector4[count],
                };
                for (var i = 0; i < count; i++)
                {
                    var cell = resolved?[site.cells[i].index] as JObject;
                    var (rest, poor, list) = ReadHex(i, cell);
                    result.Restoration[i] = rest;
                    result.Poor[i] = poor;
                    result.HexClearings[i] = list;
                    // Cells outside the field keep zero cover, as in the constructor.
                    result.Cover[i] = site.OutsideField(site.cells[i]) ? default : CoverOf(i, cell, atStamp);
                    NoteRegrowth(i, cell, atStamp);
                }
            }
            // Held weakly so retained reads do not keep old snapshots alive.
            result.Source = new System.WeakReference<JObject>(world);
            lock (readGate)
            {
                // Inserted first so Read tries the newest reads first.
                recentReads.Insert(0, result);
                // At most 16 reads are kept, and the oldest is dropped.
                if (recentReads.Count > 16) recentReads.RemoveAt(recentReads.Count - 1);
                // Only the newest read keeps its diff base.
                foreach (var previous in recentReads)
                    if (previous.Base != null && previous != result) previous.Base = null;
            }
            return result;
        }

        /// <summary>
        /// Hexes re-read by a diff only because their regrowth stepped.
        /// </summary>
        public long RegrowthReads { get; private set; }

        /// <summary>
        /// Remember when a hex's wild cover will have regrown to its top
        /// stage, so a later diff re-reads it once that moment passes.
        /// </summary>
        void NoteRegrowth(int i, JObject cellState, long now)
        {
            var latest = long.MinValue;
            var catalog = GroundCoverMask.CatalogFor(site);
            foreach (var slot in GroundCoverSlots.WildCover(site.cells[i], cellState))
            {
                // Stage counts below 2 are raised to 2.
                var maxStage = Mathf.Max(2, GroundCoverSlots.WildMaxStage(catalog?.Get(slot.Species), "hawaii"));
                // Slots already at their top stage need no later re-read.
                if (GroundCoverSlots.WildSlotStage(slot, maxStage, now) >= maxStage) continue;
                long time;
                int stage;
                // A grazed slot regrows from its grazed stage and time; otherwise a sprouted slot
                // regrows from stage 1. A slot with neither is skipped.
                if (slot.GrazedStage is { } grazed) { time = slot.GrazedAt; stage = grazed; }
                else if (slot.SproutedAt is { } sprouted) { time = sprouted; stage = 1; }
                else continue;
                // Worked: a slot sprouted at 10000 with top stage 4 gives 10000 + 3 × 65000 =
                // 205000. The latest moment over all slots is kept.
                latest = Math.Max(latest, time + (maxStage - stage) * 65000L);
            }
            // With no slot still regrowing, the hex's existing entry is left as it is.
            if (latest == long.MinValue) return;
            lock (readGate)
                regrowing[i] = regrowing.TryGetValue(i, out var previous) ? Math.Max(previous, latest) : latest;
        }

        /// <summary>Hexes whose regrowth moment lies after
        /// <paramref name="since"/>, in ascending order; moments older than
        /// two minutes before <paramref name="now"/> are dropped.</summary>
        List<int> RegrowingSince(long since, long now)
        {
            var due = new List<int>();
            lock (readGate)
            {
                List<int> expired = null;
                // Worked: with since 200000 and now 300000, a moment of 250000 is due, 190000 is
                // kept but not due, and 170000 (below 180000) is removed.
                foreach (var (i, latest) in regrowing)
                    if (latest > since) due.Add(i);
                    else if (latest < now - RegrowthKeepMs)
                        (expired ??= new List<int>()).Add(i);
                // Removed after the loop, since a dictionary cannot change while it is being
                // enumerated.
                if (expired != null) foreach (var i in expired) regrowing.Remove(i);
            }
            // Ascending, so diffs list regrowth hexes in index order.
            due.Sort();
            return due;
        }

        /// <summary>True when any of the hex's wild-cover slots is at a
        /// different stage at <paramref name="now"/> than at
        /// <paramref name="since"/>.</summary>
        bool RegrowthMoved(int i, JObject hexState, long since, long now)
        {
            var catalog = GroundCoverMask.CatalogFor(site);
            foreach (var slot in GroundCoverSlots.WildCover(site.cells[i], hexState))
            {
                var maxStage = Mathf.Max(2, GroundCoverSlots.WildMaxStage(catalog?.Get(slot.Species), "hawaii"));
                // Compares the slot's stage at both times; any difference means the cover changed.
                if (GroundCoverSlots.WildSlotStage(slot, maxStage, since) != GroundCoverSlots.WildSlotStage(slot, maxStage, now)) return true;
            }
            return false;
        }

        /// <summary>Static 2-channel encoding: R the wild-cover density, G
        /// the lawn density, both cleared around canopies, structures, decks,
        /// yards, cleared ground and pads.</summary>
        byte[] StaticDensityBytes()
        {
            // Both channels start at full density. Every clearing further down multiplies them, so
            // overlapping clearings compound.
            var wild = new float[DensitySize * DensitySize];
            var lawn = new float[DensitySize * DensitySize];
            for (var k = 0; k < wild.Length; k++)
                wild[k] = lawn[k] = 1f;
            // The site's ground cover and hedges, kept for DensityAt.
            groundCover = SiteGroundCover.Load(site.siteId, site);
            // Hedges load only when a ground cover exists; DensityAt passes them to ClassAt.
            groundHedges = groundCover != null ? SiteProps.LoadHedges(site.siteId) : null;
            // How far the lawn clears around lawn yards and structures.
            var lawnReach = groundCover is { BladeClasses: not GroundType.BladeClass.None }
                ? 0.45f * GrassRenderer.LawnSpread * groundCover.BladeHeight.y * 1.3f + 0.05f
                : 0.05f;

            // Canopies shade both channels under their crown and clear them
            // next to the trunk.
            void Clear(float x, float browserZ, float diameter)
            {
                // Crowns under 2 m across are treated as 2 m; the band reaches 1.1 radius on each
                // side.
                var radius = Mathf.Max(diameter * 0.5f, 1f);
                // The z coordinate is negated into the grass frame.
                var c = new Vector2(x, -browserZ);
                EdgeBand(c - Vector2.one * radius * 1.1f, c + Vector2.one * radius * 1.1f, (idx, p) =>
                {
                    var d = Vector2.Distance(p, c);
                    // circle is 1 within half the radius and 0 beyond 1.05 radius; reach is 1
                    // within 0.4 m of the trunk and 0 beyond 1.4 m.
                    var circle = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(radius * 0.5f, radius * 1.05f, d));
                    var reach = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, 1.4f, d));
                    // Worked: radius 3, 1 m from the trunk, gives circle 1 and reach 1 −
                    // SmoothStep(0.6) = 0.352. Wild keeps 0.4 × 0.648 ≈ 0.26 and lawn keeps (1 −
                    // LawnShade) × 0.648. Under the crown, away from the trunk, wild keeps 0.4.
                    wild[idx] *= (1 - 0.6f * circle) * (1 - reach);
                    lawn[idx] *= (1 - LawnShade * circle) * (1 - reach);
                });
            }
            // Missing lists count as empty, and all four canopy sources clear the same way.
            foreach (var m in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
                Clear(m.x, m.z, m.crownDiameterMeters);
            foreach (var m in site.contextCanopies ?? new List<SiteData.MappedCanopy>())
                Clear(m.x, m.z, m.crownDiameterMeters);
            foreach (var m in site.surroundingTrees ?? new List<SiteData.ContextTree>())
                Clear(m.x, m.z, m.crownDiameterMeters);
            foreach (var m in site.surroundings?.trees ?? new List<SiteData.SourceTree>())
                Clear(m.x, m.z, m.crownDiameterMeters);

            // Imported structures clear wild cover within a metre and the
            // lawn within its reach.
            foreach (var structure in site.infrastructure ?? new List<SiteData.Structure>())
            {
                var poly = structure.footprint;
                // Footprints with fewer than three points are skipped.
                if (poly == null || poly.Count < 3) continue;
                var hull = poly.ConvertAll(point => new Vector2(point.x, -point.z));
                var min = hull[0];
                var max = hull[0];
                foreach (var p in hull) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                // Scans the footprint's bounds grown by a metre.
                EdgeBand(min - Vector2.one, max + Vector2.one, (idx, p) =>
                {
                    var distance = Inside(hull, p) ? 0 : EdgeDistance(hull, p);
                    // Only texels less than a metre from the footprint change. Wild cover fades
                    // back in from 0.4 to 1 m, and the lawn from lawnReach to lawnReach + 0.25.
                    if (distance < 1)
                    {
                        wild[idx] *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, 1f, distance));
                        lawn[idx] *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(lawnReach, lawnReach + 0.25f, distance));
                    }
                });
            }
            // Building clearings clear both channels.
            foreach (var outline in BuildingDesigns.ExtraClearings(site, false, false, false, false))
                EdgeBand(outline, 0.2f, 0.8f, wild, lawn);
            // Pod decks: the deck clears wild cover, the yard the lawn, and
            // the lawn ground both channels at their own distances.
            foreach (var (decking, yard, lawnGround) in BuildingDesigns.PodDecks(site))
            {
                // Decking clears wild cover with a fade from 0.2 to 0.8 m, and the yard clears the
                // lawn from 0.05 to 0.3 m.
                EdgeBand(decking, 0.2f, 0.8f, wild);
                EdgeBand(yard, 0.05f, 0.3f, lawn);
                // The lawn ground clears the lawn over the blade-dependent reach and wild cover
                // out to 1 m.
                EdgeBand(lawnGround, lawnReach, lawnReach + 0.25f, lawn);
                EdgeBand(lawnGround, 0.45f, 1f, wild);
            }
            // Wild-ground yards clear wild cover only.
            foreach (var yard in BuildingDesigns.WildGroundYards(site))
                EdgeBand(yard, 0.2f, 0.8f, wild);
            // Yard pads clear both channels.
            foreach (var yard in BuildingDesigns.YardPads(site))
                EdgeBand(yard, 0.2f, 0.8f, wild, lawn);
            // Cleared ground: wild cover only.
            if (groundCover != null)
                foreach (var hole in groundCover.ClearedPolygons())
                {
                    // Cleared-ground points are 2D, so their second coordinate is negated.
                    var holeHull = hole.ConvertAll(p => new Vector2(p.x, -p.y));
                    var min = holeHull[0];
                    var max = holeHull[0];
                    foreach (var p in holeHull) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                    EdgeBand(min - Vector2.one, max + Vector2.one, (idx, p) =>
                    {
                        var distance = Inside(holeHull, p) ? 0 : EdgeDistance(holeHull, p);
                        if (distance < 1) wild[idx] *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.2f, 0.8f, distance));
                    });
                }
            foreach (var pad in pads ?? new List<SitePad>())
            {
                // Walled edges clear the wild cover within 1.85 m.
                if (pad.WalledEdges != null && (pad.Outline?.Count ?? 0) >= 2)
                {
                    var n = pad.Outline.Count;
                    // The scan area is the pad bounds in the grass frame, with y flipped and min
                    // and max swapped, grown by 2.2 m to hold the 1.85 m band.
                    var gap = new Vector2(pad.Bounds.xMin, -pad.Bounds.yMax) - Vector2.one * 2.2f;
                    var reach = new Vector2(pad.Bounds.xMax, -pad.Bounds.yMin) + Vector2.one * 2.2f;
                    var segs = new List<(Vector2 a, Vector2 b)>();
                    // Edge i runs from outline point i to the next point, wrapping; flags past the
                    // outline's length are ignored.
                    for (var i = 0; i < n && i < pad.WalledEdges.Length; i++)
                        if (pad.WalledEdges[i])
                        {
                            var a = pad.Outline[i];
                            var b = pad.Outline[(i + 1) % n];
                            segs.Add((new Vector2(a.x, -a.y), new Vector2(b.x, -b.y)));
                        }
                    if (segs.Count > 0)
                        EdgeBand(gap, reach, (index, p) =>
                        {
                            var d = float.MaxValue;
                            for (var k = 0; k < segs.Count; k++)
                            {
                                var (a, b) = segs[k];
                                var s = b - a;
                                // Nearest-point distance to each walled segment, computed as in
                                // EdgeDistance.
                                var t = Mathf.Clamp01(Vector2.Dot(p - a, s) / Mathf.Max(s.sqrMagnitude, 1e-6f));
                                var distance = Vector2.Distance(p, a + s * t);
                                if (distance < d) d = distance;
                            }
                            // Wild cover is gone within 1.15 m of a walled edge and back in full
                            // at 1.85 m.
                            if (d < 1.85f)
                                wild[index] *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.15f, 1.85f, d));
                        });
                }
                // Pads that keep grass stop after their walls; all other pads clear both channels
                // over their body.
                if (pad.KeepsGrass) continue;
                var lo = new Vector2(pad.Bounds.xMin, -pad.Bounds.yMax);
                var hi = new Vector2(pad.Bounds.xMax, -pad.Bounds.yMin);
                EdgeBand(lo - Vector2.one, hi + Vector2.one, (idx, p) =>
                {
                    // Both channels clear inside 0.5 m of the pad and are
                    // back in full at 1.2 m.
                    var d = pad.Distance(new Vector2(p.x, -p.y));
                    var fade = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.5f, 1.2f, d));
                    wild[idx] *= fade;
                    lawn[idx] *= fade;
                });
            }

            // Two bytes per texel, wild then lawn, in the RG16 layout that CreateGpuResources
            // uploads.
            var result = new byte[wild.Length * 2];
            for (var i = 0; i < wild.Length; i++)
            {
                // Clamped to 0..1 and scaled to 0..255: a density of 0.26 becomes 66.
                result[i * 2] = (byte)Mathf.RoundToInt(Mathf.Clamp01(wild[i]) * 255);
                result[i * 2 + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(lawn[i]) * 255);
            }
            return result;
        }

        /// <summary>Runs an action over every density texel whose centre lies
        /// in the given grass-frame rectangle.</summary>
        void EdgeBand(Vector2 min, Vector2 max, System.Action<int, Vector2> act)
        {
            const int D = DensitySize;
            var texel = MapArea.z / D;
            // The texel range covering the rectangle, rounded outward and clamped to the texture,
            // so a rectangle outside the square changes nothing.
            var i0 = Mathf.Max(0, Mathf.FloorToInt((min.x - MapArea.x) / texel));
            var i1 = Mathf.Min(D - 1, Mathf.CeilToInt((max.x - MapArea.x) / texel));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((min.y - MapArea.y) / texel));
            var j1 = Mathf.Min(D - 1, Mathf.CeilToInt((max.y - MapArea.y) / texel));
            for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
                act(j * D + i, new Vector2(MapArea.x + (i + 0.5f) * texel, MapArea.y + (j + 0.5f) * texel));
        }

        /// <summary>
        /// Clears the given density channels inside a polygon, fading back in
        /// between <paramref name="fade0"/> and <paramref name="fade1"/>
        /// metres outside its edges.
        /// </summary>
        void EdgeBand(List<Vector2> polygon, float fade0, float fade1, params float[][] targets)
        {
            var lo = polygon[0];
            var hi = polygon[0];
            foreach (var p in polygon)
            {
                lo = Vector2.Min(lo, p);
                hi = Vector2.Max(hi, p);
            }
            // Each target channel gets its own pass over the bounds grown by a metre.
            foreach (var target in targets)
                EdgeBand(lo - Vector2.one, hi + Vector2.one, (index, p) =>
                {
                    // Inside the polygon the channel is zeroed; outside it, the channel fades back
                    // in between fade0 and fade1.
                    var distance = Inside(polygon, p) ? 0 : EdgeDistance(polygon, p);
                    target[index] *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(fade0, fade1, distance));
                });
        }

        public void Dispose()
        {
            // Null-conditional, because a CPU-only instance has no buffers.
            Planes?.Release();
            CellState?.Release();
            CellCover?.Release();
            CoverCdf?.Release();
            Clearings?.Release();
            foreach (var tex in new[] { HexNumbers, StaticDensity })
                if (tex != null)
                {
                    // Destroy is deferred and allowed only while playing, so outside play mode
                    // DestroyImmediate is used.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(tex);
                    else UnityEngine.Object.DestroyImmediate(tex);
                }
        }
    }
}
