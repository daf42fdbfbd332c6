/*
 * Four pack priorities as fixed integers, from Travel at 0 to Prefetch at 3.
 */
namespace Torlavex.Packs
{
    public enum PackPriority
    {
        Travel = 0,
        Needed = 1,
        Soon = 2,
        Prefetch = 3,
        // Names the 001 callers use for the same four levels.
        First = Travel,
        Next = Needed,
        Landing = Needed,
        Near = Soon,
        Render = Soon,
    }
}
