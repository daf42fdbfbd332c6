/*
 * Turns ground.json and its binary sections into field tile meshes, and keeps each tile's paint
 * stream in managed memory so cells can be repainted while the program runs. Build and
 * BuildOverFrames both drive the BuildInto enumerator, one synchronously and one as a coroutine.
 * That enumerator fills cellVertices, hexVertex and extraVertices, which SetCellAppearance then
 * uses to find a cell's paint slots. A repaint only widens a tile's dirty range, so Flush must
 * follow before the change reaches the GPU. SetFieldOpen rewrites the closed field's static zones,
 * and the photo helpers measure the mean colours that set the gains applied to the outer photos.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Vegetation.Fallen;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    /// <summary>
    /// Builds the site's ground from ground.json: the field mesh split into
    /// tiles, each with a paint stream for the cells' colours, plus the land
    /// mesh beyond the field.
    /// </summary>
    public sealed partial class GroundBuilder
    {
        /// <summary>The field is split into Tiles x Tiles meshes so the frustum
        /// test can cull what is off screen.</summary>
        private const int Tiles = 8;

        /// <summary>Whether the tiles keep only their GPU copies, resolved once.</summary>
        private static bool? gpuOnlyTiles;

        /// <summary>Low 24 bits of a hex vertex's entry: its index in the tile's paint stream.</summary>
        private const int LocalBits = 24;
        /// <summary>
        /// Masks the paint-stream index out of a hexVertex entry, leaving room for 16,777,216 slots
        /// per tile with the tile slot above them; e.g. entry (2 &lt;&lt; 24) | 9 is tile slot 2,
        /// stream index 9.
        /// </summary>
        private const int LocalMask = (1 << LocalBits) - 1;

        /// <summary>One field tile mesh, with its paint stream kept in managed
        /// memory for partial re-upload.</summary>
        private sealed class Tile
        {
            public Mesh Mesh;
            /// <summary>
            /// The tile's paint slots, in the same order as the front of stream 1;
            /// SetCellAppearance edits them and Flush uploads them.
            /// </summary>
            public DynamicVertex[] Hex;
            /// <summary>
            /// Dirty with DirtyFirst..DirtyLast is the inclusive range of slots touched since the
            /// last Flush; the empty state is int.MaxValue and -1, so the first touch sets both
            /// ends.
            /// </summary>
            public bool Dirty;
            /// <summary>
            /// Set when the mesh gave up its CPU copy; uploads then write the GPU vertex buffer
            /// directly.
            /// </summary>
            public bool GpuOnly;
            public int DirtyFirst = int.MaxValue, DirtyLast = -1;
        }

        /// <summary>The paint, laid out as the second vertex stream of TileLayout.</summary>
        private struct DynamicVertex
        {
            /// <summary>
            /// Field order follows stream 1's attribute order: Color as four UNorm16, Edge as
            /// TexCoord0 and Ink as four UNorm8 in TexCoord2, 20 bytes in all, which
            /// TileStreamSizes lets a caller check.
            /// </summary>
            public ushort R, G, B, A;
            public Vector2 Edge;
            public Color32 Ink;

            /// <summary>
            /// Converts between 0..1 floats and the 16-bit channels, clamping first; e.g. 0.5 is
            /// stored as 32768 and reads back as about 0.50001.
            /// </summary>
            public Color Color
            {
                get => new Color(R / 65535f, G / 65535f, B / 65535f, A / 65535f);
                set
                {
                    R = Unorm16(value.r);
                    G = Unorm16(value.g);
                    B = Unorm16(value.b);
                    A = Unorm16(value.a);
                }
            }

            /// <summary>
            /// x, y and z carry the ink colour and w the emphasis, each clamped and kept in 8 bits,
            /// so 1.2 becomes 255 and 0.5 becomes 128.
            /// </summary>
            public Vector4 InkValue
            {
                get => new Vector4(Ink.r / 255f, Ink.g / 255f, Ink.b / 255f, Ink.a / 255f);
                set => Ink = new Color32(Unorm8(value.x), Unorm8(value.y), Unorm8(value.z), Unorm8(value.w));
            }

            private static ushort Unorm16(float v)
                => (ushort)Mathf.RoundToInt(Mathf.Clamp01(v) * ushort.MaxValue);

            private static byte Unorm8(float v)
                => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * byte.MaxValue);
        }

        /// <summary>
        /// Tiles in upload order; the high bits of a hexVertex entry index this list.
        /// </summary>
        private readonly List<Tile> tiles = new List<Tile>();
        /// <summary>
        /// Gets the field triangles on a worker and the land triangles in BuildLand; its Sample
        /// result, or SeaY where it has none, gives the near ground its heights.
        /// </summary>
        public TriangleSurface Surface { get; } = new TriangleSurface();
        /// <summary>
        /// Replaced with the pads from the pad grading once it finishes.
        /// </summary>
        public List<SitePad> Pads { get; private set; } = new List<SitePad>();

        public GroundBuilder()
        {
            LeakCensus.Track(this);
        }

        /// <summary>The imported field triangles as graded, for the vegetation
        /// spawners.</summary>
        public FieldTriangles RawField { get; private set; }
        /// <summary>Sea height from ground.json, also the height where the surface has no ground.</summary>
        public float SeaY { get; private set; }

        /// <summary>Field vertex -> tile slot (high bits) and index in that
        /// tile's paint stream (low bits), for the vertices with a paint slot.</summary>
        private readonly Dictionary<int, int> hexVertex = new Dictionary<int, int>();
        /// <summary>Cell index -> first field vertex, vertex count and base colour.</summary>
        private readonly Dictionary<string, (int, int, Color)> cellVertices = new Dictionary<string, (int, int, Color)>();
        /// <summary>Field vertex -> the vertices the pad grading appended for
        /// it, which are repainted with it.</summary>
        private readonly Dictionary<int, List<int>> extraVertices = new Dictionary<int, List<int>>();

        /// <summary>The tile vertex layout: stream 0 static, stream 1 the paint.</summary>
        private static readonly VertexAttributeDescriptor[] TileLayout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm16, 4, 1),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 1),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.UNorm8, 4, 1),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 4, 0)
        };

        /// <summary>The strides of the two tile streams beside the sizes of the
        /// structs written into them.</summary>
        public static (int structSize, int staticStride, int hexStride, int hexSize) TileStreamSizes()
        {
            // A throwaway three-vertex mesh laid out with TileLayout reports the strides Unity
            // uses. The result pairs stream 0's stride with StaticVertex's size and stream 1's
            // stride with DynamicVertex's size, so a caller can compare each struct with the
            // stream it is copied into. The probe is destroyed even when a call throws.
            var probe = new Mesh();
            try
            {
                probe.SetVertexBufferParams(3, TileLayout);
                return (probe.GetVertexBufferStride(0), UnsafeUtility.SizeOf<StaticVertex>(),
                    @probe.GetVertexBufferStride(1), UnsafeUtility.SizeOf<DynamicVertex>());
            }
            finally { UnityEngine.Object.DestroyImmediate(probe); }
        }

        /// <summary>Whether the tiles keep only their GPU copies: needs compute
        /// shaders; -groundMeshCopies keep/drop overrides, otherwise lower memory
        /// tiers away from Direct3D drop the CPU copies.</summary>
        private static bool GpuOnlyTiles => gpuOnlyTiles ??= SystemInfo.supportsComputeShaders &&
            (LaunchArguments.Value("-groundMeshCopies")?.ToLowerInvariant() switch
            {
                "keep" => false, "drop" => true, _ => MemoryTier.Current != MemoryTier.Tier.Full && !Direct3D
            });

        /// <summary>
        /// GpuOnlyTiles resolves once per run. Without compute shaders it is false; otherwise
        /// -groundMeshCopies keep or drop decides; with neither argument, tiles drop their CPU
        /// copies below the full memory tier unless the API is Direct3D 11 or 12.
        /// </summary>
        private static bool Direct3D
        {
            get
            {
                var api = SystemInfo.graphicsDeviceType;
                return api == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11
                    || api == UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
            }
        }

        /// <summary>Width of the blend inside the opening boundary.</summary>
        public const float EdgeBlendMeters = 40f;

        /// <summary>0 outside the boundary, ramping to 1 over EdgeBlendMeters
        /// inside it; 1 when there is no boundary.</summary>
        public static float EdgeBlend(IReadOnlyList<Vector2> boundary, float x, float z)
        {
            // Fewer than three points enclose no area, so every point counts as fully inside.
            if (boundary == null || boundary.Count < 3) return 1f;
            var p = new Vector2(x, z); var inside = false; var nearest = float.MaxValue;
            // One pass over the edges does two things: it toggles the inside flag wherever a ray
            // from the point toward +X crosses an edge (the even-odd rule), and it tracks the
            // distance to the nearest point on any edge.
            for (int i = 0, j = boundary.Count - 1; i < boundary.Count; j = i++) {
                var a = boundary[j]; var b = boundary[i];
                // The straddle test is false for a horizontal edge, so the division never sees a.y
                // equal to b.y.
                if (b.y > p.y != a.y > p.y && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x) inside = !inside;
                var ab = b - a;
                // t projects the point onto the edge, clamped to the edge's ends; the 1e-6 floor
                // keeps a repeated boundary point from dividing by zero.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                nearest = Mathf.Min(nearest, Vector2.Distance(p, a + ab * t));
            }
            // SmoothStep of the distance over 40 m: 10 m inside gives 0.15625, 20 m gives 0.5, and
            // 40 m or more gives 1.
            return inside ? Mathf.SmoothStep(0f, 1f, nearest / EdgeBlendMeters) : 0f;
        }

        public static GroundBuilder Build(SiteData site, Material fieldTemplate, Material landTemplate, Transform parent)
        {
            var builder = new GroundBuilder();
            // Runs the whole build on the calling thread. The stack stands in for Unity's
            // coroutine nesting: when the top enumerator yields an IEnumerator, that one is pushed
            // and run to its end before its parent resumes, and any other yielded value, such as
            // null, just moves on. Waits on workers therefore spin here instead of spanning
            // frames.
            var stack = new Stack<IEnumerator>(); stack.Push(builder.BuildInto(site, fieldTemplate, landTemplate, parent));
            while (stack.Count > 0) {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator e) stack.Push(e);
            }
            return builder;
        }

        /// <summary>The build, spread over frames.</summary>
        public static IEnumerator BuildOverFrames(SiteData site, Material fieldTemplate, Material landTemplate, Transform parent, Action<GroundBuilder> done)
        {
            var builder = new GroundBuilder();
            // Yielding the enumerator lets Unity's coroutine runner step it, nested yields
            // included, across frames; done gets the builder only after the build ends, and is
            // never called if it throws.
            yield return builder.BuildInto(site, fieldTemplate, landTemplate, parent);
            done(builder);
        }

        /// <summary>One pixel's centre as site X/Z, north up.</summary>
        private static Vector2 TexelXZ(int i, int j, int w, int h, Vector4 bounds)
            => new Vector2(bounds.x + (i + 0.5f) / w * bounds.z,
                           bounds.y + (1f - (j + 0.5f) / h) * bounds.w);

        /// <summary>Mean linear colour of a photo's opaque pixels between two radii of
        /// the site centre (x = 0, z = 0), optionally mapped per pixel.</summary>
        private static Vector3 PhotoMean(
            PhotoPixels photo, Vector4 bounds, float inner, float outer, Func<Vector3, Vector3> map = null)
        {
            // No pixels, as when the photo was unreadable or its readback failed, gives zero,
            // which SoilGain turns into a gain of 1.
            if (photo.Pixels == null) return Vector3.zero;
            var w = photo.Width; var h = photo.Height; var px = photo.Pixels;
            var sum = Vector3.zero; var n = 0;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) {
                    var p = px[j * w + i];
                    // Distance of the pixel centre from the site centre; TexelXZ puts column i at
                    // minX plus (i + 0.5) / w of the width and row 0 at the largest Z, so with w =
                    // 4 column 0 sits one eighth of the way across.
                    var r = TexelXZ(i, j, w, h, bounds).magnitude;
                    // Pixels with alpha under 128, or outside the inner..outer ring, are left out.
                    if (p.a < 128 || r < inner || r > outer) continue;
                    // Averaging happens in linear light; map, when given, transforms each linear
                    // colour before it is summed.
                    var linear = new Vector3(Linear(p.r), Linear(p.g), Linear(p.b));
                    sum += map != null ? map(linear) : linear; n++;
                }
            // A ring with no qualifying pixels also gives zero.
            if (n <= 0) return Vector3.zero;
            return sum / n;
        }

        private static float Linear(byte value)
        {
            // The sRGB decoding curve: at or below 0.04045 a straight division by 12.92, above it
            // the 2.4 power segment; 0 stays 0 and 255 becomes 1.
            var c = value / 255f;
            return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>The soil colour a photo's pixels map to between the radii:
        /// each pixel pulled toward the dry-land colour as configured, then the
        /// soil colour scaled by its brightness.</summary>
        private static Vector3 FieldSoilMean(PhotoPixels imagery, Vector4 bounds, GroundProfile.GroundColors ground, float inner, float outer)
        {
            // The same weights set both the mud's brightness and the final brightness scale.
            var lumaWeights = new Vector3(0.3f, 0.59f, 0.11f);
            var soil = new Vector3(ground.soil[0], ground.soil[1], ground.soil[2]);
            // A dry-land colour with fewer than three entries counts as black.
            var dryLand = ground.dryLand is { Length: >= 3 }
                ? new Vector3(ground.dryLand[0], ground.dryLand[1], ground.dryLand[2]) : Vector3.zero;
            return PhotoMean(imagery, bounds, inner, outer, photo =>
            {
                // The dry-land pull, weighted by how much redder than green the
                // pixel reads unless it applies everywhere.
                var washed = photo;
                if (ground.dryLandAmount > 0f)
                {
                    // The mud's brightness follows the pixel's: a luma of 0.14 leaves dryLand as
                    // it is, and the factor stays within 0.8..1.2.
                    var mud = dryLand * Mathf.Clamp(Mathf.Lerp(1f, Vector3.Dot(photo, lumaWeights) / 0.14f, 0.25f), 0.8f, 1.2f);
                    // Red minus green after a 1/2.2 gamma, times 6, plus 0.4: equal channels give
                    // 0.4, and red about 0.1 ahead reaches 1.
                    var dryGround = Mathf.Clamp01((Mathf.Pow(Mathf.Clamp01(photo.x), 1f / 2.2f) - Mathf.Pow(Mathf.Clamp01(photo.y), 1f / 2.2f)) * 6f + 0.4f);
                    // The pull is dryLandAmount times a weight running from 0.35 to 1 with
                    // dryGround, which dryLandEverywhere lifts toward 1; e.g. dryGround 0.4 with
                    // no everywhere share gives 0.61 of dryLandAmount.
                    washed = Vector3.Lerp(photo, mud, Mathf.Clamp01(ground.dryLandAmount * Mathf.Lerp(Mathf.Lerp(0.35f, 1f, dryGround), 1f, ground.dryLandEverywhere)));
                }
                // Only brightness survives: the soil colour times the washed luma over 0.13,
                // clamped to 0.8..1.25, so every pixel maps to a shade of the soil.
                return soil * Mathf.Clamp(Vector3.Dot(washed, lumaWeights) / 0.13f, 0.8f, 1.25f);
            });
        }

        /// <summary>Multipliers taking a photo's channel means onto a target
        /// colour, one per channel, clamped to 0.1..4.</summary>
        private static Vector4 SoilGain(Vector3 target, Vector3 mean)
        {
            // Per channel, target over mean, clamped to 0.1..4, or 1 where the mean is near zero:
            // a target of 0.2 over a mean of 0.1 gives 2, and over 0.01 gives 20, clamped to 4.
            float G(float t, float m) => m > 0.0001f ? Mathf.Clamp(t / m, 0.1f, 4f) : 1f;

            return new Vector4(G(target.x, mean.x), G(target.y, mean.y), G(target.z, mean.z), 1f);
        }

        /// <summary>Mean centre-to-boundary distance of the cells, over the first
        /// cells' outlines; 4 when there are none.</summary>
        public static float HexRadius(SiteData site)
        {
            float sum = 0; int n = 0;
            // A null cell list counts as empty and gives the default 4.
            foreach (var cell in site.cells ?? new List<SiteData.Cell>())
            {
                if (cell.boundary == null) continue;
                foreach (var p in cell.boundary)
                {
                    // Plan distance in X/Z from the cell centre to each outline point.
                    sum += Mathf.Sqrt((p.x - cell.x) * (p.x - cell.x) + (p.z - cell.z) * (p.z - cell.z));
                    n++;
                }
                // The check runs only after a whole cell has been added, so the average covers
                // every point of the cell that crosses 600 and can hold a few more than 600.
                if (n > 600) break;
            }
            return n > 0 ? sum / n : 4f;
        }

        /// <summary>Cells under buildings (solar aside), and cells brighter than
        /// 1.5x the median base luminance near a structure's footprint, take
        /// their neighbours' colour, spreading inwards over up to six passes.
        /// The threshold is also kept as the ground's bright cap.</summary>
        private void RecolorBuildingHexes(SiteData site, ushort[] colors)
        {
            // The same luma weights as the soil mean, applied to a base colour.
            static float Luma(Color bl) => 0.3f * bl.r + 0.59f * bl.g + 0.11f * bl.b;

            // Structure id to kind; when an id repeats, the later structure wins.
            var kinds = new Dictionary<string, string>();
            foreach (var s in site.infrastructure ?? new List<SiteData.Structure>()) kinds[s.id] = s.kind;
            // A cell is on a building when any of its structure ids has a known kind other than
            // solar; unknown ids are ignored.
            bool onBuilding(SiteData.Cell c) => c.infrastructure != null
                && c.infrastructure.Exists(id => kinds.TryGetValue(id, out var k) && k != "solar");

            var seeds = new HashSet<string>();
            // Seeds are the cells still to be recoloured; only cells with their own vertex span
            // can be seeds.
            foreach (var cell in site.cells)
                if (onBuilding(cell) && cellVertices.ContainsKey(cell.index)) seeds.Add(cell.index);
            var lumas = new List<float>();
            foreach (var cv in cellVertices.Values) lumas.Add(Luma(cv.Item3));
            lumas.Sort();
            // The threshold is 1.5 times the upper median of all base lumas; e.g. lumas 0.1, 0.2,
            // 0.3 and 0.4 give lumas[2] = 0.3 and a threshold of 0.45. With no cells nothing
            // counts as bright.
            float threshold = lumas.Count > 0 ? 1.5f * lumas[lumas.Count / 2] : float.MaxValue;
            // BuildInto sends brightCap to the _GroundBrightCap global once the read has finished.
            brightCap = lumas.Count > 0 ? threshold : 0f;
            // Bright cells within a structure's footprint radius plus 15 m are
            // recoloured as building too.
            foreach (var s in site.infrastructure ?? new List<SiteData.Structure>())
            {
                if (s.kind == "solar") continue; // a bright panel is the intended appearance
                var fp = s.footprint;
                if (fp == null || fp.Count < 3) continue;
                float radius = 0;
                foreach (var p in s.footprint)
                    radius = Mathf.Max(radius, Mathf.Sqrt((p.x - s.center.x) * (p.x - s.center.x) + (p.z - s.center.z) * (p.z - s.center.z)));
                radius += 15f;
                foreach (var cell in site.cells)
                {
                    // Cells are tested by their centre against the squared radius, so a cell whose
                    // centre lies outside is left alone even if its outline reaches in.
                    if ((cell.x - s.center.x) * (cell.x - s.center.x) + (cell.z - s.center.z) * (cell.z - s.center.z) > radius * radius) continue;
                    if (cellVertices.TryGetValue(cell.index, out var cv) && Luma(cv.Item3) > threshold) seeds.Add(cell.index);
                }
            }
            // In each pass, every seed with at least one non-seed neighbour that has vertices
            // takes those neighbours' mean and leaves the seed set. Seeds surrounded only by seeds
            // wait, so colour moves inward one ring per pass, and seeds left after six passes keep
            // their own colours.
            for (int pass = 0; pass < 6 && seeds.Count > 0; pass++)
            {
                // Fixes are gathered before any is applied, so a cell fixed in this pass does not
                // feed another one in the same pass.
                var fixes = new List<(string, Color, Vector3)>();
                foreach (var index in seeds)
                {
                    var sum = new Color();
                    var sumG = Vector3.zero;
                    int n = 0;
                    foreach (var ni in site.CellsByIndex[index].neighbors ?? new List<string>())
                    {
                        if (seeds.Contains(ni) || !cellVertices.TryGetValue(ni, out var cv)) continue;
                        sum += cv.Item3;
                        // The vertex-colour mean takes only each neighbour's first vertex, in the
                        // 0..65535 units of colors.
                        sumG += new Vector3(colors[cv.Item1 * 3], colors[cv.Item1 * 3 + 1], colors[cv.Item1 * 3 + 2]);
                        n++;
                    }
                    // A seed with no usable neighbour this pass stays a seed for the next.
                    if (n > 0) fixes.Add((index, sum / n, sumG / n));
                }
                foreach (var (index, fixed1, fixedG) in fixes)
                {
                    var cv = cellVertices[index];
                    // Both the stored base colour and every vertex colour in the cell's span are
                    // replaced; vertex colours get the rounded mean.
                    cellVertices[index] = (cv.Item1, cv.Item2, fixed1);
                    for (int v = cv.Item1; v < cv.Item1 + cv.Item2; v++)
                    {
                        colors[v * 3] = (ushort)Mathf.RoundToInt(fixedG.x);
                        colors[v * 3 + 1] = (ushort)Mathf.RoundToInt(fixedG.y);
                        colors[v * 3 + 2] = (ushort)Mathf.RoundToInt(fixedG.z);
                    }
                    seeds.Remove(index);
                }
            }
        }

        /// <summary>The near ground mesh, fed each field vertex's current paint.</summary>
        private NearGround near;
        /// <summary>
        /// The bright-luma threshold from RecolorBuildingHexes, or 0 when there are no cells.
        /// </summary>
        private float brightCap;

        /// <summary>A field vertex's paint as the near mesh carries it: the live
        /// tile stream for vertices with a paint slot, the stored field values
        /// otherwise.</summary>
        private (Color color, Vector2 edge, Vector4 ink) NearAttributes(int v)
        {
            // A slotted vertex reads its tile's live paint, so repaints reach the near ground;
            // entry >> 24 picks the tile and the low bits the slot.
            if (hexVertex.TryGetValue(v, out var entry))
            {
                var live = tiles[entry >> LocalBits].Hex[entry & LocalMask];
                return (live.Color, live.Edge, live.InkValue);
            }
            // Unslotted vertices use the values stored at build time, with alpha 0 and DefaultInk.
            // These arrays are released when there is no near ground, so only a built near ground
            // reaches this path.
            var shown = markShown != null && v < markShown.Length ? markShown[v] : 1f;
            return (new Color(fieldColors[v * 3] / 65535f, fieldColors[v * 3 + 1] / 65535f, fieldColors[v * 3 + 2] / 65535f, 0f),
                new Vector2(fieldEdges[v], fieldPoorSoil[v] * shown), DefaultInk);
        }

        /// <summary>Paints one cell: ground colour, ink colour and emphasis, and
        /// the poor-soil mark, in its vertices' tile paint streams and those of
        /// their extra vertices. Flush uploads the change.</summary>
        public void SetCellAppearance(string index, Color ground, Color ink, float emphasis, bool poor, float restoration = 0f)
        {
            // Writes one slot in place through a ref, so the tile's managed array changes without
            // a copy, then widens the tile's dirty range to include it.
            void Recolor(int v)
            {
                // Only vertices with a paint slot are painted.
                if (!hexVertex.TryGetValue(v, out var entry)) return;
                var tile = tiles[entry >> LocalBits]; var local = entry & LocalMask;
                ref var dv = ref tile.Hex[local];
                dv.Color = ground;
                dv.InkValue = new Vector4(ink.r, ink.g, ink.b, emphasis);
                // The poor-soil mark rides Edge.y, scaled by the edge reveal.
                dv.Edge.y = poor ? (markShown != null && v < markShown.Length ? markShown[v] : 1f) : 0f;
                tile.Dirty = true;
                // The dirty range only grows: touching slots 5 and 40 makes Flush upload 5..40, 36
                // slots, the untouched ones between included.
                if (local < tile.DirtyFirst) tile.DirtyFirst = local;
                if (local > tile.DirtyLast) tile.DirtyLast = local;
                // The near ground, when built, is handed the vertex as well.
                near?.Touch(v);
            }

            // The alpha carries the restoration amount.
            ground.a = Mathf.Clamp01(restoration);
            // An unknown index returns without writing anything.
            if (!cellVertices.TryGetValue(index, out var v0)) return;
            // The cell's own vertices form one contiguous span from the export, a start and a
            // count.
            for (int v = v0.Item1; v < v0.Item1 + v0.Item2; v++)
            {
                Recolor(v);
                // Extra vertices follow their owner.
                if (extraVertices.Count > 0 && extraVertices.TryGetValue(v, out var more))
                    foreach (var e in more) Recolor(e);
            }
        }

        /// <summary>The cell's stored base colour.</summary>
        public bool TryGetBaseColor(string index, out Color baseColor)
        {
            // Gives the base colour as it stands after building recolouring, since
            // RecolorBuildingHexes rewrites the stored value; default when the index is unknown.
            bool found = cellVertices.TryGetValue(index, out var v);
            baseColor = found ? v.Item3 : default;
            return found;
        }

        /// <summary>Uploads each dirty tile's changed range of the paint stream.</summary>
        public void Flush()
        {
            // Tiles not touched since the last Flush are skipped.
            foreach (var tile in tiles) if (tile.Dirty)
            {
                // The inclusive range becomes a count; e.g. first 5 and last 40 give 36.
                var (first, count) = (tile.DirtyFirst, tile.DirtyLast - tile.DirtyFirst + 1);
                var start = first;
                var n = count;
                // GPU-only tiles have no CPU copy, so their slots go straight into the mesh's
                // stream-1 GraphicsBuffer, and the handle is disposed after the write. Other tiles
                // go through SetVertexBufferData without bounds recalculation, since paint never
                // moves a vertex.
                if (tile.GpuOnly) { using var buffer = tile.Mesh.GetVertexBuffer(1); buffer.SetData(tile.Hex, start, start, n); }
                else tile.Mesh.SetVertexBufferData(tile.Hex, start, start, n, 1,
                    MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds);
                // The range goes back to empty, so the next repaint starts it afresh.
                tile.Dirty = false; tile.DirtyFirst = int.MaxValue; tile.DirtyLast = -1;
            }
        }

        /// <summary>The closed field's vertices in upload order, the zone each
        /// has while closed, their source field vertices and their runs per tile.</summary>
        private Vector2[] fieldClosedZone;
        /// <summary>
        /// For each kept vertex, its field vertex, used to mirror zone changes into fieldZones.
        /// </summary>
        private int[] fieldSources;
        /// <summary>
        /// Contiguous runs of kept vertices inside a tile's stream 0; Kept is each run's first
        /// index into fieldStatic.
        /// </summary>
        private FieldRun[] fieldRuns;
        /// <summary>
        /// The same zones array the near ground was given; WriteField updates its x and y bytes.
        /// </summary>
        private byte[] fieldZones;
        // The field colours, edges and poor-soil values for the near ground;
        // released when there is no near ground.
        private ushort[] fieldColors;
        private float[] fieldEdges;
        private byte[] fieldPoorSoil;
        // The edge reveal per field vertex, set when there is an opening
        // boundary, null otherwise.
        private float[] markShown;
        /// <summary>
        /// Copies of the closed field's static vertices; null when there is no closed field, and
        /// SetFieldOpen then only records the state.
        /// </summary>
        private StaticVertex[] fieldStatic;
        /// <summary>
        /// Tile is the tile slot, Local the first stream index and Count the run length.
        /// </summary>
        private struct FieldRun { public int Tile, Local, Count, Kept; }
        /// <summary>
        /// Stream 0's 52 bytes in attribute order: Position, Normal, Zone as TexCoord1 and Relief
        /// as TexCoord3.
        /// </summary>
        private struct StaticVertex { public Vector3 Position, Normal, Zone; public Vector4 Relief; } // Relief: coarse offset, reach, centroid X/Z
        /// <summary>
        /// The requested state, kept even before the meshes exist.
        /// </summary>
        private bool fieldOpen;
        /// <summary>
        /// The ink every vertex gets at build; w, the emphasis, is 0, so no cell starts inked.
        /// </summary>
        private static readonly Vector4 DefaultInk = new Vector4(0.08f, 0.14f, 0.06f, 0f);

        /// <summary>Switches the closed field's vertices between their stored
        /// zone and fully open.</summary>
        public void SetFieldOpen(bool open)
        {
            // A repeated call with the same state does nothing.
            if (open == fieldOpen) return;
            fieldOpen = open;
            // Before the field meshes exist, BuildField applies the state.
            if (fieldStatic == null) return;
            // Rewrites and re-uploads every kept vertex, so each switch costs one pass over the
            // whole closed field.
            WriteField();
        }

        private void WriteField()
        {
            for (int i = 0; i < fieldStatic.Length; i++)
            {
                ref var s = ref fieldStatic[i];
                // Open gives zone x and y of 1; closed restores the values captured at build.
                var z = fieldOpen ? Vector2.one : fieldClosedZone[i];
                // Zone.z, which holds the reveal raise from BuildField, is kept in both states.
                s.Zone = new Vector3(z.x, z.y, s.Zone.z);
                if (fieldZones != null)
                {
                    // Each field vertex owns three zone bytes; x and y are written back as 0..255,
                    // e.g. 1 becomes 255.
                    int lo = fieldSources[i] * 3;
                    fieldZones[lo] = (byte)Mathf.RoundToInt(z.x * 255f);
                    fieldZones[lo + 1] = (byte)Mathf.RoundToInt(z.y * 255f);
                }
            }
            // Each run copies fieldStatic[Kept .. Kept + Count] to stream slots Local .. Local +
            // Count of its tile.
            foreach (var run in fieldRuns)
            {
                var tile = tiles[run.Tile]; var start = run.Kept;
                var localStart = run.Local;
                var runCount = run.Count;
                // The same upload split as Flush, applied to stream 0.
                if (tile.GpuOnly) { using var buffer = tile.Mesh.GetVertexBuffer(0); buffer.SetData(fieldStatic, start, localStart, runCount); }
                else tile.Mesh.SetVertexBufferData(fieldStatic, start, localStart, runCount, 0,
                    MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds);
            }
            // The near ground, which was handed the same zones array, is remade after the change.
            near?.Remake();
        }

        /// <summary>Compares the managed paint with what the GPU holds: the cells
        /// inked in each, how many painted vertices differ, and how many were
        /// compared.</summary>
        public (HashSet<string> InkedSim, HashSet<string> InkedNear, int Differ, int Bytes) InkedHexes()
        {
            var sim = new HashSet<string>();
            var near = new HashSet<string>();
            // A fresh read of each tile's stream 1 from the GPU, so the comparison sees what was
            // uploaded and not the managed copy.
            var nearTiles = new DynamicVertex[tiles.Count][];
            for (int ti = 0; ti < tiles.Count; ti++)
            {
                // Tiles without slots stay null here; no hexVertex entry points into them.
                if (tiles[ti].Hex.Length == 0) continue;
                nearTiles[ti] = new DynamicVertex[tiles[ti].Hex.Length];
                using var buffer = tiles[ti].Mesh.GetVertexBuffer(1);
                buffer.GetData(nearTiles[ti], 0, 0, nearTiles[ti].Length);
            }
            int differ = 0, bytes = 0;
            // Only the cells' own vertices are compared, not their extra vertices.
            foreach (var kv in cellVertices)
                for (int v = kv.Value.Item1; v < kv.Value.Item1 + kv.Value.Item2; v++)
                {
                    if (!hexVertex.TryGetValue(v, out var entry)) continue;
                    var tile = entry >> LocalBits; var local = entry & LocalMask;
                    var simDv = tiles[tile].Hex[local];
                    var nearDv = nearTiles[tile][local];
                    // A cell counts as inked when any of its slotted vertices has a non-zero
                    // emphasis byte.
                    if (simDv.Ink.a > 0) sim.Add(kv.Key);
                    if (nearDv.Ink.a > 0) near.Add(kv.Key);
                    // bytes counts compared slots, one per slotted vertex.
                    bytes++;
                    // Any channel, edge or ink difference counts the vertex once.
                    if (simDv.R != nearDv.R || simDv.G != nearDv.G || simDv.B != nearDv.B || simDv.A != nearDv.A
                        || !simDv.Edge.Equals(nearDv.Edge) || !simDv.Ink.Equals(nearDv.Ink)) differ++;
                }
            return (sim, near, differ, bytes);
        }

        /// <summary>Whether the tiles keep only their GPU copies.</summary>
        public static bool TilesOnGpuOnly => GpuOnlyTiles;

        /// <summary>
        /// Reports the first tile's stream-1 buffer beside the DynamicVertex size, or "no tiles"
        /// before the field is built.
        /// </summary>
        public string TileBufferInfo()
        {
            if (tiles.Count == 0) return "no tiles";
            using var buffer = tiles[0].Mesh.GetVertexBuffer(1);
            return $"stride {buffer.stride} (vertex struct {UnsafeUtility.SizeOf<DynamicVertex>()}), " +
                $"target {buffer.target}, count {buffer.count}, mesh target {tiles[0].Mesh.vertexBufferTarget}, readable {tiles[0].Mesh.isReadable}";
        }

        /// <summary>ground.json and the binary file its layout describes.</summary>
        public sealed class Export
        {
            public string HeaderText;
            public JObject Header;
            /// <summary>
            /// The whole binary file; each section is a slice of it that the header's layout
            /// describes.
            /// </summary>
            public byte[] Bytes;

            public static Export Read(SiteData site)
            {
                var text = File.ReadAllText(Path.Combine(site.Directory, "ground.json"));
                var header = JObject.Parse(text);
                // Only format torlavex-unity-ground, version 1, is accepted; anything else throws
                // before the binary is read.
                if ((string)header["format"] != "torlavex-unity-ground" || (int)header["version"] != 1)
                    throw new InvalidDataException("Unsupported ground data. Re-run prototype/tools/export-unity-site.mjs.");
                return new Export
                {
                    HeaderText = text,
                    Header = header,
                    Bytes = File.ReadAllBytes(Path.Combine(site.Directory, (string)header["file"]))
                };
            }

            public T[] Read<T>(string name) where T : struct
            {
                // A missing section throws instead of returning an empty array.
                var section = Header["layout"][name]
                    ?? throw new InvalidDataException("Ground data has no section " + name + ". Re-run prototype/tools/export-unity-site.mjs.");
                // The element count is the section's byte length over the element size, e.g. 1200
                // bytes of float give 300 values; the bytes are then copied as they are.
                var values = new T[(int)section["bytes"] / Marshal.SizeOf<T>()];
                System.Buffer.BlockCopy(Bytes, (int)section["offset"], values, 0, (int)section["bytes"]);
                return values;
            }

            /// <summary>
            /// Hands the field's position, normal, edge, zone and poor-soil sections, with the
            /// given colours, to PadGrading.Apply; stored is the bake's grading when there is one.
            /// </summary>
            public PadGrading Grade(SiteData site, ushort[] colors, PadGrading.Stored stored = null)
                => PadGrading.Apply(site, Read<float>("field.position"), Read<sbyte>("field.normal"), colors,
                    Read<float>("field.hexEdge"), Read<byte>("field.zone"), Read<byte>("field.poorSoil"), stored);
        }

        /// <summary>
        /// Pixels of one mip level of a photo, taken either from a readable texture's CPU copy or
        /// by GPU readback; Pixels stays null when neither works.
        /// </summary>
        private sealed class PhotoPixels
        {
            public Color32[] Pixels;
            public int Width, Height;

            // The mip level read: two below the top, or the last one.
            private static int Level(Texture2D photo) => Mathf.Min(2, photo.mipmapCount - 1);

            public void Read(Texture2D photo)
            {
                // An unreadable or missing texture leaves Pixels null.
                if (photo == null || !photo.isReadable) return;
                // The level is 2 or the last mip: a 4096 texture with a full chain reads level 2
                // at 1024, and a one-mip texture reads level 0. Sizes never drop below 1.
                int level = Level(photo);
                Width = Mathf.Max(1, photo.width >> level);
                Height = Mathf.Max(1, photo.height >> level);
                Pixels = photo.GetPixels32(level);
            }

            /// <summary>The same level read back from the GPU. A block-compressed
            /// texture is first drawn into a temporary render texture, since the
            /// readback cannot decompress it.</summary>
            public IEnumerator ReadBack(Texture2D photo)
            {
                // A missing photo gives null instead of an empty enumerator; the caller skips
                // nulls.
                if (photo == null) return null;
                int level = Level(photo);
                // The request is issued when ReadBack is called, not when the result is first
                // stepped, so several readbacks can be in flight at once.
                if (!GraphicsFormatUtility.IsCompressedFormat(photo.graphicsFormat))
                    return Wait(AsyncGPUReadback.Request(photo, level, TextureFormat.RGBA32), photo, level, null);
                int width = Mathf.Max(1, photo.width >> level), height = Mathf.Max(1, photo.height >> level);
                // The temporary texture has the mip level's size, so the blit scales the photo
                // down to it.
                var rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(photo, rt);
                // Level 0 of the temporary texture holds the wanted level's pixels.
                return Wait(AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32), photo, level, rt);
            }

            private IEnumerator Wait(AsyncGPUReadbackRequest request, Texture2D photo, int level, RenderTexture drawn)
            {
                // The finally releases the temporary texture when the wait ends, fails or is
                // abandoned.
                try { foreach (var _ in WaitFor(request, photo, level)) yield return _; }
                finally { if (drawn != null) RenderTexture.ReleaseTemporary(drawn); }
            }

            private IEnumerable<object> WaitFor(AsyncGPUReadbackRequest request, Texture2D photo, int level)
            {
                // In play mode this waits one frame at a time; outside play mode it blocks until
                // the readback completes.
                if (Application.isPlaying) while (!request.done) yield return null;
                else request.WaitForCompletion();
                // On error Pixels stays as it was, null for a fresh PhotoPixels, so the photo's
                // mean reads as zero.
                if (request.hasError)
                {
                    Debug.LogError($"Ground: the GPU could not read back {photo.name} (level {level}), so the land around the site is not graded toward the soil from it.");
                    yield break;
                }
                // The size comes from the request, so a blit target or a mip level reports its
                // real dimensions.
                Width = request.width; Height = request.height;
                Pixels = request.GetData<Color32>().ToArray();
            }
        }
    }
}
