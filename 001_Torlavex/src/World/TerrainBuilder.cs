/*
 * Builds scene pieces and surface data for the site. It places a shadowless ocean plane and wraps
 * single meshes as renderable objects. It loads image files into textures with shared sampling
 * settings. ThreeColor turns authored sRGB hex into linear colours and nudges soil colours through
 * HSL. WalkSurfaces rasterises road lanes, footbridge decks with ramps, and floor outlines into
 * sparse tiles of corner heights. It answers height and floor-material queries against those
 * tiles.
 */
using System.IO;
using System.Collections.Generic;
using Torlavex.World.Buildings;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World
{
    /// <summary>The ocean plane, single-mesh objects and site textures.</summary>
    public static class TerrainBuilder
    {
        public static GameObject BuildOcean(SiteData site, Material material, Transform parent)
        {
            var ocean = Primitives.Create(PrimitiveType.Plane, "Ocean", material);
            ocean.transform.SetParent(parent, false);
            // The plane sits at the site's sea height and is stretched 16000 times across x and z.
            ocean.transform.position = new Vector3(0f, site.seaY, 0f);
            ocean.transform.localScale = new Vector3(16000f, 1f, 16000f);
            ocean.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            return ocean;
        }

        /// <summary>One mesh as an object: the filter, the renderer with the caller's shadow choice,
        /// and the OwnedMesh stamp that holds the mesh.</summary>
        internal static GameObject MeshObject(string name, Mesh mesh, Material material, Transform parent,
            bool castShadows)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<OwnedMesh>().Mesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return part;
        }

        /// <summary>Sets the wrap mode (Clamp when <c>clamp</c> is true, Repeat otherwise), 8x
        /// anisotropy and trilinear filtering, and returns the texture for chaining.</summary>
        public static Texture2D Settle(Texture2D texture, bool clamp)
        {
            texture.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            texture.anisoLevel = 8;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }

        /// <summary>Loads an image file as a settled texture named after the file. With
        /// <c>readable</c>, the pixels stay CPU-accessible.</summary>
        public static Texture2D LoadTexture(string path, bool clamp, bool readable = false)
        {
            // `name` names the GPU texture in an out-of-memory line or a profiler allocation.
            var texture = new Texture2D(2, 2)
            {
                name = Path.GetFileName(path)
            };
            // LoadImage replaces the 2x2 placeholder size with the image's own dimensions. Without
            // readable, the CPU copy of the pixels is released after upload.
            if (!texture.LoadImage(File.ReadAllBytes(path), markNonReadable: !readable))
            {
                // a corrupt file throws; the caller decides what to do with it
                Object.Destroy(texture);
                throw new InvalidDataException("Cannot decode texture " + path + ".");
            }
            return Settle(texture, clamp);
        }
    }

    /// <summary>Turns sRGB hex triples (0xRRGGBB) into linear colours, and converts colours to
    /// and from HSL.</summary>
    public static class ThreeColor
    {
        /// <summary>
        /// Each byte is scaled to 0..1 and the sRGB result is converted to linear. For example,
        /// 0xff8000 gives sRGB (1, 0.502, 0) before conversion.
        /// </summary>
        public static Color Hex(int rgb) => new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f).linear;
        // the blend targets for healthy and poor soil, authored as sRGB hex
        static readonly Color Sage = Hex(0x91a879), DryEarth = Hex(0xa18a6b);
        /// <summary>
        /// Poor soil moves 42% of the way toward DryEarth, and healthy soil moves 22% toward Sage.
        /// </summary>
        public static Color Soil(Color baseColor, bool poor) => Color.Lerp(baseColor, poor ? DryEarth : Sage, poor ? 0.42f : 0.22f);
        public static Color Restored(Color baseColor, float growth)
        {
            var (h, s, l) = ToHsl(baseColor);
            // Hue moves a fraction 0.35 + 0.07·growth toward 0.27 along the plain 0..1 range. For
            // example, h = 0.1 with growth 1 gives 0.1 + 0.17·0.42 ≈ 0.171. Saturation gains 0.13,
            // capped at 0.75, and lightness gains 0.025, capped at 0.65.
            return FromHsl(h + (0.27f - h) * (0.35f + growth * 0.07f), Mathf.Min(0.75f, s + 0.13f), Mathf.Min(0.65f, l + 0.025f));
        }
        // HSL conversions on the colour's channel values as given
        public static (float h, float s, float l) ToHsl(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            float h = 0f, s = 0f, l = (min + max) / 2f;
            // Grey, where max equals min, keeps hue and saturation at 0.
            if (!Mathf.Approximately(min, max))
            {
                float d = max - min;
                s = l <= 0.5f ? d / (max + min) : d / (2f - max - min);
                // The +6 keeps a red-dominant hue non-negative when blue exceeds green. Dividing
                // by 6 then maps the result into 0..1.
                if (Mathf.Approximately(max, c.r)) h = (c.g - c.b) / d + (c.g < c.b ? 6 : 0);
                else if (Mathf.Approximately(max, c.g)) h = (c.b - c.r) / d + 2f;
                else h = (c.r - c.g) / d + 4f;
                // For example, (1, 0.5, 0) gives l = 0.5, s = 1 and h = 0.5 / 6 ≈ 0.083.
                h /= 6f;
            }
            return (h, s, l);
        }
        public static Color FromHsl(float h, float s, float l)
        {
            // Hue wraps around, so -0.1 becomes 0.9. Saturation and lightness are clamped, so
            // out-of-range inputs still give a valid colour.
            h = Mathf.Repeat(h, 1f); s = Mathf.Clamp01(s); l = Mathf.Clamp01(l);
            if (s == 0f) return new Color(l, l, l);
            // q and p are the upper and lower channel bounds for this lightness and saturation. At
            // l = 0.5 and s = 1 they are q = 1 and p = 0.
            float q = l <= 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            // Red, green and blue sample the hue a third apart. With h ≈ 0.083 this returns (1,
            // 0.5, 0), reversing the ToHsl example.
            return new Color(Hue(p, q, h + 1f / 3f), Hue(p, q, h), Hue(p, q, h - 1f / 3f));
        }
        static float Hue(float p, float q, float t)
        {
            // The ±1/3 offsets leave t within one wrap of 0..1, so a single correction each way is
            // enough.
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * 6f * (2f / 3f - t);
            return p;
        }
    }

    /// <summary>The walkable surfaces above the ground: road ribbons, footbridge decks with their
    /// end ramps, and building floors. They are kept as a sparse record of the highest height at
    /// each corner of a grid of <see cref="Cell"/> metres, together with the floors' outlines and
    /// materials.</summary>
    public sealed class WalkSurfaces
    {
        /// <summary>Cell size in site metres.</summary>
        public const float Cell = 0.2f;
        /// <summary>How far a footbridge's end ramp runs out beyond the deck.</summary>
        public const float RampMeters = 0.15f;
        /// <summary>
        /// 64 corners per tile side gives 4096 floats of 4 bytes, which is the 16384 bytes of
        /// TileBytes.
        /// </summary>
        const int TileCells = 64;
        /// <summary>The size of one tile of heights in bytes.</summary>
        public const int TileBytes = 16384;

        /// <summary>
        /// Only tiles that have had at least one height set exist. Every slot in a tile starts as
        /// NaN, meaning nothing is recorded there.
        /// </summary>
        readonly Dictionary<long, float[]> tiles = new Dictionary<long, float[]>();
        /// <summary>
        /// Floors are kept in insertion order, which decides MaterialAt where outlines overlap.
        /// </summary>
        readonly List<(Vector2[] outline, WalkMaterial material)> floors = new List<(Vector2[], WalkMaterial)>();
        /// <summary>
        /// Counts distinct recorded corners. A later height at an already recorded corner does not
        /// add to it.
        /// </summary>
        public int Points { get; private set; }
        public int Tiles => tiles.Count;
        public bool IsEmpty => Points == 0;

        /// <summary>The height to stand at. It is the bilinear surface over the four corners around
        /// the point, where empty corners take the ground, and it is never below the ground. With
        /// no recorded corner it is the ground.</summary>
        public float Stand(float x, float z, float ground)
        {
            // For example, x = 0.3 gives fx = 1.5, ix = 1 and tx = 0.5, so the point lies midway
            // between corners 1 and 2.
            float fx = x / Cell, fz = z / Cell;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, tz = fz - iz;
            float h00 = Get(ix, iz), h10 = Get(ix + 1, iz), h01 = Get(ix, iz + 1), h11 = Get(ix + 1, iz + 1);
            // A point away from every surface returns the ground unchanged.
            if (float.IsNaN(h00) && float.IsNaN(h10) && float.IsNaN(h01) && float.IsNaN(h11)) return ground;
            if (float.IsNaN(h00)) h00 = ground;
            if (float.IsNaN(h10)) h10 = ground;
            if (float.IsNaN(h01)) h01 = ground;
            if (float.IsNaN(h11)) h11 = ground;
            // Taking the max with ground keeps a surface that dips below the terrain from sinking
            // the stand height.
            return Mathf.Max(Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz), ground);
        }

        /// <summary>The highest recorded height among the four corners around the point; NaN where none is recorded.</summary>
        public float Highest(float x, float z)
        {
            int ix = Mathf.FloorToInt(x / Cell);
            int iz = Mathf.FloorToInt(z / Cell);
            // Higher skips NaN, so one recorded corner among four empty ones still gives that
            // corner's height.
            return Higher(Higher(Get(ix, iz), Get(ix + 1, iz)), Higher(Get(ix, iz + 1), Get(ix + 1, iz + 1)));
        }

        static float Higher(float a, float b)
        {
            if (float.IsNaN(a)) return b;
            if (float.IsNaN(b)) return a;
            return Mathf.Max(a, b);
        }

        /// <summary>The recorded height at the nearest cell corner, null where none is recorded.</summary>
        public float? Top(float x, float z)
        {
            // Rounding picks the nearest corner. For example, x = 0.29 gives corner 1 at 0.2 m.
            float height = Get(Mathf.RoundToInt(x / Cell), Mathf.RoundToInt(z / Cell));
            return float.IsNaN(height) ? null : height;
        }

        /// <summary>The material of the first floor outline that holds the point or lies within
        /// 0.1 m of it; null elsewhere.</summary>
        public WalkMaterial? MaterialAt(float x, float z)
        {
            Vector2 p = new Vector2(x, z);
            // The first match in insertion order wins where outlines overlap.
            foreach (var (outline, material) in floors)
            {
                if (Near(outline, p, 0.1f)) return material;
            }
            return null;
        }

        // Inside by crossing number; otherwise within reach of the nearest edge.
        static bool Near(Vector2[] outline, Vector2 p, float reach)
        {
            bool inside = false;
            float squared = float.MaxValue;
            // j trails i, so the last corner pairs with the first to close the outline.
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                Vector2 a = outline[j], e = outline[i], edge = e - a;
                // Flips on each edge that straddles p's y and crosses to its right, so an odd
                // count means inside. The straddle test keeps the division away from horizontal
                // edges.
                if ((e.y > p.y) != (a.y > p.y) && p.x < (a.x - e.x) * (p.y - e.y) / (a.y - e.y) + e.x) inside = !inside;
                // Projects p onto the edge, clamped to the segment. The 1e-9 floor avoids dividing
                // by zero on repeated corners.
                Vector2 closest = a + edge * Mathf.Clamp01(Vector2.Dot(p - a, edge) / Mathf.Max(edge.sqrMagnitude, 1e-9f));
                squared = Mathf.Min(squared, (p - closest).sqrMagnitude);
            }
            // An empty outline skips the loop and leaves squared at MaxValue, so it never matches.
            return inside || squared <= reach * reach;
        }

        /// <summary>The recorded height at a cell corner; NaN where none is recorded. Corners are
        /// kept in square tiles of <see cref="TileCells"/> per side, found by floor division.</summary>
        float Get(int ix, int iz)
        {
            // Integer division truncates toward zero, so negatives are shifted. For example, -1
            // maps to tile -1, -64 to tile -1, and -65 to tile -2.
            int tx = ix >= 0 ? ix / TileCells : (ix + 1) / TileCells - 1;
            int tz = iz >= 0 ? iz / TileCells : (iz + 1) / TileCells - 1;
            if (!tiles.TryGetValue(Key(tx, tz), out var tile)) return float.NaN;
            // Local index within the tile. For example, ix = -1 in tile -1 is column 63.
            return tile[(iz - tz * TileCells) * TileCells + (ix - tx * TileCells)];
        }

        /// <summary>
        /// tx fills the high 32 bits. tz's bit pattern, zero-extended through uint, fills the low
        /// 32, so distinct tile pairs give distinct keys.
        /// </summary>
        static long Key(int tx, int tz) => (long)tx << 32 ^ (uint)tz;

        /// <summary>Records a height at a cell corner, keeping the higher of it and any height
        /// already recorded there.</summary>
        void Set(int ix, int iz, float height)
        {
            int tx = ix >= 0 ? ix / TileCells : (ix + 1) / TileCells - 1;
            int tz = iz >= 0 ? iz / TileCells : (iz + 1) / TileCells - 1;
            long key = Key(tx, tz);
            if (!tiles.TryGetValue(key, out var tile))
            {
                tile = new float[TileCells * TileCells];
                // NaN marks every corner as unrecorded until Set writes it.
                System.Array.Fill(tile, float.NaN);
                tiles[key] = tile;
            }
            int cell = (iz - tz * TileCells) * TileCells + (ix - tx * TileCells);
            // The first write counts a new point. Later writes keep the higher height, so where
            // surfaces overlap the top one stands.
            if (float.IsNaN(tile[cell])) { tile[cell] = height; Points++; }
            else tile[cell] = Mathf.Max(tile[cell], height);
        }

        /// <summary>Rasterises one walkable triangle into the record. It uses barycentric coverage
        /// of the cell corners that its bounding box touches. A small tolerance, relative to the
        /// triangle's area, makes a shared edge belong to both triangles.</summary>
        public void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // det is twice the signed x/z area of the triangle.
            float det = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
            // Triangles with nearly zero footprint, whether vertical or degenerate, add nothing.
            if (Mathf.Abs(det) < 1e-8f) return;
            // The bounding box is widened outward to whole corner indices, so every corner the
            // triangle can touch gets tested.
            int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / Cell);
            int x1 = Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / Cell);
            int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Cell);
            int z1 = Mathf.CeilToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Cell);
            // The tolerance in barycentric weight shrinks as the triangle grows. For example, det
            // 1 gives 0.001 and det 100 gives 0.0001.
            float bound = 1e-3f / Mathf.Sqrt(Mathf.Abs(det));
            for (int iz = z0; iz <= z1; iz++)
            {
                for (int ix = x0; ix <= x1; ix++)
                {
                    float px = ix * Cell, pz = iz * Cell;
                    // Each weight is a sub-triangle's signed area over det. Both flip sign
                    // together, so either winding gives positive weights inside.
                    float wa = ((b.x - px) * (c.z - pz) - (c.x - px) * (b.z - pz)) / det;
                    float wb = ((c.x - px) * (a.z - pz) - (a.x - px) * (c.z - pz)) / det;
                    float wc = 1f - wa - wb;
                    if (wb < -bound || wc < -bound || wa < -bound) continue;
                    // The corner takes the triangle's height interpolated at that corner.
                    Set(ix, iz, wa * a.y + wb * b.y + wc * c.y);
                }
            }
        }

        /// <summary>A quad as its two triangles, corners in order.</summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Split along the a–c diagonal, so the corners must go around the quad in order.
            AddTriangle(a, b, c);
            AddTriangle(a, c, d);
        }

        /// <summary>Builds the record from three sources. Ribbon roads add their lane quads, except
        /// the segments under a footbridge. Each footbridge adds its deck and a ramp down to the
        /// ground at each end. The building floors add their outlines as triangle fans and also
        /// keep their materials for <see cref="MaterialAt"/>.</summary>
        public static WalkSurfaces Build(IReadOnlyList<SiteRoad> roads, IReadOnlyList<SiteGardenFeatures.Footbridge> footbridges, System.Func<float, float, float> groundY, IReadOnlyList<(Vector3[] outline, WalkMaterial walk)> floors = null)
        {
            var walk = new WalkSurfaces();
            // A null list counts as empty, and only roads that BuildingDesigns treats as ribbons
            // contribute.
            foreach (var road in roads ?? System.Array.Empty<SiteRoad>()) if (BuildingDesigns.IsRibbon(road))
            {
                var line = road.Smoothed();

                // A ribbon point on the ground, turned from Unity space into site x/z with its height.
                Vector3 At(int i, float t)
                {
                    var unity = BuildingDesigns.RibbonPoint(road, line, i, t, groundY, 0f);
                    var (x_, z_) = SiteFrame.FromUnity(unity);
                    return new Vector3(x_, unity.y, z_);
                }
                float[] at = BuildingDesigns.RibbonLanes(road);
                // Each pair of neighbouring lane offsets forms a quad between line points i and
                // i+1, so a road adds a strip per lane.
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    // segments under a footbridge register nothing; the deck stands there
                    if (BuildingDesigns.UnderFootbridge(road, line, i, footbridges)) continue;
                    for (int j = 0; j + 1 < at.Length; j++)
                        walk.AddQuad(At(i, at[j]), At(i + 1, at[j]), At(i + 1, at[j + 1]), At(i, at[j + 1]));
                }
            }
            foreach (var footbridge in footbridges ?? System.Array.Empty<SiteGardenFeatures.Footbridge>())
            {
                var (start, end, width) = SiteGardenFeatures.DeckTop(footbridge, groundY);
                var along = new Vector2(end.x - start.x, end.z - start.z);
                // A deck with no horizontal length is skipped before Normalize could act on a zero
                // vector.
                if (along.sqrMagnitude < 1e-6f) continue;
                along.Normalize();
                // The perpendicular is scaled by width and applied to both sides, so the deck
                // spans twice width across.
                var side = new Vector3(-along.y, 0f, along.x) * width;
                walk.AddQuad(start - side, end - side, end + side, start + side);

                // at each end, a ramp that runs out RampMeters to 0.06 above the ground
                foreach (var (at, outward) in new[] { (start, -along), (end, along) })
                {
                    // The ramp's outer edge lies RampMeters beyond the deck end, along the deck
                    // direction, with its height taken from the ground.
                    var over = new Vector3(at.x + outward.x * RampMeters, 0f, at.z + outward.y * RampMeters);
                    over.y = groundY(over.x, over.z) + 0.06f;
                    Vector3 rim = side;
                    // The quad joins the deck's end edge to the ramp's outer edge at the same
                    // half-width.
                    walk.AddQuad(at - side, at + side, over + rim, over - rim);
                }
            }
            // each building floor adds its outline as a fan of triangles and keeps its material
            if (floors != null)
                foreach (var (outline, material) in floors)
                {
                    // A fan from the first corner; an outline with fewer than three corners adds
                    // no triangles.
                    for (int i = 1; i + 1 < outline.Length; i++)
                        walk.AddTriangle(outline[0], outline[i], outline[i + 1]);
                    // The outline is kept in x/z only, for the containment test in MaterialAt.
                    walk.floors.Add((System.Array.ConvertAll(outline, c => new Vector2(c.x, c.z)), material));
                }

            return walk;
        }
    }
}
