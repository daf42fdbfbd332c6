/*
 * Serialized data for one tree species: variants with staged meshes and impostors, shared
 * materials, where the species came from, and colour recipes. ColorForm and LeafPalette pack their
 * colours into Vector4 arrays for shaders, and LeafPalette writes its array into a material's
 * properties.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Torlavex.Vegetation
{
    [CreateAssetMenu(menuName = "Torlavex/Tree Species")]
    public sealed class TreeSpeciesAsset : ScriptableObject
    {
        public string speciesId;
        public TreeVariant[] variants;
        public TreeMaterials materials;
        public TreeProvenance provenance;
        public LeafPalette[] leafPalettes;
        public float canopyAboveLow;
        public ColorForm[] colorForms;
        public Vector2[] colorFormShares;
        public float canopyAboveShare = 1f;
        public float rimSheenShare = 1f;
    }

    /// <summary>One colouring recipe: two change colours and a back colour, which
    /// counts only when its alpha is above zero.</summary>
    [Serializable]
    public sealed class ColorForm
    {
        public string id;
        public Color change;
        public Color secondChange;
        public Color back;

        /// <summary>
        /// Always returns seven vectors, and the last four are zero.
        /// </summary>
        public Vector4[] Values()
        {
            // Only the back colour is converted to linear; change and secondChange go in as stored
            // through Color's implicit conversion to Vector4, alpha included.
            Color b = back.linear;
            // A back with zero alpha gives a zero vector, and any other back gets w = 1 whatever
            // its alpha.
            var backValue = this.back.a > 0f
                ? new Vector4(b.r, b.g, b.b, 1f)
                : Vector4.zero;
            return new Vector4[] { change, secondChange, backValue, Vector4.zero,
                           Vector4.zero, Vector4.zero, Vector4.zero };
        }
    }

    /// <summary>One tree's leaf colours, with stripeFrom for where the stripes start
    /// and leafWidth for the leaf width scale.</summary>
    [Serializable]
    public sealed class LeafPalette
    {
        public string id;
        public Color top;
        public Color young;
        public Color old;
        public Color petiole;
        public Color stripe;
        public float stripeFrom = 2f;
        public Color farTop;
        public float leafWidth = 1f;
        public Color back;

        /// <summary>
        /// Values and MaterialProperties must keep the same length and order, because entry i of
        /// one is written into property i of the other.
        /// </summary>
        public void SetOn(Material material)
        {
            material.SetFloat("_LeafPalette", 1f);
            var values = Values();
            for (int i = 0; i < values.Length; i++)
            {
                material.SetVector(MaterialProperties[i], values[i]);
            }
        }

        /// <summary>
        /// Two alphas carry other data. Top's w holds leafWidth and stripe's w holds stripeFrom, so
        /// top (0.2, 0.5, 0.1) with leafWidth 1.2 becomes (0.2, 0.5, 0.1, 1.2); the other colours
        /// keep their own alpha.
        /// </summary>
        public Vector4[] Values() => new[]
        {
            new Vector4(top.r, top.g, top.b, leafWidth),
            (Vector4)young,
            (Vector4)old,
            (Vector4)petiole,
            new Vector4(stripe.r, stripe.g, stripe.b, stripeFrom),
            (Vector4)farTop,
            (Vector4)back,
        };

        /// <summary>The shader's properties, in Values() order.</summary>
        public static readonly string[] MaterialProperties =
        {
            "_PalTop", "_PalYoung", "_PalOld", "_PalPetiole", "_PalStripe",
            "_PalFarTop", "_PalBack",
        };
    }

    [Serializable]
    public sealed class TreeVariant
    {
        public int seed;
        public TreeStage[] stages;
    }

    [Serializable]
    public sealed class TreeStage
    {
        public Mesh[] lods;
        public float height;
        public float crownRadius;
        public Vector3 crownCenter;
        public float authoredHeight;
        public float envelopeRadius;
        public float windAllowance;
        public TreeImpostor impostor;
        public Mesh impostorSource;
        public Mesh realNear;
    }

    [Serializable]
    public sealed class TreeImpostor
    {
        public Texture2D color;
        public Texture2D normal;
        public int frames;
    }

    [Serializable]
    public sealed class TreeMaterials
    {
        public Material bark;
        public Material foliage;
        /// <summary>
        /// Assets saved while the field was named "flowers" still load into flower.
        /// </summary>
        [FormerlySerializedAs("flowers")]
        public Material flower;
    }

    [Serializable]
    public sealed class TreeProvenance
    {
        public string presetFile;
        public string presetHash;
        public int[] seeds;
        public string[] textureSources;
        public string crownEnvelopeFile;
        public string crownEnvelopeRevision;
    }
}
