/*
 * Turns paved site surfaces into a tiled signed-distance and height field that the grass culling
 * compute pass samples. Prepare gathers pads, ribbon road segments, footbridge decks and walk-in
 * floors as planar Pieces and rasterizes them on a worker into 16 m tiles of bordered 34×34 slots.
 * SetPaved swaps in a copy-on-write overlay of runtime pieces over the baked tiles. Upload packs
 * whichever tile set is current into a lookup table, a distance atlas and a height atlas on the
 * main thread, and BindCull hands them to the compute pass. DistanceAt and TopAt decode the same
 * data on the CPU.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Grass
{
    /// <summary>World hard surfaces as a compact SDF field for grass culling.
    ///
    /// Every touched 16 m tile stores, per half-metre texel, an encoded
    /// signed distance to the nearest hard surface and that surface's
    /// height. The culling shader samples both at each blade.</summary>
    public sealed class GrassHardSurfaces
    {
        /// <summary>
        /// Distances are stored as a byte over DistanceMin..DistanceMax, so one step is 4/255 m
        /// (about 1.6 cm). Heights are stored as ushort steps of TopStep above topBase, which
        /// covers about 512 m.
        /// </summary>
        public const float TileMeters = 16f, DistanceMin = -1f, DistanceMax = 3f, TopStep = 1f / 128f;
        public const int TileTexels = 32;
        /// <summary>
        /// Each slot has a one-texel border on every side. Rasterize fills texels -1..32, which
        /// land in slot columns 0..33, so bilinear sampling at a tile edge reads real neighbouring
        /// values and not the next slot in the atlas.
        /// </summary>
        const int SlotTexels = TileTexels + 2;
        const float TexelMeters = .5f;
        static readonly int TableId = Shader.PropertyToID("_GrassHardTiles"),
            DistanceId = Shader.PropertyToID("_GrassHardDistance"),
            TopId = Shader.PropertyToID("_GrassHardTop"), GridId = Shader.PropertyToID("_GrassHardGrid"),
            SizeId = Shader.PropertyToID("_GrassHardSize"), DecodeId = Shader.PropertyToID("_GrassHardDecode");
        /// <summary>
        /// Holds the worker task, or a completed task from SetCurrent. Current reads its Result,
        /// which blocks until rasterizing finishes.
        /// </summary>
        static Task<GrassHardSurfaces> pending;
        /// <summary>
        /// Replaced whole and never edited after it is published. Readers copy it into a local
        /// first, so a SetPaved swap mid-call cannot mix two tile sets.
        /// </summary>
        volatile Dictionary<long, Tile> tiles;
        /// <summary>The baked surfaces; paved additions go over a copy of
        /// this and are stripped back to exactly this.</summary>
        readonly Dictionary<long, Tile> baseTiles = new Dictionary<long, Tile>();
        /// <summary>
        /// The floor of the lowest corner top, minus 128 m. For example, a lowest top of 12.3 gives
        /// -116, so a top of 12.3 encodes as round(128.3 × 128) = 16422.
        /// </summary>
        readonly float topBase;
        /// <summary>
        /// Starts true so the first Upload builds the textures.
        /// </summary>
        bool dirty = true;
        Texture2D table, distances, tops;
        Vector4 grid, size, decode;

        public static GrassHardSurfaces Current => pending?.Result;
        public static bool Enabled => LaunchArguments.Value("-grassHardSurfaces") != "off";

        /// <summary>Rasterizes the site on a worker; Unity textures are made
        /// on the main thread at first upload. Without a site (or with
        /// -grassHardSurfaces=off) nothing is published.</summary>
        public static void Prepare(SiteData site, IReadOnlyList<SitePad> pads, Func<float, float, float> groundY)
        {
            // Destroys the previous set's textures before anything new is published, including
            // when the feature is off or there is no site.
            Clear();
            if (!Enabled || site == null) return;
            // The walk-in floors are collected on the calling thread, so the worker lambda only
            // captures the resulting list.
            var floors = SiteProps.WalkIns(site, groundY).ConvertAll(w => w.Floor);
            pending = Workers.Run(() =>
            {
                // If anything throws, the exception is logged and an empty set is published, so
                // Current still resolves.
                try { return new GrassHardSurfaces(PiecesOf(site, pads, groundY, floors)); }
                catch (System.Exception exception) { Debug.LogException(exception); return new GrassHardSurfaces(Array.Empty<Piece>()); }
            });
        }

        /// <summary>Publishes surfaces built elsewhere. Reaches the GPU
        /// through Upload when the grass culling pass binds it.</summary>
        public static void SetCurrent(GrassHardSurfaces surfaces)
        {
            Clear();
            if (surfaces != null) pending = Task.FromResult(surfaces);
        }

        static void Clear()
        {
            // Waits for a running Prepare before destroying, so that task's textures are not left
            // behind.
            pending?.Result?.DestroyTextures();
            pending = null;
        }

        /// <summary>The site's hard pieces: pads that do not keep grass,
        /// ribbon road segments not under a footbridge, footbridge decks
        /// and walk-in floors.</summary>
        public static List<Piece> PiecesOf(SiteData site, IReadOnlyList<SitePad> pads, Func<float, float, float> groundY,
            IReadOnlyList<Vector3[]> floors)
        {
            // Converts a point given in the footbridge and floor coordinate frame, passed as x, y,
            // z, into Unity space.
            Vector3 Flip(Vector3 browser) => SiteFrame.ToUnity(browser.x, browser.y, browser.z);
            var result = new List<Piece>();
            foreach (var pad in pads ?? Array.Empty<SitePad>())
            {
                if (pad.KeepsGrass) continue;
                // Lifts the hard surface slightly above the pad's own height, by 3 cm for gravel
                // and 6 cm otherwise.
                var lift = pad.Surface == "gravel" ? .03f : .06f;
                var corners = new List<Vector3>();
                foreach (var point in pad.Outline)
                    corners.Add(SiteFrame.ToUnity(point.x, pad.SurfaceHeight(point) + lift, point.y));
                result.Add(new Piece(corners));
            }
            var roads = SiteRoad.Load(site.siteId);
            var footbridges = SiteGardenFeatures.LoadFootbridges(site.siteId);
            foreach (var road in roads)
            {
                if (!BuildingDesigns.IsRibbon(road)) continue;
                var points = road.Smoothed();
                var lanes = BuildingDesigns.RibbonLanes(road);
                var left = lanes[0];
                var right = lanes[lanes.Length - 1];
                // Each pair of consecutive smoothed points becomes one quad spanning from the
                // outermost left lane to the outermost right lane, so a road of n points gives up
                // to n-1 pieces.
                for (var index = 0; index + 1 < points.Count; index++)
                {
                    if (BuildingDesigns.UnderFootbridge(road, points, index, footbridges)) continue;
                    result.Add(new Piece(new[]
                    {
                        BuildingDesigns.RibbonPoint(road, points, index, left, groundY),
                        BuildingDesigns.RibbonPoint(road, points, index + 1, left, groundY),
                        BuildingDesigns.RibbonPoint(road, points, index + 1, right, groundY),
                        BuildingDesigns.RibbonPoint(road, points, index, right, groundY)
                    }));
                }
            }

            // Each deck as a rectangle at its own height along its span.
            foreach (var footbridge in footbridges)
            {
                var deck = SiteGardenFeatures.DeckTop(footbridge, groundY);
                var a = deck.from;
                var b = deck.to;
                var radius = deck.halfWidth;
                var span = new Vector2(b.x - a.x, b.z - a.z);
                // A deck with no horizontal span has no direction to widen along, so it is
                // skipped.
                if (span.sqrMagnitude < 1e-6f) continue;
                span.Normalize();
                // Perpendicular to the span in the ground plane, scaled to the deck radius. A span
                // along +x gives an offset of (0, 0, radius), making a rectangle 2 × radius wide.
                var lift = new Vector3(-span.y, 0, span.x) * radius;
                result.Add(new Piece(new[] { Flip(a - lift), Flip(b - lift), Flip(b + lift), Flip(a + lift) }));
            }

            foreach (var footprint in floors ?? Array.Empty<Vector3[]>())
                result.Add(new Piece(Array.ConvertAll(footprint, Flip)));
            return result;
        }

        public GrassHardSurfaces(IReadOnlyList<Piece> pieces)
        {
            var floor = float.MaxValue;
            foreach (var piece in pieces)
                foreach (var point in piece.Outline)
                    floor = Mathf.Min(floor, piece.TopAt(point));
            // With no pieces, the base falls back to -128.
            topBase = Mathf.Floor(floor == float.MaxValue ? 0 : floor) - 128f;
            // A null shared set means every tile made here is owned outright and can be written in
            // place.
            foreach (var piece in pieces) Rasterize(baseTiles, null, piece);
            tiles = baseTiles;
        }

        /// <summary>
        /// The column goes in the high 32 bits and the row in the low 32 bits as an unsigned value,
        /// so a negative row does not sign-extend over the column. Column -1 with row -2 gives
        /// 0xFFFFFFFF_FFFFFFFE.
        /// </summary>
        static long Key(int column, int row) => (long)column << 32 | (uint)row;

        void Rasterize(Dictionary<long, Tile> into, Dictionary<long, Tile> shared, Piece piece)
        {
            var min = piece.Outline[0];
            var max = min;
            foreach (var point in piece.Outline) { min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
            // Grows the bounds by 3.5 m, which is DistanceMax plus one texel, so every texel whose
            // centre can be closer than DistanceMax is visited.
            min -= Vector2.one * 3.5f;
            max += Vector2.one * 3.5f;
            for (var row = Mathf.FloorToInt(min.y / TileMeters); row <= Mathf.FloorToInt(max.y / TileMeters); row++)
                for (var column = Mathf.FloorToInt(min.x / TileMeters); column <= Mathf.FloorToInt(max.x / TileMeters); column++)
                {
                    var key = Key(column, row);
                    into.TryGetValue(key, out var tile);
                    // A tile found in the shared set by the same reference is still the baked
                    // copy. It is cloned before its first write so the baked set never changes.
                    var owned = tile != null && (shared == null || !shared.TryGetValue(key, out var other) || !ReferenceEquals(other, tile));
                    // Texel ranges are clamped to -1..TileTexels so the border texels are filled
                    // as well.
                    var left = Mathf.Max(-1, Mathf.FloorToInt((min.x / TileMeters - column) * TileTexels));
                    var right = Mathf.Min(TileTexels, Mathf.CeilToInt((max.x / TileMeters - column) * TileTexels));
                    var bottom = Mathf.Max(-1, Mathf.FloorToInt((min.y / TileMeters - row) * TileTexels));
                    var top = Mathf.Min(TileTexels, Mathf.CeilToInt((max.y / TileMeters - row) * TileTexels));
                    for (var j = bottom; j <= top; j++)
                        for (var i = left; i <= right; i++)
                        {
                            // The texel centre in world metres. For column 2 and i = 0, x = (2 +
                            // 0.5/32) × 16 = 32.25.
                            var point = new Vector2((column + (i + .5f) / TileTexels) * TileMeters,
                                (row + (j + .5f) / TileTexels) * TileMeters);
                            var signed = piece.SignedDistance(point);
                            // Texels at or beyond DistanceMax stay at the default 255 and never
                            // create a tile.
                            if (signed >= DistanceMax) continue;
                            // InverseLerp clamps, so anything deeper than -1 m encodes as 0. A
                            // distance of 0.5 m gives 0.375 × 255, which rounds to 96.
                            var encoded = (byte)Mathf.RoundToInt(Mathf.InverseLerp(DistanceMin, DistanceMax, signed) * 255);
                            var slot = (j + 1) * SlotTexels + i + 1;
                            // The nearest piece wins, and its height goes with the distance into
                            // the same slot.
                            if (tile == null || encoded < tile.Distance[slot])
                            {
                                if (!owned) { into[key] = tile = tile == null ? new Tile() : new Tile(tile); owned = true; }
                                tile.Distance[slot] = encoded;
                                tile.Top[slot] = (ushort)Mathf.Clamp(Mathf.RoundToInt((piece.TopAt(point) - topBase) / TopStep), 0, 65535);
                            }
                        }
                }
        }

        /// <summary>Adds paved surfaces over the baked set and strips them
        /// again when none are given. A tile no piece touches keeps the
        /// exact reference it had before.</summary>
        public void SetPaved(IReadOnlyList<Piece> pieces)
        {
            // Nothing to add and nothing to strip, so the textures stay valid.
            if (pieces.Count == 0 && ReferenceEquals(tiles, baseTiles)) return;
            var merged = baseTiles;
            if (pieces.Count > 0)
            {
                // A shallow copy whose tiles are shared with baseTiles until Rasterize clones one
                // to write it. An empty list publishes baseTiles itself.
                merged = new Dictionary<long, Tile>(baseTiles);
                foreach (var piece in pieces) Rasterize(merged, baseTiles, piece);
            }
            tiles = merged;
            dirty = true;
        }

        /// <summary>Signed distance in metres at a world position, computed from the encoded
        /// field exactly as the culling shader does; 3 where no cell is touched.</summary>
        public float DistanceAt(float x, float z)
        {
            var field = tiles;
            var column = Mathf.FloorToInt(x / TileMeters);
            var row = Mathf.FloorToInt(z / TileMeters);
            if (!field.TryGetValue(Key(column, row), out var tile)) return DistanceMax;
            // Slot coordinates where slot k is centred at k. Texel i sits in slot i+1 with its
            // centre at local × 32 = i + 0.5, so adding 0.5 puts it exactly at i + 1. At x =
            // 32.25, u = 1.0, and slot 1 is read with a fraction of 0.
            var u = (x / TileMeters - column) * TileTexels + .5f;
            var v = (z / TileMeters - row) * TileTexels + .5f;
            // The clamp keeps first+1 and second+1 within the slot's 34 columns and rows.
            var first = Mathf.Clamp(Mathf.FloorToInt(u), 0, TileTexels);
            var second = Mathf.Clamp(Mathf.FloorToInt(v), 0, TileTexels);
            var fraction = u - first;
            var blend = v - second;
            var encoded = tile.Distance;
            var below = second * SlotTexels + first;
            // A bilinear blend of the four surrounding slots, matching the hardware filter on the
            // distance atlas.
            var along = Mathf.Lerp(Mathf.Lerp(encoded[below], encoded[below + 1], fraction), Mathf.Lerp(encoded[below + SlotTexels], encoded[below + SlotTexels + 1], fraction), blend);
            return Mathf.Lerp(DistanceMin, DistanceMax, along / 255f);
        }

        /// <summary>Height of the nearest covered surface at a position; empty where none nearby.</summary>
        public float? TopAt(float x, float z)
        {
            var field = tiles;
            var column = Mathf.FloorToInt(x / TileMeters);
            var row = Mathf.FloorToInt(z / TileMeters);
            if (!field.TryGetValue(Key(column, row), out var tile)) return null;
            // Picks the nearest texel with no filtering, shifted by one for the border, the same
            // as the point-filtered height atlas.
            var i = Mathf.Clamp(Mathf.FloorToInt((x / TileMeters - column) * TileTexels) + 1, 0, TileTexels + 1);
            var j = Mathf.Clamp(Mathf.FloorToInt((z / TileMeters - row) * TileTexels) + 1, 0, TileTexels + 1);
            var slot = j * SlotTexels + i;
            // A distance still at 255 means no piece wrote this texel, so its height is
            // meaningless.
            return tile.Distance[slot] == 255 ? (float?)null : topBase + tile.Top[slot] * TopStep;
        }

        public int TileCount => tiles.Count;

        public void Upload()
        {
            // Skips the rebuild unless the set was swapped or the textures were destroyed.
            if (!dirty) return;
            var field = tiles;
            int minimumColumn = int.MaxValue, maximumColumn = int.MinValue, minimumRow = int.MaxValue, maximumRow = int.MinValue;
            foreach (var key in field.Keys)
            {
                var column = (int)(key >> 32); var row = (int)(uint)key;
                minimumColumn = Mathf.Min(minimumColumn, column); maximumColumn = Mathf.Max(maximumColumn, column);
                minimumRow = Mathf.Min(minimumRow, row); maximumRow = Mathf.Max(maximumRow, row);
            }
            DestroyTextures();
            // Must come after DestroyTextures, which sets dirty back to true.
            dirty = false;
            // With no tiles the textures stay null and a zero grid is published, and BindCull then
            // binds black textures.
            if (field.Count == 0) { grid = Vector4.zero; Shader.SetGlobalVector(GridId, grid); return; }

            // The table spans the bounding box of populated tiles; empty
            // addresses stay zero.
            var width = maximumColumn - minimumColumn + 1;
            var rows = maximumRow - minimumRow + 1;
            // Slots are laid out in a square grid. For 10 tiles, side is 4 and the atlas is 136 ×
            // 136 texels.
            var side = Mathf.CeilToInt(Mathf.Sqrt(field.Count));
            var texture = side * SlotTexels;
            var addresses = new ushort[width * rows];
            var distance = new byte[texture * texture];
            var height = new ushort[texture * texture];
            var index = 0;
            foreach (var pair in field)
            {
                var column = (int)(pair.Key >> 32) - minimumColumn;
                var row = (int)(uint)pair.Key - minimumRow;
                // Stores the slot index plus one, so 0 marks a table cell with no tile.
                addresses[row * width + column] = (ushort)(index + 1);
                var left = index % side * SlotTexels;
                var bottom = index / side * SlotTexels;
                for (var j = 0; j < SlotTexels; j++)
                {
                    // Copies the slot one row at a time into its block of the atlas, starting at
                    // (left, bottom).
                    Array.Copy(pair.Value.Distance, j * SlotTexels, distance, (bottom + j) * texture + left, SlotTexels);
                    Array.Copy(pair.Value.Top, j * SlotTexels, height, (bottom + j) * texture + left, SlotTexels);
                }
                index++;
            }
            // Distances are filtered bilinearly; addresses and heights are
            // point filtered so each slot keeps its own value.
            table = Make("Grass hard surface tiles", width, rows, TextureFormat.R16, FilterMode.Point);
            table.SetPixelData(addresses, 0);
            // No mipmaps, and the CPU copy is released after the upload.
            table.Apply(false, true);
            distances = Make("Grass hard surface distances", texture, texture, TextureFormat.R8, FilterMode.Bilinear);
            distances.SetPixelData(distance, 0);
            distances.Apply(false, true);
            tops = Make("Grass hard surface heights", texture, texture, TextureFormat.R16, FilterMode.Point);
            tops.SetPixelData(height, 0);
            tops.Apply(false, true);
            // The world origin of the lowest tile in metres, then the inverse tile size.
            grid = new Vector4(minimumColumn * TileMeters, minimumRow * TileMeters, 1f / TileMeters, 1);
            size = new Vector4(width, rows, side, texture);
            // Turns a unit distance sample into metres as min + range × sample, and a height into
            // metres as topBase plus the unit sample times the full 16-bit range.
            decode = new Vector4(DistanceMin, DistanceMax - DistanceMin, topBase, 65535 * TopStep);
            Shader.SetGlobalTexture(TableId, table);
            Shader.SetGlobalTexture(DistanceId, distances);
            Shader.SetGlobalTexture(TopId, tops);
            Shader.SetGlobalVector(GridId, grid);
            Shader.SetGlobalVector(SizeId, size);
            Shader.SetGlobalVector(DecodeId, decode);
            Debug.Log(FormattableString.Invariant($"Grass hard surfaces: {field.Count} tiles, atlas {texture}x{texture}, table {width}x{rows}, {(distance.Length + height.Length * 2 + addresses.Length * 2) / 1024} KB."));
        }

        static Texture2D Make(string name, int width, int height, TextureFormat format, FilterMode filter) =>
            new Texture2D(width, height, format, false, true) { name = name, filterMode = filter, wrapMode = TextureWrapMode.Clamp };

        void DestroyTextures()
        {
            foreach (var texture in new[] { table, distances, tops })
                if (texture != null) UnityEngine.Object.Destroy(texture);
            table = distances = tops = null;
            // Forces the next Upload to build fresh textures.
            dirty = true;
        }

        /// <summary>Binds the field to the grass culling pass.</summary>
        public static void BindCull(CommandBuffer commands, ComputeShader cull, int kernel)
        {
            var surfaces = Current;
            // Textures are created lazily here, during the first bind after a change.
            surfaces?.Upload();
            // With no surfaces or no tiles, black textures and zero vectors are bound so the pass
            // always has valid inputs.
            var disabled = surfaces == null || surfaces.table == null;
            commands.SetComputeTextureParam(cull, kernel, TableId, disabled ? Texture2D.blackTexture : surfaces.table);
            commands.SetComputeTextureParam(cull, kernel, DistanceId, disabled ? Texture2D.blackTexture : surfaces.distances);
            commands.SetComputeTextureParam(cull, kernel, TopId, disabled ? Texture2D.blackTexture : surfaces.tops);
            commands.SetComputeVectorParam(cull, GridId, disabled ? Vector4.zero : surfaces.grid);
            commands.SetComputeVectorParam(cull, SizeId, disabled ? Vector4.zero : surfaces.size);
            commands.SetComputeVectorParam(cull, DecodeId, disabled ? Vector4.zero : surfaces.decode);
        }

        /// <summary>One planar hard surface: a polygon footprint whose height
        /// follows the plane through its first corner and the first
        /// non-degenerate pair of corners after it.</summary>
        public readonly struct Piece
        {
            public readonly Vector2[] Outline;
            readonly Vector2 origin, slope;
            readonly float height;
            /// <summary>
            /// The corners are given in Unity space; the outline keeps x and z.
            /// </summary>
            public Piece(IReadOnlyList<Vector3> corners)
            {
                Outline = new Vector2[corners.Count];
                for (var i = 0; i < corners.Count; i++) Outline[i] = new Vector2(corners[i].x, corners[i].z);
                var origin = corners[0];
                this.origin = new Vector2(origin.x, origin.z);
                height = origin.y;
                slope = Vector2.zero;
                for (var i = 1; i + 1 < corners.Count; i++)
                {
                    // The plane normal from two edges sharing the origin corner. A near-zero
                    // normal.y means the corners are collinear in plan or the plane is vertical,
                    // so the next pair is tried. If none works, the slope stays zero and the piece
                    // is flat at its first corner's height.
                    var normal = Vector3.Cross(corners[i] - origin, corners[i + 1] - origin);
                    if (Mathf.Abs(normal.y) < 1e-4f) continue;
                    // Solves n · (p - origin) = 0 for y. Corners (0,0,0), (1,1,0), (1,1,1) give a
                    // normal of (1,-1,0) and a slope of (1,0), so the top at (2,0) is 2.
                    slope = new Vector2(-normal.x / normal.y, -normal.z / normal.y);
                    break;
                }
            }

            public float TopAt(Vector2 point) => height + Vector2.Dot(point - origin, slope);

            /// <summary>Exact distance to the nearest edge, negative within the footprint.</summary>
            public float SignedDistance(Vector2 point)
            {
                var inside = false;
                var minimum = float.MaxValue;
                for (int i = 0, j = Outline.Length - 1; i < Outline.Length; j = i++)
                {
                    var a = Outline[j];
                    var b = Outline[i];
                    var edge = b - a;
                    var offset = point - a;
                    // The projection onto the segment, clamped to its ends. The divisor has a
                    // floor so repeated corners do not divide by zero.
                    var t = Mathf.Clamp01(Vector2.Dot(offset, edge) / Mathf.Max(edge.sqrMagnitude, 1e-6f));
                    minimum = Mathf.Min(minimum, (offset - edge * t).sqrMagnitude);
                    // Even-odd crossing test along +x, which works for either winding. The first
                    // condition guarantees edge.y is not zero.
                    if ((a.y > point.y) != (b.y > point.y) && point.x < (edge.x * (point.y - a.y) / edge.y + a.x))
                        inside = !inside;
                }
                minimum = Mathf.Sqrt(minimum);
                return inside ? -minimum : minimum;
            }
        }

        sealed class Tile
        {
            public readonly byte[] Distance;
            public readonly ushort[] Top;
            public Tile()
            {
                Distance = new byte[SlotTexels * SlotTexels];
                Top = new ushort[SlotTexels * SlotTexels];
                // 255 decodes to DistanceMax, meaning no surface within range. Top stays 0 until a
                // write.
                for (var index = 0; index < Distance.Length; index++) Distance[index] = 255;
            }
            public Tile(Tile other)
            {
                // Deep copies so writes to a clone leave the baked tile untouched.
                Distance = (byte[])other.Distance.Clone();
                Top = (ushort[])other.Top.Clone();
            }
        }
    }
}
