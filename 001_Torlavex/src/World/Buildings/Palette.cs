/*
 * Holds the shared building colours as linear RGB in 0 to 1, with alpha 1 from the three-argument
 * constructor: the sets to pick from for walls, roofs and containers, and fixed tones for trim,
 * materials and equipment.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static class Palette
    {
        /// <summary>
        /// Every caller shares these same array instances, so writing an element changes the colour
        /// for all buildings that read it.
        /// </summary>
        public static readonly Color[] Walls =
        {
            new Color(0.62f, 0.70f, 0.57f), new Color(0.91f, 0.86f, 0.73f),
            new Color(0.58f, 0.69f, 0.74f), new Color(0.69f, 0.40f, 0.31f),
            new Color(0.90f, 0.80f, 0.56f), new Color(0.69f, 0.79f, 0.71f),
        };

        public static readonly Color[] Roofs =
        {
            new Color(0.64f, 0.34f, 0.25f), new Color(0.43f, 0.56f, 0.48f),
            new Color(0.46f, 0.57f, 0.63f), new Color(0.67f, 0.69f, 0.67f),
        };

        public static readonly Color[] Containers =
        {
            new Color(0.64f, 0.31f, 0.23f), new Color(0.36f, 0.51f, 0.60f),
            new Color(0.46f, 0.59f, 0.49f), new Color(0.79f, 0.70f, 0.52f), new Color(0.56f, 0.58f, 0.59f),
        };

        public static readonly Color Trim = new Color(0.95f, 0.93f, 0.86f);

        public static readonly Color Glass = new Color(0.16f, 0.22f, 0.26f);

        public static readonly Color Concrete = new Color(0.60f, 0.58f, 0.55f);

        public static readonly Color Crawlspace = new Color(0.20f, 0.18f, 0.16f);

        public static readonly Color Deck = new Color(0.63f, 0.51f, 0.39f);

        public static readonly Color Galvanized = new Color(0.70f, 0.72f, 0.71f);

        public static readonly Color BrownRoof = new Color(0.49f, 0.33f, 0.25f);

        public static readonly Color TankGreen = new Color(0.49f, 0.60f, 0.52f);

        public static readonly Color SolarCell = new Color(0.09f, 0.14f, 0.27f);

        /// <summary>
        /// Nearly black and darker than SolarCell, so rooftop panels read apart from other solar
        /// surfaces.
        /// </summary>
        public static readonly Color RoofSolarCell = new Color(0.03f, 0.035f, 0.05f);

        public static readonly Color Aluminium = new Color(0.80f, 0.82f, 0.82f);

        public static readonly Color EquipmentGrey = new Color(0.66f, 0.70f, 0.66f);

        public static readonly Color Pipe = new Color(0.30f, 0.31f, 0.32f);
    }
}
