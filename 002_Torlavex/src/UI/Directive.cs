/*
 * Holds one accent colour and the stylesheet tokens for it and for two translucent forms of it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.UI
{
    /// The directive's accent color and the translucent forms derived from it.
    public static class Directive
    {
        /// <summary>
        /// Static fields initialise in textual order, so this must stay above Wash, Dim and Tokens,
        /// which all read it.
        /// </summary>
        public static readonly Color Color = new Color32(0xF2, 0xB5, 0x44, 0xFF);

        /// The translucent forms the stylesheets expose as tokens.
        public static readonly Color Wash = RGBA(Color, 0.20f);
        public static readonly Color Dim = RGBA(Color, 0.45f);

        public static readonly IReadOnlyDictionary<string, Color> Tokens = new Dictionary<string, Color>
        {
            ["directive"] = Color,
            ["directive-wash"] = Wash,
            ["directive-dim"] = Dim
        };

        /// <summary>
        /// Keeps the red, green and blue channels and replaces only alpha.
        /// </summary>
        static Color RGBA(Color color, float alpha)
            => new Color(color.r, color.g, color.b, alpha);
    }
}
