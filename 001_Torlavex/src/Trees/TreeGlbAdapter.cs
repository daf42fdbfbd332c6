/*
 * Builds a single-variant, single-stage VegetationSpecies from one binary glTF buffer per detail
 * level. LoadAsync walks the buffers in order. For each one it splits the JSON and BIN chunks with
 * ParseGlb and loads the buffer through glTFast. On LOD 0 only, it reads material factors,
 * textures and the optional leaf light grid into an ExtractedMaterials record. BuildContractMesh
 * then merges every primitive into one mesh with bark, foliage and optional flower submeshes,
 * carrying wind, pivot, crown and colour data in UV1 to UV4 and vertex colour. After all LODs are
 * built, the order matters. Mip coverage is resolved while the foliage albedo is still readable.
 * PrepareSurfaceMaterials then may synthesize a foliage mask, sets UsedMaskContract and finalizes
 * the textures. Vertex alpha is converted when a mask is in use, and BuildVegetationMaterials
 * reads the finished record. Every created Unity object goes into one owned list, which is either
 * handed to LoadedTree or destroyed if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using GLTFast.Materials;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Vegetation;

namespace Torlavex.Trees
{
    /// <summary>
    /// Loads tree GLBs into meshes and materials for the
    /// Torlavex/VegetationFoliage shader. Contract vertex attributes
    /// (_WIND, _PIVOT, _CROWN, _VEG_COLOR) are read when every primitive
    /// carries them and are synthesized from geometry otherwise. Material
    /// factors and textures come from the asset, optionally replaced by
    /// PNG overrides.
    /// </summary>
    public static class TreeGlbAdapter
    {
        /// <summary>
        /// Besides being the _CrownNormals material value, this constant also caps flower
        /// smoothness. It is also the vertex-blue threshold that splits the two foliage classes in
        /// ConvertAlphaToThickness and in the fallback synthesis, so changing it shifts all three
        /// at once.
        /// </summary>
        public const float DefaultCrownNormalBlend = 0.75f;
        /// <summary>
        /// The default of ExtractedMaterials.AlphaCutoff: the cutoff that loaded materials receive
        /// when the file gives none.
        /// </summary>
        public const float DefaultAlphaCutoff = 0.38f;

        /// <summary>
        /// ParseGlb compares these with words read by BitConverter: the first with the header's
        /// first word, the other two with each chunk's type word.
        /// </summary>
        private const uint GlbMagic = 0x46546C67;
        private const uint ChunkJson = 0x4E4F534A;
        private const uint ChunkBin = 0x004E4942;

        /// <summary>PNG replacements pulled out of an archive before load.</summary>
        public sealed class TextureOverrides
        {
            /// <summary>
            /// A null field leaves the asset's own texture in place. A non-null field is decoded by
            /// DecodePngTexture and replaces the asset texture, and a failed decode throws and
            /// aborts the whole load.
            /// </summary>
            public byte[] BarkAlbedoPng;
            public byte[] BarkNormalPng;
            public byte[] FoliageAlbedoPng;
            public byte[] FoliageNormalPng;
            public byte[] FoliageMaskPng;

            /// <summary>
            /// Counts the non-null fields without decoding them; with, say, bark normal and foliage
            /// mask set it is 2. The value is reported as LoadedTree.OverrideCount.
            /// </summary>
            public int Count
                => (BarkAlbedoPng != null ? 1 : 0) + (BarkNormalPng != null ? 1 : 0) +
                   (FoliageAlbedoPng != null ? 1 : 0) + (FoliageNormalPng != null ? 1 : 0) +
                   (FoliageMaskPng != null ? 1 : 0);
        }

        /// <summary>
        /// A tree's leaf light grid: two bytes per cell (L then P), uploaded as
        /// one 3D texture. The bytes are kept beside the GPU copy so they can be
        /// read back.
        /// </summary>
        public sealed class LeafLightGrid
        {
            /// <summary>
            /// ApplyTo writes these property names, so shader code reading the grid has to use the
            /// same names.
            /// </summary>
            public const string TextureProperty = "_LeafLightGrid";
            public const string MinProperty = "_LeafLightGridMin";
            public const string InvSizeProperty = "_LeafLightGridInvSize";

            public Texture3D Texture { get; }
            public Vector3Int Dims { get; }
            public Vector3 BoundsMin { get; }
            public Vector3 BoundsSize { get; }
            /// <summary>
            /// These are the values a byte of 255 decodes to in At: channel one of the texels is
            /// scaled by LadMax and channel two by ParMax.
            /// </summary>
            public float LadMax { get; }
            public float ParMax { get; }
            /// <summary>
            /// Holds the same bytes that were uploaded to Texture, already reversed along x. At
            /// therefore reads cells in the same layout the GPU samples.
            /// </summary>
            public byte[] Texels { get; }

            public LeafLightGrid(Texture3D texture, Vector3Int dims, Vector3 boundsMin,
                Vector3 boundsSize, float ladMax, float parMax, byte[] texels)
            {
                Texture = texture;
                Dims = dims;
                BoundsMin = boundsMin;
                BoundsSize = boundsSize;
                LadMax = ladMax;
                ParMax = parMax;
                Texels = texels;
            }

            /// <summary>L and P of one cell as the texels decode, in x fastest order.</summary>
            public Vector2 At(int x, int y, int z)
            {
                // Cells are stored x fastest, then y, then z, two bytes each. For Dims 4x3x2, cell
                // (1,2,1) starts at 2*(1+4*(2+3*1)) = 42. Coordinates must lie inside Dims for the
                // index to land on that cell.
                int i = 2 * (x + Dims.x * (y + Dims.y * z));
                // A byte is mapped linearly onto 0..max. With LadMax 2, a stored 128 decodes to
                // 128/255*2 ≈ 1.004.
                return new Vector2(Texels[i] / 255f * LadMax, Texels[i + 1] / 255f * ParMax);
            }

            /// <summary>
            /// Points a MaterialPropertyBlock at this grid.
            /// </summary>
            public void ApplyTo(MaterialPropertyBlock block)
            {
                // The two decode maxima ride in the w components of the bounds vectors, so the
                // grid needs only two vectors beside the texture.
                block.SetTexture(TextureProperty, Texture);
                block.SetVector(MinProperty, new Vector4(BoundsMin.x, BoundsMin.y, BoundsMin.z, LadMax));
                // ReadLeafLightGrid accepts only boxes with every size component above zero, so
                // these reciprocals are finite for any grid it returns.
                block.SetVector(InvSizeProperty,
                    new Vector4(1f / BoundsSize.x, 1f / BoundsSize.y, 1f / BoundsSize.z, ParMax));
            }
        }

        /// <summary>
        /// Everything a load produced. Dispose destroys the objects the
        /// adapter created.
        /// </summary>
        public sealed class LoadedTree : IDisposable
        {
            public VegetationSpecies Species { get; }
            public string SpeciesId { get; }
            public string Label { get; }
            /// <summary>
            /// True only when every primitive of every LOD carried all four contract attributes
            /// with matching counts; this is the AND that LoadAsync accumulates.
            /// </summary>
            public bool UsedGlbContractAttributes { get; }
            public int OverrideCount { get; }
            /// <summary>
            /// Holds LOD 0's triangle count, not a sum over the LODs.
            /// </summary>
            public int TotalTriangles { get; }
            public int LodCount { get; }
            public LeafLightGrid LeafGrid { get; }

            /// <summary>
            /// Per-object properties carrying the leaf light grid. Null when the
            /// tree has no grid.
            /// </summary>
            public MaterialPropertyBlock PropertyBlock { get; }
            /// <summary>
            /// Holds every object the load created: textures, materials, meshes, the 3D grid
            /// texture and the species asset. The MaterialPropertyBlock is not among them.
            /// </summary>
            private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            private bool disposed;

            public LoadedTree(VegetationSpecies species, string speciesId, string label,
                bool usedContract, int overrideCount, int totalTriangles, int lodCount,
                IEnumerable<UnityEngine.Object> ownedObjects, LeafLightGrid leafGrid = null)
            {
                Species = species;
                SpeciesId = speciesId;
                Label = label;
                UsedGlbContractAttributes = usedContract;
                OverrideCount = overrideCount;
                TotalTriangles = totalTriangles;
                LodCount = lodCount;
                owned.AddRange(ownedObjects);
                LeafGrid = leafGrid;
                // The property block is built once here, so a tree without a grid leaves
                // PropertyBlock null and callers must check before applying it.
                if (leafGrid != null)
                {
                    PropertyBlock = new MaterialPropertyBlock();
                    leafGrid.ApplyTo(PropertyBlock);
                }
            }

            public void Dispose()
            {
                // The flag makes a second Dispose do nothing.
                if (disposed) return;
                disposed = true;
                // Destroys in reverse creation order, so the species and materials go before the
                // textures and meshes they reference. The null check uses Unity's object
                // comparison, which skips anything already destroyed elsewhere.
                for (int i = owned.Count - 1; i >= 0; i--)
                {
                    if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]);
                }
                owned.Clear();
            }
        }

        /// <summary>
        /// Carries material data from ExtractTexturesAndMaterials, through the vertex-colour
        /// statistics BuildContractMesh writes on LOD 0 and the edits in PrepareSurfaceMaterials,
        /// to BuildVegetationMaterials.
        /// </summary>
        private sealed class ExtractedMaterials
        {
            public Texture2D BarkAlbedo;
            public Texture2D BarkNormal;
            public Texture2D FoliageAlbedo;
            public Texture2D FoliageNormal;
            public Texture2D FoliageMask;
            /// <summary>
            /// True when the mask came from the asset or an override rather than being synthesized.
            /// It decides whether foliage normals are kept readable and whether synthesis runs at
            /// all.
            /// </summary>
            public bool FoliageMaskExplicit;
            /// <summary>
            /// Set by PrepareSurfaceMaterials whenever a mask ends up in use, explicit or
            /// synthesized. Afterwards it triggers ConvertAlphaToThickness and selects _ThickAlpha
            /// 1 and translucency 0.85.
            /// </summary>
            public bool UsedMaskContract;
            public Color BarkColor = Color.white;
            public Color FoliageColor = Color.white;
            public Color FlowerColor = Color.white;
            /// <summary>
            /// Replaced only by a normal-texture scale above zero from the matching material.
            /// </summary>
            public float BarkBumpScale = 0.45f;
            public float FoliageBumpScale = 0.25f;
            /// <summary>
            /// These roughness and specular values count only when the matching Has flag is set.
            /// Otherwise BuildVegetationMaterials uses fixed smoothness values and ignores them.
            /// </summary>
            public float BarkRoughness = 0.88f;
            public float FoliageRoughness = 0.74f;
            public float FlowerRoughness = 0.62f;
            public float BarkSpecular = 1.0f;
            public float FoliageSpecular = 1.0f;
            public float FlowerSpecular = 1.0f;
            public bool HasBarkRoughness;
            public bool HasFoliageRoughness;
            public bool HasFlowerRoughness;
            public bool HasBarkSpecular;
            public bool HasFoliageSpecular;
            public bool HasFlowerSpecular;
            /// <summary>Back-light colour from the asset, or null when the asset is silent.</summary>
            public Color? BackColor;
            /// <summary>Back-light mix from the asset, or null when the asset is silent.</summary>
            public float? BackMix;
            /// <summary>Twig tint from the asset, or null when the asset is silent.</summary>
            public Color? TwigTint;
            /// <summary>Mean per-vertex colour on the bark primitive.</summary>
            public Color MeanBarkVertexColor = Color.white;
            /// <summary>
            /// Set only when LOD 0's bark-slot vertices carried colours. It selects the mean bark
            /// colour as the twig tint fallback in PrepareSurfaceMaterials.
            /// </summary>
            public bool HasBarkVertexColor;
            /// <summary>Mean per-vertex colour on the foliage primitive.</summary>
            public Color MeanFoliageVertexColor = Color.white;
            public bool HasFoliageVertexColor;
            /// <summary>
            /// True when the flower material has a base colour texture. The flower material then
            /// samples the foliage albedo with alpha testing, and a merged material is also built.
            /// </summary>
            public bool FlowerUsesFoliageTexture;
            /// <summary>
            /// Set by LoadAsync after each mesh is built, when any LOD classified a primitive into
            /// the flower slot.
            /// </summary>
            public bool HasFlowersSubmesh;
            /// <summary>Alpha cutoff for the foliage.</summary>
            public float AlphaCutoff = DefaultAlphaCutoff;
            /// <summary>Asset-supplied mip coverage scales, 16 values, or null
            /// when the asset sends none.</summary>
            public float[]? GlbMipCoverage;
            /// <summary>The foliage textures are not the asset's own.</summary>
            public bool FoliageOverridden;
        }

        /// <summary>
        /// Loads tree GLBs into a single-variant, single-stage VegetationSpecies.
        /// lodGlbs carries one buffer per LOD.
        /// </summary>
        public static async Task<LoadedTree> LoadAsync(
            IReadOnlyList<byte[]> lodGlbs, string speciesId, string label,
            TextureOverrides? overrides = null, Shader? foliageShader = null)
        {
            // A null or empty list throws before anything is created, so the cleanup below has
            // nothing to undo in that case.
            if (lodGlbs == null || lodGlbs.Count == 0)
                throw new ArgumentException("At least one GLB is required.", nameof(lodGlbs));

            // An explicit shader wins. Shader.Find returns null for shaders not included in the
            // build, which is reported as a missing shader.
            var shader = foliageShader != null
                ? foliageShader
                : Shader.Find("Torlavex/VegetationFoliage");
            if (shader == null)
                throw new InvalidOperationException(
                    "Shader 'Torlavex/VegetationFoliage' is missing from this player.");

            // Every Unity object created during the load is appended here. On success the list is
            // handed to LoadedTree; on any exception the catch block destroys its contents.
            var owned = new List<UnityEngine.Object>();
            var lodEntries = new List<VegetationSpecies.Lod>(lodGlbs.Count);
            // The list holds at least one buffer, so LOD 0 sets this on the first iteration and it
            // is non-null after the loop; the null-forgiving uses below rely on that.
            ExtractedMaterials? matData = null;
            LeafLightGrid? leafGrid = null;

            try
            {
                // Starts true and is ANDed with each LOD's result, so one LOD without the full
                // contract turns it false.
                bool allUsedContract = true;
                // Zero-sized placeholders; LOD 0 overwrites the bounds, and the crown bounds too
                // when it has crown vertices.
                Bounds lod0Bounds = new Bounds(Vector3.zero, Vector3.zero);
                Bounds lod0CrownBounds = new Bounds(Vector3.zero, Vector3.zero);
                bool haveLod0Crown = false;
                int lod0Triangles = 0;

                for (int lodIndex = 0; lodIndex < lodGlbs.Count; lodIndex++)
                {
                    var bytes = lodGlbs[lodIndex];
                    GlbDocument doc;
                    // ParseGlb throws on a malformed buffer, which lands in the catch block below.
                    doc = ParseGlb(bytes);

                    // Each LOD gets its own importer, disposed at the end of the iteration.
                    // Textures taken from it are copied with Instantiate in LoadGlbTexture and
                    // kept in the owned list.
                    using (var gltf = new GltfImport())
                    {
                        // These settings apply to textures glTFast decodes itself. LoadGlbTexture
                        // falls back to those only when an image has no readable bufferView.
                        var settings = new ImportSettings
                        {
                            GenerateMipMaps = true,
                            TexturesReadable = true,
                            AnisotropicFilterLevel = 4,
                            DefaultMinFilterMode = GLTFast.Schema.Sampler.MinFilterMode.LinearMipmapLinear
                        };
                        var ok = await gltf.Load(bytes, null, settings);
                        if (!ok)
                            throw new InvalidOperationException(
                                $"glTFast failed to load GLB for {speciesId} LOD{lodIndex}.");

                        // Materials, textures and the leaf grid are taken from LOD 0 only.
                        // Material definitions in later LOD files are not read.
                        if (lodIndex == 0)
                        {
                            matData = ExtractTexturesAndMaterials(doc, gltf, overrides, owned);
                            leafGrid = ReadLeafLightGrid(doc, speciesId + "_" + label, owned);
                        }

                        // Crown bounds are measured and vertex-colour means are collected for LOD
                        // 0 alone; later LODs pass null and contribute only their mesh and LOD
                        // entry.
                        var (mesh, lodEntry, hasAllUsed, hasFlowersSub, meshStats, hasCrownStats) =
                            BuildContractMesh(doc, gltf,
                                $"{speciesId}_{label}_LOD{lodIndex}",
                                measureCrown: lodIndex == 0,
                                lodIndex == 0 ? matData : null);
                        owned.Add(mesh);
                        lodEntries.Add(lodEntry);
                        allUsedContract &= hasAllUsed;
                        // Any LOD with a flower-slot primitive marks the submesh, even if LOD 0
                        // had none.
                        if (hasFlowersSub && matData != null) matData.HasFlowersSubmesh = true;

                        if (lodIndex == 0)
                        {
                            lod0Bounds = mesh.bounds;
                            lod0Triangles = lodEntry.triangles;
                            if (hasCrownStats)
                            {
                                lod0CrownBounds = meshStats;
                                haveLod0Crown = true;
                            }
                        }
                    }
                }

                // Must run before PrepareSurfaceMaterials. That step makes the foliage albedo
                // non-readable, after which ComputeMipCoverage could no longer read its pixels.
                var mipScales = ResolveMipCoverage(matData);

                // May synthesize a foliage mask and sets UsedMaskContract, which the next step and
                // BuildVegetationMaterials both read.
                PrepareSurfaceMaterials(matData!, allUsedContract, owned);

                // Rewrites vertex alpha in every LOD, so all detail levels agree with the
                // _ThickAlpha setting given to the materials.
                if (matData != null && matData.UsedMaskContract)
                {
                    foreach (var l in lodEntries)
                        ConvertAlphaToThickness(l.mesh!);
                }

                var (materials, mergedMaterial) = BuildVegetationMaterials(
                    shader, speciesId, matData!, mipScales, owned);

                // Height is the top of LOD 0's bounds, at least 0.1, and the wind allowance is 4%
                // of it. A tree reaching y = 10 gets an allowance of 0.4.
                var stage = new VegetationSpecies.Stage
                {
                    lods = lodEntries,
                    materials = materials,
                    mergedMaterial = mergedMaterial,
                    bounds = lod0Bounds,
                    height = Mathf.Max(lod0Bounds.max.y, 0.1f),
                    sphereRadius = Mathf.Max(lod0Bounds.extents.magnitude, 0.1f),
                    windAllowance = 0.04f * Mathf.Max(lod0Bounds.max.y, 0.1f),
                    impostor = null
                };
                // Prefers the bounds of LOD 0's crown vertices (blue at least 0.25). The radius is
                // the larger horizontal extent, at least 0.1, so crown extents (2, 5, 3) give a
                // radius of 3.
                if (haveLod0Crown)
                {
                    stage.crownCenter = lod0CrownBounds.center;
                    stage.crownRadius = Mathf.Max(new[]
                    {
                        lod0CrownBounds.extents.x, lod0CrownBounds.extents.z, 0.1f
                    });
                }
                else
                {
                    stage.crownCenter = lod0Bounds.center;
                    stage.crownRadius = Mathf.Max(new[] {
                        lod0Bounds.extents.x, lod0Bounds.extents.z, 0.1f
                    });
                }

                // Shadow levels equal the LOD count and shadow meshes come from the last LOD. With
                // three LODs that gives 3 levels using LOD 2.
                var species = ScriptableObject.CreateInstance<VegetationSpecies>();
                species.name = $"plant-{speciesId} ({label})";
                species.key = VegetationSpecies.PlantKey(speciesId);
                species.source = "living-trees-glb:" + speciesId;
                species.growthStages = false;
                species.morphTargets = false;
                species.bloomStage = -1;
                species.switchSizes = new[] { 0.30f, 0.12f, 0.05f };
                species.shadowLevels = Mathf.Max(1, lodEntries.Count);
                species.shadowMeshLod = Mathf.Max(0, lodEntries.Count - 1);
                species.variants = new List<VegetationSpecies.Variant>
                {
                    new VegetationSpecies.Variant { stages = new List<VegetationSpecies.Stage> { stage } }
                };
                owned.Add(species);
                // The owned list passes to LoadedTree, whose Dispose becomes the only path that
                // destroys these objects after a successful load.
                return new LoadedTree(species, speciesId, label, allUsedContract,
                    overrides?.Count ?? 0, lod0Triangles, lodEntries.Count, owned, leafGrid);
            }
            catch
            {
                // Destroys whatever was created before the failure, newest first, then rethrows
                // the original exception unchanged.
                for (int i = owned.Count - 1; i >= 0; i--)
                    if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]);
                throw;
            }
        }

        /// <summary>
        /// Mipmap coverage scales, measured on the texture's own box-filtered
        /// mip chain. Index 0 is always 1. Entry d is the least factor by which
        /// mip d's alpha must be multiplied so that the share of texels above
        /// the cutoff is at least mip 0's share.
        ///
        /// Returns the Vector4[4] form materials expect. Unreadable textures
        /// return no change.
        /// </summary>
        public static Vector4[] ComputeMipCoverage(Texture2D texture, float cutoff)
        {
            // Sixteen ones: every mip keeps its alpha unscaled.
            float[] NoChange() => DefaultMipScales();

            // Returns the fraction of entries whose scaled alpha is strictly above the cutoff, and
            // 0 for an empty array. For example, 3 of 8 entries above gives 0.375.
            float ShareAbove(float[] alpha, float scale, float cut)
            {
                int wide = 0;
                for (int i = 0; i < alpha.Length; i++)
                {
                    if (alpha[i] * scale > cut) wide++;
                }
                return alpha.Length == 0 ? 0f : (float)wide / alpha.Length;
            }

            var scales = NoChange();
            // Unreadable or empty textures yield all ones rather than an exception from
            // GetPixels32.
            if (texture == null || !texture.isReadable
                || texture.width <= 0 || texture.height <= 0)
            {
                return PackMipScales(scales);
            }

            // Mip 0 in row-major order, width times height entries; only alpha is used.
            Color32[] mip0 = texture.GetPixels32(0);
            int w = texture.width, h = texture.height;
            var alpha0 = new float[w * h];
            for (int i = 0; i < alpha0.Length; i++) alpha0[i] = mip0[i].a / 255f;

            // The share above the cutoff at mip 0 is the target for every mip.
            float baseShare = ShareAbove(alpha0, 1f, cutoff);
            // When no texel of mip 0 passes the cutoff there is no coverage to preserve, so every
            // level keeps scale 1.
            if (baseShare <= 0f) return PackMipScales(scales);

            // Builds up to fifteen further levels and stops once the level is 1x1. A 256x256
            // texture reaches 1x1 at d = 8, and the entries after that stay 1.
            for (int d = 1; d < 16 && (w > 1 || h > 1); d++)
            {
                // Each dimension halves and stays at 1 once it gets there. With an odd size the
                // last column or row is not sampled: width 5 gives 2 columns, averaging columns
                // 0-1 and 2-3.
                int pw = w > 1 ? w >> 1 : 1;
                int ph = h > 1 ? h >> 1 : 1;
                var cand = new float[pw * ph];
                for (int y = 0; y < ph; y++)
                {
                    // When the height is already 1, both row indices are 0, so the 2x2 average
                    // becomes a horizontal pair average.
                    int ay = h > 1 ? y * 2 : 0;
                    int by = h > 1 ? Mathf.Min(ay + 1, h - 1) : 0;
                    for (int x = 0; x < pw; x++)
                    {
                        int ax = w > 1 ? x * 2 : 0;
                        int bx = w > 1 ? Mathf.Min(ax + 1, w - 1) : 0;
                        // A plain 2x2 box average of the previous level's alpha.
                        cand[y * pw + x] = 0.25f * (alpha0[ay * w + ax] + alpha0[ay * w + bx]
                                                  + alpha0[by * w + ax] + alpha0[by * w + bx]);
                    }
                }
                // The next iteration filters this level, not mip 0, so the chain is built level by
                // level like a box-filtered mip pyramid.
                alpha0 = cand;
                w = pw; h = ph;
                // share_above is nondecreasing in the scale, so a bisection
                // finds the least scale that keeps the base value's support.
                float lo = 0.5f, hi = 16f;
                for (int iter = 0; iter < 20; iter++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (ShareAbove(alpha0, mid, cutoff) >= baseShare) hi = mid; else lo = mid;
                }
                // Takes the upper end of the bracket, the side known to meet the target share,
                // unless the search never found one.
                scales[d] = hi;
            }
            return PackMipScales(scales);
        }

        static Vector4[] ResolveMipCoverage(ExtractedMaterials? data)
        {
            // No extracted data means no foliage texture to measure, so every level keeps scale 1.
            if (data == null) return PackMipScales(DefaultMipScales());

            // The asset's packed coverage stays authoritative while it keeps
            // its own foliage textures.
            if (!data.FoliageOverridden && data.GlbMipCoverage != null && data.GlbMipCoverage.Length == 16)
            {
                // TryReadFloatArray16 pads to sixteen entries, so the length test passes for any
                // asset array it returned.
                return PackMipScales(data.GlbMipCoverage);
            }

            if (data.FoliageAlbedo != null && data.FoliageAlbedo.isReadable)
            {
                // Measures with the final alpha cutoff, the same value the foliage material
                // receives.
                return ComputeMipCoverage(data.FoliageAlbedo, data.AlphaCutoff);
            }
            return PackMipScales(DefaultMipScales());
        }

        static float[] DefaultMipScales()
        {
            var scales = new float[16];
            for (int i = 0; i < 16; i++) scales[i] = 1f;
            return scales;
        }

        /// <summary>
        /// Packs sixteen scales into four vectors, s[0..3] first. BuildVegetationMaterials writes
        /// them as _MipCoverage0 to _MipCoverage3.
        /// </summary>
        static Vector4[] PackMipScales(float[] s) => new[]
        {
            new Vector4(s[0], s[1], s[2], s[3]),
            new Vector4(s[4], s[5], s[6], s[7]),
            new Vector4(s[8], s[9], s[10], s[11]),
            new Vector4(s[12], s[13], s[14], s[15]),
        };

        /// <summary>
        /// Bark, foliage and flower materials for the three primitive slots,
        /// plus a merged bark-and-foliage material when the flowers have no
        /// submesh of their own or share the foliage texture.
        /// </summary>
        private static (Material[] materials, Material? mergedMaterial) BuildVegetationMaterials(
            Shader shader, string speciesId, ExtractedMaterials data,
            Vector4[] mipScales, List<UnityEngine.Object> owned)
        {
            // A flat tangent-space normal and a white albedo stand in for any missing map. Both
            // are created and owned on every call, even when unused.
            var flatNormal = MakeSolidTexture(new Color(0.5f, 0.5f, 1f, 1f), linear: true,
                "FlatNormal", owned);
            var whiteAlbedo = MakeSolidTexture(Color.white, linear: false, "WhiteAlbedo", owned);
            var barkAlbedo = data.BarkAlbedo != null ? data.BarkAlbedo : whiteAlbedo;
            var barkNormal = data.BarkNormal != null ? data.BarkNormal : flatNormal;
            var leafAlbedo = data.FoliageAlbedo != null ? data.FoliageAlbedo : whiteAlbedo;
            var leafNormal = data.FoliageNormal != null ? data.FoliageNormal : flatNormal;

            // The merged material gets normal maps when either surface has one; the missing side
            // uses the flat normal.
            bool hasNormalMaps = data.BarkNormal != null || data.FoliageNormal != null;
            // Smoothness is one minus roughness, clamped to 0.04..0.65, then scaled by 0.55 plus
            // specular, clamped to 0.40..1.15. Roughness 0.88 with specular 1 gives 0.12 * 1.15 =
            // 0.138. Specular is ignored when the asset gives no roughness.
            float barkSmoothness = data.HasBarkRoughness
                ? Mathf.Clamp(1f - data.BarkRoughness, 0.04f, 0.65f)
                  * (data.HasBarkSpecular ? Mathf.Clamp(0.55f + data.BarkSpecular, 0.40f, 1.15f) : 1f)
                : 0.12f;
            // Foliage roughness 0.74 gives smoothness 0.26; without an asset value 0.25 is used.
            float leafSmoothness = data.HasFoliageRoughness
                ? Mathf.Clamp(1f - data.FoliageRoughness, 0.10f, 0.85f) : 0.25f;
            // The upper clamp reuses DefaultCrownNormalBlend, so flower smoothness cannot exceed
            // 0.75.
            float flowerSmoothness = data.HasFlowerRoughness
                ? Mathf.Clamp(1f - data.FlowerRoughness, 0.08f, DefaultCrownNormalBlend) : 0.35f;
            // Specular 0 gives 0.45 and specular 0.5 reaches the 1.0 ceiling; without an asset
            // value the share is 1.
            float rimSheen = data.HasFoliageSpecular
                ? Mathf.Clamp(0.45f + data.FoliageSpecular * 1.1f, 0.40f, 1.0f) : 1.0f;
            // Thickness alpha is switched on exactly when ConvertAlphaToThickness has rewritten
            // the meshes' vertex alpha.
            float thickAlpha = data.UsedMaskContract ? 1f : 0f;
            float translucency = data.UsedMaskContract ? 0.85f : 0.80f;

            // Settings shared by every material, all of them double sided. Each material created
            // here goes into the owned list.
            Material MakeBase(string suffix)
            {
                var m = new Material(shader) { name = $"{speciesId} ({suffix})" };
                m.SetFloat("_VegTintUV4", 1f);
                m.SetFloat("_NormalRGB", 1f);
                m.SetFloat("_ThickAlpha", thickAlpha);
                m.SetFloat("_CrownNormals", DefaultCrownNormalBlend);
                m.SetFloat("_Occlusion", 1f);
                m.SetFloat("_Translucency", translucency);
                m.SetFloat("_CanopyAboveShare", 1f);
                m.SetFloat("_CanopyAboveLow", 0f);
                m.SetFloat("_RimSheenShare", 1f);
                // Double sided.
                m.SetFloat("_Cull", 0f);
                owned.Add(m);
                return m;
            }

            // Asset values win for both. Without one, the back mix is 0.4 only when the mask was
            // synthesized, meaning UsedMaskContract is set without an explicit mask; otherwise it
            // is 0.
            Color backColor = data.BackColor ?? new Color(0.74f, 0.72f, 0.76f, 1f);
            float backMix = data.BackMix ?? (data.UsedMaskContract && !data.FoliageMaskExplicit ? 0.4f : 0f);

            var barkMat = MakeBase("bark");
            barkMat.SetTexture("_BaseMap", barkAlbedo);
            barkMat.SetColor("_BaseColor", data.BarkColor);
            barkMat.SetFloat("_Smoothness", barkSmoothness);
            // Without a bark normal map, no bump texture, keyword or flag is set, so the material
            // stays on its non-normal-mapped path.
            if (data.BarkNormal != null)
            {
                barkMat.SetTexture("_BumpMap", barkNormal);
                barkMat.SetFloat("_BumpScale", data.BarkBumpScale);
                barkMat.EnableKeyword("_NORMALMAP");
                barkMat.SetFloat("_UseNormalMap", 1f);
            }

            var leafMat = MakeBase("foliage");
            leafMat.SetTexture("_BaseMap", leafAlbedo);
            leafMat.SetColor("_BaseColor", data.FoliageColor);
            leafMat.SetFloat("_Smoothness", leafSmoothness);
            leafMat.SetFloat("_RimSheenShare", rimSheen);
            leafMat.SetColor("_BackColor", backColor);
            leafMat.SetFloat("_BackMix", backMix);
            if (data.FoliageMask != null)
            {
                leafMat.SetTexture("_MaskMap", data.FoliageMask);
            }
            // Foliage always gets alpha testing at the extracted cutoff, whether or not a mask
            // exists.
            leafMat.SetFloat("_Cutoff", data.AlphaCutoff);
            leafMat.EnableKeyword("_ALPHATEST_ON");
            for (int t = 0; t < 4; t++)
                leafMat.SetVector($"_MipCoverage{t}", mipScales[t]);
            if (data.FoliageNormal != null)
            {
                leafMat.SetTexture("_BumpMap", leafNormal);
                leafMat.SetFloat("_BumpScale", data.FoliageBumpScale);
                leafMat.EnableKeyword("_NORMALMAP");
                leafMat.SetFloat("_UseNormalMap", 1f);
            }

            // Flowers with their own base texture sample the foliage albedo and get the foliage
            // mask and cutoff. Otherwise they use white, and alpha testing stays off.
            var flowerTex = data.FlowerUsesFoliageTexture ? leafAlbedo : whiteAlbedo;
            var flowerMat = MakeBase("flowers");
            flowerMat.SetTexture("_BaseMap", flowerTex);
            flowerMat.SetColor("_BaseColor", data.FlowerColor);
            flowerMat.SetFloat("_Smoothness", flowerSmoothness);
            if (data.FlowerUsesFoliageTexture)
            {
                if (data.FoliageMask != null)
                {
                    flowerMat.SetTexture("_MaskMap", data.FoliageMask);
                }
                flowerMat.SetFloat("_Cutoff", data.AlphaCutoff);
                flowerMat.EnableKeyword("_ALPHATEST_ON");
            }

            Material? mergedMat = null;
            // The merged material is built when flowers have no submesh or share the foliage
            // texture. It carries both surfaces' maps and uses the bark bump scale for both
            // normals.
            if (!data.HasFlowersSubmesh || data.FlowerUsesFoliageTexture)
            {
                mergedMat = MakeBase("merged");
                mergedMat.EnableKeyword("_VEG_MERGED");
                mergedMat.SetFloat("_Merged", 1f);
                mergedMat.SetTexture("_BaseMap", barkAlbedo);
                mergedMat.SetColor("_BaseColor", data.BarkColor);
                mergedMat.SetTexture("_LeafMap", leafAlbedo);
                mergedMat.SetColor("_LeafColor", data.FoliageColor);
                if (data.FoliageMask != null)
                {
                    mergedMat.SetTexture("_MaskMap", data.FoliageMask);
                }
                mergedMat.SetFloat("_Cutoff", data.AlphaCutoff);
                mergedMat.SetFloat("_Smoothness", barkSmoothness);
                mergedMat.SetFloat("_LeafSmoothness", leafSmoothness);
                mergedMat.SetFloat("_RimSheenShare", rimSheen);
                mergedMat.SetColor("_BackColor", backColor);
                mergedMat.SetFloat("_BackMix", backMix);
                for (int t = 0; t < 4; t++)
                    mergedMat.SetVector($"_MipCoverage{t}", mipScales[t]);
                if (hasNormalMaps)
                {
                    mergedMat.SetTexture("_BumpMap", barkNormal);
                    mergedMat.SetTexture("_LeafBump", leafNormal);
                    mergedMat.SetFloat("_BumpScale", data.BarkBumpScale);
                    mergedMat.EnableKeyword("_NORMALMAP");
                    mergedMat.SetFloat("_UseNormalMap", 1f);
                }
            }

            // The array order matches the submesh slots BuildContractMesh writes: bark, foliage,
            // flowers.
            return (new[] { barkMat, leafMat, flowerMat }, mergedMat);
        }

        private static float SmoothStep01(float e0, float e1, float x)
        {
            // The divisor is floored at 1e-4, so equal edges give a step instead of a division by
            // zero. With edges 0.68 and 1.08, x = 0.88 gives t = 0.5 and a result of 0.5.
            float t = Mathf.Clamp01((x - e0) / Mathf.Max(e1 - e0, 1e-4f));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Maps 0..1 onto a rounded byte and clamps out-of-range input, so 0.2 becomes 51 and 1.3
        /// becomes 255.
        /// </summary>
        private static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

        /// <summary>
        /// Each pass fills every unmarked texel that touches a marked one (four neighbours) with
        /// the integer average of those neighbours. A pass reads only the previous pass's state, so
        /// fill grows one texel per pass; four passes reach four texels out. The opaque array is
        /// cloned and left untouched; pixels is rewritten in place.
        /// </summary>
        private static void DilateIntoTransparent(Color32[] pixels, bool[] opaque, int w, int h, int passes)
        {
            var work = (bool[])opaque.Clone();
            var nextMask = new bool[opaque.Length];
            var nextPix = (Color32[])pixels.Clone();
            for (int p = 0; p < passes; p++)
            {
                bool changed = false;
                Array.Copy(work, nextMask, work.Length);
                Array.Copy(pixels, nextPix, pixels.Length);
                for (int y = 0; y < h; y++)
                {
                    int row = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x;
                        if (work[i]) continue;
                        int r = 0, g = 0, bch = 0, a = 0, n = 0;
                        if (x > 0 && work[i - 1]) { var c = pixels[i - 1]; r += c.r; g += c.g; bch += c.b; a += c.a; n++; }
                        if (x + 1 < w && work[i + 1]) { var c = pixels[i + 1]; r += c.r; g += c.g; bch += c.b; a += c.a; n++; }
                        if (y > 0 && work[i - w]) { var c = pixels[i - w]; r += c.r; g += c.g; bch += c.b; a += c.a; n++; }
                        if (y + 1 < h && work[i + w]) { var c = pixels[i + w]; r += c.r; g += c.g; bch += c.b; a += c.a; n++; }
                        // A texel with no filled neighbour keeps its original colour for this
                        // pass.
                        if (n == 0) continue;
                        nextPix[i] = new Color32((byte)(r / n), (byte)(g / n), (byte)(bch / n), (byte)(a / n));
                        nextMask[i] = true;
                        changed = true;
                    }
                }
                Array.Copy(nextPix, pixels, pixels.Length);
                Array.Copy(nextMask, work, work.Length);
                // Stops early once a pass fills nothing, for instance when every texel is already
                // marked.
                if (!changed) break;
            }
        }

        private static void PrepareSurfaceMaterials(ExtractedMaterials data, bool allUsedContract, List<UnityEngine.Object> owned)
        {
            // Apply below uploads each texture and discards its CPU copy, so this method must run
            // after everything that reads pixels.
            if (data == null) return;

            // An opaque bark albedo, with every alpha at 250 or more, gets a uniform alpha of 128.
            // One with any lower alpha keeps its own alpha.
            if (data.BarkAlbedo != null && data.BarkAlbedo.isReadable)
            {
                var bp = data.BarkAlbedo.GetPixels32(0);
                bool hasT = false;
                for (int i = 0; i < bp.Length; i++) if (bp[i].a < 250) { hasT = true; break; }
                if (!hasT)
                {
                    for (int i = 0; i < bp.Length; i++) bp[i].a = 128;
                    data.BarkAlbedo.SetPixels32(bp, 0);
                }
                data.BarkAlbedo.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }

            // An explicit mask skips synthesis: the foliage textures are only finalized and the
            // mask contract is marked.
            if (data.FoliageMaskExplicit && data.FoliageMask != null)
            {
                data.UsedMaskContract = true;
                if (data.FoliageAlbedo != null && data.FoliageAlbedo.isReadable)
                    data.FoliageAlbedo.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                if (data.FoliageNormal != null && data.FoliageNormal.isReadable)
                    data.FoliageNormal.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            else if (allUsedContract && data.FoliageAlbedo != null && data.FoliageAlbedo.isReadable)
            {
                int w = data.FoliageAlbedo.width, h = data.FoliageAlbedo.height;
                var alb = data.FoliageAlbedo.GetPixels32(0);
                Color32[] nrm = null;
                // The normal map adds the radial term only when it is readable and the same size
                // as the albedo; otherwise radial stays 0 for every texel.
                if (data.FoliageNormal != null && data.FoliageNormal.isReadable &&
                    data.FoliageNormal.width == w && data.FoliageNormal.height == h)
                    nrm = data.FoliageNormal.GetPixels32(0);

                // Mean colour and a 64-bin luminance histogram over visible leaf texels, computed
                // in linear space. Texels with alpha up to 16 and texels passing the trunk test
                // are skipped.
                double sumR = 0, sumG = 0, sumB = 0; int cnt = 0;
                var histL = new int[64];
                for (int i = 0; i < alb.Length; i++)
                {
                    if (alb[i].a <= 16) continue;
                    float rr = Mathf.GammaToLinearSpace(alb[i].r / 255f);
                    float gg = Mathf.GammaToLinearSpace(alb[i].g / 255f);
                    float bb = Mathf.GammaToLinearSpace(alb[i].b / 255f);
                    float lum = 0.2126f * rr + 0.7152f * gg + 0.0722f * bb;
                    // The trunk test: linear luminance under 0.62, red above green by 0.01 and
                    // above blue by 0.03. The per-texel loop below repeats the same test.
                    if (lum < 0.62f && rr > gg + 0.01f && rr > bb + 0.03f) continue;
                    sumR += rr; sumG += gg; sumB += bb; cnt++;
                    // Luminance times 63, truncated, so luminance 0.5 lands in bin 31.
                    int bin = Mathf.Clamp((int)(lum * 63f), 0, 63);
                    histL[bin]++;
                }

                // These defaults stand when no texel qualified, for example a fully transparent
                // atlas.
                float median = 0.85f;
                Color meanLeaf = new Color(0.85f, 0.85f, 0.80f, 1f);
                if (cnt > 0)
                {
                    meanLeaf = new Color((float)(sumR / cnt), (float)(sumG / cnt), (float)(sumB / cnt), 1f);
                    // The median is the centre of the first bin where the running count reaches
                    // half. With 100 texels, the bin holding the 50th gives (i + 0.5) / 64.
                    int target = cnt / 2, acc = 0;
                    for (int i = 0; i < 64; i++)
                    {
                        acc += histL[i];
                        if (acc >= target) { median = (i + 0.5f) / 64f; break; }
                    }
                }

                if (data.HasFoliageVertexColor)
                {
                    float mr = meanLeaf.r * data.MeanFoliageVertexColor.r * data.FoliageColor.r;
                    float mg = meanLeaf.g * data.MeanFoliageVertexColor.g * data.FoliageColor.g;
                    float mb = meanLeaf.b * data.MeanFoliageVertexColor.b * data.FoliageColor.b;
                    float mLum = 0.2126f * mr + 0.7152f * mg + 0.0722f * mb;

                    // Compress the foliage colour when the combined average is too bright.
                    if (mLum > 0.18f)
                    {
                        // Brightness above 0.18 is compressed to 35% and capped at 0.26. A
                        // combined luminance of 0.30 becomes 0.222, so the foliage colour is
                        // scaled by 0.74.
                        float s = Mathf.Min(0.18f + (mLum - 0.18f) * 0.35f, 0.26f) / mLum;
                        data.FoliageColor = new Color(
                            data.FoliageColor.r * s,
                            data.FoliageColor.g * s,
                            data.FoliageColor.b * s,
                            data.FoliageColor.a);
                    }
                }

                // Twig colour precedence: the asset's twig_tint, then the mean bark vertex colour,
                // then a fixed brown. It is darkened per channel on the next line.
                Color barkTint = data.TwigTint ?? (data.HasBarkVertexColor
                    ? data.MeanBarkVertexColor
                    : new Color(0.180f, 0.150f, 0.120f, 1f));
                var twigTint = new Color(barkTint.r * 0.62f, barkTint.g * 0.58f, barkTint.b * 0.52f, 1f);
                // Foliage vertex colour times material colour, per channel and floored at 0.035.
                // The twig colour is divided by these below, and the floor keeps that quotient
                // bounded.
                float fr = Mathf.Max(data.MeanFoliageVertexColor.r * data.FoliageColor.r, 0.035f);
                float fg = Mathf.Max(data.MeanFoliageVertexColor.g * data.FoliageColor.g, 0.035f);
                float fb = Mathf.Max(data.MeanFoliageVertexColor.b * data.FoliageColor.b, 0.035f);

                var outP = new Color32[alb.Length];
                var maskPass = new bool[alb.Length];
                bool anyTrunk = false;
                for (int i = 0; i < alb.Length; i++)
                {
                    // Transparent texels get a constant mask value. Those within four texels of
                    // visible ones are later overwritten by dilation.
                    if (alb[i].a <= 16)
                    {
                        outP[i] = new Color32(115, 220, 210, 255);
                        continue;
                    }

                    maskPass[i] = true;
                    var rgb = alb[i];
                    float r = Mathf.GammaToLinearSpace(rgb.r / 255f);
                    float gC = Mathf.GammaToLinearSpace(rgb.g / 255f);
                    float b = Mathf.GammaToLinearSpace(rgb.b / 255f);
                    float lum = 0.2126f * r + 0.7152f * gC + 0.0722f * b;
                    float radial = 0f;
                    // Length of the normal's tangent-plane part: 0 for a texel facing straight
                    // out, approaching 1 at steep tilts.
                    if (nrm != null)
                    {
                        float rx = nrm[i].r / 255f * 2f - 1f;
                        float ry = nrm[i].g / 255f * 2f - 1f;
                        radial = Mathf.Sqrt(rx * rx + ry * ry);
                    }

                    // Trunk texels get a fixed mask value. With vertex colours present, their
                    // albedo becomes the twig colour scaled by 0.7 to 1.3 with brightness;
                    // luminance 0.26 gives a factor of 1.0.
                    bool isTrunk = lum < 0.62f && r > gC + 0.01f && r > b + 0.03f;
                    if (isTrunk)
                    {
                        anyTrunk = true;
                        outP[i] = new Color32(255, 184, 41, 255);
                        if (data.HasFoliageVertexColor)
                        {
                            float atten = 0.7f + 0.6f * Mathf.Clamp01(lum / 0.52f);
                            float ncr = Mathf.Clamp(twigTint.r * atten / fr, 0.02f, 1f);
                            float ncg = Mathf.Clamp(twigTint.g * atten / fg, 0.02f, 1f);
                            float ncb = Mathf.Clamp(twigTint.b * atten / fb, 0.02f, 1f);
                            alb[i] = new Color32(ToByte(Mathf.LinearToGammaSpace(ncr)),
                                                 ToByte(Mathf.LinearToGammaSpace(ncg)),
                                                 ToByte(Mathf.LinearToGammaSpace(ncb)),
                                                 alb[i].a);
                        }
                    }
                    else
                    {
                        // Leaf texels store sheen in red, occlusion in green and cut in blue. A
                        // flat texel at the median density gives about (0.24, 0.98, 0.92), written
                        // as bytes near (61, 250, 234).
                        float dens = lum / Mathf.Max(median, 0.1f);
                        float ao = Mathf.Clamp(0.82f + 0.18f * SmoothStep01(0.68f, 1.08f, dens) - 0.06f * Mathf.Clamp01(radial), 0.78f, 1f);
                        float rim = Mathf.Clamp01((radial - 0.12f) * 2.4f) * 0.5f + Mathf.Clamp01((dens - 1.02f) * 4f) * 0.5f;
                        float sheen = Mathf.Clamp(0.24f + 0.28f * rim + 0.08f * (1f - SmoothStep01(0.7f, 1.02f, dens)), 0.18f, 0.62f);
                        float cut = Mathf.Clamp(0.92f - 0.38f * rim - 0.20f * (1f - ao), 0.35f, 1f);
                        outP[i] = new Color32(ToByte(sheen), ToByte(ao), ToByte(cut), 255);
                    }
                }

                // Spreads edge values into nearby transparent texels so bilinear and mip sampling
                // near leaf borders blend toward leaf values rather than the constant.
                DilateIntoTransparent(outP, maskPass, w, h, 4);
                // The synthesized mask is linear with mips. It is made non-readable once uploaded
                // and is destroyed with the tree.
                var mask = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true, linear: true)
                {
                    name = "SynthesizedFoliageMask",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4
                };
                mask.SetPixels32(outP, 0);
                mask.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                owned.Add(mask);
                data.FoliageMask = mask;
                data.UsedMaskContract = true;

                // Only when trunk texels were recoloured: transparent texels take the dilated RGB
                // but keep their own alpha, so the cutout shape does not change.
                if (anyTrunk && data.HasFoliageVertexColor)
                {
                    var newAlb = (Color32[])alb.Clone();
                    DilateIntoTransparent(newAlb, maskPass, w, h, 4);
                    for (int i = 0; i < alb.Length; i++)
                    {
                        if (!maskPass[i])
                            alb[i] = new Color32(newAlb[i].r, newAlb[i].g, newAlb[i].b, alb[i].a);
                    }
                    // Pixels are written back only in the recolour case; Apply below finalizes the
                    // albedo either way.
                    data.FoliageAlbedo.SetPixels32(alb, 0);
                }
                data.FoliageAlbedo.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            else if (data.FoliageAlbedo != null && data.FoliageAlbedo.isReadable)
            {
                data.FoliageAlbedo.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }

            // The isReadable checks keep a texture already finalized above from being applied a
            // second time.
            if (data.FoliageNormal != null && data.FoliageNormal.isReadable)
                data.FoliageNormal.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }

        /// <summary>
        /// Builds one mesh from all glTFast meshes, reading each contract vertex
        /// attribute when present. When any primitive lacks them, the missing
        /// values are synthesized from geometry.
        /// </summary>
        private static (Mesh mesh, VegetationSpecies.Lod lod, bool usedContract, bool hasFlowersSubmesh,
                        Bounds crownBounds, bool hasCrownBounds)
            BuildContractMesh(GlbDocument doc, GltfImport gltf, string meshName,
                              bool measureCrown, ExtractedMaterials? matStats)
        {
            // A GLB with no meshes aborts the load; LoadAsync's catch then destroys everything
            // created so far.
            var gltMeshes = gltf.GetMeshes();
            if (gltMeshes == null || gltMeshes.Length == 0)
                throw new InvalidOperationException($"GLB '{meshName}' has no meshes.");

            // JSON primitives are paired with glTFast submeshes by a running counter, following
            // the primitive lists of all JSON meshes in order. Past the end of that list primObj
            // is null and the slot falls back to the submesh index.
            var prims = new JArray();
            if (doc.Root["meshes"] is JArray jsonMeshes)
                foreach (var jm in jsonMeshes)
                    if (jm?["primitives"] is JArray jp)
                        foreach (var jpr in jp) prims.Add(jpr);
            var materialsArr = doc.Root["materials"] as JArray;
            var posL = new List<Vector3>();
            var nrmL = new List<Vector3>();
            var tanL = new List<Vector4>();
            var uv0L = new List<Vector2>();
            var uv1L = new List<Vector4>();
            var uv2L = new List<Vector4>();
            var uv3L = new List<Vector4>();
            var uv4L = new List<Vector4>();
            var colL = new List<Color>();
            // One index list per slot: bark, foliage and flowers; triangles from all meshes are
            // grouped by slot.
            var subs = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
            bool allHaveCt = true;
            bool hasAnyFlowers = false;
            bool allHaveTangents = true;
            double sumBarkR = 0, sumBarkG = 0, sumBarkB = 0; int cntBark = 0;
            double sumLeafR = 0, sumLeafG = 0, sumLeafB = 0; int cntLeaf = 0;

            int primObjIndex = 0;
            for (int gi = 0; gi < gltMeshes.Length; gi++)
            {
                var gm = gltMeshes[gi];
                var verts = gm.vertices;
                var norms = gm.normals;
                var tan4 = gm.tangents;
                var gmUv0 = gm.uv;
                var gmCols = gm.colors;
                // One mesh without matching tangents turns this off for the rest of the loop, and
                // tangents are then recalculated.
                if (tan4 == null || tan4.Length != verts.Length) allHaveTangents = false;
                for (int si = 0; si < gm.subMeshCount; si++)
                {
                    var sub = gm.GetSubMesh(si);
                    var primObj = prims != null && primObjIndex < prims.Count ? prims[primObjIndex] as JObject : null;
                    primObjIndex++;
                    int slot = ClassifyPrimitiveSlot(primObj, materialsArr, si);
                    if (slot == 2) hasAnyFlowers = true;
                    int first = sub.firstVertex, count = sub.vertexCount;

                    var attrs = primObj?["attributes"] as JObject;
                    // An attribute is used only when its accessor's count equals this submesh's
                    // vertex count; any mismatch returns null and counts as missing.
                    var wind = TryReadVec4Accessor(doc, attrs, "_WIND", count);
                    var pivot = TryReadVec4Accessor(doc, attrs, "_PIVOT", count);
                    var crown = TryReadVec4Accessor(doc, attrs, "_CROWN", count);
                    var veg = TryReadVec4Accessor(doc, attrs, "_VEG_COLOR", count);
                    bool ct = wind != null && pivot != null && crown != null && veg != null;
                    if (!ct) allHaveCt = false;

                    int vOff = posL.Count;
                    for (int k = 0; k < count; k++)
                    {
                        int gv = first + k;
                        var p = verts[gv];
                        // Missing or near-zero normals become straight up, so every later
                        // normalization has a usable direction.
                        var n = norms != null && gv < norms.Length && norms[gv].sqrMagnitude > 1e-8f
                            ? norms[gv].normalized : Vector3.up;
                        posL.Add(p);
                        nrmL.Add(n);
                        if (allHaveTangents) tanL.Add(tan4[gv]);
                        uv0L.Add(gmUv0 != null && gv < gmUv0.Length ? gmUv0[gv] : Vector2.zero);
                        var vc = gmCols != null && gv < gmCols.Length ? gmCols[gv] : Color.white;
                        // UV4 carries the original glTF vertex colour, white when absent, because
                        // the vertex colour channel is taken over by contract data.
                        uv4L.Add(new Vector4(vc.r, vc.g, vc.b, vc.a));
                        // Vertex colour means are collected only for LOD 0 and only from coloured
                        // bark and foliage vertices; flower vertices are not counted.
                        if (matStats != null && gmCols != null && gv < gmCols.Length)
                        {
                            if (slot == 0) { sumBarkR += vc.r; sumBarkG += vc.g; sumBarkB += vc.b; cntBark++; }
                            else if (slot == 1) { sumLeafR += vc.r; sumLeafG += vc.g; sumLeafB += vc.b; cntLeaf++; }
                        }

                        if (ct)
                        {
                            var wv = wind![k];
                            // Wind z is cleared on bark primitives and on vertices whose contract
                            // blue is below 0.25, the trunk test used elsewhere.
                            if (slot == 0 || veg![k].z < 0.25f) wv.z = 0f;
                            uv1L.Add(wv);
                            // Pivot and crown directions are negated in x to match the positions,
                            // which come mirrored in x.
                            var pv = pivot![k]; uv2L.Add(new Vector4(-pv.x, pv.y, pv.z, pv.w));
                            var cv = crown![k];
                            var cvec = new Vector3(-cv.x, cv.y, cv.z);
                            // A zero crown direction falls back to the vertex normal; the crown's
                            // w value is kept as given.
                            cvec = cvec.sqrMagnitude > 1e-8f ? cvec.normalized : n;
                            uv3L.Add(new Vector4(cvec.x, cvec.y, cvec.z, cv.w));
                            var ov = veg![k]; colL.Add(new Color(ov.x, ov.y, ov.z, ov.w));
                        }
                        else
                        {
                            // Partial attributes are kept where present; zero wind and pivot are
                            // filled later by SynthesizeFallbackContractAttributes. The colour
                            // placeholder encodes the slot in blue (0 bark, 0.5 foliage, 1
                            // flowers), which synthesis keeps.
                            uv1L.Add(wind != null ? wind![k] : Vector4.zero);
                            if (pivot != null) { var pv = pivot[k]; uv2L.Add(new Vector4(-pv.x, pv.y, pv.z, pv.w)); }
                            else uv2L.Add(Vector4.zero);
                            uv3L.Add(new Vector4(n.x, n.y, n.z, 0f));
                            colL.Add(new Color(1f, 0f, slot == 2 ? 1.0f : slot == 1 ? 0.5f : 0f,
                                                slot == 0 ? 0f : slot == 1 ? 0.65f : 0.5f));
                        }
                    }
                    // Submesh indices point into the source mesh and are rebased onto the merged
                    // list. With first 100 and vOff 40, index 105 becomes 45.
                    var tris = gm.GetTriangles(si);
                    var indList = subs[slot];
                    for (int k = 0; k < tris.Length; k++) indList.Add(vOff + (tris[k] - first));
                }
            }
            // Stores LOD 0's vertex-colour means for PrepareSurfaceMaterials; a slot with no
            // coloured vertices keeps its white default and flag.
            if (matStats != null)
            {
                if (cntBark > 0)
                {
                    matStats.MeanBarkVertexColor = new Color((float)(sumBarkR / cntBark), (float)(sumBarkG / cntBark), (float)(sumBarkB / cntBark), 1f);
                    matStats.HasBarkVertexColor = true;
                }
                if (cntLeaf > 0)
                {
                    matStats.MeanFoliageVertexColor = new Color((float)(sumLeafR / cntLeaf), (float)(sumLeafG / cntLeaf), (float)(sumLeafB / cntLeaf), 1f);
                    matStats.HasFoliageVertexColor = true;
                }
            }

            // Runs over the whole merged mesh, including vertices of primitives that did carry the
            // attributes.
            if (!allHaveCt) SynthesizeFallbackContractAttributes(posL, nrmL, uv1L, uv2L, uv3L, colL);

            Bounds crownBounds = new Bounds();
            bool haveCrownBounds = false;
            // Crown bounds cover vertices with blue at least 0.25, the non-trunk ones, and remain
            // unset when there are none.
            if (measureCrown)
            {
                for (int i = 0; i < posL.Count; i++)
                {
                    if (colL[i].b < 0.25f) continue;
                    if (!haveCrownBounds)
                    {
                        crownBounds = new Bounds(posL[i], Vector3.zero);
                        haveCrownBounds = true;
                    }
                    else
                    {
                        crownBounds.Encapsulate(posL[i]);
                    }
                }
            }

            // 32-bit indices let merged meshes exceed 65535 vertices.
            var mesh = new Mesh { name = meshName, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(posL);
            mesh.SetNormals(nrmL);
            mesh.SetUVs(0, uv0L);
            mesh.SetUVs(1, uv1L);
            mesh.SetUVs(2, uv2L);
            mesh.SetUVs(3, uv3L);
            mesh.SetUVs(4, uv4L);
            mesh.SetColors(colL);

            // Indices regrouped contiguously per slot, one submesh each.
            int subCount = hasAnyFlowers ? 3 : 2;
            var indices = new List<int>(subs[0].Count + subs[1].Count + subs[2].Count);
            var indexStart = new int[subCount];
            var indexCount = new int[subCount];
            var baseVertex = new int[subCount];
            // Two submeshes without flowers, three with. The flower index list is empty exactly
            // when no primitive fell in that slot.
            mesh.subMeshCount = subCount;
            for (int si = 0; si < subCount; si++)
            {
                indexStart[si] = indices.Count;
                indexCount[si] = subs[si].Count;
                // Indices are already absolute in the merged vertex list, so every base vertex is
                // 0.
                baseVertex[si] = 0;
                indices.AddRange(subs[si]);
            }

            // Bounds are skipped here and computed once by RecalculateBounds after all data is
            // set.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: false);
            for (int si = 0; si < subCount; si++)
            {
                mesh.SetSubMesh(si, new SubMeshDescriptor(indexStart[si], indexCount[si], MeshTopology.Triangles),
                    MeshUpdateFlags.DontRecalculateBounds);
            }

            // Recalculating needs normals and UV0, which are already set above.
            if (allHaveTangents && tanL.Count == posL.Count) mesh.SetTangents(tanL);
            else mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var lod = new VegetationSpecies.Lod
            {
                mesh = mesh,
                indexStart = indexStart,
                indexCount = indexCount,
                baseVertex = baseVertex,
                triangles = indices.Count / 3
            };
            return (mesh, lod, allHaveCt, hasAnyFlowers, crownBounds, haveCrownBounds);
        }

        /// <summary>
        /// On mask-contract meshes, turns vertex alpha into thickness: trunk
        /// vertices with no alpha get 0.5, foliage below the crown-normal
        /// threshold gets its alpha inverted.
        /// </summary>
        private static void ConvertAlphaToThickness(Mesh mesh)
        {
            // Vertices with blue under 0.25 and zero alpha get 0.5. Blue from 0.25 up to 0.75
            // inverts alpha, so 0.65 becomes 0.35. Blue at 0.75 or above is left alone.
            if (mesh == null) return;
            var colors = mesh.colors;
            for (int i = 0; i < colors.Length; i++)
            {
                var c = colors[i];
                if (c.b < 0.25f)
                {
                    if (c.a <= 0.001f) c.a = 0.5f;
                }
                else if (c.b < DefaultCrownNormalBlend)
                {
                    c.a = 1f - Mathf.Clamp01(c.a);
                }
                colors[i] = c;
            }
            // Mesh.colors returns a copy, so the edited array has to be assigned back for the
            // change to reach the mesh.
            mesh.colors = colors;
        }

        /// <summary>
        /// Geometry-derived fallback when the contract attributes are absent.
        /// Wind and pivot are filled only where they are zero; crown normals
        /// and colour are rebuilt, keeping each vertex's blue channel.
        /// </summary>
        private static void SynthesizeFallbackContractAttributes(
            List<Vector3> positions, List<Vector3> normals,
            List<Vector4> uv1Wind, List<Vector4> uv2Pivot, List<Vector4> uv3Crown, List<Color> colors)
        {
            int count = positions.Count;
            // An empty mesh has nothing to synthesize, and the bounds below would need a first
            // position.
            if (count == 0) return;

            // Whole-mesh bounds, used for height and trunk occlusion.
            var bounds = new Bounds(positions[0], Vector3.zero);
            for (int i = 0; i < count; i++) bounds.Encapsulate(positions[i]);

            var crown = new Bounds();
            int n = 0;
            // Crown bounds come from non-trunk vertices, those with blue at least 0.25.
            for (int i = 0; i < count; i++)
            {
                if (colors[i].b < 0.25f) continue;
                if (n++ == 0) crown = new Bounds(positions[i], Vector3.zero);
                else crown.Encapsulate(positions[i]);
            }
            float height = Mathf.Max(bounds.size.y, 0.01f);
            // With fewer than a tenth of the vertices marked crown (integer division: 25 vertices
            // need 2), the crown becomes the top 60% of the whole bounds.
            if (n < count / 10)
            {
                crown = bounds;
                crown.SetMinMax(new Vector3(bounds.min.x, bounds.min.y + height * 0.40f, bounds.min.z), bounds.max);
            }

            var center = crown.center;
            // Extents are floored at 0.05 so the divisions below stay finite on flat crowns.
            var ext = Vector3.Max(crown.extents, Vector3.one * 0.05f);
            float horizR = Mathf.Max(new[] { ext.x, ext.z, 0.05f });

            for (int i = 0; i < count; i++)
            {
                var p = positions[i];
                float b = colors[i].b;
                bool trunk = b < 0.25f;
                // r3 is the position in crown-ellipsoid units: 1 on the box's half-extent in each
                // axis, clamped to 0..1 for the shell term.
                var r3 = new Vector3((p.x - center.x) / ext.x,
                                     (p.y - center.y) / ext.y,
                                     (p.z - center.z) / ext.z);
                float sph = Mathf.Clamp01(r3.magnitude);
                float up = Mathf.Clamp01(r3.y * 0.5f + 0.5f);
                float height01 = Mathf.Clamp01((p.y - bounds.min.y) / height);
                float radius01 = Mathf.Clamp01(new Vector2(p.x - center.x, p.z - center.z).magnitude / horizR);
                // Hashes of half-unit cells and of roughly 1.43-unit cells, the second offset by
                // 17 so the two values differ. Vertices in the same cell share a value.
                float rnd = SpatialHash(new Vector3(
                    Mathf.Floor(p.x * 2f), Mathf.Floor(p.y * 2f), Mathf.Floor(p.z * 2f)));
                float rnd2 = SpatialHash(new Vector3(
                    Mathf.Floor(p.x * 0.7f), Mathf.Floor(p.y * 0.7f), Mathf.Floor(p.z * 0.7f)) + Vector3.one * 17f);

                // Only all-zero wind is replaced. Trunk vertices get z 0 and a reduced radius,
                // while foliage gets z 1 and a radius of at least 0.35.
                if (uv1Wind[i] == Vector4.zero)
                    uv1Wind[i] = trunk ? new Vector4(height01, radius01 * 0.6f, 0f, rnd2)
                                       : new Vector4(height01, Mathf.Max(radius01, 0.35f), 1f, rnd2);

                // Trunk vertices near the axis (radius01 under 0.2) get the full height in w; the
                // rest get 60% of the horizontal crown radius, at least 0.1. A radius of 2 gives
                // 1.2.
                if (uv2Pivot[i] == Vector4.zero)
                    uv2Pivot[i] = new Vector4(0f, 0f, 0f, trunk && radius01 < 0.2f ? height : Mathf.Max(horizR * 0.6f, 0.1f));

                // Dividing r3 by the extents a second time gives the gradient of the crown
                // ellipsoid, its outward surface normal; trunk vertices keep their mesh normal.
                var ce = new Vector3(r3.x / ext.x, r3.y / ext.y, r3.z / ext.z);
                var cn = trunk || ce.sqrMagnitude < 1e-8f ? normals[i] : ce.normalized;
                uv3Crown[i] = new Vector4(cn.x, cn.y, cn.z, 0f);

                // Trunk occlusion rises from 0.7 at the base to 1 at 0.6 units up. Foliage runs
                // from 0.42 at the crown centre to 1 at its shell and is darkened to 80% at the
                // bottom: sph 0.5 with up 0.5 gives 0.565 * 0.9 ≈ 0.51.
                float ao = trunk ? Mathf.Lerp(0.7f, 1f, Mathf.Clamp01((p.y - bounds.min.y) / 0.60f))
                                 : Mathf.Clamp(Mathf.Lerp(0.42f, 1f, sph * sph) * Mathf.Lerp(0.8f, 1f, up), 0.42f, 1f);
                // This alpha is what ConvertAlphaToThickness later reads: 0 for trunk, 0.5 for
                // blue at or above 0.75, 0.65 otherwise.
                float cut = trunk ? 0f : b >= DefaultCrownNormalBlend ? 0.5f : 0.65f;
                colors[i] = new Color(ao, rnd, b, cut);
            }
        }

        private static float SpatialHash(Vector3 cell)
        {
            // The fractional part of a scaled sine, giving a value in 0..1 that depends only on
            // the cell.
            float s = Mathf.Sin(Vector3.Dot(cell, new Vector3(12.9898f, 78.233f, 37.719f))) * 43758.5469f;
            return s - Mathf.Floor(s);
        }

        /// <summary>
        /// Keywords in the material name are checked in order: flower words first, then foliage
        /// words or MASK alpha mode, then bark words. A name such as "leaf_flower" therefore goes
        /// to slot 2.
        /// </summary>
        private static int ClassifyPrimitiveSlot(JObject? primObj, JArray? materials, int fallbackSubmesh)
        {
            if (primObj != null && primObj["material"] != null)
            {
                int mi = primObj["material"]!.Value<int>();
                if (materials != null && mi >= 0 && mi < materials.Count &&
                    materials[mi] is JObject mat)
                {
                    string name = (mat["name"]?.Value<string>() ?? "").ToLowerInvariant();
                    string alphaMode = (mat["alphaMode"]?.Value<string>() ?? "").ToUpperInvariant();
                    if (name.Contains("flower") || name.Contains("blossom") || name.Contains("fruit")) return 2;
                    if (name.Contains("foliage") || name.Contains("leaf") || name.Contains("leaves") ||
                        alphaMode == "MASK") return 1;
                    if (name.Contains("bark") || name.Contains("wood") || name.Contains("trunk")) return 0;
                    return Mathf.Clamp(mi, 0, 2);
                }
                // Reached when the material index is out of range; indices 0
                // to 2 are then taken as the slot itself.
                if (mi >= 0 && mi <= 2) return mi;
            }
            // A primitive with no material uses its submesh index, clamped, so submesh 5 lands in
            // slot 2.
            return Mathf.Clamp(fallbackSubmesh, 0, 2);
        }

        private static ExtractedMaterials ExtractTexturesAndMaterials(
            GlbDocument doc, GltfImport gltf, TextureOverrides? overrides, List<UnityEngine.Object> owned)
        {
            var data = new ExtractedMaterials();
            var root = doc.Root;

            // Asset-level contract values are read first; a foliage material's own alphaCutoff and
            // mip_coverage are applied after them.
            var tc = root["asset"]?["extras"]?["tree_contract"] as JObject;
            if (tc?["alpha_cutoff"] != null) data.AlphaCutoff = tc["alpha_cutoff"]!.Value<float>();
            data.GlbMipCoverage = TryReadFloatArray16(tc?["mip_coverage"] as JArray);

            var gltMats = root["materials"] as JArray;

            if (gltMats != null)
            {
                // When several materials share a slot, colours and factors come from the last one,
                // while textures come from the first one that has them.
                for (int mi = 0; mi < gltMats.Count; mi++)
                {
                    var mat = gltMats[mi] as JObject;
                    if (mat == null) continue;
                    int slot = ClassifyMaterialSlot(mat, mi);
                    var pbr = mat["pbrMetallicRoughness"] as JObject;
                    var baseColorArr = pbr?["baseColorFactor"] as JArray;
                    var col = ReadColor(baseColorArr, Color.white);
                    int baseTex = pbr?["baseColorTexture"]?["index"]?.Value<int>() ?? -1;
                    int normTex = mat["normalTexture"]?["index"]?.Value<int>() ?? -1;
                    // -1 marks an absent scale; only positive scales replace the bump defaults.
                    float normScale = mat["normalTexture"]?["scale"]?.Value<float>() ?? -1f;
                    var rough = pbr?["roughnessFactor"];
                    var spec = mat["extensions"]?["KHR_materials_specular"]?["specularFactor"];

                    if (slot == 0)
                    {
                        data.BarkColor = col;
                        if (normScale > 0f) data.BarkBumpScale = normScale;
                        if (rough != null) { data.BarkRoughness = rough.Value<float>(); data.HasBarkRoughness = true; }
                        if (spec != null) { data.BarkSpecular = spec.Value<float>(); data.HasBarkSpecular = true; }
                        // The bark albedo is loaded readable so PrepareSurfaceMaterials can
                        // inspect its alpha; the bark normal is not read on the CPU.
                        if (data.BarkAlbedo == null && baseTex >= 0)
                            data.BarkAlbedo = LoadGlbTexture(doc, gltf, baseTex, linear: false, repeat: true, readable: true,
                                $"BarkAlbedo", owned);
                        if (data.BarkNormal == null && normTex >= 0)
                            data.BarkNormal = LoadGlbTexture(doc, gltf, normTex, linear: true, repeat: true, readable: false, "BarkNormal", owned);
                    }
                    else if (slot == 1)
                    {
                        data.FoliageColor = col;
                        // Overrides any tree_contract cutoff read above.
                        if (mat["alphaCutoff"] != null) data.AlphaCutoff = mat["alphaCutoff"]!.Value<float>();
                        if (normScale > 0f) data.FoliageBumpScale = normScale;
                        if (rough != null) { data.FoliageRoughness = rough.Value<float>(); data.HasFoliageRoughness = true; }
                        if (spec != null) { data.FoliageSpecular = spec.Value<float>(); data.HasFoliageSpecular = true; }

                        // Per-material extras: mip coverage, back light, twig
                        // tint and the mask texture, falling back to a texture
                        // found by image name.
                        var extras = mat["extras"] as JObject;
                        // Material-level coverage is used only when the asset-level tree_contract
                        // gave none.
                        if (data.GlbMipCoverage == null) data.GlbMipCoverage = TryReadFloatArray16(extras?["mip_coverage"] as JArray);
                        var backArr = extras?["back_color"] as JArray;
                        if (backArr != null) data.BackColor = ReadColor(backArr, Color.white);
                        if (extras?["back_mix"] != null) data.BackMix = extras["back_mix"]!.Value<float>();
                        var twigArr = extras?["twig_tint"] as JArray;
                        if (twigArr != null) data.TwigTint = ReadColor(twigArr, Color.white);
                        // The mask index is sought in mask_texture, then maskTexture, then through
                        // an image name containing one of the listed words; -1 means none was
                        // found.
                        int maskRef = extras?["mask_texture"]?["index"]?.Value<int>()
                                   ?? extras?["maskTexture"]?["index"]?.Value<int>()
                                   ?? FindNamedTextureIndex(root, "foliage_mask", "foliage_atlas_mask", "leaf_mask");
                        if (data.FoliageMask == null && maskRef >= 0)
                        {
                            data.FoliageMask = LoadGlbTexture(doc, gltf, maskRef, linear: true, repeat: false,
                                                              readable: false, "FoliageMask", owned);
                            // The mask counts as explicit only if it actually loaded.
                            if (data.FoliageMask != null) data.FoliageMaskExplicit = true;
                        }

                        if (data.FoliageAlbedo == null && baseTex >= 0)
                        {
                            // Kept readable for mip coverage measurement and mask synthesis, both
                            // of which read its pixels.
                            data.FoliageAlbedo = LoadGlbTexture(doc, gltf, baseTex, linear: false, repeat: false, readable: true,
                                "FoliageAlbedo", owned);
                        }
                        if (data.FoliageNormal == null && normTex >= 0)
                        {
                            // The foliage normal is readable only when no explicit mask exists,
                            // because only mask synthesis reads its pixels.
                            data.FoliageNormal = LoadGlbTexture(doc, gltf, normTex, linear: true, repeat: false,
                                                                readable: !data.FoliageMaskExplicit,
                                                                "FoliageNormal", owned);
                        }
                    }
                    else if (slot == 2)
                    {
                        data.FlowerColor = col;
                        data.FlowerUsesFoliageTexture = baseTex >= 0;
                        if (rough != null) { data.FlowerRoughness = rough.Value<float>(); data.HasFlowerRoughness = true; }
                        if (spec != null) { data.FlowerSpecular = spec.Value<float>(); data.HasFlowerSpecular = true; }
                    }
                }
            }

            // Overrides replace fields after the asset has been read. Replaced asset textures stay
            // in the owned list and are destroyed with the tree.
            if (overrides != null)
            {
                if (overrides.BarkAlbedoPng != null)
                    data.BarkAlbedo = DecodePngTexture(overrides.BarkAlbedoPng, linear: false, repeat: true, readable: true, $"OverrideBarkAlbedo", owned);
                if (overrides.BarkNormalPng != null)
                    data.BarkNormal = DecodePngTexture(overrides.BarkNormalPng, linear: true, repeat: true, readable: false, $"OverrideBarkNormal", owned);
                if (overrides.FoliageAlbedoPng != null)
                {
                    data.FoliageAlbedo = DecodePngTexture(overrides.FoliageAlbedoPng, linear: false, repeat: false, readable: true, $"OverrideFoliageAlbedo", owned);
                    // Marks the foliage as replaced, so ResolveMipCoverage measures the override
                    // instead of trusting the asset's coverage numbers.
                    data.FoliageOverridden = true;
                }
                if (overrides.FoliageNormalPng != null)
                    data.FoliageNormal = DecodePngTexture(overrides.FoliageNormalPng, linear: true, repeat: false,
                                                          readable: !data.FoliageMaskExplicit && overrides.FoliageMaskPng == null,
                                                          $"OverrideFoliageNormal", owned);
                if (overrides.FoliageMaskPng != null)
                {
                    data.FoliageMask = DecodePngTexture(overrides.FoliageMaskPng, linear: true, repeat: false, readable: false,
                                                        $"OverrideFoliageMask", owned);
                    data.FoliageMaskExplicit = true;
                }
            }

            return data;
        }

        /// <summary>
        /// Applies the same keyword rules as ClassifyPrimitiveSlot, so a primitive's geometry lands
        /// in the slot whose material data was read. An unmatched index is clamped, so material 7
        /// is treated as flowers.
        /// </summary>
        private static int ClassifyMaterialSlot(JObject mat, int index)
        {
            string name = (mat["name"]?.Value<string>() ?? "").ToLowerInvariant();
            string alphaMode = (mat["alphaMode"]?.Value<string>() ?? "").ToUpperInvariant();
            if (name.Contains("flower") || name.Contains("blossom") || name.Contains("fruit")) return 2;
            if (name.Contains("foliage") || name.Contains("leaf") || name.Contains("leaves") ||
                alphaMode == "MASK") return 1;
            if (name.Contains("bark") || name.Contains("wood") || name.Contains("trunk")) return 0;
            return Mathf.Clamp(index, 0, 2);
        }

        /// <summary>
        /// Returns the first texture whose source image name contains any of the given words, or
        /// -1. Image names are lowercased, so the words must be lowercase.
        /// </summary>
        private static int FindNamedTextureIndex(JObject root, params string[] names)
        {
            var tex = root?["textures"] as JArray;
            var images = root?["images"] as JArray;
            if (tex == null || images == null) return -1;
            for (int ti = 0; ti < tex.Count; ti++)
            {
                var t = tex[ti] as JObject;
                int src = t?["source"]?.Value<int>() ?? -1;
                if (src < 0 || src >= images.Count || !(images[src] is JObject im)) continue;
                string nm = (im["name"]?.Value<string>() ?? "").ToLowerInvariant();
                for (int ni = 0; ni < names.Length; ni++)
                    if (nm.Contains(names[ni])) return ti;
            }
            return -1;
        }

        /// <summary>
        /// Prefers the image's raw bytes from its bufferView, decoded with the requested colour
        /// space and readability. Otherwise it copies glTFast's texture, whose format and
        /// readability are kept; only wrap, filter and anisotropy are set on the copy.
        /// </summary>
        private static Texture2D? LoadGlbTexture(GlbDocument doc, GltfImport gltf,
            int texIndex, bool linear, bool repeat, bool readable, string texName, List<UnityEngine.Object> owned)
        {
            var texObj = doc.Root["textures"]?[texIndex] as JObject;
            int imgIdx = texObj?["source"]?.Value<int>() ?? -1;
            if (imgIdx >= 0)
            {
                var img = doc.Root["images"]?[imgIdx] as JObject;
                if (img != null && img["bufferView"] != null)
                {
                    int bvIdx = img["bufferView"]!.Value<int>();
                    var bv = doc.Root["bufferViews"]?[bvIdx] as JObject;
                    if (bv != null)
                    {
                        int off = bv["byteOffset"]?.Value<int>() ?? 0;
                        int len = bv["byteLength"]?.Value<int>() ?? 0;
                        // The view must lie inside the BIN chunk; otherwise the glTFast fallback
                        // below is used.
                        if (len > 0 && off >= 0 && off + len <= doc.BinLength)
                        {
                            var pngBytes = new byte[len];
                            Buffer.BlockCopy(doc.Bin, doc.BinOffset + off, pngBytes, 0, len);
                            return DecodePngTexture(pngBytes, linear, repeat, readable, texName, owned);
                        }
                    }
                }
            }

            var gltTex = gltf.GetTexture(texIndex);
            // Null when neither source yields a texture; callers keep their fallback texture or
            // default.
            if (gltTex == null) return null;
            var dup = UnityEngine.Object.Instantiate(gltTex);
            dup.name = texName;
            dup.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            dup.filterMode = FilterMode.Trilinear;
            dup.anisoLevel = 4;
            owned.Add(dup);
            return dup;
        }

        private static Texture2D DecodePngTexture(byte[] pngBytes, bool linear, bool repeat, bool readable, string texName, List<UnityEngine.Object> owned)
        {
            // LoadImage replaces the 2x2 placeholder with the decoded image's size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
            {
                name = texName,
                wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            // On failure the texture is destroyed here, before it can join the owned list, and the
            // exception aborts the load.
            if (!tex.LoadImage(pngBytes, markNonReadable: !readable))
            {
                UnityEngine.Object.Destroy(tex);
                throw new InvalidOperationException($"Failed to decode PNG texture '{texName}'.");
            }
            owned.Add(tex);
            return tex;
        }

        private static Texture2D MakeSolidTexture(Color color, bool linear, string texName, List<UnityEngine.Object> owned)
        {
            // One texel, no mips, made non-readable after upload.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false, linear: linear) { name = texName };
            tex.SetPixel(0, 0, color);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            owned.Add(tex);
            return tex;
        }

        private static Color ReadColor(JArray? arr, Color fallback)
        {
            // Fewer than three entries returns the fallback; a missing fourth entry gives alpha 1.
            // Values are not clamped.
            if (arr == null || arr.Count < 3) return fallback;
            return new Color(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(),
                             arr.Count >= 4 ? arr[3].Value<float>() : 1f);
        }

        /// <summary>
        /// Up to sixteen factors from an asset, padded with 1, or null when absent.
        /// </summary>
        private static float[]? TryReadFloatArray16(JArray? arr)
        {
            // Entries beyond sixteen are ignored, so four values give four scales followed by
            // twelve ones.
            if (arr == null || arr.Count == 0) return null;
            var s = DefaultMipScales();
            int n = Mathf.Min(arr.Count, 16);
            for (int i = 0; i < n; i++) s[i] = arr[i].Value<float>();
            return s;
        }

        private static Vector4[]? TryReadVec4Accessor(GlbDocument doc, JObject? attrs, string name, int expectedCount)
        {
            if (attrs == null || attrs[name] == null) return null;
            int accIdx = attrs[name]!.Value<int>();
            var acc = doc.Root["accessors"]?[accIdx] as JObject;
            if (acc == null) return null;

            int count = acc["count"]?.Value<int>() ?? 0;
            int compType = acc["componentType"]?.Value<int>() ?? 0;
            string type = acc["type"]?.Value<string>() ?? "";
            // Any mismatch in count, component type 5126 or VEC4 type returns null, which
            // BuildContractMesh treats as a missing attribute.
            if (count != expectedCount || compType != 5126 || type != "VEC4") return null;

            int bvIdx = acc["bufferView"]?.Value<int>() ?? -1;
            var bv = doc.Root["bufferViews"]?[bvIdx] as JObject;
            if (bv == null) return null;
            int bvOff = bv["byteOffset"]?.Value<int>() ?? 0;
            int accOff = acc["byteOffset"]?.Value<int>() ?? 0;
            // A missing stride means tightly packed 16-byte elements; a smaller stride is raised
            // to 16.
            int stride = bv["byteStride"]?.Value<int>() ?? 16;
            if (stride < 16) stride = 16;

            int src = doc.BinOffset + bvOff + accOff;
            // End of the last element. Both ends must lie inside the BIN chunk, so 100 elements at
            // stride 16 need 1600 bytes from src.
            int end = src + (count - 1) * stride + 16;
            if (count > 0 && (src < doc.BinOffset || end > doc.BinOffset + doc.BinLength)) return null;

            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                int p = src + i * stride;
                result[i] = new Vector4(BitConverter.ToSingle(doc.Bin, p),
                                        BitConverter.ToSingle(doc.Bin, p + 4),
                                        BitConverter.ToSingle(doc.Bin, p + 8),
                                        BitConverter.ToSingle(doc.Bin, p + 12));
            }
            return result;
        }

        /// <summary>
        /// Reads the leaf_light_grid entry from the asset extras, if this file
        /// carries one. Returns null when there is none, and when there is one
        /// that cannot be used: the problem is logged and the load goes on,
        /// because the grid is optional. The texels come from the BIN chunk
        /// ParseGlb already holds.
        /// </summary>
        private static LeafLightGrid? ReadLeafLightGrid(GlbDocument doc, string name,
            List<UnityEngine.Object> owned)
        {
            // Logs why the grid was left out and returns null; the load itself continues.
            LeafLightGrid? Skip(string why)
            {
                Debug.LogWarning(
                    $"TreeGlbAdapter: {name}: leaf_light_grid left out: {why}.");
                return null;
            }

            var entry = doc.Root["asset"]?["extras"]?["leaf_light_grid"] as JObject;
            // A file with no grid entry returns null without a warning.
            if (entry == null) return null;

            if ((entry["version"]?.Value<int>() ?? 0) != 1)
                return Skip($"version {entry["version"]?.Value<int>() ?? 0}, "
                          + "this adapter reads 1");

            var jDims = entry["dims"] as JArray;
            var jMin = entry["min"] as JArray;
            var jMax = entry["max"] as JArray;
            if (jDims == null || jDims.Count != 3 ||
                jMin == null || jMin.Count != 3 ||
                jMax == null || jMax.Count != 3)
                return Skip("dims, min and max need 3 numbers each");

            int dx = jDims[0].Value<int>(), dy = jDims[1].Value<int>(), dz = jDims[2].Value<int>();
            // Each dimension must be 1 to 256 cells.
            if (dx < 1 || dy < 1 || dz < 1 || dx > 256 || dy > 256 || dz > 256)
                return Skip($"dims {dx}x{dy}x{dz} outside 1..256");

            var gMin = new Vector3(jMin[0].Value<float>(), jMin[1].Value<float>(), jMin[2].Value<float>());
            var gMax = new Vector3(jMax[0].Value<float>(), jMax[1].Value<float>(), jMax[2].Value<float>());
            var size = gMax - gMin;
            // The negated test also rejects NaN sizes.
            if (!(size.x > 0f && size.y > 0f && size.z > 0f))
                return Skip($"empty box {gMin} to {gMax}");

            float ladMax = entry["lad_max"]?.Value<float>() ?? 0f;
            float parMax = entry["par_max"]?.Value<float>() ?? 0f;
            if (!(ladMax > 0f && parMax > 0f))
                return Skip($"lad_max {ladMax} and par_max {parMax} must be above 0");

            // The texels must sit in a bufferView of the BIN chunk.
            int bv = entry["bufferView"]?.Value<int>() ?? -1;
            var bufferViews = doc.Root["bufferViews"] as JArray;
            if (bufferViews == null || bv < 0 || bv >= bufferViews.Count ||
                !(bufferViews[bv] is JObject bvObj))
                return Skip($"no bufferView {bv}");

            // Two bytes per cell, so a 16x8x4 grid needs exactly 1024 bytes.
            int expected = dx * dy * dz * 2;
            int len = bvObj["byteLength"]?.Value<int>() ?? 0;
            int off = doc.BinOffset + (bvObj["byteOffset"]?.Value<int>() ?? 0);
            if (len != expected)
                return Skip($"bufferView {bv} holds {len} bytes, {dx}x{dy}x{dz} cells need {expected}");
            if (off < doc.BinOffset || off + len > doc.BinOffset + doc.BinLength)
                return Skip($"bufferView {bv} runs past the BIN chunk");

            // Two bytes a cell, x fastest. Each row is reversed along x to
            // match the mirrored X axis of the mesh.
            var texels = new byte[len];
            for (int iz = 0; iz < dz; iz++)
            {
                for (int iy = 0; iy < dy; iy++)
                {
                    for (int ix = 0; ix < dx; ix++)
                    {
                        // Reads each row back to front: with dx 4, destination column 0 takes
                        // source column 3.
                        int src = off + 2 * (dx - 1 - ix + dx * (iy + dy * iz));
                        int dst = 2 * (ix + dx * (iy + dy * iz));
                        texels[dst] = doc.Bin[src];
                        texels[dst + 1] = doc.Bin[src + 1];
                    }
                }
            }

            // Two 8-bit normalized channels per texel, L in red and P in green, matching the byte
            // pairs.
            var tex = new Texture3D(dx, dy, dz, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8_UNorm,
                UnityEngine.Experimental.Rendering.TextureCreationFlags.None)
            {
                name = name + "_LeafLightGrid",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // SetPixelData rather than SetPixels: the block is two bytes a cell.
            tex.SetPixelData(texels, 0);
            // No mip chain is generated for the grid.
            tex.Apply(updateMipmaps: false);
            owned.Add(tex);

            // Mirrored across X, like the pivot and crown attributes of the mesh.
            var boundsMin = new Vector3(-gMax.x, gMin.y, gMin.z);
            return new LeafLightGrid(tex, new Vector3Int(dx, dy, dz), boundsMin, size, ladMax, parMax, texels);
        }

        /// <summary>
        /// Bin is the whole GLB buffer and BinOffset points at the BIN chunk's data. BinLength
        /// stays 0 when there is no BIN chunk, so every range check on it fails.
        /// </summary>
        private sealed class GlbDocument
        {
            public JObject Root;
            public byte[] Bin;
            public int BinOffset;
            public int BinLength;
        }

        private static GlbDocument ParseGlb(byte[] bytes)
        {
            // 20 bytes cover the 12-byte header plus one chunk header.
            if (bytes == null || bytes.Length < 20)
                throw new InvalidOperationException("GLB buffer is too small.");
            uint magic = BitConverter.ToUInt32(bytes, 0);
            uint version = BitConverter.ToUInt32(bytes, 4);
            if (magic != GlbMagic || version != 2)
                throw new InvalidOperationException($"Not a glTF 2.0 binary (.glb) file (magic=0x{magic:X8}, version={version}).");

            int offset = 12;
            JObject? json = null;
            int binOffset = 0, binLength = 0;
            // Walks the chunks one after another until fewer than 8 bytes remain.
            while (offset + 8 <= bytes.Length)
            {
                int chunkLen = (int)BitConverter.ToUInt32(bytes, offset);
                uint chunkType = BitConverter.ToUInt32(bytes, offset + 4);
                int dataStart = offset + 8;
                // Lengths above int.MaxValue turn negative in the cast and are rejected along with
                // overruns.
                if (chunkLen < 0 || dataStart + chunkLen > bytes.Length)
                    throw new InvalidOperationException("Corrupt GLB chunk length.");
                // A repeated JSON or BIN chunk replaces the earlier one, so the last of each kind
                // wins.
                if (chunkType == ChunkJson)
                {
                    json = JObject.Parse(Encoding.UTF8.GetString(bytes, dataStart, chunkLen));
                }
                else if (chunkType == ChunkBin)
                {
                    binOffset = dataStart;
                    binLength = chunkLen;
                }
                offset = dataStart + chunkLen;
            }
            if (json == null) throw new InvalidOperationException("GLB has no JSON chunk.");
            return new GlbDocument { Root = json, Bin = bytes, BinOffset = binOffset, BinLength = binLength };
        }
    }
}
