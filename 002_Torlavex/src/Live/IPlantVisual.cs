/*
 * Contract for a vegetation instance that exposes its species, its growth look, and a settable
 * flag on that look.
 */
using Torlavex.Vegetation;

namespace Torlavex.Live
{
    /// <summary>A vegetation instance as the UI binds to it.</summary>
    public interface IPlantVisual
    {
        bool LookOverridden { get; set; }

        string Species { get; }

        GrowthLook Look { get; }
    }
}
