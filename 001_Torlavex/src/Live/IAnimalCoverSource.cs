/*
 * What the site's animals ask of the world for the tree cover they shelter under.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The world's tree cover as circles on the ground plane, with a version.</summary>
    public interface IAnimalCoverSource
    {
        /// <summary>Changes whenever what CollectAnimalCover reports changes.</summary>
        int AnimalCoverVersion { get; }
        /// <summary>Whether the world the cover comes from is the one shown (no other world is loading).</summary>
        bool HasAnimalCoverWorld { get; }
        /// <summary>Appends each cover circle (centre on the ground plane, radius in metres).</summary>
        void CollectAnimalCover(List<(Vector2 centre, float radius)> into);
    }
}
