/*
 * Values shared by the ground and the grass about what the ground is: the blade-class bits a
 * ground cover sets (SiteGroundCover.BladeClasses, one bit per cover code that draws blades).
 */
namespace Torlavex.Grass
{
    public static class GroundType
    {
        public static class BladeClass
        {
            /// <summary>No cover draws blades.</summary>
            public const int None = 0;
        }
    }
}
