/*
 * How the plant renderer picks each copy's detail level: by distance, or by the level's surface
 * error (VegetationSpecies' lod error) seen from the camera, in pixels. `-plantLevels error` picks
 * the error rule; Forced, when set, wins over the launch argument.
 */
namespace Torlavex.Vegetation
{
    public static class PlantLevels
    {
        public enum Mode { Distance, Error }

        /// <summary>A rule set by a benchmark or a test; null leaves the launch argument's.</summary>
        public static Mode? Forced;

        public static Mode Current => Forced ?? (LaunchArguments.Value("-plantLevels") == "error" ? Mode.Error : Mode.Distance);

        /// <summary>The most screen pixels a level's surface error may span under the error rule.</summary>
        public static float ErrorPixels = 1f;
    }
}
