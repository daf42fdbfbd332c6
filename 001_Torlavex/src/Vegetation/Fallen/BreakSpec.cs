/*
 * What one broken trunk end is built from: the wood's look, the stem radius at the break (or an
 * outline of radii around it), the seed every random value of the fracture is drawn from, the
 * decay phase of the piece against the time of the break, the bark tile size and sleeve, the detail
 * level (0 full, 1 coarse) and whether only the surface is wanted, without splinters.
 */
namespace Torlavex.Vegetation.Fallen
{
    public struct BreakSpec
    {
        /// <summary>The wood's look; null falls back to FallenLook.For.</summary>
        public FallenLook look;
        public float radius;
        /// <summary>Radii around the rim, when the outline is known; null for a round break.</summary>
        public float[] rimRadius;
        public uint seed;
        /// <summary>The piece's decay phase, and the phase at which it broke.</summary>
        public float x, breakX;
        /// <summary>Bark tile size in metres; zero or less uses the default.</summary>
        public float barkTile;
        /// <summary>Length of the bark sleeve; zero for none.</summary>
        public float sleeve;
        public int detail;
        public bool surfaceOnly;
    }
}
