/*
 * What the site's animals ask of the world for the things they walk around.
 */
namespace Torlavex.Live
{
    /// <summary>The world's obstacles for animal movement, with a version that changes with them.</summary>
    public interface IAnimalObstacleSource
    {
        /// <summary>Changes whenever what CollectAnimalObstacles reports changes.</summary>
        int AnimalObstacleVersion { get; }
        /// <summary>Adds the obstacles standing in the hexes to the builder.</summary>
        void CollectAnimalObstacles(System.Collections.Generic.IReadOnlyCollection<string> hexes, LiveObstacles.Builder into);
    }
}
