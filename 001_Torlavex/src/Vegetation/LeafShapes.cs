/*
 * Holds leaf length, width, outline kind and upper-side hex colour per species key, with a default
 * for species not listed. Of strips an optional "plant-" prefix before the lookup. Packed turns a
 * shape into one Vector4 for the leaf shader: sizes in metres, the kind's number and the colour's
 * linear luminance. KindOf separately maps a preset's outline name to a Kind.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Leaf size, outline and upper-side colour per species, and their packing for the leaf shader.
    /// </summary>
    public static class LeafShapes
    {
        /// <summary>
        /// Used for null keys and for species not in BySpecies.
        /// </summary>
        public static readonly Shape Default = new Shape(6f, 3f, Kind.Elliptic, "#4a6636");

        /// <summary>
        /// Keys carry no "plant-" prefix, since Of removes it before the lookup. Sizes are in
        /// centimetres.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Shape> BySpecies = new Dictionary<string, Shape>
        {
            ["aalii"] = new Shape(6.25f, 1.075f, Kind.Obovate, "#869235"),
            ["acacia-koa"] = new Shape(13f, 1.75f, Kind.Falcate, "#4d5245"),
            ["antidesma-sp"] = new Shape(10.5f, 5.5f, Kind.Elliptic, "#456b45"),
            ["aweoweo"] = new Shape(3.1f, 2.2f, Kind.Rhombic, "#627153"),
            ["codiaeum-variegatum"] = new Shape(15f, 4.5f, Kind.Elliptic, "#4d733b"),
            ["dimocarpus-longan"] = new Shape(11.5f, 4f, Kind.Elliptic, "#446a30"),
            ["eucalyptus-deglupta"] = new Shape(12.5f, 2.7f, Kind.Lanceolate, "#4a6636"),
            ["eucalyptus-robusta"] = new Shape(15f, 4.5f, Kind.Lanceolate, "#3a4a2e"),
            ["ilex-anomala"] = new Shape(7f, 3.5f, Kind.Obovate, "#3f6a2c"),
            ["iliahi"] = new Shape(6.25f, 3.25f, Kind.Elliptic, "#83a434"),
            ["ilima"] = new Shape(3.25f, 2.6f, Kind.Elliptic, "#8e997d"),
            ["kiawe"] = new Shape(7f, 3.5f, Kind.Bipinnate, "#46593b"),
            ["koaia"] = new Shape(8f, 0.6f, Kind.Lanceolate, "#5e6c58"),
            ["lama"] = new Shape(4.75f, 2.2f, Kind.Elliptic, "#3e5730"),
            ["litchi-chinensis"] = new Shape(9f, 3f, Kind.Lanceolate, "#467032"),
            ["macadamia-sp"] = new Shape(15.5f, 3.25f, Kind.Elliptic, "#41602b"),
            ["mangifera-indica"] = new Shape(23f, 5.15f, Kind.Lanceolate, "#2c4a22"),
            ["metrosideros-polymorpha"] = new Shape(4.1f, 2.85f, Kind.Obovate, "#3f5426"),
            ["murraya-paniculata"] = new Shape(3.35f, 1.6f, Kind.Elliptic, "#315e0b"),
            ["pao"] = new Shape(3f, 2f, Kind.Elliptic, "#3c5a22"),
            ["plumeria-rubra"] = new Shape(30f, 8.5f, Kind.Elliptic, "#4f6b34"),
            ["pohinahina"] = new Shape(3.7f, 2.8f, Kind.Obovate, "#7b8e6b"),
            ["ipomoea-pes-caprae"] = new Shape(6.2f, 6.5f, Kind.Obovate, "#86a64a"),
            ["psychotria-hawaiiensis"] = new Shape(13f, 6.25f, Kind.Obovate, "#4e6a3e"),
            ["psychotria-sp"] = new Shape(13f, 6.25f, Kind.Obovate, "#4e6a3e"),
            ["ulei"] = new Shape(1.15f, 0.48f, Kind.Elliptic, "#819250"),
            ["wiliwili"] = new Shape(7.5f, 8.5f, Kind.Rhombic, "#55663e"),
        };

        /// <summary>The outline kind for a preset's shape name; anything unknown is elliptic.</summary>
        public static Kind KindOf(string presetShape)
        {
            // Several names share a kind: "linear" counts as lanceolate, and "ovate" and "oblong"
            // as elliptic. Null and unknown names, "bipinnate" among them, fall through to
            // elliptic.
            return presetShape switch
            {
                "lanceolate" or "linear" => Kind.Lanceolate,
                "falcate" => Kind.Falcate,
                "rhombic" => Kind.Rhombic,
                "ovate" or "oblong" => Kind.Elliptic,
                "obovate" => Kind.Obovate,
                _ => Kind.Elliptic,
            };
        }

        /// <summary>The shape for a species key, with or without its "plant-" prefix, or Default.</summary>
        public static Shape Of(string speciesKey)
        {
            if (speciesKey == null) return Default;
            // The prefix check is ordinal, so "plant-aalii" finds "aalii" but "Plant-aalii" does
            // not.
            string key = speciesKey.StartsWith("plant-", StringComparison.Ordinal) ? speciesKey.Substring("plant-".Length) : speciesKey;
            return BySpecies.TryGetValue(key, out var shape) ? shape : Default;
        }

        /// <summary>Length and width in metres, the kind, and the linear luminance of the upper side.</summary>
        public static Vector4 Packed(string speciesKey)
        {
            var shape = Of(speciesKey);
            // The hex string is converted to linear space before weighting. An unparsable string
            // falls back to a fixed colour.
            Color top = ColorUtility.TryParseHtmlString(shape.ColorTop, out var parsed) ? parsed.linear : new Color(0.07f, 0.13f, 0.04f);
            // Luminance is taken from linear RGB with the Rec. 709 weights, so green counts most.
            float luminance = 0.2126f * top.r + 0.7152f * top.g + 0.0722f * top.b;
            // Centimetres become metres, e.g. aalii gives 0.0625 and 0.01075. The kind travels as
            // its enum number, cast to float.
            return new Vector4(shape.LengthCm * 0.01f, shape.WidthCm * 0.01f, (int)shape.Kind, luminance);
        }

        /// <summary>
        /// An immutable per-species entry. ColorTop is an HTML colour string, parsed only when
        /// packed.
        /// </summary>
        public readonly struct Shape
        {
            public readonly float LengthCm;
            public readonly float WidthCm;
            public readonly Kind Kind;
            public readonly string ColorTop;

            public Shape(float lengthCm, float widthCm, Kind kind, string colorTop)
            {
                LengthCm = lengthCm;
                WidthCm = widthCm;
                Kind = kind;
                ColorTop = colorTop;
            }
        }

        /// <summary>
        /// The numbers are explicit because Packed sends them to the shader in z, so reordering
        /// would change what the shader receives.
        /// </summary>
        public enum Kind
        {
            Elliptic = 0,
            Lanceolate = 1,
            Falcate = 2,
            Rhombic = 3,
            Obovate = 4,
            Bipinnate = 5,
        }
    }
}
