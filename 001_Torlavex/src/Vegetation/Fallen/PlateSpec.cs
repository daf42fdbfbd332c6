/*
 * What RootPlate.Build needs to shape a fallen tree's root plate: its size on the ground, its
 * thickness and the stem it carries, the site's soil, the log's decay and a seed, so that the
 * same spec always gives the same plate.
 */
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>The shape inputs of one root plate.</summary>
    public struct PlateSpec
    {
        /// <summary>The species look; RootPlate falls back to the default look when null.</summary>
        public FallenLook look;
        /// <summary>Half sizes across and along the fall, and the plate's thickness, in metres.</summary>
        public float halfWidth, halfLength, thickness;
        /// <summary>The direction across the fall, in the plate's own frame.</summary>
        public Vector3 across;
        public float stemRadius;
        public uint seed;
        /// <summary>The log's decay from 0 (fresh) to 1.</summary>
        public float x;
        /// <summary>The site's soil: how rocky and how wet, 0 to 1.</summary>
        public float rockiness, wetness;
        /// <summary>0 for full detail, 1 for the reduced mobile detail.</summary>
        public int detail;
        /// <summary>Metres of bark texture per repeat; 0 means the default.</summary>
        public float barkTile;
    }
}
