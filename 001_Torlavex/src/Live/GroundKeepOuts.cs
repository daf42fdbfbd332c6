/*
 * The ground round a tree's trunk that the rocks keep out of, and the root flare drawn at its foot.
 * Both follow the trunk's girth as FenceClearance estimates it for a mature crown.
 */
using Torlavex.World;

namespace Torlavex.Live
{
    public static class GroundKeepOuts
    {
        /// <summary>Whether trunks stand in a transition of flared roots, which rocks nestle against
        /// rather than keep clear of; -trunkTransition off turns it off.</summary>
        public static readonly bool TrunkTransition = LaunchArguments.Value("-trunkTransition") != "off";

        /// <summary>The crown diameter, in metres, the girths are estimated for.</summary>
        const float MatureCrown = 8f;

        /// <summary>How far a grown tree's root flare reaches out from the trunk's axis, in metres.</summary>
        public static float Flare(string species) => 2.5f * FenceClearance.TrunkRadius(species, MatureCrown);

        /// <summary>The radius round a tree's trunk that rocks keep out of: the flare and a hand's
        /// breadth more.</summary>
        public static float Tree(string species) => Flare(species) + 0.3f;
    }
}
