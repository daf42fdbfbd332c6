/*
 * Four material values for fallen wood, stored exactly as passed to the constructor, with no
 * checks.
 */
namespace Torlavex.Vegetation.Fallen
{
    public struct FallWood
    {
        public F density, elasticGPa, ruptureMPa, brittle;

        public FallWood(F density, F elasticGPa, F ruptureMPa, F brittle)
        {
            this.density = density;
            this.elasticGPa = elasticGPa;
            this.ruptureMPa = ruptureMPa;
            this.brittle = brittle;
        }
    }
}
