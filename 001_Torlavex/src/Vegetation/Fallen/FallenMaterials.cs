/*
 * Turns a species look and a site's wetness class into a cached material for fallen wood, plus the
 * shared detail texture that material samples. FallenLook.For picks colours and wood traits by
 * species name, then by group. Site turns a wetness class into wetness, rockiness and soil colour.
 * FallenMaterials.For copies the bark's texture slots onto a new material built from the fallen
 * wood shader, then packs the look and site values into shader vectors. Decay that changes per
 * instance goes into a property block through SetDecay instead of the material. The detail noise
 * hashes through FallenMesh.Rand, so its pixels are the same on every run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>Per-species colors and traits of fallen wood: heartwood, sapwood, the weathered
    /// surface, rot and root tint. Colors are linear.</summary>
    public sealed class FallenLook
    {
        /// <summary>
        /// White sets the third channel of the _Wood vector to 1 in FallenMaterials.For, and Brown
        /// sets it to 0.
        /// </summary>
        public enum Rot { Brown, White }
        public string species;
        public float density;     // specific gravity relative to water, which is 1.0
        public float toughness;
        public float slabs;
        public float heartShare;   // fraction of the caliper that is heartwood
        /// <summary>
        /// Also delays and lengthens the Brashness ramp.
        /// </summary>
        public float durable;      // kiawe 0.9 .. wiliwili 0
        public Rot rot = Rot.Brown;
        public Color heartwood, sapwood, weathered, rotten, rootTint;

        /// <summary>
        /// A matching species name wins over group. Any other name, null included, falls to the
        /// group switch. There, groups 0 and 2 have their own looks and every other value gets the
        /// middle default. The species string is stored as given and becomes part of the material
        /// cache key.
        /// </summary>
        public static FallenLook For(string species, int group = 1)
        {
            switch (species)
            {
                case "kiawe":
                    return new FallenLook
                    {
                        species = species, density = 0.85f, toughness = 0.9f, slabs = 0.05f,
                        heartShare = 0.82f, durable = 0.9f, rot = Rot.Brown,
                        heartwood = new Color(0.16f, 0.07f, 0.038f), sapwood = new Color(0.46f, 0.36f, 0.2f),
                        weathered = new Color(0.15f, 0.143f, 0.13f), rotten = new Color(0.15f, 0.085f, 0.05f),
                        rootTint  = new Color(1.05f, 0.92f, 0.8f)
                    };
                case "acacia-koa": // dark red-brown heart
                    return new FallenLook
                    {
                        species = species, density = 0.58f, toughness = 0.7f, slabs = 0.15f,
                        heartShare = 0.75f, durable = 0.25f, rot = Rot.Brown,
                        heartwood = new Color(0.2f, 0.075f, 0.036f), sapwood = new Color(0.43f, 0.33f, 0.2f),
                        weathered = new Color(0.19f, 0.18f, 0.168f), rotten = new Color(0.16f, 0.085f, 0.048f),
                        rootTint  = new Color(1f, 0.88f, 0.78f)
                    };
                case "wiliwili":   // light wood, no heartwood
                    return new FallenLook
                    {
                        species = species, density = 0.30f, toughness = 0.18f, slabs = 0.75f,
                        heartShare = 0.0f, durable = 0.0f, rot = Rot.White,
                        heartwood = new Color(0.42f, 0.33f, 0.21f), sapwood = new Color(0.44f, 0.35f, 0.22f),
                        weathered = new Color(0.25f, 0.215f, 0.17f), rotten = new Color(0.24f, 0.15f, 0.085f),
                        rootTint  = new Color(1.05f, 0.9f, 0.75f)
                    };
            }
            switch (group)
            {
                case 0:
                    return new FallenLook
                    {
                        species = species, density = 0.45f, toughness = 0.35f, slabs = 0.45f,
                        heartShare = 0.30f, durable = 0.0f, rot = Rot.White,
                        heartwood = new Color(0.36f, 0.26f, 0.15f), sapwood = new Color(0.44f, 0.35f, 0.22f),
                        weathered = new Color(0.22f, 0.2f, 0.175f), rotten = new Color(0.22f, 0.14f, 0.08f),
                        rootTint  = new Color(1f, 0.9f, 0.8f)
                    };
                case 2:
                    return new FallenLook
                    {
                        species = species, density = 0.75f, toughness = 0.85f, slabs = 0.05f,
                        heartShare = 0.75f, durable = 0.8f, rot = Rot.Brown,
                        heartwood = new Color(0.17f, 0.085f, 0.045f), sapwood = new Color(0.44f, 0.35f, 0.21f),
                        weathered = new Color(0.2f, 0.19f, 0.172f), rotten = new Color(0.15f, 0.085f, 0.05f),
                        rootTint  = new Color(1f, 0.9f, 0.8f)
                    };
                default:
                    return new FallenLook
                    {
                        species = species, density = 0.62f, toughness = 0.65f, slabs = 0.15f,
                        heartShare = 0.65f, durable = 0.2f, rot = Rot.Brown,
                        heartwood = new Color(0.22f, 0.11f, 0.06f), sapwood = new Color(0.43f, 0.34f, 0.21f),
                        weathered = new Color(0.195f, 0.185f, 0.17f), rotten = new Color(0.16f, 0.09f, 0.05f),
                        rootTint  = new Color(1f, 0.9f, 0.8f)
                    };
            }
        }

        /// <summary>Durable wood starts later and ramps more slowly.</summary>
        public float Brashness(float x)
        {
            // Worked example: kiawe (durable 0.9) gives tough 4.6, so the ramp starts at x = 0.184
            // with spread 0.517 and reaches 1 at x = 0.701. Durable 0 starts at 0.04 and reaches 1
            // at 0.26.
            var tough = 1f + 4f * durable;
            var spread = 0.22f * (1f + 1.5f * durable);
            return Mathf.Clamp01((x - 0.04f * tough) / spread);
        }

        public Color WeatheredAt(float wetness)
        {
            var bleached = new Color(weathered.r * 0.58f, weathered.g * 0.62f, weathered.b * 0.56f);
            // Wetness 0 keeps the weathered colour and 1 gives the bleached one; values outside
            // [0,1] are clamped. For kiawe at 0.5, red lands halfway from 0.15 to 0.087, about
            // 0.1185.
            return Color.Lerp(weathered, bleached, Mathf.Clamp01(wetness));
        }

        /// <summary>CIE 1976 L*, the grey shown for a linear color; 50 is middle grey.</summary>
        public static float Lightness(Color linear)
        {
            // Luminance is a weighted sum of linear RGB. The low branch is the straight segment
            // near black, the other the cube-root curve. White gives y = 1 and L* = 100; y = 0.18
            // gives about 49.5.
            var y = 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            return y <= 0.008856f ? 903.3f * y : 116f * Mathf.Pow(y, 1f / 3f) - 16f;
        }
    }

    /// <summary>One speciesBark in, one cached copy per look and site out; the bark material is
    /// never touched.</summary>
    public static class FallenMaterials
    {
        public const string ShaderName = "Torlavex/FallenWood";
        /// <summary>
        /// LoadShader reads this material from Resources first, because a material there keeps its
        /// shader in built players.
        /// </summary>
        public const string Resource = "Fallen/FallenWood";

        /// <summary>
        /// Public so code that fills property blocks can use the same id that SetDecay writes.
        /// </summary>
        public static readonly int DecayId = Shader.PropertyToID("_FallenDecay");
        static readonly int DetailId = Shader.PropertyToID("_FallenDetail");

        /// <summary>Wetness, rockiness and soil color for a site's wetness class.</summary>
        public static (float wetness, float rock, Color soil) Site(string wetness)
        {
            // Any other string, null included, gets the middle class.
            switch (wetness)
            {
                case "dry":   return (0.00f, 1.00f, new Color(0.17f, 0.085f, 0.05f));
                case "wet":   return (1.00f, 0.60f, new Color(0.06f, 0.045f, 0.035f));
                default:      return (0.50f, 0.30f, new Color(0.11f, 0.07f, 0.045f));
            }
        }

        /// <summary>
        /// Keys hold the bark's instance id (0 when no bark is given), the species name, the parts
        /// flag, wetness, rockiness and bark tiling packed into a Vector3, and the soil colour.
        /// Nothing here removes entries.
        /// </summary>
        static readonly Dictionary<(int bark, string species, bool parts, Vector3 knobs, Color soil),
                                   Material> Cache = new Dictionary<(int, string, bool, Vector3, Color), Material>();

        public static Material For(Material speciesBark, FallenLook look, float wetness, float rockiness,
                                   Color soil, bool parts, float barkTile = 0.8f)
        {
            var key = ((speciesBark != null ? speciesBark.GetInstanceID() : 0), look.species, parts,
                       new Vector3(wetness, rockiness, barkTile), soil);
            // The != null test uses Unity's destroyed-object comparison. A material destroyed
            // elsewhere is rebuilt, and the new one overwrites the entry.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            // LoadShader throws when the shader cannot be found, and nothing is cached then.
            var material = new Material(LoadShader())
            {
                name = "fallen " + look.species + (parts ? " parts" : ""),
                enableInstancing = true,
            };
            // Only slots the bark really has are copied. Values are read from the bark and never
            // written back.
            if (speciesBark != null)
            {
                // Same slots, same conventions.
                foreach (var slot in new[] { "_BaseMap", "_BumpMap", "_MaskMap" })
                    if (speciesBark.HasProperty(slot)) material.SetTexture(slot, speciesBark.GetTexture(slot));
                if (speciesBark.HasProperty("_BaseMap"))
                {
                    // Tiling and offset go with the base map so the bark image lines up as it does
                    // on the bark material.
                    material.SetTextureScale("_BaseMap", speciesBark.GetTextureScale("_BaseMap"));
                    material.SetTextureOffset("_BaseMap", speciesBark.GetTextureOffset("_BaseMap"));
                }
                if (speciesBark.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", speciesBark.GetColor("_BaseColor"));
                if (speciesBark.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", speciesBark.GetFloat("_BumpScale"));
                if (speciesBark.HasProperty("_NormalRGB")) material.SetFloat("_NormalRGB", speciesBark.GetFloat("_NormalRGB"));
            }
            // Every material made here shares the one detail texture.
            material.SetTexture(DetailId, Detail());
            material.SetVector("_Heartwood", look.heartwood);
            material.SetVector("_Sapwood", look.sapwood);
            material.SetVector("_Weathered", look.weathered);
            material.SetVector("_Rotten", look.rotten);
            material.SetVector("_RootTint", look.rootTint);
            // _Wood packs heart share, durability, a 1/0 white-rot flag and density into x, y, z
            // and w.
            material.SetVector("_Wood", new Vector4(look.heartShare, look.durable,
                                                    look.rot == FallenLook.Rot.White ? 1f : 0f, look.density));
            // Wetness and rockiness are clamped to [0,1] before upload; bark tiling goes through
            // unchanged.
            material.SetVector("_Site", new Vector4(Mathf.Clamp01(wetness), Mathf.Clamp01(rockiness), barkTile, 0f));
            material.SetVector("_Soil", soil);
            material.SetFloat("_Parts", parts ? 1f : 0f);
            // Both the float and the keyword are set, so the shader variant and the uniform agree.
            if (parts) material.EnableKeyword("_FALLEN_PARTS"); else material.DisableKeyword("_FALLEN_PARTS");
            Cache[key] = material;
            return material;
        }

        static Shader LoadShader()
        {
            var material = Resources.Load<Material>(Resource);
            // Falls back to Shader.Find by name when the resource material is absent.
            var shader = material != null ? material.shader : Shader.Find(ShaderName);
            if (shader == null) throw new InvalidOperationException(
                $"Shader {ShaderName} is missing: Resources/{Resource}.mat keeps it in players. Run " +
                "Torlavex ▸ Setup Project and rebuild the player.");
            return shader;
        }

        /// <summary>Per instance, no allocation: decay is stored as its value at clock zero and its
        /// rate per second, plus a seed in [0, 1).</summary>
        public static void SetDecay(MaterialPropertyBlock block, float xNow, float xPerSecond,
                                    float clockNow, float seed)
        {
            // Stores the intercept, so the shader can compute x = intercept + rate × clock.
            // Example: xNow 0.3, rate 0.01 per second, clock 10 gives intercept 0.2, and x reaches
            // 0.4 at clock 20. Repeat maps a seed of 1.25 to 0.25 and -0.25 to 0.75.
            block.SetVector(DecayId, new Vector4(xNow - xPerSecond * clockNow, xPerSecond,
                                                 Mathf.Repeat(seed, 1f), 0f));
        }

        static Texture2D detail;
        public static Texture2D Detail()
        {
            // Built once on first use and kept in a static field; DontSave keeps it out of scene
            // saves.
            if (detail != null) return detail;
            // Linear and mipmapped with repeat wrap, because the pattern tiles across u and v.
            detail = new Texture2D(256, 256, TextureFormat.RGBA32, mipChain: true, linear: true)
            {
                name = "fallen detail", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4,
                hideFlags = HideFlags.DontSave,
            };
            detail.SetPixels32(DetailPixels(256));
            // Mips are generated, then the CPU copy is dropped, so the pixels cannot be read back
            // afterwards.
            detail.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return detail;
        }

        public static Color32[] DetailPixels(int size)
        {
            // The result tiles seamlessly for any size, because every noise below wraps at
            // whole-number cell counts.
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // u and v run over [0,1), so x = size would land back on 0.
                    var u = (float)x / size; var v = (float)y / size;
                    // Red channel: three octaves whose weights sum to 1. Each has sixteen times as
                    // many cells across u as across v, which stretches the features along v.
                    var tangent = 0.55f * Periodic(u, v, 48, 3, 117051875u)
                                + 0.3f * Periodic(u, v, 96, 6, 117051876u)
                                + 0.15f * Periodic(u, v, 192, 12, 117051877u);
                    var pits = Worley(u, v, 6, 117051878u).distance;
                    // Green channel: cell pits, brightest where a feature point is closest
                    // (distance 0 gives 1, and 0.91 or more gives 0), blended with two value-noise
                    // octaves.
                    var grain = 0.55f * Mathf.Clamp01(1f - pits * 1.1f)
                              + 0.3f * Periodic(u, v, 12, 12, 117051879u)
                              + 0.15f * Periodic(u, v, 24, 24, 117051880u);
                    var noise = 0.6f * Periodic(u, v, 64, 64, 117051882u)
                              + 0.4f * Periodic(u, v, 128, 128, 117051883u);
                    // Blue channel: the second-nearest minus the nearest distance is small near
                    // cell borders. So cells come out bright inside and dark along their edges.
                    var worm = Worley(u, v, 10, 117051881u);
                    var cells = Mathf.Clamp01((worm.edge - worm.distance) * 1.6f);
                    // Stretch raises contrast on three channels; the blue cell mask is already
                    // scaled and clamped.
                    pixels[y * size + x] = new Color32(Byte(Stretch(tangent)), Byte(Stretch(grain)),
                                                       Byte(cells), Byte(Stretch(noise)));
                }
            return pixels;
        }

        static (float distance, float edge) Worley(float u, float v, int cells, uint seed)
        {
            // Looks at the 3×3 cells around the sample. That is enough for the nearest two points,
            // since each feature point stays inside its own cell.
            var px = u * cells; var py = v * cells;
            // 9 is larger than any distance the 3×3 search can return (at most about 2.83).
            var nearest = 9f; var second = 9f;
            var cx = Mathf.FloorToInt(px); var cy = Mathf.FloorToInt(py);
            for (var j = -1; j <= 1; j++)
                for (var i = -1; i <= 1; i++)
                {
                    var jx = cx + i; var jy = cy + j;
                    // The cell index wraps so the pattern tiles. With 6 cells, a neighbour at -1
                    // hashes as cell 5 and one at 6 as cell 0, while the point's position stays
                    // unwrapped.
                    var wrapped = (uint)(((jy % cells + cells) % cells) * cells + ((jx % cells + cells) % cells));
                    // Rand is in [0,1), so each feature point lies inside its cell.
                    var ox = jx + FallenMesh.Rand(seed, wrapped * 2u + 7u);
                    var oy = jy + FallenMesh.Rand(seed, wrapped * 2u + 8u);
                    var d = Mathf.Sqrt((ox - px) * (ox - px) + (oy - py) * (oy - py));
                    // Keeps the two smallest distances; a new nearest pushes the old nearest into
                    // second.
                    if (d < nearest) { second = nearest; nearest = d; }
                    else if (d < second) second = d;
                }
            return (nearest, second);
        }

        /// <summary>Clamped, not wrapped: mip generation averages neighbors, and a stretched low extreme
        /// wrapping to a high one smears the noise at distance.</summary>
        static byte Byte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }
        /// <summary>
        /// Scales distance from 0.5 by 1.9 and clamps. For example, 0.7 becomes 0.88 and 0.8
        /// becomes 1.
        /// </summary>
        static float Stretch(float v) { return Mathf.Clamp01(0.5f + (v - 0.5f) * 1.9f); }

        static float Periodic(float u, float v, int cx, int cy, uint seed)
        {
            // Lattice corners wrap modulo cx and cy before hashing, so at u = 1 the corner x0 + 1
            // = cx reads the same value as corner 0.
            float sample(int i, int j) => FallenMesh.Rand(seed, (uint)(((j % cy + cy) % cy) * 4099 + (i % cx + cx) % cx));
            var px = u * cx; var py = v * cy;
            var x0 = Mathf.FloorToInt(px); var y0 = Mathf.FloorToInt(py);
            var tx = px - x0; var ty = py - y0;
            // A smoothstep on the fractions makes the blend ease into each lattice point instead
            // of meeting it at a sharp corner.
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(sample(x0, y0), sample(x0 + 1, y0), tx),
                              Mathf.Lerp(sample(x0, y0 + 1), sample(x0 + 1, y0 + 1), tx), ty);
        }
    }
}
