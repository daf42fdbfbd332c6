/*
 * Globe is the first member, so an unset TravelMode reads as the planet.
 */
namespace Torlavex.Play
{
    /// <summary>What we're currently inspecting: the planet or a site.</summary>
    public enum TravelMode
    {
        Globe,
        Site
    }
}
