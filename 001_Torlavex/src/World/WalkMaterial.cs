/*
 * What a walkable floor is made of, as footsteps hear it: a made path (the zero value, so a floor
 * of unknown material sounds like a path), boards or stone.
 */
namespace Torlavex.World
{
    public enum WalkMaterial { Path, Wood, Stone }
}
