/*
 * The ground shader's lattice shortcuts as one switch, for the GPU cost sweep (GpuCost's "ground
 * shortcuts" part). Like the sweep's other ground parts it is a shader global: 1 uses them, 0 not.
 */
using UnityEngine;

namespace Torlavex.Ground
{
    public static class GroundLattice
    {
        static readonly int UsedId = Shader.PropertyToID("_TorlavexGroundLattice");

        public static void SetUsed(bool used) => Shader.SetGlobalFloat(UsedId, used ? 1f : 0f);
    }
}
