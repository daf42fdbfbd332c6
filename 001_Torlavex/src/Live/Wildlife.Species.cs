/*
 * The wildlife's kinds by name, as Wildlife's per-kind arrays and MeshMakers index them.
 */
namespace Torlavex.Live
{
    public sealed partial class Wildlife
    {
        /// <summary>A kind of creature, by its index in MeshMakers.</summary>
        public enum Species
        {
            Owl = 2,
        }
    }
}
