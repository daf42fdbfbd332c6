/*
 * Which piece of a snapped stem a break end is built for: the part below the break (the stump
 * side, whose splinters point up) or the part above it (the fallen log's end).
 */
namespace Torlavex.Vegetation.Fallen
{
    public enum BreakSide { Below, Above }
}
