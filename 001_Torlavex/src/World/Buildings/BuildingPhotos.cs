/*
 * Holds, per site, the photograph tiles a building can wear: their names, repeat sizes in metres
 * and mean colours. Start asks for each tile found in the site's pack to be fetched early; Apply
 * later loads them and writes textures, means, sizes and the on switch to a material. Apply clears
 * the switch before anything else, so every failure path leaves the material procedural. The
 * shader reads at most three tiles.
 */
using System.Collections.Generic;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// Surface photographs projected onto a building by the body shader. Every switch here is on
    /// the shader's word — <c>_PhotoOn = 0</c> is an untouched procedural building, so a tile that
    /// fails to load (a missing pack, a dropped download) degrades to the procedural surface rather
    /// than to a hole in the map. Each site's photographs live in its pack as
    /// <c>building-&lt;tile&gt;.png</c>.
    /// </summary>
    public static class BuildingPhotos
    {
        public const string SourceFolder = "Assets/Torlavex/Art/BuildingPhotos";
        public const int DesktopSize = 1024;
        public const int PhoneSize = 512;

        public static readonly Dictionary<string, Tile[]> Sites = new()
        {
            ["pacific-flight"] = new[]
            {
                new Tile { Name = "barn-boards",        Size = new Vector2(0.92f, 0.69f), Mean = new Color(0.228f, 0.203f, 0.178f) },
                new Tile { Name = "pod-corrugated",     Size = new Vector2(1.08f, 0.75f), Mean = new Color(0.046f, 0.049f, 0.058f) },
                new Tile { Name = "pod-shingles",       Size = new Vector2(0.52f, 0.38f), Mean = new Color(0.562f, 0.323f, 0.191f) },
            },
        };
        /// <summary>
        /// Property IDs are looked up once and reused for every material.
        /// </summary>
        static readonly int On = Shader.PropertyToID("_PhotoOn");
        /// <summary>
        /// Three slots, so a site with more than three tiles is refused by Apply.
        /// </summary>
        static readonly int[] Textures = { Shader.PropertyToID("_Photo0"), Shader.PropertyToID("_Photo1"), Shader.PropertyToID("_Photo2") };
        static readonly int[] Means = { Shader.PropertyToID("_PhotoMean0"), Shader.PropertyToID("_PhotoMean1"), Shader.PropertyToID("_PhotoMean2") };
        static readonly int SizeA = Shader.PropertyToID("_PhotoSize0");
        static readonly int SizeB = Shader.PropertyToID("_PhotoSize1");

        public static string PackName(string tile) => "building-" + tile + ".png";

        public static void Start(string siteId)
        {
            // An unknown or null site starts nothing; tiles absent from the pack are skipped.
            if (siteId == null || !Sites.TryGetValue(siteId, out var tiles)) return;
            foreach (var t in tiles)
                if (SitePhotoLoad.InPack(siteId, PackName(t.Name)))
                    Prefetch.Start(SitePhotoLoad.KeyOf(siteId, PackName(t.Name)), typeof(Texture2D));
        }

        /// <summary>
        /// Sets <c>_Photo[i]</c> and <c>_PhotoMean[i]</c> for every tile of the site, the tiles' sizes,
        /// and turns photographs on. A missing tile, or more tiles than the material has slots for,
        /// leaves photographs off and returns false.
        /// </summary>
        public static bool Apply(string siteId, Material material)
        {
            // Cleared first so every early return below leaves photographs off.
            material.SetFloat(On, 0f);
            if (siteId == null || !Sites.TryGetValue(siteId, out var tiles) || tiles.Length > Textures.Length)
                return false;

            // A tile's size, or a whole metre where the site has fewer tiles.
            Vector2 TileSize(int i) => i < tiles.Length ? tiles[i].Size : Vector2.one;

            var textures = new Texture2D[tiles.Length];
            // Every tile is loaded before any property is set, so a missing tile leaves the
            // material's textures as they were.
            for (var i = 0; i < tiles.Length; i++)
                if ((textures[i] = Load(siteId, tiles[i].Name)) == null) return false;
            for (var i = 0; i < tiles.Length; i++)
            {
                // Repeat wrap lets one photograph tile across a wall.
                textures[i].wrapMode = TextureWrapMode.Repeat;
                material.SetTexture(Textures[i], textures[i]);
                material.SetVector(Means[i], tiles[i].Mean);
            }
            // Sizes are packed two per vector: slots 0 and 1 here, slot 2 in the next vector's xy,
            // with zw filled as 1.
            material.SetVector(SizeA, new Vector4(TileSize(0).x, TileSize(0).y, TileSize(1).x, TileSize(1).y));
            material.SetVector(SizeB, new Vector4(TileSize(2).x, TileSize(2).y, 1f, 1f));
            material.SetFloat(On, 1f);
            return true;
        }

        private static Texture2D Load(string siteId, string tile)
        {
            var name = PackName(tile);
            // A tile not listed in the site's pack yields null, which fails Apply.
            if (SitePhotoLoad.InPack(siteId, name))
                return Prefetch.Load<Texture2D>(SitePhotoLoad.KeyOf(siteId, name));
            return null;
        }

        /// <summary>One surface, one photograph: its <see cref="Size"/> is how many metres one
        /// repeat of the photograph spans.</summary>
        public sealed class Tile
        {
            public string Name;
            public Vector2 Size;
            // The photograph's average colour, handed to the shader alongside it.
            public Color Mean;
        }
    }
}
