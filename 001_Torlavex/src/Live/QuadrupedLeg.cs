/*
 * The four legs of a quadruped, in the order QuadrupedLocomotion takes them: id ^ 1 is the other
 * leg of the same pair.
 */
namespace Torlavex.Live
{
    /// <summary>A quadruped's leg: fore left, fore right, hind left, hind right.</summary>
    public enum QuadrupedLeg
    {
        ForeLeft,
        ForeRight,
        HindLeft,
        HindRight,
    }
}
