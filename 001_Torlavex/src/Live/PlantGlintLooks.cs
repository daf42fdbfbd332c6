/*
 * Describes the sprite layers that make up each glint look and reads the glint settings from
 * launch arguments. A Look groups Sprite layers and totals their counts, and Looks lists the
 * built-in ones, chosen by index through ArgumentIndex or ShippedLook.
 */
using System.Globalization;
using Torlavex;
using UnityEngine;

namespace Torlavex.Live
{
    public static class PlantGlintLooks
    {
        public const string ShaderResource = "Glint/PlantGlint";

        public enum Shape { Star, Halo, Mote, Cross }

        /// <summary>
        /// One layer of Count identical shapes that share size, color and a lifetime in Seconds.
        /// The optional fields default to zero, which gives a still layer with no spread, rise,
        /// drift, start delay, stagger or size variation.
        /// </summary>
        public readonly struct Sprite
        {
            public readonly Shape Shape;
            public readonly int Count;
            public readonly float Size;
            public readonly float SizeJitter;
            public readonly float Height;
            public readonly float Spread;
            public readonly float Rise;
            public readonly float Drift;
            public readonly float Start;
            public readonly float Stagger;
            public readonly float Seconds;
            public readonly Color32 Color;

            public Sprite(Shape shape, int count, float size, Color32 color, float seconds,
                          float height = 0, float spread = 0,
                          float rise = 0, float drift = 0, float start = 0, float stagger = 0,
                          float sizeJitter = 0)
            {
                Shape = shape;
                Count = count;
                Size = size;
                Color = color;
                Seconds = seconds;
                Height = height;
                Spread = spread;
                Rise = rise;
                Drift = drift;
                Start = start;
                Stagger = stagger;
                SizeJitter = sizeJitter;
            }
        }

        public sealed class Look
        {
            public readonly string Name;
            public readonly Sprite[] Sprites;
            /// <summary>
            /// Total sprites over all layers: 6 for star, 9 for fireflies and 6 for dew.
            /// </summary>
            public readonly int Count;

            public Look(string name, params Sprite[] sprites)
            {
                Name = name;
                Sprites = sprites;
                foreach (var sprite in sprites) Count += sprite.Count;
            }
        }

        /// <summary>
        /// Order matters, because ShippedLook and ArgumentIndex select looks by their position in
        /// this array.
        /// </summary>
        public static readonly Look[] Looks =
        {
            new Look("star",
                new Sprite(Shape.Halo, 1, 2.4f, new Color32(255, 226, 170, 24), 1.3f),
                new Sprite(Shape.Star, 1, 3.2f, new Color32(255, 246, 215, 90), 1.35f),
                new Sprite(Shape.Mote, 4, 0.55f, new Color32(255, 226, 150, 140), 1.2f,
                    height: 0.1f, spread: 0.4f, rise: 1.4f, drift: 0.4f,
                    start: 0.1f, stagger: 0.12f, sizeJitter: 0.4f)),
            new Look("fireflies",
                new Sprite(Shape.Halo, 1, 1.8f, new Color32(255, 214, 130, 22), 1.0f),
                new Sprite(Shape.Mote, 8, 0.65f, new Color32(255, 214, 120, 160), 1.4f,
                    height: 0.05f, spread: 0.55f, rise: 2.2f, drift: 0.7f,
                    start: 0.0f, stagger: 0.06f, sizeJitter: 0.5f)),
            new Look("dew",
                new Sprite(Shape.Cross, 5, 1.8f, new Color32(232, 255, 240, 80), 0.45f,
                    height: 0.15f, spread: 0.6f, stagger: 0.17f, sizeJitter: 0.5f),
                new Sprite(Shape.Halo, 1, 2.2f, new Color32(220, 255, 235, 10), 1.2f))
        };

        /// <summary>
        /// Returns the flag's value, parsed as an invariant-culture integer, when it lies between 0
        /// and count - 1, and otherwise returns fallback; with count 3, a value of 5 or text that
        /// is not a number gives fallback.
        /// </summary>
        public static int ArgumentIndex(string flag, int fallback, int count)
        {
            return int.TryParse(LaunchArguments.Value(flag), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out var value)
                   && value >= 0 && value < count
                       ? value
                       : fallback;
        }

        public const float ViewShare = 0.03f;

        /// <summary>
        /// Index into Looks of the default look.
        /// </summary>
        public const int ShippedLook = 0;

        /// <summary>
        /// Read once at type initialization. Only a positive invariant-culture number is taken, so
        /// zero, negatives or unparsable text leave the gain at 1.
        /// </summary>
        public static readonly float Gain =
            float.TryParse(LaunchArguments.Value("-glintGain"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var g) && g > 0 ? g : 1f;
    }
}
