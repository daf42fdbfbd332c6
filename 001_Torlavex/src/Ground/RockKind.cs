/*
 * The kinds of rock in a site's scatter, from the smallest to the rock that is part of the ground:
 * cobbles nestle, boulders and slabs can be shifted aside, an outcrop never moves. Stored as one
 * byte in the ground bake.
 */
namespace Torlavex.Ground
{
    public enum RockKind : byte { Cobble, Boulder, Slab, Outcrop }
}
