/*
 * What the host side needs to sway things hung on a drawn copy with the copy's own wind: its foot,
 * its scaled height, its seed (the wind phase), how far its top may travel, and its species' wind
 * shape as the draw data carries it.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    public readonly struct CopyWindData
    {
        public readonly Vector3 Foot;
        public readonly float Height;
        public readonly float Seed;
        public readonly float Allowance;
        public readonly Vector4 Shape;

        public CopyWindData(Vector3 foot, float height, float seed, float allowance, Vector4 shape)
        {
            Foot = foot;
            Height = height;
            Seed = seed;
            Allowance = allowance;
            Shape = shape;
        }
    }
}
