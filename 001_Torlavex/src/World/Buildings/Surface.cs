/*
 * What a building face is made of. BuildingMesh writes the value into every vertex's uv0.z, and
 * the body shader and the top bakers (DecorTopsBake, StandTops) read it back rounded to the
 * nearest member, so a face carries its material through the mesh itself.
 */
namespace Torlavex.World.Buildings
{
    public enum Surface
    {
        Plain, Paint, Dark, Metal, Aluminium, Corrugated, CorrugatedRoof, StandingSeam, Shingles,
        Planks, StainedWood, DarkWood, BoardAndBatten, LapSiding, Clapboard, Cladding,
        PhotoSiding, ContainerWall, TankWall, TankPaint, Stucco, Concrete, Block, Mortar, Basalt,
        Gravel, Louver, Door, Glass, LitGlass, HomeGlass, VehicleGlass, Glaze, ThinFilm, SolarCells,
        Foliage, PaleFoliage,
    }

    /// <summary>The faces of a box, as flags a caller ORs together to leave faces out.</summary>
    [System.Flags]
    public enum BoxFace
    {
        None = 0,
        PosX = 1, NegX = 2,
        PosY = 4, NegY = 8,
        PosZ = 16, NegZ = 32,
    }
}
